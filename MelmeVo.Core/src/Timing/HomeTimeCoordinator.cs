/*
 * Makes the home-screen decisions for connecting and claiming the daily reward, and writes the
 * free-time bookkeeping that follows them. Membership, expiry and today's free-time tests come
 * from TimeStateService. Usage, reward, refresh time and the local end time are read and written
 * through the settings repository. ApplyDailyReward stores the refresh time in milliseconds, which
 * IsDailyRefreshToday later turns into a local date that gates both DecideConnect and
 * DecideDailyReward.
 */
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Timing;

public sealed class HomeTimeCoordinator
{
    private readonly ISettingsRepository _repo;
    private readonly TimeStateService _state;

    public HomeTimeCoordinator(ISettingsRepository repo, TimeStateService state)
    {
        _repo = repo;
        _state = state;
    }

    /// <summary>决策 1:连接(需要网络)</summary>
    public ConnectAction DecideConnect(bool hasNetwork, bool vpnRunning)
    {
        // The day is read once so every free-time test below uses the same date. The network and
        // running-VPN checks come first, so a running VPN yields StopVpn before any expiry check.
        var day = _state.CurrentDay();
        if (!hasNetwork) return ConnectAction.NoNetwork;
        if (vpnRunning) return ConnectAction.StopVpn;       // 先断开
        if (_state.IsVipUser() && _state.IsExpired(_repo.MemberEndTime)) return ConnectAction.VipExpired;
        if (_state.IsSVipUser() && _state.IsExpired(_repo.MemberEndTime)) return ConnectAction.SvipExpired;

        var free = _repo.Level == MemberLevel.Free;
        // A free user who used nothing today, whose countdown is over and who has no budget left
        // gets NeedUpgrade if the reward was already claimed today, otherwise NeedDailyReward.
        if (free && _state.IsNotCountdownTime(day) && !_state.IsHaveFreeTime(day))
            return _state.IsDailyRefreshToday() ? ConnectAction.NeedUpgrade : ConnectAction.NeedDailyReward;
        if (free && _state.IsNotCountdownTime(day) && _state.IsHaveFreeTime(day))
            return ConnectAction.StartWithLock;
        // Catches a free user whose countdown ended while budget remains. A free user still
        // counting down falls through to StartOnly, as do unexpired members.
        if (free && _state.IsExpired(_repo.LocalEndTime) && _state.IsHaveFreeTime(day))
            return ConnectAction.StartWithLock;
        if (free && _state.IsDoneCountdownTime(day) && !_state.IsHaveFreeTime(day))
            return _state.IsDailyRefreshToday() ? ConnectAction.NeedUpgrade : ConnectAction.NeedDailyReward;
        return ConnectAction.StartOnly;
    }

    /// <summary>决策 2:设置本地结束时间。</summary>
    public void SetLocalEndTime(long day)
    {
        // Spends the whole remaining budget at once. With plan 3600 and used 600, used becomes
        // 3600 and LocalEndTime becomes now + 3000; when plan ≤ used, nothing changes.
        var plan = _state.GetTodayFreeTime(day);
        var used = _repo.GetTodayUsed(day);
        if (plan > used)
        {
            var remain = plan - used;
            _repo.SetTodayUsed(day, plan); // 写满
            _repo.LocalEndTime = _state.Now() + remain;
        }
    }

    /// <summary>决策 3:dailyReward 四个门。</summary>
    public DailyRewardGate DecideDailyReward()
    {
        // Level alone decides the first two gates, without an expiry check.
        if (_state.IsVipUser()) return DailyRewardGate.AlreadyVip;
        if (_state.IsSVipUser()) return DailyRewardGate.AlreadySvip;
        if (_state.IsDailyRefreshToday()) return DailyRewardGate.AlreadyClaimedToday;
        return DailyRewardGate.CanClaim;
    }

    /// <summary>写每日奖励与刷新时间。</summary>
    public void ApplyDailyReward(long day, long intervalSeconds)
    {
        _repo.SetTodayReward(day, intervalSeconds);
        _repo.DailyRefreshTime = _state.NowMs(); // Currentmillis
        // Only a running non-member countdown is extended here. Otherwise the reward just raises
        // GetTodayFreeTime for the next SetLocalEndTime.
        if (_state.IsCountdownTime(day) && !_state.IsMember())
            _repo.LocalEndTime += intervalSeconds;   // 免费时长
    }
}
