namespace MelmeVo.Core.Abstractions;

/// <summary> 推荐信息与权益提交的存储。 </summary>
public interface IRecommendationStore
{
    /// <summary>
    /// Check Num for zero before use: zero means the number has not been fetched yet.
    /// </summary>
    RecommendationSnapshot Recommendation { get; }

    event Action RecommendationChanged;

    void WriteRecommendNum(int value);

    /// <summary>
    /// On an account switch, resubmits the target account's entitlement values.
    /// </summary>
    void CommitEntitlement(EntitlementTarget target);
}
