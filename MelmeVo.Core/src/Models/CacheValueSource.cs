namespace MelmeVo.Core.Models;

/// <summary> 读穿透命中来源。前端据此展示提示。 </summary>
public enum CacheValueSource
{
    /// <summary>
    /// Memory and File are cache hits; Remote means a fresh fetch succeeded.
    /// </summary>
    Memory,
    File,
    Remote,
    /// <summary>
    /// 网络失败且 <b>存在磁盘可用缓存</b>的兜底态。不是「网络命中」, 是「网络失败、缓存兜底」。和 Remote 区分, 前端提示据此分。
    /// </summary>
    StaleFallback,
}
