/*
 * Forces a fresh reload of the line and product catalogs, and optionally the share data, after
 * first re-running bootstrap. Callers get no result and no exception. Success and failure are only
 * logged, together with the elapsed time and the reason text the caller passed.
 */
using System.Diagnostics;
using MelmeVo.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace MelmeVo.App.Services;

/// <summary>主动触发的目录缓存失效 + 后台重拉服务。结果只写缓存，**绝不弹 Toast**
/// （调用场景：阶梯选择/光猫失效/购买后的无感刷新）。</summary>
public sealed class CatalogRefreshService : ICatalogRefreshService
{
    private readonly IAppBootstrap _bootstrap;
    private readonly ILineRepository _lines;
    private readonly IProductRepository _products;
    private readonly IShareRepository _share;
    private readonly ILogger<CatalogRefreshService> _logger;

    public CatalogRefreshService(
        IAppBootstrap bootstrap,
        ILineRepository lines,
        IProductRepository products,
        IShareRepository share,
        ILogger<CatalogRefreshService> logger)
    {
        _bootstrap = bootstrap;
        _lines = lines;
        _products = products;
        _share = share;
        _logger = logger;
    }

    public async Task RefreshAsync(string reason, bool includeShare = false)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // 先 InitAsync，再并行 GetLinesAsync/GetProductsAsync（及可选的分享）。
            await _bootstrap.InitAsync();
            var tasks = new List<Task>
            {
                _lines.GetLinesAsync(forceRefresh: true),
                _products.GetProductsAsync(forceRefresh: true)
            };
            // With includeShare false, two fetches run in parallel; with it true, three.
            if (includeShare) tasks.Add(_share.GetShareAsync(forceRefresh: true));
            // If any fetch throws, WhenAll rethrows and the catch below logs it; fetches that
            // succeeded are not undone here.
            await Task.WhenAll(tasks);
            _logger.LogInformation("Catalog refresh ({Reason}) done in {Ms}ms (share={Share})",
                reason, sw.ElapsedMilliseconds, includeShare);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Catalog refresh ({Reason}) failed after {Ms}ms (non-fatal)", reason, sw.ElapsedMilliseconds);
        }
    }
}
