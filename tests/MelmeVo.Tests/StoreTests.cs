/*
 * Checks that values written by one client are read back by a second client over the same data
 * folder: settings, route mode, language, diagnostic mode, promotion state and device id. Also
 * checks the two-level cache's freshness window, its stale fallback when a fetch yields null, and
 * its file copy after a restart.
 */
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Caching;
using MelmeVo.Core.Models;
using MelmeVo.Core.Timing;

namespace MelmeVo.Tests;

[Collection("backend")]
public sealed class StoreTests
{
    private readonly BackendFixture _backend;

    public StoreTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public void StoredValuesSurviveARestart()
    {
        using var first = new Client(_backend.BaseUrl);
        first.Get<ISettingsRepository>().LocalEndTime = 1234;
        first.Get<IRouteMode>().Set(true);
        first.Get<ILanguageState>().Set("zh");
        first.Get<IDiagnostics>().SetDiagnosticMode(true);
        // Records a promotion display for the null member; the second client reads it back through
        // Principal(null).
        first.Get<PromotionCoordinator>().Shown(null);
        var device = first.Get<IDeviceId>().Get();

        // Passing first.DataDir makes the second client read the files the first one wrote, while
        // the first is still alive.
        using var second = new Client(_backend.BaseUrl, first.DataDir);
        Assert.Equal(1234, second.Get<ISettingsRepository>().LocalEndTime);
        Assert.True(second.Get<IRouteMode>().IsGlobal);
        Assert.Equal("zh", second.Get<ILanguageState>().Current);
        Assert.True(second.Get<IDiagnostics>().DiagnosticMode);
        Assert.True(second.Get<PromotionCoordinator>().Get(second.Get<PromotionCoordinator>().Principal(null)).HasShown);
        Assert.Equal(device, second.Get<IDeviceId>().Get());
    }

    [Fact]
    public async Task CacheServesFreshCopiesThenStaleOnesOnlyWhenFetchFails()
    {
        using var client = new Client(_backend.BaseUrl);
        var cache = client.Get<ITwoLevelCache>();
        var fetches = 0;
        // Each fetcher counts its own call; returning null is what the cache treats as a failed
        // fetch.
        Func<CancellationToken, Task<string?>> Fetch(string? value) => _ => { fetches++; return Task.FromResult(value); };

        Assert.Equal("a", await cache.GetOrFetchAsync(CacheKeys.LineList, Fetch("a")));
        client.Time.Advance(TimeSpan.FromSeconds(29));
        // At 29 s the copy is still fresh, so the fetcher is never called and fetches stays at 1.
        Assert.Equal("a", await cache.GetOrFetchAsync(CacheKeys.LineList, Fetch("b")));
        Assert.Equal(1, fetches);
        // forceRefresh skips the freshness check and stores "b".
        Assert.Equal("b", await cache.GetOrFetchAsync(CacheKeys.LineList, Fetch("b"), forceRefresh: true));

        // Line list: 30 s fresh, then 300 s in which a failed fetch still gets the old copy.
        client.Time.Advance(TimeSpan.FromSeconds(329));
        // 329 s after "b" was stored lies inside 30 + 300 = 330 s, so the null fetch falls back to
        // "b". At 330 s the window is over and null passes through.
        Assert.Equal("b", await cache.GetOrFetchAsync(CacheKeys.LineList, Fetch(null)));
        client.Time.Advance(TimeSpan.FromSeconds(1));
        Assert.Null(await cache.GetOrFetchAsync(CacheKeys.LineList, Fetch(null)));

        using var restarted = new Client(_backend.BaseUrl, client.DataDir);
        // The restarted client starts with an empty memory level, so the value must come from the
        // file.
        Assert.Equal(new CacheRead<string>("b", CacheValueSource.File), await restarted.Get<ITwoLevelCache>().PeekWithSourceAsync<string>(CacheKeys.LineList));
    }
}
