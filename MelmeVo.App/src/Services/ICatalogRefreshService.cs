namespace MelmeVo.App.Services;

/// <summary> Reloads configuration and catalogs after the account changes; never throws. </summary>
public interface ICatalogRefreshService
{
    Task RefreshAsync(string reason, bool includeShare = false);
}
