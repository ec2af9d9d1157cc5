namespace MelmeVo.Core.Abstractions
{
    /// <summary>
    /// Immutable snapshot of a recommendation
    /// </summary>
    public record RecommendationSnapshot(int Num, long Seconds);
}
