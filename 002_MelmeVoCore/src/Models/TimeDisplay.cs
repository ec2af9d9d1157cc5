namespace MelmeVo.Core.Models;

/// <summary>
/// 首页剩余时间计算结果。type:0=无、1=天时分秒倒计时、2=日期、3=文本提示。
/// </summary>
public sealed record TimeDisplay(TimeDisplayKind Kind, long Value, string? TipsKey = null)
{
    /// <summary>
    /// Value is 0 here; for Count it holds seconds left, for Date Unix seconds, for Msg an extra
    /// number for the text.
    /// </summary>
    public static TimeDisplay None() => new(TimeDisplayKind.None, 0);
    public static TimeDisplay Count(long remainSeconds) => new(TimeDisplayKind.Countdown, remainSeconds);
    public static TimeDisplay Date(long unixSeconds) => new(TimeDisplayKind.Date, unixSeconds);
    public static TimeDisplay Msg(string key, long value = 0) => new(TimeDisplayKind.Text, value, key);
}

/// <summary>
/// The order gives None 0, Countdown 1, Date 2, Text 3, the numbers in the record's own summary.
/// </summary>
public enum TimeDisplayKind { None, Countdown, Date, Text }
