namespace MelmeVo.Core.Abstractions;

/// <summary>
/// 时间异常运行态。
/// <para>
/// 语义: <b>仅作展示 + 空态芯片</b>。任何门控决定不读它 -- 那里走 <c>IAppClock.ConnectPreflightAsync</c>/<c>RechargePreflightAsync</c>,
/// 是现取后端权威对比。 <see cref="Version"/> 供充值交易这类「状态可能已变」清单去重。
/// </para>
/// </summary>
public interface IClockGuardState
{
    /// <summary>当前是否检测到系统时钟异常。</summary>
    bool IsClockOff { get; }

    /// <summary>上次检测到的 |系统-权威| 秒差; 非时钟异常时为 0。</summary>
    long GapSeconds { get; }

    /// <summary>单调递增, 任何一次状态转换都 +1。无变化不递增。用于交易去重。</summary>
    long Version { get; }

    /// <summary>状态变化时触发。展示层据此刷新。</summary>
    event Action Changed;

    /// <summary>
    /// 报告当前时钟异常态。幂等: 无变化不触发 <see cref="Changed"/>。
    /// </summary>
    void Report(bool clockOff, long gapSeconds);
}
