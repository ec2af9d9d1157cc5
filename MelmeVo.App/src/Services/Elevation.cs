using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace MelmeVo.App.Services;

/// <summary>管理员提权能力工具（纯 Windows API，不涉 UI/设置）。
/// 通过当前 Windows 身份判断是否属于管理员角色。</summary>
public static class Elevation
{
    /// <summary>当前进程是否以管理员角色运行。</summary>
    public static bool IsAdministrator()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(id);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>以 <c>runas</c> 动词重启本应用（触发 UAC 弹窗）。
    /// 无法启动进程 / 用户取消 UAC（Win32 错误 1223，
    /// <see cref="Win32Exception"/>）均返回 false。
    /// <paramref name="arguments"/> 必须由调用方先逐参数引用。</summary>
    public static bool RelaunchAsAdmin(string arguments)
    {
        var exe = Environment.ProcessPath;
        // With no process path there is nothing to relaunch.
        if (string.IsNullOrEmpty(exe)) return false;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            };
            Process.Start(psi);
            // True means only that the elevated process was started. This process keeps running,
            // and the caller decides what follows.
            return true;
        }
        catch (Win32Exception) { return false; } // 用户取消 UAC（error 1223）或无权提权
        catch { return false; }
    }
}
