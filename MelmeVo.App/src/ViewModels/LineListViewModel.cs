using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MelmeVo.App.Controls;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.ViewModels;

/// <summary>
/// VIP/SVIP node list. Selecting a line requires login first (with a
/// jump-to-login affordance), a line with Tips is blocked by a maintenance
/// dialog, otherwise a confirmation dialog runs; the switch goes through
/// IConnectionManager (disconnect → connect) and occupies the view until the
/// connect returns, while the optimistic selection rolls back on failure.
/// </summary>
public partial class LineListViewModel : ObservableObject
{
    /// <summary>Membership tier values.</summary>
    private const int TierVip = 2;
    private const int TierSvip = 3;

    private readonly ILineRepository _lines;
    private readonly ISelectedLineService _selected;
    private readonly IMemberSession _session;
    private readonly IConnectionManager _conn;
    private readonly INavigationService _nav;
    private readonly INoticeService _notice;

    private LineCatalog? _catalog;
    /// <summary>
    /// Set for the whole selection flow, through the result dialog. While set, tab switches and
    /// further selections are ignored.
    /// </summary>
    private bool _processing;

    /// <summary>
    /// Dialog hooks; default to the real dialogs.
    /// </summary>
    internal Func<string, string, string, string, bool> ConfirmDialog { get; set; } = AppDialog.Confirm;
    internal Action<string, string, string> ShowDialog { get; set; } = AppDialog.Show;

    /// <summary>
    /// Occupies the view while the switch runs.
    /// </summary>
    [ObservableProperty]
    private bool _isConnectingLine;

    /// <summary>
    /// Last known selected line per tier.
    /// </summary>
    private int? _selectedVipLineId;
    private int? _selectedSvipLineId;

    public LoadState LoadState { get; } = new();

    [ObservableProperty]
    private bool _isVipSelected = true;

    [ObservableProperty]
    private bool _isSvipSelected;

    public ObservableCollection<LineItemViewModel> Lines { get; } = new();

    public LineListViewModel(
        ILineRepository lines,
        ISelectedLineService selected,
        IMemberSession session,
        IConnectionManager conn,
        INavigationService nav,
        INoticeService notice)
    {
        _lines = lines;
        _selected = selected;
        _session = session;
        _conn = conn;
        _nav = nav;
        _notice = notice;

        // The count handed to LoadState covers both tiers, not just the visible tab.
        LoadState.Bind(FetchAsync);

        // Seed the remembered selection from any previously persisted pick,
        // mapping it to its tier so the active tab is preselected on first open.
        if (_selected.LineId is int sid)
        {
            // Any tier other than SVIP, including unknown values, lands on the default VIP tab.
            if (_selected.MembershipTier == TierSvip)
            {
                _selectedSvipLineId = sid;
                IsVipSelected = false;
                IsSvipSelected = true;
            }
            else
            {
                _selectedVipLineId = sid;
            }
        }
    }

    private async Task<int> FetchAsync(bool forceRefresh)
    {
        var result = await _lines.GetLinesAsync(forceRefresh);
        if (!result.IsSuccess || result.Data is null)
        {
            // On failure or null data the previous catalog is kept and the current rows stay as
            // they were.
            throw new ApiFailure(ApiErrorText.For(result));
        }

        _catalog = result.Data;
        RefreshLines();
        return _catalog.Vip.Count + _catalog.Svip.Count;
    }

    public void SwitchToVip()
    {
        if (_processing)
        {
            return;
        }

        IsVipSelected = true;
        IsSvipSelected = false;
        RefreshLines();
    }

    public void SwitchToSvip()
    {
        if (_processing)
        {
            return;
        }

        IsVipSelected = false;
        IsSvipSelected = true;
        RefreshLines();
    }

    /// <summary>
    /// Login → Tips (blocks and returns) → confirm → connect.
    /// </summary>
    public async Task SelectAsync(LineItemViewModel? item)
    {
        if (item is null || _processing)
        {
            return;
        }

        if (!_session.IsLoggedIn)
        {
            // Offer a jump to login.
            if (ConfirmDialog(Loc.S("line_login_required"), Loc.S("common_tip"), Loc.S("dialog_login"), Loc.S("common_cancel")))
            {
                _nav.NavigateTo("login");
            }

            return;
        }

        if (!string.IsNullOrWhiteSpace(item.Tips))
        {
            ShowDialog(item.Tips, Loc.S("common_tip"), Loc.S("dialog_got_it"));
            return;
        }

        if (!ConfirmDialog(string.Format(CultureInfo.CurrentCulture, Loc.S("line_select_confirm_fmt"), item.Name), Loc.S("common_tip"), Loc.S("dialog_switch"), Loc.S("common_cancel")))
        {
            return;
        }

        _processing = true;
        IsConnectingLine = true;
        // Captured before the await so the tier persisted later matches the tab the pick was made
        // on. Tab switching is blocked meanwhile by _processing.
        var tier = IsVipSelected ? TierVip : TierSvip;
        // Remembered so we can roll back the optimistic selection if the
        // connection never completes.
        var prevVip = _selectedVipLineId;
        var prevSvip = _selectedSvipLineId;
        string? error = null;
        bool connected = false;
        try
        {
            // Optimistic selection.
            if (IsVipSelected)
            {
                // Only the visible tier's remembered id changes. The other tier keeps its own
                // pick.
                _selectedVipLineId = item.Id;
            }
            else
            {
                _selectedSvipLineId = item.Id;
            }

            MarkSelected(item.Id);

            // Disconnect first when connected or connecting, then connect off the
            // UI thread; the outcome is awaited before any other state changes.
            connected = await Task.Run(async () =>
            {
                // Connecting also counts, so an in-flight attempt is torn down before the new line
                // is connected.
                if (_conn.State is ConnectionState.Connected or ConnectionState.Connecting)
                {
                    await _conn.DisconnectAsync().ConfigureAwait(false);
                }

                return await _conn.ConnectAsync(item.Id).ConfigureAwait(false);
            });
            if (!connected)
            {
                var lastError = _conn.LastError;
                // A blank LastError falls back to the generic localized failure text.
                error = string.IsNullOrWhiteSpace(lastError) ? Loc.S("line_select_failed") : lastError;
            }
        }
        catch (Exception)
        {
            // An exception leaves connected false, so the finally block still rolls the selection
            // back.
            error = Loc.S("line_select_failed");
        }
        finally
        {
            if (!connected)
            {
                // Roll back so the row no longer shows as selected.
                _selectedVipLineId = prevVip;
                _selectedSvipLineId = prevSvip;
                // Only the visible rows need re-marking. The other tab is rebuilt from the
                // restored fields the next time RefreshLines runs.
                MarkSelected(IsVipSelected ? prevVip : prevSvip);
            }

            // Cleared before any result dialog, while _processing stays set until the dialog and
            // persistence below are done.
            IsConnectingLine = false;
        }

        try
        {
            if (!connected)
            {
                ShowDialog(error ?? Loc.S("line_select_failed"), Loc.S("common_tip"), null);
                return;
            }

            // Persisted only after a successful connect, so a failed switch never overwrites the
            // stored pick.
            _selected.Set(item.Id, item.Name, item.IconId, tier);
            _notice.Show(string.Format(CultureInfo.CurrentCulture, Loc.S("line_select_success"), item.Name));
        }
        finally
        {
            _processing = false;
        }
    }

    private void RefreshLines()
    {
        // Rows are always rebuilt from scratch, and their checkmarks come from the remembered id
        // of the current tier. Before the first successful fetch the list stays empty.
        Lines.Clear();
        var source = IsVipSelected ? _catalog?.Vip : _catalog?.Svip;
        int? selectedId = IsVipSelected ? _selectedVipLineId : _selectedSvipLineId;

        if (source is null)
        {
            return;
        }

        foreach (var line in source)
        {
            var item = new LineItemViewModel(line)
            {
                IsSelected = selectedId.HasValue && line.Id == selectedId.Value,
            };
            Lines.Add(item);
        }
    }

    private void MarkSelected(int? lineId)
    {
        foreach (var item in Lines)
        {
            // A null id clears every row. A matching id marks at most one row per tab unless ids
            // repeat.
            item.IsSelected = lineId.HasValue && item.Id == lineId.Value;
        }
    }
}
