/*
 * Drives account deletion. Submit needs a non-blank password and an explicit dialog confirmation
 * before it calls the API. On success it disconnects and clears the selected line, this account's
 * local promotion data and the session, then refreshes the catalog and opens login. The session
 * generation is captured before the API call and rechecked after each await that comes before
 * cleanup. This way a result that arrives after a logout or re-login changes nothing. On failure
 * the user stays on the page and sees the server message or a fallback.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Timing;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.ViewModels;

public partial class DeleteAccountViewModel : ObservableObject
{
    private readonly INavigationService _nav;
    private readonly IApiClient _api;
    private readonly IMemberSession _session;
    private readonly IConnectionManager _conn;
    private readonly ISelectedLineService _selected;
    private readonly ICatalogRefreshService _catalogRefresh;
    private readonly ILogger<DeleteAccountViewModel> _logger;
    /// <summary>
    /// Optional. When it is null, the promotion purge is skipped.
    /// </summary>
    private readonly PromotionCoordinator? _promotion;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _isPasswordEmpty = true;

    [ObservableProperty]
    private string _message = string.Empty;

    public DeleteAccountViewModel(
        INavigationService nav,
        IApiClient api,
        IMemberSession session,
        IConnectionManager conn,
        ISelectedLineService selected,
        ICatalogRefreshService catalogRefresh,
        ILogger<DeleteAccountViewModel> logger,
        PromotionCoordinator? promotion = null)
    {
        _nav = nav;
        _api = api;
        _session = session;
        _conn = conn;
        _selected = selected;
        _catalogRefresh = catalogRefresh;
        _logger = logger;
        _promotion = promotion;
    }

    [RelayCommand]
    private async Task Submit()
    {
        Message = string.Empty;

        if (string.IsNullOrWhiteSpace(Password))
        {
            Message = Loc.S("deleteacct_enter_password");
            return;
        }

        // If the user declines the dialog, the method returns with no message and no API call.
        if (!Controls.AppDialog.Confirm(
            Loc.S("deleteacct_confirm_msg"),
            Loc.S("deleteacct_title")))
        {
            return;
        }

        // Capture the session generation at submit time. The API call can
        // return after the user has logged out and possibly logged back in,
        // so only an epoch comparison tells whether this result still applies.
        var capturedGen = _session.Generation;
        // Captured together with the generation so the purge below targets the account whose
        // deletion was requested.
        var capturedMe = _session.Current;

        var result = await _api.DeleteAccountAsync(Password);

        if (capturedGen != _session.Generation)
        {
            // Auth epoch advanced; a newer session owns the nav stack.
            return;
        }

        if (result.IsSuccess)
        {
            _logger.LogInformation("User action: account deleted, cleaning up session");
            try
            {
                // Disconnect failures are swallowed so that, once the server has deleted the
                // account, a broken connection cannot stop the local cleanup.
                await _conn.DisconnectAsync();
            }
            catch { }

            // Checked again because DisconnectAsync also awaited, and the session may have changed
            // while it ran.
            if (capturedGen != _session.Generation)
            {
                return;
            }

            _selected.Clear();
            // Purge local promotion data owned by this account so no residue
            // survives on disk.
            if (capturedMe is not null)
            {
                _promotion?.Delete(capturedMe);
            }
            // Selection and promotion data are cleared before logout, and the catalog is refreshed
            // after it. Navigation to login comes last.
            await _session.LogoutAsync();
            await _catalogRefresh.RefreshAsync("post-account-delete");
            _nav.NavigateTo("login");
        }
        else
        {
            // As in the password form, a null Msg falls back to the localized failure text.
            Message = result.Msg ?? Loc.S("deleteacct_err_failed");
        }
    }

    [RelayCommand]
    private void Back()
    {
        _nav.NavigateTo("account");
    }
}
