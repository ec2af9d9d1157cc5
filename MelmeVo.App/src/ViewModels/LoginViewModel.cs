/*
 * Holds the login screen's input fields and runs its commands: account-and-password login,
 * phone-and-OTP login, sending an OTP, and moving to registration. Both login commands check their
 * inputs locally and then call the member session. On success they show a notice, await a forced
 * catalog refresh and navigate home. On failure the server message, or a localized fallback, goes
 * into ErrorMessage. ErrorMessage also carries the OTP-sent notice, so it does not hold only
 * errors.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.Core.Abstractions;
using MelmeVo.App.Localization;
using MelmeVo.Core.Models;
using MelmeVo.App.Services;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.ViewModels;

/// <summary>
/// Login screen state and commands. Account/OTP login, OTP sending, and registration.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly INavigationService _nav;
    private readonly IMemberSession _session;
    private readonly IApiClient _api;
    private readonly ICatalogRefreshService _catalogRefresh;
    private readonly INoticeService _notice;
    private readonly ILogger<LoginViewModel> _logger;

    [ObservableProperty]
    private bool _isAccountLogin = true;

    [ObservableProperty]
    private bool _isPhoneLogin;

    [ObservableProperty]
    private string _account = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _phoneNumber = string.Empty;

    [ObservableProperty]
    private string _otpCode = string.Empty;

    [ObservableProperty]
    private bool _isSendingOtp;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public LoginViewModel(
        INavigationService nav,
        IMemberSession session,
        IApiClient api,
        ICatalogRefreshService catalogRefresh,
        INoticeService notice,
        ILogger<LoginViewModel> logger)
    {
        _nav = nav;
        _session = session;
        _api = api;
        _catalogRefresh = catalogRefresh;
        _notice = notice;
        _logger = logger;
    }

    public void SetLoginMode(bool phone)
    {
        IsPhoneLogin = phone;
        // The two flags are kept as exact opposites, so exactly one login mode is active.
        IsAccountLogin = !phone;
        // Clearing here stops a message from one mode from showing under the other.
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private async Task Login()
    {
        ErrorMessage = string.Empty;

        // Whitespace-only input counts as empty, so no login request is sent for it.
        if (string.IsNullOrWhiteSpace(Account) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = Loc.S("login_err_empty_account_pwd");
            return;
        }

        _logger.LogInformation("User action: login attempt (account)");
        var result = await _session.LoginAsync(Account, Password);
        if (result.IsSuccess)
        {
            _logger.LogInformation("User action: login succeeded");
            _notice.Show(Loc.S("login_success"));
            // The refresh is awaited before navigating, so home opens only after it completes.
            await _catalogRefresh.RefreshAsync("post-login", true);
            _nav.NavigateTo("home");
        }
        else
        {
            // Only the result code is logged here, not the account or the password.
            _logger.LogInformation("User action: login failed (code={Code})", result.Code);
            ErrorMessage = result.Msg ?? Loc.S("login_err_failed");
        }
    }

    [RelayCommand]
    private async Task OtpLogin()
    {
        ErrorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(PhoneNumber) || string.IsNullOrWhiteSpace(OtpCode))
        {
            ErrorMessage = Loc.S("login_err_empty_phone_otp");
            return;
        }

        // Same flow as account login, but with no log entries for the attempt or its outcome.
        var result = await _session.LoginByOtpAsync(PhoneNumber, OtpCode);
        if (result.IsSuccess)
        {
            _notice.Show(Loc.S("login_success"));
            await _catalogRefresh.RefreshAsync("post-login-otp", true);
            _nav.NavigateTo("home");
        }
        else
        {
            ErrorMessage = result.Msg ?? Loc.S("login_err_failed");
        }
    }

    [RelayCommand]
    private async Task SendOtp()
    {
        // Ignores a second send while one is in flight; the flag is reset in finally even when the
        // call throws.
        if (IsSendingOtp)
        {
            return;
        }

        ErrorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(PhoneNumber))
        {
            ErrorMessage = Loc.S("login_err_empty_phone");
            return;
        }

        IsSendingOtp = true;
        try
        {
            var result = await _api.SendOtpAsync(PhoneNumber);
            // Success text reuses ErrorMessage; a failed result with a null Msg falls back to the
            // localized send-failed text.
            ErrorMessage = result.IsSuccess ? Loc.S("login_otp_sent") : result.Msg ?? Loc.S("login_otp_send_failed");
        }
        finally
        {
            IsSendingOtp = false;
        }
    }

    [RelayCommand]
    private void GoRegister() => _nav.NavigateTo("register");
}
