using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Caching;
using MelmeVo.Core.Models;

namespace MelmeVo.Infrastructure;

/// <summary>
/// A catalog read through the two-level cache, with the result's Source saying where it came from:
/// Memory or File for a cache hit, Remote for a fresh answer (numbered by RemoteRequestSequence), and
/// StaleFallback when the backend could not be reached and a cached copy was served. Any other
/// failure is returned as it came.
/// </summary>
internal static class CachedFetch
{
    public static async Task<ResResult<T>> GetAsync<T>(ITwoLevelCache cache, string key,
        Func<CancellationToken, Task<ResResult<T>>> fetch, bool forceRefresh, CancellationToken ct) where T : class
    {
        // Only a read that may be answered by the cache needs to know which level answers it.
        var before = forceRefresh ? null : await cache.PeekWithSourceAsync<T>(key, ct);
        ResResult<T>? remote = null;
        var value = await cache.GetOrFetchAsync<T>(key, async c =>
        {
            remote = await fetch(c);
            return remote.IsSuccess ? remote.Data : null;
        }, forceRefresh, ct);

        if (remote is null) return new() { Code = ApiCodes.Ok, Data = value, Source = before!.Source };
        if (remote.IsSuccess)
        {
            remote.Source = CacheValueSource.Remote;
            remote.RequestSequence = RemoteRequestSequence.Next();
            return remote;
        }
        return value is null || remote.Code != ApiCodes.NetworkError
            ? remote
            : new() { Code = ApiCodes.Ok, Msg = remote.Msg, Data = value, Source = CacheValueSource.StaleFallback };
    }

    /// <summary> The memory copy only: display code must not cause a request or a disk read. </summary>
    public static async Task<T?> PeekMemoryAsync<T>(ITwoLevelCache cache, string key, CancellationToken ct)
    {
        var read = await cache.PeekWithSourceAsync<T>(key, ct);
        return read.Source == CacheValueSource.Memory ? read.Value : default;
    }
}

public sealed class LineRepository : ILineRepository
{
    private readonly ITwoLevelCache _cache;
    private readonly IApiClient _api;

    public LineRepository(ITwoLevelCache cache, IApiClient api)
    {
        _cache = cache;
        _api = api;
    }

    public Task<ResResult<LineCatalog>> GetLinesAsync(bool forceRefresh = false, CancellationToken ct = default)
        => CachedFetch.GetAsync(_cache, CacheKeys.LineList, _api.GetLineListAsync, forceRefresh, ct);
}

public sealed class ProductRepository : IProductRepository
{
    private readonly ITwoLevelCache _cache;
    private readonly IApiClient _api;

    public ProductRepository(ITwoLevelCache cache, IApiClient api)
    {
        _cache = cache;
        _api = api;
    }

    public Task<ResResult<ProductCatalog>> GetProductsAsync(bool forceRefresh = false, CancellationToken ct = default)
        => CachedFetch.GetAsync(_cache, CacheKeys.ProductList, _api.GetProductListAsync, forceRefresh, ct);

    public Task<ProductCatalog?> PeekAsync(CancellationToken ct = default)
        => CachedFetch.PeekMemoryAsync<ProductCatalog>(_cache, CacheKeys.ProductList, ct);
}

/// <summary> Share texts are per language, so each language has its own cache entry. </summary>
public sealed class ShareRepository : IShareRepository
{
    private readonly ITwoLevelCache _cache;
    private readonly IApiClient _api;
    private readonly ILanguageState _language;

    public ShareRepository(ITwoLevelCache cache, IApiClient api, ILanguageState language)
    {
        _cache = cache;
        _api = api;
        _language = language;
    }

    public Task<ResResult<ShareDetails>> GetShareAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        var language = _language.Current;
        return CachedFetch.GetAsync(_cache, CacheKeys.ShareInfoForLanguage(language), c => _api.GetShareInfoAsync(language, c), forceRefresh, ct);
    }

    public Task<ShareDetails?> PeekAsync(CancellationToken ct = default)
        => CachedFetch.PeekMemoryAsync<ShareDetails>(_cache, CacheKeys.ShareInfoForLanguage(_language.Current), ct);
}
