using MelmeVo.Core.Models;

namespace MelmeVo.Core.Abstractions;

/// <summary> 推荐信息仓储。 </summary>
public interface IShareRepository
{
    /// <summary>
    /// May reach the backend; PeekAsync is its cache-only counterpart for preloaded data.
    /// </summary>
    Task<ResResult<ShareDetails>> GetShareAsync(bool forceRefresh = false, CancellationToken ct = default);

    /// <summary> 只读内存级缓存, 不发起网络、不落盘。未加载则返回 null (配合启动预加载使用)。 </summary>
    Task<ShareDetails?> PeekAsync(CancellationToken ct = default) => Task.FromResult<ShareDetails?>(null);
}
