using System.Diagnostics;
using MelmeVo.App.Controls;

namespace MelmeVo.App.Services;

/// <summary> The purchase flow's dialogs and the browser hand-off. </summary>
public interface IPurchaseInteraction
{
    bool Confirm(string message, string title, string yes, string no);

    bool OpenPaymentUrl(string url);
}

public sealed class PurchaseInteraction : IPurchaseInteraction
{
    public bool Confirm(string message, string title, string yes, string no) => AppDialog.Confirm(message, title, yes, no);

    /// <summary> False when no browser could be started, so the flow can say the page did not open. </summary>
    public bool OpenPaymentUrl(string url)
    {
        try
        {
            // The shell hands the address to the default browser; no process may come back.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
