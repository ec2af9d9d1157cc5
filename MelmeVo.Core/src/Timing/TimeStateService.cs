/*
 * Answers membership, expiry and free-time questions from the settings repository and an injected
 * clock, and turns them into the home countdown or message. A day's free time is the recommend
 * time plus that day's reward. The used amount and LocalEndTime place the day in a not-started,
 * counting-down or finished state. Days are eight-digit local yyyyMMdd numbers, so later days
 * compare greater.
 */
using System.Globalization;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Common;
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Timing;

/// <summary>
/// 倒数/计时状态判定。
/// 时间源可注入以便测试。
/// </summary>
public sealed class TimeStateService
{
    /// <summary>
    /// Message keys returned by ComputeDisplay once free time or membership has run out.
    /// </summary>
    public const string FreeEndTipsKey = "home_free_end_tips";
    public const string VipEndTipsKey = "home_vip_end_tips";
    private readonly ISettingsRepository _repo;
    private readonly TimeProvider _time;

    public TimeStateService(ISettingsRepository repo, TimeProvider time) { _repo = repo; _time = time; }

    /// <summary>
    /// Unix seconds; NowMs gives the same instant in milliseconds, which is the unit of
    /// DailyRefreshTime.
    /// </summary>
    public long Now() => _time.GetUtcNow().ToUnixTimeSeconds();
    public long NowMs() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>本地日期 yyyyMMdd。</summary>
    public long CurrentDay() => long.Parse(_time.GetLocalNow().ToString("yyyyMMdd",
        CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// Expects milliseconds, matching DailyRefreshTime as written from NowMs.
    /// </summary>
    public long ToLocalDate(long unixMs)
    {
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
        var local = TimeZoneInfo.ConvertTime(dt, _time.LocalTimeZone);
        return long.Parse(local.ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Strict comparison, so a timestamp equal to the current second is not yet expired.
    /// </summary>
    public bool IsExpired(long ts) => ts < Now();

    /// <summary>VIP/SVIP 且未过期。</summary>
    public bool IsMember()
        => (_repo.Level is MemberLevel.Vip or MemberLevel.Svip) && !IsExpired(_repo.MemberEndTime);

    /// <summary>
    /// Checks the level only; callers check expiry separately with IsExpired.
    /// </summary>
    public bool IsVipUser() => _repo.Level == MemberLevel.Vip;
    public bool IsSVipUser() => _repo.Level == MemberLevel.Svip;
    /// <summary>
    /// Any non-empty token counts as logged in.
    /// </summary>
    public bool IsLoggedIn() => !string.IsNullOrEmpty(_repo.UserToken);

    /// <summary>推荐线路时长 + 当日签到奖励。</summary>
    public long GetTodayFreeTime(long day) => _repo.RecommendTime + _repo.GetTodayReward(day);

    /// <summary>今天从未用过免费时长 && 倒计时已过期。</summary>
    public bool IsNotCountdownTime(long day) => _repo.GetTodayUsed(day) == 0 && IsExpired(_repo.LocalEndTime);

    /// <summary>今天用过 && 倒计时已结束(过期)。</summary>
    public bool IsDoneCountdownTime(long day) => _repo.GetTodayUsed(day) != 0 && IsExpired(_repo.LocalEndTime);

    /// <summary>正在倒计时(用过且未过期)。</summary>
    public bool IsCountdownTime(long day) => _repo.GetTodayUsed(day) != 0 && !IsExpired(_repo.LocalEndTime);

    /// <summary>今天是否还有免费时长。</summary>
    public bool IsHaveFreeTime(long day) => GetTodayFreeTime(day) - _repo.GetTodayUsed(day) > 0;

    /// <summary>今天是否已领签到奖励。</summary>
    public bool IsDailyReward(long day) => _repo.GetTodayReward(day) != 0;

    /// <summary>今天是否已刷新(领过每日奖励)。</summary>
    public bool IsDailyRefreshToday()
        => _repo.DailyRefreshTime != 0 && ToLocalDate(_repo.DailyRefreshTime) == ToLocalDate(NowMs());

    /// <summary>
    /// 首页剩余时间展示规则。
    /// needAutoDisconnect 表示是否需要自动断开。
    /// </summary>
    public TimeDisplay ComputeDisplay(bool vpnRunning, out bool needAutoDisconnect)
    {
        // Active members see a countdown once the remaining seconds fall to
        // AppConst.MemberDateThresholdSec, otherwise the end date. Non-members first see any
        // running local countdown.
        needAutoDisconnect = false;
        if (IsMember())
        {
            var remain = _repo.MemberEndTime - Now();
            if (remain <= AppConst.MemberDateThresholdSec) return TimeDisplay.Count(remain); // 差值≤86400 看作倒计时
            return TimeDisplay.Date(_repo.MemberEndTime);
        }
        var local = _repo.LocalEndTime - Now();
        if (local > 0) return TimeDisplay.Count(local);            // 免费倒计时

        var day = CurrentDay();
        // Set before the remaining branches, so even a preview countdown below comes with the
        // disconnect request while the VPN runs.
        if (vpnRunning) needAutoDisconnect = true;
        // Shows the full unused budget. An expired Vip or Svip fails the Free test and moves on.
        if (IsNotCountdownTime(day) && _repo.Level == MemberLevel.Free)
            return TimeDisplay.Count(GetTodayFreeTime(day));       // 可领取倒计时
        // Example: recommend 1800, reward 600 and used 1800 show 600 seconds.
        if (IsDoneCountdownTime(day) && IsHaveFreeTime(day))
            return TimeDisplay.Count(GetTodayFreeTime(day) - _repo.GetTodayUsed(day));
        if (_repo.Level is not (MemberLevel.Vip or MemberLevel.Svip))
            return TimeDisplay.Msg(FreeEndTipsKey);
        // Reached only by an expired Vip or Svip, whose level number is passed as the message
        // argument.
        return TimeDisplay.Msg(VipEndTipsKey, (int)_repo.Level);
    }
}
