using System.Globalization;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;

namespace MelmeVo.Infrastructure;

/// <summary>
/// The timing rules' settings. Who the user is comes from the member session; the countdown,
/// reward and recommendation values are kept in the business state, so they survive a restart,
/// under the signed-in user name (a guest has its own set), so accounts sharing a device each
/// keep their own.
/// </summary>
public sealed class SettingsRepository : ISettingsRepository, IRecommendationStore
{
    private readonly IBusinessStateStore _store;
    private readonly IMemberSession _session;

    public SettingsRepository(IBusinessStateStore store, IMemberSession session)
    {
        _store = store;
        _session = session;
    }

    public string? UserToken => _session.Current?.Token;
    public MemberLevel Level => _session.Current?.Level ?? MemberLevel.Free;
    public string? UserName => _session.Current?.Username;
    public long MemberEndTime => _session.Current?.ExpireTime?.ToUnixTimeSeconds() ?? 0;

    public long LocalEndTime { get => Get("local_end_time"); set => Put("local_end_time", value); }
    public long RecommendTime { get => Get("recommend_time"); set => Put("recommend_time", value); }
    public long DailyRefreshTime { get => Get("daily_refresh_time"); set => Put("daily_refresh_time", value); }

    public long GetTodayReward(long day) => Get($"reward:{day}");
    public long GetTodayUsed(long day) => Get($"used:{day}");
    public void SetTodayReward(long day, long v) => Put($"reward:{day}", v);
    public void SetTodayUsed(long day, long v) => Put($"used:{day}", v);

    public RecommendationSnapshot Recommendation => new((int)Get("recommend_num"), RecommendTime);

    public event Action? RecommendationChanged;

    public void WriteRecommendNum(int value)
    {
        Put("recommend_num", value);
        RecommendationChanged?.Invoke();
    }

    public void CommitEntitlement(EntitlementTarget target)
    {
        RecommendTime = target.Seconds;
        SetTodayReward(target.Day, target.Reward);
        SetTodayUsed(target.Day, target.Used);
        LocalEndTime = target.End;
        DailyRefreshTime = target.DailyRefresh;
        RecommendationChanged?.Invoke();
    }

    private long Get(string key)
        => long.TryParse(_store.Read(Scoped(key)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private void Put(string key, long value) => _store.Write(Scoped(key), value.ToString(CultureInfo.InvariantCulture));

    private string Scoped(string key) => $"{UserName}:{key}";
}
