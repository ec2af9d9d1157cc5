using System.Runtime.InteropServices;

namespace MelmeVo.Infrastructure.Common;

/// <summary>
/// A windowed app has no console, so whatever the proxy engine prints would be lost; this sends the
/// process's standard output and error to a file instead.
/// </summary>
public static class NativeOutput
{
    private const int StdOutput = -11;
    private const int StdError = -12;

    /// <summary> Kept open for the life of the process; the OS handles point at it. </summary>
    private static FileStream? _file;

    public static void RedirectToFile(string path)
    {
        _file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        var writer = new StreamWriter(_file) { AutoFlush = true };
        Console.SetOut(writer);
        Console.SetError(writer);
        // Native code writes to the process's standard handles, not to Console, so those are
        // pointed at the same file.
        if (OperatingSystem.IsWindows())
        {
            var handle = _file.SafeFileHandle.DangerousGetHandle();
            SetStdHandle(StdOutput, handle);
            SetStdHandle(StdError, handle);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetStdHandle(int stdHandle, IntPtr handle);
}
