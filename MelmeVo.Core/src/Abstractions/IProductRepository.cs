using MelmeVo.Core.Models;

namespace MelmeVo.Core.Abstractions;

/// <summary> 产品目录仓储。 </summary>
public interface IProductRepository
{
    /// <summary>
    /// Can reach the backend; pass forceRefresh only when a fresh read is wanted. Display code
    /// should use PeekAsync.
    /// </summary>
    Task<ResResult<ProductCatalog>> GetProductsAsync(bool forceRefresh = false, CancellationToken ct = default);

    /// <summary>
    /// 只读当前内存缓存的产品目录, 不发网络、不落盘, 未加载则 null。<br/>
    /// 给套餐 Tab 这类展示层用: 列表已由启动时的预加载拉好, 这里不该再触发一次请求。
    /// </summary>
    Task<ProductCatalog?> PeekAsync(CancellationToken ct = default) => Task.FromResult<ProductCatalog?>(null);
}
