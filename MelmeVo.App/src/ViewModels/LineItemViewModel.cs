/*
 * Turns one VpnLine into a bindable list row: the constructor copies its id, name, icon id and
 * tips, and resolves the flag image path once by probing the application's resources. IsSelected
 * is the only changeable state, and each change also notifies RadioImage so the radio icon follows
 * it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MelmeVo.Core.Models;
using System.Windows;

namespace MelmeVo.App.ViewModels;

/// <summary>
/// One node/line row.
/// </summary>
public partial class LineItemViewModel : ObservableObject
{
    public int Id { get; }
    public string Name { get; }
    public int IconId { get; }
    /// <summary>flag_{icon}.png pack path with flag_0.png fallback for unknown ids.</summary>
    public string FlagImage { get; }
    /// <summary>Maintenance notice; non-empty blocks selection.</summary>
    public string Tips { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RadioImage))]
    private bool _isSelected;

    public LineItemViewModel(VpnLine line)
    {
        Id = line.Id;
        Name = line.Name;
        IconId = line.IconId;
        Tips = line.Tips;
        FlagImage = ResolveFlagImage(line.IconId);
    }

    public string RadioImage => IsSelected
        ? "/Resources/icon_radio_select.png"
        : "/Resources/icon_radio.png";

    /// <summary>
    /// Resolves /Resources/flag_{iconId}.png; falls back to flag_0.png for unknown ids.
    /// </summary>
    internal static string ResolveFlagImage(int icon)
    {
        string path = $"/Resources/flag_{icon}.png";
        return ResourceExists(path) ? path : "/Resources/flag_0.png";
    }

    private static bool ResourceExists(string resourcePath)
    {
        try
        {
            // A missing resource gives null here, and any thrown lookup error becomes false below;
            // for example, icon 7 without flag_7.png resolves to /Resources/flag_0.png.
            var info = Application.GetResourceStream(
                new System.Uri("pack://application:,,," + resourcePath, System.UriKind.Absolute));
            // The stream is opened only to test existence, so it is released at once.
            info?.Stream.Dispose();
            return info != null;
        }
        catch
        {
            return false;
        }
    }
}
