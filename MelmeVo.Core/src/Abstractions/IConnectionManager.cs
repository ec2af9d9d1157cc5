/*
 * Connection orchestration: ConnectAsync opens a line by id and reports success as a bool.
 * StateChanged publishes ConnectionState changes, while LastError and LastFailure describe
 * failures.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary> 连接编排服务。 </summary>
public interface IConnectionManager
{
    ConnectionState State { get; }
    string? LastError { get; }
    ConnectFailure? LastFailure { get; }
    int? CurrentLineId { get; }

    event Action<ConnectionState>? StateChanged;

    Task<bool> ConnectAsync(int lineId, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);

    /// <summary> 窗口关闭/应用退出前的尽力清理。 </summary>
    void ShutdownCleanup();
}
