/*
 * Starts TUN against a SOCKS port, reporting failure text through error.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary>TUN 管理。</summary>
public interface ITunManager
{
    bool Start(int socksPort, out string error);
    void Stop();
    bool IsRunning { get; }
    
}
