namespace MelmeVo.Core.Abstractions;

/// <summary>
/// 升级通知。<c>Model==2</c> 为强制升级。
/// </summary>
public sealed record UpgradeInfo(int Model, string Tips, string Action)
{
    /// <summary>
    /// Any Model other than 2, unknown values included, counts as optional.
    /// </summary>
    public bool IsForced => Model == 2;
}
