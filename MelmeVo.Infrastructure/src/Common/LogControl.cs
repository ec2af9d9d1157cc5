namespace MelmeVo.Infrastructure.Common;

/// <summary>
/// The logger is built by the App before the container exists, so diagnostic mode reaches its
/// level switch through this static event rather than through a service.
/// </summary>
public static class LogControl
{
    public static event Action<bool>? VerboseChanged;

    internal static void SetVerbose(bool verbose) => VerboseChanged?.Invoke(verbose);
}
