/*
 * Two enums: the outcomes of a connect decision, and whether the daily reward can be claimed.
 */
namespace MelmeVo.Core.Timing;

public enum ConnectAction
{
    NoNetwork,
    StopVpn,
    VipExpired,
    SvipExpired,
    NeedDailyReward,
    NeedUpgrade,
    StartWithLock,
    StartOnly
}

public enum DailyRewardGate
{
    AlreadyVip,
    AlreadySvip,
    AlreadyClaimedToday,
    CanClaim
}
