/*
 * Two enums: the connection's lifecycle states, and the stage at which a connection attempt
 * failed.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary> 连接状态。 </summary>
public enum ConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Disconnecting = 3,
    Error = 4,
}

/// <summary> 连接失败所处阶段。 </summary>
public enum ConnectFailureStage
{
    NodeInfoFetch = 0,
    CoreStart = 1,
    LocalPortBlocked = 2,
    TunStart = 3,
    Internal = 4,
    WatchdogGaveUp = 5,
}
