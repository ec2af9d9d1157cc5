/*
 * Hosted service that periodically re-runs the member session refresh and the app bootstrap on two
 * independent timers. Both timers are created in StartAsync and first fire one interval later, not
 * immediately. StopAsync pauses them and Dispose releases them.
 */
using MelmeVo.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.Services;

/// <summary> 后台定时刷新服务（IHostedService），5 分钟定时调度：
/// - 会员状态校验：每 5 分钟刷新会员会话
/// - 最新配置信息：每 5 分钟强制刷新配置</summary>
internal sealed class BackgroundRefreshService : IHostedService, IDisposable
{
    private static readonly TimeSpan MemberInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ConfInterval = TimeSpan.FromMinutes(5);

    private readonly IMemberSession _session;
    private readonly IAppBootstrap _bootstrap;
    private readonly ILogger<BackgroundRefreshService> _logger;
    private Timer? _memberTimer;
    private Timer? _confTimer;

    public BackgroundRefreshService(
        IMemberSession session,
        IAppBootstrap bootstrap,
        ILogger<BackgroundRefreshService> logger)
    {
        _session = session;
        _bootstrap = bootstrap;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The due time equals the period, so the first refresh happens five minutes after start.
        // The timer does not wait for the awaited work, so a refresh slower than the interval can
        // overlap the next one.
        _memberTimer = new Timer(
            async _ => await SafeRun(() => _session.RefreshAsync(), "member refresh"),
            null, MemberInterval, MemberInterval);

        _confTimer = new Timer(
            async _ => await SafeRun(() => _bootstrap.InitAsync(), "config refresh"),
            null, ConfInterval, ConfInterval);

        return Task.CompletedTask;
    }

    /// <summary>防御包装：Timer 回调里的异常若逃出，会让整个 IHostedService 崩溃。
    /// 这里吞掉并记录所有 Exception。</summary>
    private async Task SafeRun(Func<Task> action, string what)
    {
        try { await action(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Background {What} failed", what);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Setting both times to Infinite pauses the timers without disposing them; Dispose frees
        // them later.
        _memberTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _confTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _memberTimer?.Dispose();
        _confTimer?.Dispose();
    }
}
