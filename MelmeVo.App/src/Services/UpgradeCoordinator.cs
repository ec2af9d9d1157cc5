using System.Windows;
using MelmeVo.App.Controls;
using MelmeVo.App.Localization;
using MelmeVo.Core.Abstractions;

namespace MelmeVo.App.Services;

/// <summary>
/// Acts on upgrade offers from the configuration: a forced one blocks the main window for the rest
/// of the run; an optional one is offered in a dialog once a run.
/// </summary>
public sealed class UpgradeCoordinator
{
    private string? _action;
    private bool _offered;

    public UpgradeCoordinator(IUpgradeNotifier notifier) => notifier.UpgradeAvailable += OnUpgradeAvailable;

    public bool IsForceBlocked { get; private set; }
    public string? BlockTips { get; private set; }

    public event Action? ForceBlockChanged;

    public void OpenDownload() => Browser.Open(_action);

    private void OnUpgradeAvailable(UpgradeInfo info)
    {
        _action = info.Action;
        if (info.IsForced)
        {
            if (IsForceBlocked) return;
            IsForceBlocked = true;
            BlockTips = info.Tips;
            ForceBlockChanged?.Invoke();
            return;
        }
        if (_offered) return;
        _offered = true;
        // Publish runs handlers synchronously, often off the UI thread: the dialog is queued there.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (AppDialog.Confirm(info.Tips, Loc.S("common_tip"), Loc.S("dialog_upgrade"), Loc.S("upgrade_later")))
                OpenDownload();
        });
    }
}
