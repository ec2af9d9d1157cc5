/*
 * Backs a password-change form. The Confirm command checks locally that all three fields are
 * filled and that the new password matches its confirmation. It then calls the API and either
 * returns to the account page or stays and shows an error. Back leaves without sending anything.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;

namespace MelmeVo.App.ViewModels;

public partial class ChangePasswordViewModel : ObservableObject
{
    private readonly INavigationService _nav;
    private readonly IApiClient _api;

    [ObservableProperty]
    private string _oldPassword = string.Empty;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    private string _message = string.Empty;

    public ChangePasswordViewModel(INavigationService nav, IApiClient api)
    {
        _nav = nav;
        _api = api;
    }

    [RelayCommand]
    private async Task Confirm()
    {
        Message = string.Empty;

        // Whitespace-only input counts as empty, so "  " in any field stops here before any
        // network call.
        if (string.IsNullOrWhiteSpace(OldPassword) || string.IsNullOrWhiteSpace(NewPassword) || string.IsNullOrWhiteSpace(ConfirmPassword))
        {
            Message = Loc.S("changepwd_err_incomplete");
            return;
        }

        // The comparison is ordinal, so "Abc" against "abc" counts as a mismatch.
        if (!string.Equals(NewPassword, ConfirmPassword, System.StringComparison.Ordinal))
        {
            Message = Loc.S("changepwd_err_mismatch");
            return;
        }

        var result = await _api.ChangePasswordAsync(OldPassword, NewPassword, ConfirmPassword);
        if (result.IsSuccess)
        {
            _nav.NavigateTo("account");
        }
        else
        {
            // The server's message is preferred. The localized fallback is used only when Msg is
            // null.
            Message = result.Msg ?? Loc.S("changepwd_err_failed");
        }
    }

    [RelayCommand]
    private void Back()
    {
        _nav.NavigateTo("account");
    }
}
