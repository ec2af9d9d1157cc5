namespace MelmeVo.Core.Abstractions;

/// <summary>
/// 升级可用的发布/订阅通道。
/// 订阅者同步执行; 长任务必须自行 Task.Run, 禁止 async void。
/// </summary>
public interface IUpgradeNotifier
{
    event Action<UpgradeInfo>? UpgradeAvailable;
    /// <summary>
    /// Handlers run synchronously, so Publish blocks until every subscriber returns.
    /// </summary>
    void Publish(UpgradeInfo info);
}
