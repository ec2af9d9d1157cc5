/*
 * Builds a read-only account summary from the current member session and logs the user out. The
 * constructor reads `session.Current` once and fills the name, level and remaining-days texts, so
 * later session changes are not reflected until a new instance is created. The commands only
 * navigate, except `Logout`, which runs its teardown steps in a fixed order before it navigates to
 * the login page.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.ViewModels;

public partial class AccountViewModel : ObservableObject
{
    private readonly INavigationService _nav;
    private readonly IMemberSession _session;
    private readonly IConnectionManager _conn;
    private readonly ISelectedLineService _selected;
    private readonly ICatalogRefreshService _catalogRefresh;
    private readonly ILogger<AccountViewModel> _logger;

    public AccountViewModel(INavigationService nav, IMemberSession session, IConnectionManager conn, ISelectedLineService selected, ICatalogRefreshService catalogRefresh, ILogger<AccountViewModel> logger)
    {
        _nav = nav;
        _session = session;
        _conn = conn;
        _selected = selected;
        _catalogRefresh = catalogRefresh;
        _logger = logger;

        // A null member falls through every branch: the name shows the not-logged-in text, the
        // level shows the free text and the remaining days show "-".
        var member = session.Current;
        UserName = string.IsNullOrWhiteSpace(member?.Username) ? Loc.S("account_not_logged_in") : member.Username;
        LevelText = member?.Level switch
        {
            MemberLevel.Vip => Loc.S("level_vip"),
            MemberLevel.Svip => Loc.S("level_svip"),
            _ => Loc.S("level_free")
        };
        var expire = member?.ExpireTime;
        // `TimeSpan.Days` truncates toward zero, so 2.7 days left shows 2. An expiry 3.5 days in
        // the past gives -3, which `Math.Max` clamps to 0.
        RemainingDaysText = expire is null
            ? "-"
            : $"{System.Math.Max(0, (expire.Value - System.DateTimeOffset.Now).Days)} {Loc.S("account_days_unit")}";
    }

    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty] private string _levelText = string.Empty;
    [ObservableProperty] private string _remainingDaysText = string.Empty;

    [RelayCommand]
    private void GoChangePassword() => _nav.NavigateTo("changePassword");

    [RelayCommand]
    private void GoDeleteAccount() => _nav.NavigateTo("deleteAccount");

    [RelayCommand]
    private async Task Logout()
    {
        _logger.LogInformation("User action: logout");

        // A failed disconnect is swallowed so that the session is still cleared and the user still
        // reaches the login page.
        try
        {
            await _conn.DisconnectAsync();
        }
        catch
        {
            // 退出期间断连失败不阻断退出登录。
        }

        // The selection and the session are cleared before the catalog refresh. The refresh
        // excludes share data and runs before navigating to the login page.
        _selected.Clear();
        await _session.LogoutAsync();
        await _catalogRefresh.RefreshAsync("post-logout", includeShare: false);
        _nav.NavigateTo("login");
    }
}
