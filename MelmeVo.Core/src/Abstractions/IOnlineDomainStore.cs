/*
 * Load, Save and Clear operate on the persisted direct-domain list.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary>
/// 直连域名「上次成功拉取」的持久化集合。
/// </summary>
public interface IOnlineDomainStore
{
    IReadOnlyList<string> Load();
    void Save(IEnumerable<string> domains);
    void Clear();
}
