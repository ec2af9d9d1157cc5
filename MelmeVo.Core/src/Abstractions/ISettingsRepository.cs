/*
 * Locally held settings: token, member level and name, several end times, plus reward and usage
 * counts kept per day.
 */
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Abstractions;

/// <summary> 本地设置字段。 </summary>
public interface ISettingsRepository
{
    string? UserToken { get; }
    MemberLevel Level { get; }
    string? UserName { get; }
    long MemberEndTime { get; }
    long LocalEndTime { get; set; }
    long RecommendTime { get; set; }   // recommendatePromotionProvisionedEndTime
    long DailyRefreshTime { get; set; }

    /// <summary>
    /// Reward and used amounts are read and written separately for each day value passed in.
    /// </summary>
    long GetTodayReward(long day);
    long GetTodayUsed(long day);
    void SetTodayReward(long day, long v);
    void SetTodayUsed(long day, long v);
}
