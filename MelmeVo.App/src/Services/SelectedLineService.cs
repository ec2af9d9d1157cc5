using System.Text.Json;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Caching;

namespace MelmeVo.App.Services;

/// <summary> The line the user picked, or none (the free line is used then). </summary>
public interface ISelectedLineService
{
    int? LineId { get; }
    string? Name { get; }
    int IconId { get; }
    int MembershipTier { get; }

    event Action Changed;

    void Set(int lineId, string name, int iconId, int membershipTier);
    void Clear();
}

/// <summary> Kept in the business state, so the pick survives a restart. </summary>
public sealed class SelectedLineService : ISelectedLineService
{
    /// <summary>
    /// Serialized as JSON under CacheKeys.SelectedLine; renaming a member changes the stored shape,
    /// and a stored pick in the old shape may then fail to deserialize.
    /// </summary>
    private sealed record Pick(int LineId, string Name, int IconId, int MembershipTier);

    private readonly IBusinessStateStore _store;
    private Pick? _pick;

    public SelectedLineService(IBusinessStateStore store)
    {
        _store = store;
        var json = store.Read(CacheKeys.SelectedLine);
        // A null or empty stored value means no pick, which is what Clear writes.
        _pick = string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<Pick>(json);
    }

    public int? LineId => _pick?.LineId;
    public string? Name => _pick?.Name;
    /// <summary>
    /// With no pick, icon and tier both read 0.
    /// </summary>
    public int IconId => _pick?.IconId ?? 0;
    public int MembershipTier => _pick?.MembershipTier ?? 0;

    public event Action? Changed;

    public void Set(int lineId, string name, int iconId, int membershipTier)
    {
        // Memory and store are updated before Changed fires, so handlers see the new values.
        _pick = new Pick(lineId, name, iconId, membershipTier);
        _store.Write(CacheKeys.SelectedLine, JsonSerializer.Serialize(_pick));
        Changed?.Invoke();
    }

    public void Clear()
    {
        _pick = null;
        _store.Write(CacheKeys.SelectedLine, string.Empty);
        Changed?.Invoke();
    }
}
