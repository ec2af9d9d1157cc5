namespace MelmeVo.Core.Models;

public enum TimeDisplayMode { ExpiryDate, Countdown, Message }

/// <summary>
/// The backend's system configuration, read at start and on every refresh: the server's clock for
/// the clock guard, the links the menus open, the upgrade offer and the promotion panel model.
/// </summary>
public sealed class SystemConf
{
    /// <summary> Unix seconds on the server when it answered. </summary>
    public long ServerTime { get; init; }
    public string? MenuHomeUrl { get; init; }
    public string? MenuHelpUrl { get; init; }
    public string? ShareUrl { get; init; }
    /// <summary> 0 offers no upgrade; otherwise the UpgradeInfo model, 2 being forced. </summary>
    public int UpgradeModel { get; init; }
    public string? UpgradeTips { get; init; }
    public string? UpgradeAction { get; init; }
    /// <summary> 0 means no promotion panel is configured. </summary>
    public int PromotionPanelModel { get; init; }
}
