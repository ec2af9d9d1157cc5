/*
 * Supplies a list of direct-connection domains when Collect is called.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary>「直连域名贡献」的来源。</summary>
public interface IDirectDomainSource
{
    IReadOnlyList<string> Collect();
}
