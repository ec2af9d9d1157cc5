/*
 * Routing setup that returns success, teardown, and reconciliation at startup.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary>路由管理。</summary>
public interface IRoutingManager
{
    bool Setup();
    void Teardown();
    void ReconcileOnStartup();
}
