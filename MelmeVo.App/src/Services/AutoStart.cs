/*
 * Turns start-at-logon on or off for the running exe and reports whether it is on. Each entry is
 * keyed by a name derived from the exe path, so IsEnabled, ClearAll and the two writers all agree
 * on one name. SetEnabled always clears both a scheduled task and a Run registry value first. When
 * enabling, it then writes a logon task if the process is elevated, or a per-user Run value
 * otherwise. Every Windows call is wrapped so that failures are swallowed and never reach the
 * caller.
 */
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace MelmeVo.App.Services;

/// <summary> 开机自启管理：
/// - 项目名 = "MelmeVoAutoRun_" + Md5(程序路径)
/// - 管理员权限 → 写计划任务（Task Scheduler）
/// - 普通用户 → 直接写注册表 HKCU\...\Run
/// - 开启时先清除另一方式（先 DeleteTask + 删 Run 注册表），再按权限选择写入方式</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Brand = "MelmeVoAutoRun";

    /// <summary>
    /// Empty when the runtime cannot report the process path; SetScheduledTask checks for that case
    /// before writing anything.
    /// </summary>
    private static string ExePath() => Environment.ProcessPath ?? string.Empty;
    /// <summary>
    /// The name depends on the exe path, so a copy in another folder gets its own entry. Its form
    /// is "MelmeVoAutoRun_" plus 32 lowercase hex characters.
    /// </summary>
    private static string ItemName() => Brand + "_" + Md5(ExePath());

    /// <summary>是否以管理员权限运行（决定自启方式）。</summary>
    private static bool IsAdministrator()
    {
        // Any failure to read the identity is treated as not elevated, which routes SetEnabled to
        // the registry path.
        try
        {
            using var wi = WindowsIdentity.GetCurrent();
            var wp = new WindowsPrincipal(wi);
            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>读取自启状态：任务计划 OR 注册表。</summary>
    public static bool IsEnabled()
    {
        // A task lookup failure, such as an unavailable scheduler service, falls through to the
        // registry check instead of deciding the result.
        try
        {
            using var ts = new TaskService();
            var task = ts.GetTask(ItemName());
            if (task != null) return true;
        }
        catch { }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a non-empty string value counts; a missing key, a missing value or a non-string
            // value reads as disabled.
            return !string.IsNullOrEmpty(key?.GetValue(ItemName()) as string);
        }
        catch { return false; }
    }

    /// <summary>设置状态：开启时自动选择最佳方式。</summary>
    public static void SetEnabled(bool enabled)
    {
        // Clearing first means that switching between elevated and unelevated runs never leaves
        // both a task and a Run value for the same exe.
        ClearAll();
        if (!enabled) return;

        if (IsAdministrator())
            SetScheduledTask();
        else
            SetRegistry();
    }

    /// <summary>清除所有自启方式。</summary>
    private static void ClearAll()
    {
        try
        {
            using var ts = new TaskService();
            var task = ts.GetTask(ItemName());
            if (task != null)
                ts.RootFolder.DeleteTask(ItemName(), exceptionOnNotExists: false);
        }
        catch { }
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(ItemName(), throwOnMissingValue: false);
        }
        catch { }
    }

    /// <summary>管理员权限下使用 Task Scheduler。</summary>
    private static void SetScheduledTask()
    {
        try
        {
            var exePath = ExePath();
            // Without a path there is nothing to launch, so no task is registered.
            if (string.IsNullOrEmpty(exePath)) return;

            using var ts = new TaskService();
            var td = ts.NewTask();
            td.RegistrationInfo.Description = "MelmeVo auto start at logon";
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.RunOnlyIfIdle = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            // 取消执行时间限制，等同"不限制运行时间"
            td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
            // 触发器 1：用户登录时延迟 30 秒启动
            td.Triggers.Add(new LogonTrigger
            {
                UserId = WindowsIdentity.GetCurrent().Name,
                Delay = TimeSpan.FromSeconds(30)
            });
            // 任务执行账户使用管理员权限 HighestAvailable
            td.Principal.RunLevel = TaskRunLevel.Highest;
            // The path is quoted so that folders with spaces still work, and the working directory
            // is set to the exe's folder.
            td.Actions.Add(new ExecAction($"\"{exePath}\"", null,
                Path.GetDirectoryName(exePath)));
            ts.RootFolder.RegisterTaskDefinition(ItemName(), td);
        }
        catch
        {
            // 计划任务方式失败 → 不再回退到注册表，避免管理员/普通用户行为不一致
        }
    }

    /// <summary>普通用户权限下使用注册表 Run 键。</summary>
    private static void SetRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                ?? Registry.CurrentUser.CreateSubKey(RunKey);
            var value = $"\"{ExePath()}\"";
            key?.SetValue(ItemName(), value);
        }
        catch { }
    }

    private static string Md5(string s) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}
