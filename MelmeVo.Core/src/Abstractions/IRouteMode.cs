/*
 * IsGlobal is true for global routing; Set records a change.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary>路由模式单一事实源。</summary>
public interface IRouteMode
{
    bool IsGlobal { get; }
    /// <summary>写入一次模式变更。</summary>
    void Set(bool isGlobal);
}
