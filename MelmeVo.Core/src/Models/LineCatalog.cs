/*
 * Init-only data for a VPN line, and a catalog that groups lines into separate Vip and Svip
 * read-only lists. Each list defaults to an empty array instead of null.
 */
namespace MelmeVo.Core.Models;

public sealed class VpnLine
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Tips { get; init; }
    public int IconId { get; init; }
    public bool Enabled { get; init; }
    public string? CountryName { get; init; }
    public int CountrySort { get; init; }
}

/// <summary>从线路列表解析出的当前线路与推荐数据。</summary>
public sealed class LineCatalog
{
    public IReadOnlyList<VpnLine> Vip { get; init; } = Array.Empty<VpnLine>();
    public IReadOnlyList<VpnLine> Svip { get; init; } = Array.Empty<VpnLine>();
}
