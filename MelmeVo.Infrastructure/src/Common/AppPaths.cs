namespace MelmeVo.Infrastructure.Common;

/// <summary>
/// Where the app keeps its files: under the user's local application data, so nothing needs write
/// access to the install folder, and logs sit beside the data they describe.
/// </summary>
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelmeVo");

    public static string LogDir => Path.Combine(Root, "logs");

    public static string DataDir => Path.Combine(Root, "data");
}

/// <summary>
/// The folders one service provider works in. Configuration may name others (DataDir, LogDir), so
/// tests and side-by-side runs keep their files apart; otherwise they are AppPaths'.
/// </summary>
public sealed record AppFolders(string DataDir, string LogDir);
