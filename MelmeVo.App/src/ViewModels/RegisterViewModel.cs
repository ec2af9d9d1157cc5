/*
 * Backs a registration screen. The bound account and password are checked for blanks, then passed
 * with the invite code to the member session. On success it shows a notice, refreshes the catalog
 * and navigates to home; otherwise it sets an error message for display. The other two commands
 * only navigate to login.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.ViewModels;

public partial class RegisterViewModel : ObservableObject
{
    private readonly INavigationService _nav;
    private readonly IMemberSession _session;
    private readonly ICatalogRefreshService _catalogRefresh;
    private readonly INoticeService _notice;
    private readonly ILogger<RegisterViewModel> _logger;

    /// <summary>
    /// The RelayCommand and ObservableProperty attributes generate bindable properties (Account,
    /// Password and so on) and commands from these members.
    /// </summary>
    [ObservableProperty] private string _account = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _inviteCode = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public RegisterViewModel(INavigationService nav, IMemberSession session, ICatalogRefreshService catalogRefresh, INoticeService notice, ILogger<RegisterViewModel> logger)
    {
        _nav = nav;
        _session = session;
        _catalogRefresh = catalogRefresh;
        _notice = notice;
        _logger = logger;
    }

    [RelayCommand]
    private async Task Register()
    {
        // Clears any earlier message so an old error doesn't stay visible after a new attempt.
        ErrorMessage = string.Empty;

        // Whitespace-only input counts as empty. The invite code is optional and is passed through
        // even when blank.
        if (string.IsNullOrWhiteSpace(Account) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = Loc.S("register_err_empty_account_pwd");
            return;
        }

        // Logs only whether an invite code was given, never the code or the credentials.
        _logger.LogInformation("User action: register attempt (inviteCode={HasInvite})", !string.IsNullOrWhiteSpace(InviteCode));
        var result = await _session.RegisterAsync(Account, Password, InviteCode);
        if (result.IsSuccess)
        {
            _logger.LogInformation("User action: register succeeded");
            _notice.Show(Loc.S("login_success"));
            // Awaited before navigating, so home opens only after the refresh completes.
            await _catalogRefresh.RefreshAsync("post-register", true);
            _nav.NavigateTo("home");
        }
        else
        {
            _logger.LogInformation("User action: register failed (code={Code})", result.Code);
            // Prefers the message from the result and falls back to localized text only when Msg
            // is null; an empty Msg is shown as is.
            ErrorMessage = result.Msg ?? Loc.S("register_err_failed");
        }
    }

    [RelayCommand]
    private void GoLogin()
    {
        _nav.NavigateTo("login");
    }

    /// <summary>
    /// Like GoLogin, goes to login rather than to whatever page came before.
    /// </summary>
    [RelayCommand]
    private void Back()
    {
        _nav.NavigateTo("login");
    }
}
