namespace MelmeVo.Core.Abstractions;

/// <summary> 一份权益快照：deltaJson 的 (Seconds, Day, Reward, Used) + End + DailyRefresh。
/// 换账号时需把目标账号的这些值重新提交。
/// 由以下几处 <b>共享</b> 同一份定义，杜绝字段拼装重复：
///   - <c>RecommendationStateCoordinator.Apply</c>
///   - <c>IRecommendationStore.CommitEntitlement</c>
/// 字段顺序：Seconds, Day, Reward, Used, End, DailyRefresh。</summary>
public record EntitlementTarget(long Seconds, long Day, long Reward, long Used, long End, long DailyRefresh);
