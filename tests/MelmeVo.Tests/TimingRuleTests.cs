/*
 * Drives the Core timing rules over the real settings store on a fake clock. The rules covered are
 * the free countdown display, the member expiry display, the connect decision, the daily reward,
 * recommendation increases and promotion waits. Settings are written straight through the
 * repository, and the clock is advanced to cross countdown, expiry, day and wait boundaries. Now
 * and Day are read from the time state service, so expected values follow the fake clock.
 */
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using MelmeVo.Core.Timing;

namespace MelmeVo.Tests;

/// <summary> The Core timing rules over the real settings store, on a fake clock. </summary>
[Collection("backend")]
public sealed class TimingRuleTests : IDisposable
{
    private readonly BackendFixture _backend;
    private readonly Client _client;
    private readonly ISettingsRepository _settings;
    private readonly TimeStateService _state;
    private readonly HomeTimeCoordinator _home;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh client and data folder,
    /// removed in Dispose.
    /// </summary>
    public TimingRuleTests(BackendFixture backend)
    {
        _backend = backend;
        _client = new Client(backend.BaseUrl);
        _settings = _client.Get<ISettingsRepository>();
        _state = _client.Get<TimeStateService>();
        _home = _client.Get<HomeTimeCoordinator>();
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Read on each use, so they reflect every Advance made earlier in the test.
    /// </summary>
    private long Now => _state.Now();
    private long Day => _state.CurrentDay();

    [Fact]
    public void FreeDisplayCountsDownTheDaysTimeThenShowsTheEndTip()
    {
        _settings.RecommendTime = 1800;
        // With nothing used, the whole 1800 s is shown. stop comes back true here and false once a
        // future local end time is set.
        Assert.Equal(TimeDisplay.Count(1800), _state.ComputeDisplay(true, out var stop));
        Assert.True(stop);

        _settings.SetTodayUsed(Day, 1000);
        // 1800 − 1000 = 800 s left of today's time.
        Assert.Equal(TimeDisplay.Count(800), _state.ComputeDisplay(false, out _));

        _settings.LocalEndTime = Now + 100;
        // A running local end time takes precedence over the daily remainder: 100 s are shown.
        Assert.Equal(TimeDisplay.Count(100), _state.ComputeDisplay(true, out stop));
        Assert.False(stop);

        _settings.LocalEndTime = 0;
        _settings.SetTodayUsed(Day, 1800);
        // With the day's time fully used and no end time, the display switches to the free end
        // tip.
        Assert.Equal(TimeDisplay.Msg(TimeStateService.FreeEndTipsKey), _state.ComputeDisplay(false, out _));
    }

    [Fact]
    public async Task MemberDisplayShowsDateThenCountdownThenTheTierTip()
    {
        var member = await _client.SignUpAsync(_backend, MemberLevel.Vip, days: 3);
        var end = member.ExpireTime!.Value.ToUnixTimeSeconds();
        // Three days before expiry, the end date is shown.
        Assert.Equal(TimeDisplay.Date(end), _state.ComputeDisplay(false, out _));

        _client.Time.Advance(TimeSpan.FromDays(2.5));
        // Half a day before expiry, a countdown of end − Now is shown.
        Assert.Equal(TimeDisplay.Count(end - Now), _state.ComputeDisplay(false, out _));

        _client.Time.Advance(TimeSpan.FromDays(1));
        // Half a day past expiry, the tip carries the level number, stop is set and connecting
        // reports VipExpired.
        Assert.Equal(TimeDisplay.Msg(TimeStateService.VipEndTipsKey, (int)MemberLevel.Vip), _state.ComputeDisplay(true, out var stop));
        Assert.True(stop);
        Assert.Equal(ConnectAction.VipExpired, _home.DecideConnect(true, false));
    }

    [Fact]
    public void DecideConnectFollowsAFreeUsersDay()
    {
        // No network wins first, then an active connection. With no recommended time set, a free
        // user must take the daily reward.
        Assert.Equal(ConnectAction.NoNetwork, _home.DecideConnect(false, false));
        Assert.Equal(ConnectAction.StopVpn, _home.DecideConnect(true, true));
        Assert.Equal(ConnectAction.NeedDailyReward, _home.DecideConnect(true, false));

        _settings.RecommendTime = 1800;
        // Once 1800 s are available, connecting must start with the lock.
        Assert.Equal(ConnectAction.StartWithLock, _home.DecideConnect(true, false));

        // Starting locks the whole plan: used is filled and the countdown set to what was left.
        _settings.SetTodayUsed(Day, 1000);
        // 1000 used: the lock sets used to 1800 and the end time to Now + 800.
        _home.SetLocalEndTime(Day);
        Assert.Equal(1800, _settings.GetTodayUsed(Day));
        Assert.Equal(Now + 800, _settings.LocalEndTime);
        // With a countdown running, connecting only starts.
        Assert.Equal(ConnectAction.StartOnly, _home.DecideConnect(true, false));

        // Nothing left: the lock changes nothing, and once the reward is taken only an upgrade helps.
        _client.Time.Advance(TimeSpan.FromSeconds(801));
        // 801 s later the end time is already 1 s past, and the lock leaves it there.
        _home.SetLocalEndTime(Day);
        Assert.Equal(Now - 1, _settings.LocalEndTime);
        Assert.Equal(ConnectAction.NeedDailyReward, _home.DecideConnect(true, false));
        // A reward of 0 s still marks today as claimed, leaving an upgrade as the only way on.
        _home.ApplyDailyReward(Day, 0);
        Assert.Equal(ConnectAction.NeedUpgrade, _home.DecideConnect(true, false));
    }

    [Fact]
    public async Task DailyRewardIsClaimedOnceAndExtendsARunningCountdown()
    {
        // A fresh day can be claimed.
        Assert.Equal(DailyRewardGate.CanClaim, _home.DecideDailyReward());
        _settings.RecommendTime = 600;
        // Locking 600 s starts a countdown that the reward then extends.
        _home.SetLocalEndTime(Day);
        var end = _settings.LocalEndTime;

        // 1800 s are added to the end time, and today's free time becomes 600 + 1800 = 2400.
        _home.ApplyDailyReward(Day, 1800);
        Assert.Equal(end + 1800, _settings.LocalEndTime);
        Assert.Equal(2400, _state.GetTodayFreeTime(Day));
        Assert.Equal(DailyRewardGate.AlreadyClaimedToday, _home.DecideDailyReward());

        _client.Time.Advance(TimeSpan.FromDays(1));
        // The next day opens the claim again, until an Svip membership replaces it.
        Assert.Equal(DailyRewardGate.CanClaim, _home.DecideDailyReward());
        await _client.SignUpAsync(_backend, MemberLevel.Svip);
        Assert.Equal(DailyRewardGate.AlreadySvip, _home.DecideDailyReward());
    }

    [Fact]
    public void RecommendationApplyAddsTheCappedIncreaseAndIgnoresOlderAnswers()
    {
        var coordinator = _client.Get<RecommendationStateCoordinator>();
        var store = _client.Get<IRecommendationStore>();
        var changes = 0;
        long? increased = null;
        store.RecommendationChanged += () => changes++;
        coordinator.Increased += s => increased = s;

        // Sets a baseline of 1800 s before used time and a countdown are written.
        coordinator.Apply(1, 1800, 1, () => true);
        _settings.SetTodayUsed(Day, 3000);
        _settings.LocalEndTime = Now + 600;

        // 1800 -> 3600 with 3000 used adds min(1800, 3600 - 3000) = 600 to the running countdown.
        coordinator.Apply(3, 3600, 2, () => true);
        Assert.Equal(new RecommendationSnapshot(3, 3600), store.Recommendation);
        Assert.Equal(3600, _settings.GetTodayUsed(Day));
        Assert.Equal(Now + 1200, _settings.LocalEndTime);
        Assert.Equal(3600, increased);
        // At least one change event is raised for each accepted Apply.
        Assert.True(changes >= 2);

        // Neither call replaces the snapshot: the first passes a lower third argument than the
        // accepted 2, and the second a predicate that returns false.
        coordinator.Apply(9, 100, 1, () => true);
        coordinator.Apply(9, 100, 3, () => false);
        Assert.Equal(new RecommendationSnapshot(3, 3600), store.Recommendation);
    }

    [Fact]
    public void RecommendationWriteThatFailedIsRecoveredAndKept()
    {
        var coordinator = _client.Get<RecommendationStateCoordinator>();
        var stateFile = Path.Combine(_client.DataDir, "data", "state.json");
        // A folder where the state file goes makes every write fail.
        Directory.CreateDirectory(stateFile);

        // The failed write surfaces as an AggregateException.
        Assert.Throws<AggregateException>(() => coordinator.Apply(2, 1800, 1, () => true));
        Directory.Delete(stateFile);
        // Once the folder is gone, Recover writes the pending snapshot, which the restarted client
        // then reads from the file.
        coordinator.Recover();

        using var restarted = new Client(_backend.BaseUrl, _client.DataDir);
        Assert.Equal(new RecommendationSnapshot(2, 1800), restarted.Get<IRecommendationStore>().Recommendation);
    }

    [Fact]
    public void PromotionWaitsAfterShowingAndStopsOnceAPurchaseIsSeen()
    {
        var promotion = _client.Get<PromotionCoordinator>();
        // A null member is eligible at first; after Shown it must wait 72 h.
        Assert.True(promotion.Eligible(null));
        promotion.Shown(null);
        Assert.False(promotion.Eligible(null));
        _client.Time.Advance(TimeSpan.FromHours(72));
        Assert.True(promotion.Eligible(null));

        // A dismissal with the image clicked sets a 48 h wait: 47 h are not enough, 48 h are.
        promotion.Dismissed(null, imageClicked: true);
        _client.Time.Advance(TimeSpan.FromHours(47));
        Assert.False(promotion.Eligible(null));
        _client.Time.Advance(TimeSpan.FromHours(1));
        Assert.True(promotion.Eligible(null));

        var vip = new MemberInfo { Token = "t", Username = "vip", Level = MemberLevel.Vip };
        promotion.Shown(vip);
        _client.Time.Advance(TimeSpan.FromDays(365));
        // A Vip member stays ineligible even a year later.
        Assert.False(promotion.Eligible(vip));

        var free = new MemberInfo { Token = "t", Username = "buyer", StartTime = 0 };
        promotion.BeginObservation(free);
        Assert.True(promotion.Eligible(free));
        // Observing the same user as Vip with a later StartTime counts as a purchase, so the free
        // info is no longer eligible.
        promotion.Observe(new MemberInfo { Token = "t", Username = "buyer", Level = MemberLevel.Vip, StartTime = 100 });
        Assert.False(promotion.Eligible(free));
    }
}
