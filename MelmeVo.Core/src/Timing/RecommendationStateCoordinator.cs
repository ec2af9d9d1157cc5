/*
 * Applies recommendation updates that carry a count and an interval in seconds. It persists them
 * through the recommendation store and adjusts today's free-time entitlement from settings. Counts
 * and intervals keep separate sequence numbers, so calls arriving out of order cannot overwrite
 * newer values. Values stay pending until written, and after a failure Recover replays them if the
 * saved context is still current.
 */
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Timing;

public sealed class RecommendationStateCoordinator
{
    private IRecommendationStore _store; private ISettingsRepository _settings; private TimeProvider _time;
    private readonly object _gate;
    private long _numSequence; private long _intervalSequence; private int? _pendingNum; private EntitlementTarget? _pendingEntitlement; private long? _pendingDesiredSeconds; private Func<bool>? _pendingContext;
    public RecommendationStateCoordinator(IRecommendationStore store, ISettingsRepository settings, TimeProvider time) { _store = store; _settings = settings; _time = time; _gate = new(); }
    public RecommendationSnapshot Current => _store.Recommendation; public event Action<long>? Increased;
    public void Recover()
    {
        lock (_gate)
        {
            // A stale context drops every pending value instead of replaying it.
            if (_pendingContext?.Invoke() == false) { _pendingEntitlement = null; _pendingDesiredSeconds = null; _pendingNum = null; return; }
            if (_pendingEntitlement is { } target) { _store.CommitEntitlement(target); _pendingEntitlement = null; }
            if (_pendingNum is { } num) { _store.WriteRecommendNum(num); _pendingNum = null; }
            // Replays the interval with the stored count and the last interval sequence, without
            // raising Increased.
            if (_pendingDesiredSeconds is { } seconds) Apply(_store.Recommendation.Num, seconds, _intervalSequence, _pendingContext ?? (() => true), false);
        }
    }
    public void Apply(int num, long seconds, long sequence, Func<bool> isCurrent, bool publishIncrease = true, Func<bool>? recoveryContext = null)
    {
        lock (_gate)
        {
            if (!isCurrent()) return;
            // Pending values from a context that is no longer current are discarded before new
            // ones are recorded.
            if (_pendingContext?.Invoke() == false) { _pendingEntitlement = null; _pendingDesiredSeconds = null; _pendingNum = null; }
            num = Math.Max(0, num); seconds = Math.Max(0, seconds); var failures = new List<Exception>();
            // Ties count as latest, so a replay with the same sequence still applies.
            var latestNum = sequence >= _numSequence; var latestInterval = sequence >= _intervalSequence;
            if (latestInterval) _pendingContext = recoveryContext ?? isCurrent;
            if (latestNum) { _numSequence = sequence; _pendingNum = num; }
            if (latestInterval)
            {
                _intervalSequence = sequence; _pendingDesiredSeconds = seconds;
                try
                {
                    if (_pendingEntitlement is { } recovered) { _store.CommitEntitlement(recovered); _pendingEntitlement = null; }
                    var oldRec = _store.Recommendation.Seconds; if (oldRec != seconds)
                    {
                        var utcNow = _time.GetUtcNow(); var now = utcNow.ToUnixTimeSeconds(); var day = long.Parse(TimeZoneInfo.ConvertTime(utcNow, _time.LocalTimeZone).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
                        var reward = Math.Max(0, _settings.GetTodayReward(day)); var used = Math.Max(0, _settings.GetTodayUsed(day)); var end = _settings.LocalEndTime;
                        // The extra seconds are the increase, capped by what remains of interval
                        // plus reward. For example, old 1800, new 3600, reward 600 and used 1800
                        // give min(1800, 2400) = 1800; a decrease gives 0.
                        var delta = Math.Min(Math.Max(0, seconds - oldRec), Math.Max(0, Add(seconds, reward) - used));
                        var vip = _settings.Level is MemberLevel.Vip or MemberLevel.Svip && _settings.MemberEndTime >= now;
                        // Only a running free countdown (time used, end in the future, no active
                        // membership) has both used and end moved forward by the extra seconds.
                        if (used != 0 && end > now && !vip) { used = Add(used, delta); end = Add(end, delta); }
                        _pendingEntitlement = new(seconds, day, reward, used, end, _settings.DailyRefreshTime);
                        // Increased fires only for a rise, and only when publishIncrease is true.
                        _store.CommitEntitlement(_pendingEntitlement); _pendingEntitlement = null; if (publishIncrease && seconds > oldRec) Increased?.Invoke(seconds);
                    }
                    _pendingDesiredSeconds = null;
                }
                catch (Exception e) { failures.Add(e); }
            }
            if (latestNum)
            {
                try { _store.WriteRecommendNum(num); _pendingNum = null; }
                catch (Exception e) { failures.Add(e); }
            }
            // Both writes are attempted before the failures are thrown together, and the failed
            // parts stay pending for Recover.
            if (failures.Count > 0) throw new AggregateException("Recommendation persistence failed", failures);
        }
    }
    /// <summary>
    /// Saturates at long.MaxValue instead of overflowing, for the non-negative b passed here.
    /// </summary>
    private static long Add(long a, long b) => a <= long.MaxValue - b ? a + b : long.MaxValue;
}
