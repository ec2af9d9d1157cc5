using MelmeVo.Core.Models;

namespace MelmeVo.Core.Abstractions;

/// <summary> 带来源标注的读穿透结果。<see cref="Value"/> 为 null 表示 key 不存在。 </summary>
public sealed record CacheRead<T>(T? Value, CacheValueSource Source);

/// <summary> 两级缓存 (内存 + 磁盘) 的读写接口。 </summary>
public interface ITwoLevelCache
{
    /// <summary> 读穿透: 有效期内直接返回; 缺失/已过期则调 fetch 并写入。 </summary>
    Task<T?> GetOrFetchAsync<T>(string key, Func<CancellationToken, Task<T?>> fetch, bool forceRefresh = false, CancellationToken ct = default);

    /// <summary> 主动写入/覆盖某个 key 的内容。 </summary>
    Task SetAsync<T>(string key, T? value, CancellationToken ct = default);

    /// <summary> 只读当前的缓存快照。 </summary>
    Task<T?> PeekAsync<T>(string key, CancellationToken ct = default);

    /// <summary> 移除内存 + 磁盘上的一条缓存。 </summary>
    Task RemoveAsync(string key, CancellationToken ct = default);

    /// <summary> 只读缓存快照并标注来源。默认实现一律标注为 File。 </summary>
    async Task<CacheRead<T>> PeekWithSourceAsync<T>(string key, CancellationToken ct = default)
        => new(await PeekAsync<T>(key, ct), CacheValueSource.File);
}
