using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Timing;

namespace MelmeVo.Infrastructure;

/// <summary>
/// Reads the system configuration and hands each part to its owner: links, the clock guard (the
/// server's time against this machine's), the upgrade offer and the promotion panel model.
/// </summary>
public sealed class AppBootstrap : IAppBootstrap
{
    private readonly IApiClient _api;
    private readonly IAppLinks _links;
    private readonly IClockGuardState _clock;
    private readonly IUpgradeNotifier _upgrade;
    private readonly BusinessEvents _events;
    private readonly TimeProvider _time;
    private readonly ServerTimeGuard _guard;
    private DateTimeOffset? _lastSuccess;

    public AppBootstrap(IApiClient api, IAppLinks links, IClockGuardState clock, IUpgradeNotifier upgrade,
        BusinessEvents events, TimeProvider time)
    {
        _api = api;
        _links = links;
        _clock = clock;
        _upgrade = upgrade;
        _events = events;
        _time = time;
        _guard = new ServerTimeGuard(time);
    }

    /// <summary>
    /// Returns false when the request fails or carries no data. Nothing is updated then and the
    /// last-success time is kept, so RefreshIfStaleAsync tries again on its next call.
    /// </summary>
    public async Task<bool> InitAsync(CancellationToken ct = default)
    {
        var r = await _api.GetSystemConfAsync(ct);
        if (!r.IsSuccess || r.Data is not { } conf) return false;
        _links.Update(conf.MenuHomeUrl ?? string.Empty, conf.MenuHelpUrl ?? string.Empty, conf.ShareUrl ?? string.Empty);
        var clockOff = _guard.IsGapTooLarge(conf.ServerTime);
        _clock.Report(clockOff, _guard.TimeGapSeconds(conf.ServerTime));
        // An UpgradeModel of zero publishes nothing.
        if (conf.UpgradeModel != 0)
            _upgrade.Publish(new UpgradeInfo(conf.UpgradeModel, conf.UpgradeTips ?? string.Empty, conf.UpgradeAction ?? string.Empty));
        _events.PublishPromotion(conf.PromotionPanelModel);
        // This is set only after every part has been handed out.
        _lastSuccess = _time.GetUtcNow();
        return true;
    }

    /// <summary>
    /// Reloads when no load has succeeded yet, or when the last one is at least maxAge old. With
    /// maxAge 10 minutes and a success 9 minutes ago, it returns at once.
    /// </summary>
    public Task RefreshIfStaleAsync(TimeSpan maxAge, CancellationToken ct = default)
        => _lastSuccess is { } last && _time.GetUtcNow() - last < maxAge ? Task.CompletedTask : InitAsync(ct);
}
