namespace MelmeVo.Core.Abstractions;

/// <summary>
/// 推荐信息快照 (参加人数 + 倍率)。<br/>
/// <c>ContestantCount==0</c> 为未拉取态；<c>ShareAmount==0</c> 为倍率未知态。
/// </summary>
public readonly record struct RecommendationSnapshot(
    int    ContestantCount,  // 参加人数。0 = 未拉取
    double ShareAmount,      // 倍率总和。0 = 倍率未知
    int    V1Time,           // 节点倍率(基础线路)
    int    V2Time);          // 节点倍率(快速线路)

/// <summary> 推荐信息与权益提交的存储。 </summary>
public interface IRecommendationStore
{
    /// <summary>
    /// Check ContestantCount and ShareAmount for zero before use: zero means not fetched or rate
    /// unknown.
    /// </summary>
    RecommendationSnapshot Recommendation { get; }

    event Action RecommendationChanged;

    void WriteRecommendNum(int value);

    /// <summary>
    /// On an account switch, resubmits the target account's entitlement values.
    /// </summary>
    void CommitEntitlement(EntitlementTarget target);
}
