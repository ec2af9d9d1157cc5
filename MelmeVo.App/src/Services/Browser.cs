/*
 * Opens a URL through the shell's default handler, ignoring blank input and any launch failure.
 */
using System.Diagnostics;

namespace MelmeVo.App.Services;

/// <summary>用默认浏览器打开 URL（跨组件共享，避免重复实现）。stateless。</summary>
public static class Browser
{
    public static void Open(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* best-effort */ }
    }
}
