/*
 * Marks time-based decisions as suspect whenever the system clock changes, and tries to clear that
 * mark by re-running bootstrap. Start subscribes to the clock-change event. Each event sets the
 * suspect flag and launches a verify loop, and only one loop runs at a time. Any successful
 * VerifyNowAsync, whether from the loop or from another caller, clears the flag. If three attempts
 * fail while a non-member connection is up, the connection is dropped and a notice is shown.
 */
using System.Threading;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Timing;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MelmeVo.App.Services;

/// <summary> 监听系统时钟跳变（SystemEvents.TimeChanged：手动改对时/NTP/DST）。
/// 收到时间变更后，任何倒计时/计费边界都标记为「待核实」
/// （不直接使用本地计时器作为计费依据），并立刻后台重试联网核对。
/// 开启连接时门控（HomeViewModel）读取 IsSuspect：
/// 改时后从未核对成功前一律拒绝 VIP 连接（fail-closed），直到时间源可用。</summary>
public sealed class ClockChangeMonitor : IDisposable
{
    /// <summary>每轮重试次数。</summary>
    private const int VerifyAttempts = 3;

    /// <summary>重试间隔。</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(20);

    private readonly IAppBootstrap _bootstrap;
    private readonly IConnectionManager _conn;
    private readonly TimeStateService _timeState;
    private readonly INoticeService _notice;
    private readonly ILogger<ClockChangeMonitor> _logger;
    /// <summary>
    /// Written by the event handler and the verify code on other threads and read through
    /// IsSuspect, hence volatile.
    /// </summary>
    private volatile bool _suspect;
    /// <summary>
    /// Holds zero or one and is swapped with Interlocked, so a second clock change during a running
    /// loop does not start another loop.
    /// </summary>
    private int _loopRunning;
    private bool _started;

    public ClockChangeMonitor(IAppBootstrap bootstrap, IConnectionManager conn,
        TimeStateService timeState, INoticeService notice, ILogger<ClockChangeMonitor> logger)
    {
        _bootstrap = bootstrap;
        _conn = conn;
        _timeState = timeState;
        _notice = notice;
        _logger = logger;
    }

    /// <summary>时间源待核实（系统时钟变更发生且尚未联网重新核对成功）。
    /// 计费倒计时/续费等计算在此期间应视作「不可信」；开启门控拒绝 VIP 连接。</summary>
    public bool IsSuspect => _suspect;

    public void Start()
    {
        if (_started) return;
        _started = true;
        SystemEvents.TimeChanged += OnTimeChanged;
        _logger.LogInformation("Clock change monitor started");
    }

    /// <summary>注销事件监听。宿主关闭终止进程时一般无需调用，预留测试用。</summary>
    public void Dispose()
    {
        if (!_started) return;
        _started = false;
        SystemEvents.TimeChanged -= OnTimeChanged;
    }

    private void OnTimeChanged(object? sender, EventArgs e)
    {
        // The flag is set before the loop starts, so the gate sees suspect from the moment of the
        // change.
        _suspect = true;
        _logger.LogWarning("System time change detected (manual/NTP/DST), forcing server re-verification");
        _ = RunVerifyLoopAsync(); // 循环直到核实成功或耗尽重试后降级
    }

    /// <summary>立即重新核对（静默），成功则清除待核实标记。</summary>
    public async Task<bool> VerifyNowAsync()
    {
        bool ok;
        // A thrown exception counts the same as InitAsync returning false: the flag stays set.
        try { ok = await _bootstrap.InitAsync(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Clock re-verification: conf refresh threw");
            ok = false;
        }
        if (ok)
        {
            _suspect = false;
            _logger.LogInformation("Clock re-verification succeeded (gate re-evaluated against server time)");
        }
        return ok;
    }

    /// <summary>时钟变更后的（再）核实循环（时间源不可用时最多 3 次、间隔 20s）。
    /// 同一时刻只运行一个循环。
    /// 三次全失败且当前已连接、又无会员身份 → 主动断开 + Toast（fail-closed）；
    /// 否则保持待核实（下次任意成功重新核对即清除）。</summary>
    private async Task RunVerifyLoopAsync()
    {
        // If a loop is already running, this call returns at once and the running loop handles the
        // new change; the finally block resets the flag on every exit.
        if (Interlocked.Exchange(ref _loopRunning, 1) == 1) return;
        try
        {
            for (int attempt = 1; attempt <= VerifyAttempts; attempt++)
            {
                // Another caller may have verified in the meantime; in that case the loop stops
                // without further attempts.
                if (!_suspect) return;
                if (await VerifyNowAsync()) return;
                _logger.LogWarning("Clock re-verification attempt {N}/{Max} failed", attempt, VerifyAttempts);
                // Waits only between attempts, so three failures take two 20-second delays: about
                // 40 seconds plus the calls themselves.
                if (attempt < VerifyAttempts)
                    await Task.Delay(RetryDelay);
            }

            // Members keep their connection; the flag simply stays set until a later verification
            // succeeds.
            if (_conn.State == ConnectionState.Connected && !_timeState.IsMember())
            {
                _logger.LogWarning("Clock change unverified after {Max} attempts while free session active, disconnecting (fail-closed)", VerifyAttempts);
                _notice.Show(Localization.Loc.S("clock_suspect_disconnect"));
                try { await _conn.DisconnectAsync(); }
                catch (Exception ex) { _logger.LogWarning(ex, "Fail-closed disconnect after clock change failed"); }
            }
            else
            {
                _logger.LogWarning("Clock change unverified after {Max} attempts (no free session active), staying suspect", VerifyAttempts);
            }
        }
        finally { Interlocked.Exchange(ref _loopRunning, 0); }
    }

}
