using System.Globalization;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelmeVo.App.Controls;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Common;
using MelmeVo.Core.Models;
using MelmeVo.Core.Timing;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.ViewModels;

/// <summary>Home page: connection control + remaining-time countdown.</summary>
public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// Frozen brushes are immutable and can be used from any thread. Being static, one instance is
    /// shared by every view model.
    /// </summary>
    private static readonly Brush ConnectedBrush = CreateFrozen(Color.FromRgb(0x27, 0xAE, 0x60));
    private static readonly Brush DisconnectedBrush = Brushes.Red;

    private static SolidColorBrush CreateFrozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private readonly INavigationService _nav;
    private readonly IMemberSession _session;
    private readonly IConnectionManager _conn;
    private readonly ISelectedLineService _selected;
    private readonly IApiClient _api;
    private readonly IRouteMode _mode;
    private readonly TimeStateService _timeState;
    private readonly HomeTimeCoordinator _coord;
    private readonly IAppBootstrap _bootstrap;
    private readonly IDiagnostics _diag;
    private readonly ClockChangeMonitor _clockMonitor;
    private readonly IClockGuardState _clockGuard;
    private readonly ILogger<HomeViewModel> _logger;
    private readonly DispatcherTimer _timer;
    /// <summary>Home is the active page and wants countdown updates.</summary>
    private bool _pageVisible;
    private bool _budgetLockPending;
    private bool _flowBusy;

    private readonly ReferralPromotionService? _referrals;
    private readonly RecommendationStateCoordinator? _recommendations;
    /// <summary>
    /// One-shot guard: <see cref="Tick"/> itself already decides when the countdown has
    /// crossed the zero boundary (<see cref="TimeStateService.ComputeDisplay"/>), so the
    /// ticker is only used to trigger the actual disconnect once per uninterrupted
    /// connection session, never to recompute expiry on its own. Reset when the
    /// connection leaves <see cref="ConnectionState.Connected"/>.
    /// </summary>
    private bool _autoDisconnectRequested;

    public HomeViewModel(
        INavigationService nav,
        IMemberSession session,
        IConnectionManager conn,
        ISelectedLineService selected,
        IApiClient api,
        IRouteMode mode,
        TimeStateService timeState,
        HomeTimeCoordinator coord,
        IAppBootstrap bootstrap,
        IDiagnostics diag,
        ClockChangeMonitor clockMonitor,
        IClockGuardState clockGuard,
        ILogger<HomeViewModel> logger,
        ReferralPromotionService? referrals = null,
        RecommendationStateCoordinator? recommendations = null)
    {
        _nav = nav;
        _session = session;
        _conn = conn;
        _selected = selected;
        _api = api;
        _mode = mode;
        _timeState = timeState;
        _coord = coord;
        _bootstrap = bootstrap;
        _diag = diag;
        _clockMonitor = clockMonitor;
        _clockGuard = clockGuard;
        _logger = logger;
        _referrals = referrals;
        _recommendations = recommendations;
        // A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so Tick
        // runs on the UI thread.
        _timer = new DispatcherTimer { Interval = AppConst.TickInterval };
        _timer.Tick += (_, _) => Tick();

        _conn.StateChanged += OnConnectionStateChanged;
        // Session changes may arrive off the UI thread. Dispatch marshals them so State and
        // Display are only written on the UI thread.
        _session.Changed += _ => Dispatch(Tick);
        _selected.Changed += RefreshSelectedLine;
        // On a language change, the status text and line name are rebuilt from the new strings.
        // The colour does not depend on language.
        Loc.Instance.PropertyChanged += (_, _) => Dispatch(() =>
        {
            ConnectionStatusText = StatusTextFor(State);
            RefreshSelectedLine();
            OnPropertyChanged(nameof(TimeText));
        });

        // State must be read before ApplyStatus and Tick, because both depend on the current
        // connection state.
        State = _conn.State;
        RefreshSelectedLine();
        ApplyStatus(State);
        Tick();

        // Cold start with an already-elapsed budget while connected:
        // disconnect once instead of letting the countdown draw a negative duration. Tick has
        // usually started that disconnect already; the one-shot guard keeps it to one.
        if (State == ConnectionState.Connected)
        {
            _timeState.ComputeDisplay(true, out var expired);
            if (expired && !_autoDisconnectRequested)
            {
                _autoDisconnectRequested = true;
                _ = AutoDisconnectAsync();
            }
        }
    }

    public void StartCountdown()
    {
        _pageVisible = true;
        UpdateTimerRunning();
        // Throttled: the app no longer negotiates on every page open.
        _ = _bootstrap.RefreshIfStaleAsync(AppConst.ConfRefreshInterval);
    }
    public void StopCountdown() { _pageVisible = false; UpdateTimerRunning(); }

    private const int FreeLineId = 0;

    private void UpdateTimerRunning()
    {
        // The timer keeps running while connected or connecting even if Home is hidden, so expiry
        // is still caught. Example: page hidden while connected keeps it running; page hidden
        // while disconnected stops it.
        bool need = _pageVisible || State == ConnectionState.Connected || State == ConnectionState.Connecting;
        // Ticks once at start so the display does not wait a full interval.
        if (need && !_timer.IsEnabled) { _timer.Start(); Tick(); }
        else if (!need && _timer.IsEnabled) _timer.Stop();
    }

    private void Tick()
    {
        var d = _timeState.ComputeDisplay(State == ConnectionState.Connected, out var expired);
        if (expired && !_budgetLockPending && !_autoDisconnectRequested)
        {
            // Countdown just crossed zero: the budget is exhausted, so stop the
            // active connection exactly once for this connection session.
            _autoDisconnectRequested = true;
            _ = AutoDisconnectAsync();
        }
        // Display is assigned only when the value differs from the last one, so an unchanged
        // countdown does not raise PropertyChanged every tick.
        if (d != _lastDisplay)
        {
            _lastDisplay = d;
            Display = d;
        }
    }

    /// <summary>Disconnect on expiry; clears the one-shot guard only if the request
    /// itself fails, so a later legitimate reconnect can expire again.</summary>
    private async Task AutoDisconnectAsync()
    {
        try
        {
            await _conn.DisconnectAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auto disconnect on countdown expiry failed");
            // The guard is only touched on the UI thread. Clearing it lets the next Tick retry the
            // disconnect.
            Dispatch(() => _autoDisconnectRequested = false);
        }
    }

    /// <summary>
    /// Sentinel chosen so the first computed display never compares equal and is always published.
    /// </summary>
    private TimeDisplay _lastDisplay = new(TimeDisplayMode.Message, long.MinValue, "__init__");
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TimeText))] private TimeDisplay _display;

    /// <summary> Display in words: the expiry date, the countdown, or the tip (naming the tier for members). </summary>
    public string TimeText => Display.Mode switch
    {
        TimeDisplayMode.ExpiryDate => string.Format(CultureInfo.CurrentCulture, Loc.S("home_time_expiry"), TimeFormat.ExpiryDate(Display.Value)),
        TimeDisplayMode.Countdown => TimeFormat.SecondsToHms(Display.Value),
        _ => string.Format(CultureInfo.CurrentCulture, Loc.S(Display.Message), Loc.S(Display.Value == (int)MemberLevel.Svip ? "level_svip" : "level_vip")),
    };

    [ObservableProperty] private string _homeLineFlagImage = "/Resources/flag_0.png";
    [ObservableProperty] private string _homeLineName = Loc.S("home_free_line");
    [ObservableProperty] private string _connectionStatusText = Loc.S("home_status_disconnected");
    [ObservableProperty] private Brush _connectionStatusColor = DisconnectedBrush;
    [ObservableProperty] private ConnectionState _state;

    public event Action<ConnectionState>? ViewStateChanged;

    /// <summary>
    /// Admission gate for a Home connect/revalidate flow. Reentrant calls (rapid
    /// clicks, a focus/network refresh racing the countdown auto-connect, or a call
    /// landing mid state transition) are ignored while a flow is already in flight,
    /// then the button re-enables once this flow's awaits settle.
    /// </summary>
    public async Task ToggleConnectAsync()
    {
        if (!TryEnterFlow()) return;
        try
        {
            await ToggleConnectCoreAsync();
        }
        finally
        {
            // The gate is released in finally, so an exception or early return never leaves both
            // flows locked out. Connect and claim share this one flag, so they never overlap.
            _flowBusy = false;
            if (_referrals != null)
            {
                _referrals.InteractionBusy = false;
                _referrals.Opportunity();
            }
        }
    }

    private bool TryEnterFlow()
    {
        // A new flow is also refused during a state transition, not only while another flow runs.
        if (_flowBusy || State == ConnectionState.Connecting || State == ConnectionState.Disconnecting) return false;
        _flowBusy = true;
        if (_referrals != null) _referrals.InteractionBusy = true;
        return true;
    }

    /// <summary>
    /// Resumes an interrupted recommendation apply before any connect or claim work.
    /// Shared by <see cref="ToggleConnectCoreAsync"/> and
    /// <see cref="ClaimDailyRewardCoreAsync"/>; never throws, reports a failure to the
    /// user and returns false instead.
    /// </summary>
    private bool RecoverRecommendation()
    {
        try
        {
            // With no recommendation coordinator there is nothing to resume, and this counts as
            // success.
            _recommendations?.Recover();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pending recommendation recovery failed");
            AppDialog.Show(Loc.S("persistence_error"), Loc.S("common_tip"));
            return false;
        }
    }

    private async Task ToggleConnectCoreAsync()
    {
        if (!RecoverRecommendation()) return;
        if (_clockMonitor.IsSuspect)
        {
            // User clicked connect before the clock was re-verified - verify against
            // the server time right now instead of evaluating admission against a stale guard flag.
            _logger.LogInformation("Connect requested while clock unverified, re-verifying against server first");
            await _clockMonitor.VerifyNowAsync();
            // If the clock is still off after verification, the connect is dropped without a
            // dialog here.
            if (_clockGuard.IsClockOff) return;
        }
        // Refresh identity/membership first so admission uses the latest state.
        // Never blocks connection if the refresh itself fails (best effort).
        if (_session.IsLoggedIn)
        {
            // Every exception is swallowed and no cancellation token is passed, so a slow refresh
            // delays admission but never fails it.
            try { await _session.RefreshAsync(default); } catch { }
        }

        // This only reports whether some network interface is up, not whether the internet is
        // reachable.
        bool hasNet = NetworkInterface.GetIsNetworkAvailable();
        bool vpnRunning = State == ConnectionState.Connected;
        var action = _coord.DecideConnect(hasNet, vpnRunning);
        switch (action)
        {
            case ConnectAction.NoNetwork:
                AppDialog.Show(Loc.S("home_no_network"), Loc.S("common_tip"));
                break;
            case ConnectAction.StopVpn:
                _logger.LogInformation("User action: disconnect requested");
                await _conn.DisconnectAsync();
                break;
            case ConnectAction.VipExpired:
                if (AppDialog.Confirm(Loc.S("home_vip_expired"), Loc.S("common_tip"), Loc.S("dialog_renew"), Loc.S("common_cancel")))
                    _nav.NavigateTo("subscription");
                break;
            case ConnectAction.SvipExpired:
                if (AppDialog.Confirm(Loc.S("home_svip_expired"), Loc.S("common_tip"), Loc.S("dialog_renew"), Loc.S("common_cancel")))
                    _nav.NavigateTo("subscription");
                break;
            case ConnectAction.NeedDailyReward:
                if (AppDialog.Confirm(Loc.S("home_need_daily_reward"), Loc.S("common_tip"), Loc.S("dialog_go_daily"), Loc.S("common_cancel")))
                    await ClaimDailyRewardCoreAsync();
                break;
            case ConnectAction.NeedUpgrade:
                var chosen = AppDialog.Choose(Loc.S("home_need_upgrade"), Loc.S("dialog_upgrade"), Loc.S("dialog_share"));
                // Choose returns null when the dialog is dismissed; nothing happens in that case.
                if (chosen == true) _nav.NavigateTo("subscription");
                else if (chosen == false) _nav.NavigateTo("share");
                break;
            case ConnectAction.StartWithLock:
                await StartVpnAsync(lockBudget: true);
                break;
            case ConnectAction.StartOnly:
                await StartVpnAsync(lockBudget: false);
                break;
        }
    }

    /// <summary>
    /// Connects the selected line, or the free line when none is picked. With lockBudget the day's
    /// free time is locked once connected; until then the countdown still reads as used up, so the
    /// pending flag keeps Tick from cutting the new connection.
    /// </summary>
    private async Task StartVpnAsync(bool lockBudget)
    {
        var lineId = _selected.LineId ?? FreeLineId;
        _logger.LogInformation("User action: connect line {LineId} (lockBudget={LockBudget})", lineId, lockBudget);
        _budgetLockPending = lockBudget;
        bool connected;
        try
        {
            connected = await _conn.ConnectAsync(lineId);
            if (connected && lockBudget) _coord.SetLocalEndTime(_timeState.CurrentDay());
        }
        finally
        {
            _budgetLockPending = false;
        }
        Tick();
        if (!connected) ReportConnectFailure(lineId);
    }

    /// <summary>
    /// Smart or global routing. Refused while a flow or a transition runs; a running connection is
    /// made again so the engine takes the new mode.
    /// </summary>
    public async Task<bool> SwitchModeAsync(bool global)
    {
        if (!TryEnterFlow()) return false;
        try
        {
            _logger.LogInformation("User action: route mode -> {Mode}", global ? "global" : "smart");
            _mode.Set(global);
            if (State == ConnectionState.Connected && _conn.CurrentLineId is int lineId)
            {
                await _conn.DisconnectAsync();
                if (!await _conn.ConnectAsync(lineId)) ReportConnectFailure(lineId);
            }
            return true;
        }
        finally
        {
            _flowBusy = false;
            if (_referrals != null) _referrals.InteractionBusy = false;
        }
    }

    private void ReportConnectFailure(int lineId)
    {
        var stage = _conn.LastFailure?.Stage ?? ConnectFailureStage.Internal;
        _logger.LogWarning("Connect to line {LineId} failed at {Stage}: {Error}", lineId, stage, _conn.LastError);
        TriggerAutoDiagnosis(lineId);
        AppDialog.Show(Loc.S(FailureMessageKey(stage)), Loc.S("common_tip"));
    }

    /// <summary>
    /// Runs a background connectivity diagnosis for the given line; failures are only logged.
    /// </summary>
    private void TriggerAutoDiagnosis(int lineId)
    {
        _ = Task.Run(async () =>
        {
            try { await _diag.DiagnoseConnectivityAsync(lineId); }
            catch (Exception ex) { _logger.LogWarning(ex, "Auto diagnosis failed"); }
        });
    }

    /// <summary>
    /// Any stage not listed falls back to the internal-failure message.
    /// </summary>
    private static string FailureMessageKey(ConnectFailureStage stage) => stage switch
    {
        ConnectFailureStage.NodeInfoFetch => "conn_fail_nodeinfo",
        ConnectFailureStage.CoreStart => "conn_fail_core",
        ConnectFailureStage.LocalPortBlocked => "conn_fail_localport",
        ConnectFailureStage.TunStart => "conn_fail_tun",
        ConnectFailureStage.WatchdogGaveUp => "conn_fail_watchdog",
        _ => "conn_fail_internal",
    };

    /// <summary>
    /// Daily reward claim: members get a hint, everyone else receives free time
    /// that feeds the countdown.
    /// </summary>
    public async Task ClaimDailyRewardAsync()
    {
        if (!TryEnterFlow()) return;
        try
        {
            await ClaimDailyRewardCoreAsync();
        }
        finally
        {
            _flowBusy = false;
            if (_referrals != null)
            {
                _referrals.InteractionBusy = false;
                _referrals.Opportunity();
            }
        }
    }

    private async Task ClaimDailyRewardCoreAsync()
    {
        if (!RecoverRecommendation()) return;
        switch (_coord.DecideDailyReward())
        {
            case DailyRewardGate.AlreadyVip:
                AppDialog.Show(Loc.S("reward_already_vip"), Loc.S("common_tip"));
                return;
            case DailyRewardGate.AlreadySvip:
                AppDialog.Show(Loc.S("reward_already_svip"), Loc.S("common_tip"));
                return;
            case DailyRewardGate.AlreadyClaimedToday:
                AppDialog.Show(Loc.S("reward_already_today"), Loc.S("common_tip"));
                return;
        }

        long intervalSec;
        try
        {
            var rsp = await _api.ClaimDailyRewardAsync();
            if (!rsp.IsSuccess)
            {
                AppDialog.Show(string.IsNullOrWhiteSpace(rsp.Msg) ? Loc.S("home_reward_failed") : rsp.Msg, Loc.S("common_tip"));
                return;
            }
            // A missing or unparsable interval becomes 0, which still goes through
            // ApplyDailyReward and then shows the "reward_none" message.
            intervalSec = ParseInterval(rsp.Data?.Interval);
        }
        catch
        {
            AppDialog.Show(Loc.S("home_network_error"), Loc.S("common_tip"));
            return;
        }

        // The same value feeds both the usability check and the apply, so both see one moment.
        long day = _timeState.CurrentDay();
        // Checked BEFORE ApplyDailyReward so the prompt text can tell the user
        // whether they can connect immediately.
        bool canUseNow = _timeState.IsCountdownTime(day);
        _coord.ApplyDailyReward(day, intervalSec);
        // Ticks so the countdown shows the granted time before any dialog blocks.
        Tick();

        if (intervalSec == 0)
        {
            AppDialog.Show(Loc.S("reward_none"), Loc.S("common_tip"));
            return;
        }

        // Already connected: the running connection stays as it is -> single read-only hint.
        if (State == ConnectionState.Connected)
        {
            AppDialog.Show(string.Format(CultureInfo.CurrentCulture, Loc.S("reward_got"), FormatDuration(intervalSec)), Loc.S("common_tip"), Loc.S("dialog_got_it"));
            return;
        }

        // Prompt text depends on whether the freshly granted time is
        // immediately usable at this moment.
        string promptKey = canUseNow ? "reward_got_use_now" : "reward_got";
        // The cancel label matches the prompt: plain cancel when usable now, "later" otherwise.
        string noText = canUseNow ? Loc.S("common_cancel") : Loc.S("upgrade_later");
        var choice = AppDialog.Confirm(string.Format(CultureInfo.CurrentCulture, Loc.S(promptKey), FormatDuration(intervalSec)), Loc.S("common_tip"), Loc.S("dialog_use_now"), noText);
        if (choice)
            await ToggleConnectCoreAsync();
    }

    /// <summary>Parses the granted interval in seconds; 0 when missing or invalid.</summary>
    private static long ParseInterval(string? interval) =>
        long.TryParse(interval, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>Hours/minutes (seconds under a minute) for the daily-reward prompt and hint.</summary>
    private static string FormatDuration(long seconds)
    {
        // Seconds are shown only below one minute. For example, 3725 gives 1h2m, 3600 gives 1h, 45
        // gives 45s. Zero or negative shows 0 minutes.
        if (seconds <= 0) return "0" + Loc.S("unit_minute");

        long h = seconds / 3600;
        long m = (seconds % 3600) / 60;
        long s = seconds % 60;

        var sb = new StringBuilder();
        if (h > 0) sb.Append(h).Append(Loc.S("unit_hour"));
        if (m > 0) sb.Append(m).Append(Loc.S("unit_minute"));
        if (h == 0 && m == 0) sb.Append(s).Append(Loc.S("unit_second"));
        return sb.ToString();
    }

    [RelayCommand]
    private void GoLine() => _nav.NavigateTo("line");

    public bool IsGlobalMode => _mode.IsGlobal;

    private void RefreshSelectedLine() => Dispatch(() =>
    {
        // An empty line name falls back to the free-line label.
        HomeLineName = string.IsNullOrEmpty(_selected.Name) ? Loc.S("home_free_line") : _selected.Name;
        HomeLineFlagImage = LineItemViewModel.ResolveFlagImage(_selected.IconId);
    });

    private void OnConnectionStateChanged(ConnectionState s) => Dispatch(() =>
    {
        State = s;
        // Leaving Connected re-arms the one-shot guard, so a later session can expire and
        // auto-disconnect again.
        if (s != ConnectionState.Connected)
            _autoDisconnectRequested = false;
        ApplyStatus(s);
        UpdateTimerRunning();
        // Ticks after State is updated so the display uses the new connected flag.
        Tick();
        // Raised on the UI thread, after all bound properties reflect the new state.
        ViewStateChanged?.Invoke(s);
    });

    private void ApplyStatus(ConnectionState s)
    {
        ConnectionStatusText = StatusTextFor(s);
        ConnectionStatusColor = s == ConnectionState.Connected ? ConnectedBrush : DisconnectedBrush;
    }

    private static string StatusTextFor(ConnectionState s) => s switch
    {
        ConnectionState.Connecting => Loc.S("home_status_connecting"),
        ConnectionState.Connected => Loc.S("home_status_connected"),
        ConnectionState.Disconnecting => Loc.S("home_status_disconnecting"),
        ConnectionState.Error => Loc.S("home_status_failed"),
        _ => Loc.S("home_status_disconnected"),
    };

    private static void Dispatch(Action action)
    {
        var app = Application.Current;
        // With no Application (for example during shutdown or outside WPF) the action runs inline.
        // Invoke is synchronous, so the calling thread waits for the UI thread.
        if (app is null || app.Dispatcher.CheckAccess()) action();
        else app.Dispatcher.Invoke(action);
    }
}
