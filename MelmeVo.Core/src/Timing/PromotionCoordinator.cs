/*
 * Persists, per device and account, whether a promotion was shown, when it may appear again and
 * whether a purchase was confirmed, and follows a payment with a delayed membership refresh.
 * PromotionCoordinator keeps one in-memory PromotionState under a lock and loads it from the store
 * key "promotion_state" at construction. It rewrites the whole state after each change and raises
 * Changed outside the lock. PurchaseFollowUpCoordinator starts observation through
 * BeginObservation and, after a paid result, schedules one extra session refresh 60 seconds later.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Timing;
public sealed record PromotionRecord(
    bool HasShown = false,
    long NextAllowedAt = 0,
    bool PurchaseConfirmed = false,
    bool ObservingOrdinaryPurchase = false,
    long? BaselineStartTime = null);
public sealed class PromotionState
{
    public int SchemaVersion { get; set; } = 1;
    public Dictionary<string, PromotionRecord> Records { get; set; } = [];
}
public sealed class PromotionCoordinator
{
    private readonly IBusinessStateStore _store;
    private readonly IDeviceId _device;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private PromotionState _state;
    public bool HasPendingWrite { get; private set; }
    public PromotionCoordinator(IBusinessStateStore store, IDeviceId device, TimeProvider time)
    {
        _store = store; _device = device; _time = time;
        // Unreadable JSON, a null result, another SchemaVersion or null Records all reset to an
        // empty state instead of failing construction.
        try { _state = JsonSerializer.Deserialize<PromotionState>(store.Read("promotion_state") ?? "{}", _json) ?? new(); }
        catch { _state = new(); }
        if (_state.SchemaVersion != 1 || _state.Records is null) _state = new();
    }
    public string Principal(MemberInfo? member)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_device.Get() + (member?.IsLoggedIn == true ? ":account:" + member.Username?.Trim().ToLowerInvariant() : ":guest"))));
    public PromotionRecord Get(string principal) { lock (_gate) return _state.Records.GetValueOrDefault(principal) ?? new(); }
    public bool Eligible(MemberInfo? member)
    {
        lock (_gate)
        {
            // A failed save leaves HasPendingWrite set, so nothing is eligible until RetryPending
            // or a later Update succeeds.
            if (HasPendingWrite) return false;
            var r = Get(Principal(member));
            // A confirmed purchase always blocks. Logged-in Vip or Svip members are eligible only
            // until it is shown once; everyone else becomes eligible when the current unix second
            // reaches NextAllowedAt, which is 0 on a new record.
            return !r.PurchaseConfirmed && ((member?.IsLoggedIn == true && member.Level is MemberLevel.Vip or MemberLevel.Svip) ? !r.HasShown : _time.GetUtcNow().ToUnixTimeSeconds() >= r.NextAllowedAt);
        }
    }
    public void RetryPending()
    {
        bool retry; lock (_gate) { retry = HasPendingWrite; if (retry) Save(); } if (retry) Changed?.Invoke();
    }
    /// <summary>
    /// If Write throws, the flag stays true and the exception escapes before Changed is raised.
    /// </summary>
    private void Save() { HasPendingWrite = true; _store.Write("promotion_state", JsonSerializer.Serialize(_state, _json)); HasPendingWrite = false; }
    private void Update(string principal, Func<PromotionRecord, PromotionRecord> update)
    {
        lock (_gate)
        {
            // Records compare by value, so an unchanged record skips the write unless an earlier
            // write is still pending.
            var old = Get(principal); var next = update(old); if (next == old && !HasPendingWrite) return; _state.Records[principal] = next; Save();
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Non-member principals get a 72-hour cooldown. Logged-in Vip or Svip keep their
    /// NextAllowedAt, since HasShown alone gates them.
    /// </summary>
    public void Shown(MemberInfo? member) => Update(Principal(member), r => (r with { HasShown = true, NextAllowedAt = member?.IsLoggedIn == true && member.Level is MemberLevel.Vip or MemberLevel.Svip ? r.NextAllowedAt : Deadline(72) }));
    /// <summary>
    /// Checked arithmetic throws OverflowException instead of wrapping.
    /// </summary>
    public long Deadline(int hours) => checked(_time.GetUtcNow().ToUnixTimeSeconds() + (hours * 3600L));
    /// <summary>
    /// Clicking the image shortens the non-member cooldown to 48 hours; otherwise it is 72.
    /// </summary>
    public void Dismissed(MemberInfo? member, bool imageClicked) => Update(Principal(member), r => (r with { NextAllowedAt = member?.IsLoggedIn == true && member.Level is MemberLevel.Vip or MemberLevel.Svip ? r.NextAllowedAt : Deadline(imageClicked ? 48 : 72) }));
    /// <summary>
    /// Math.Max keeps the later deadline, so moving a cooldown onto an account never shortens one
    /// it already has.
    /// </summary>
    public void Transfer(MemberInfo account, long deadline) => Update(Principal(account), r => (r with { HasShown = true, NextAllowedAt = Math.Max(r.NextAllowedAt, deadline) }));
    /// <summary>
    /// Only logged-in Free members are observed. A null or negative StartTime leaves the baseline
    /// empty for Observe to fill.
    /// </summary>
    public void BeginObservation(MemberInfo before) { if (before.IsLoggedIn && before.Level == MemberLevel.Free) Update(Principal(before), r => (r.PurchaseConfirmed ? r : r with { ObservingOrdinaryPurchase = true, BaselineStartTime = before.StartTime is >= 0 ? before.StartTime : null })); }
    public void Observe(MemberInfo member)
    {
        if (member.StartTime is not >= 0) return;
        // Example: a baseline of 1000 and a refreshed StartTime of 2000 confirm the purchase and
        // end observation; an equal or smaller value changes nothing.
        Update(Principal(member), r => !r.ObservingOrdinaryPurchase || r.PurchaseConfirmed ? r : (r.BaselineStartTime is null ? r with { BaselineStartTime = member.StartTime } : member.StartTime > r.BaselineStartTime && r.BaselineStartTime is not null ? r with { PurchaseConfirmed = true, ObservingOrdinaryPurchase = false } : r));
    }
    public void Delete(MemberInfo member) { lock (_gate) { _state.Records.Remove(Principal(member)); Save(); } Changed?.Invoke(); }
    public event Action? Changed;
}
public sealed class PurchaseFollowUpCoordinator : IDisposable
{
    private IMemberSession _session; private CancellationTokenSource? _cancellation; private long _context;
    private PromotionCoordinator _promotion; private TimeProvider _time;
    public PurchaseFollowUpCoordinator(IMemberSession session, PromotionCoordinator promotion, TimeProvider time) { _session = session; _promotion = promotion; _time = time; }
    public Task? PendingTask { get; private set; }
    public void Begin(MemberInfo before) { Cancel(); _promotion.BeginObservation(before); }
    /// <summary>
    /// The context is captured before awaiting the refresh, so a Cancel or Begin during it
    /// suppresses scheduling. PendingTask is cleared only by Cancel, so at most one check is
    /// scheduled between cancellations.
    /// </summary>
    public async Task CompleteAsync(bool paid, MemberInfo before, long generation) { var context = _context; await _session.RefreshAsync(); if (paid && before.Level == MemberLevel.Free && generation == _session.Generation && context == _context && !_promotion.Get(_promotion.Principal(before)).PurchaseConfirmed && PendingTask is null) { _cancellation = new(); PendingTask = CheckAsync(generation, context, _cancellation.Token); } }
    /// <summary>
    /// Waits on the injected TimeProvider, and swallows cancellation. The second refresh is skipped
    /// once a Cancel, a new session generation or a confirmed purchase intervenes.
    /// </summary>
    private async Task CheckAsync(long generation, long context, CancellationToken ct) { try { await Task.Delay(TimeSpan.FromSeconds(60), _time, ct); if (generation == _session.Generation && context == _context && !ct.IsCancellationRequested && !_promotion.Get(_promotion.Principal(_session.Current)).PurchaseConfirmed) await _session.RefreshAsync(ct); } catch (OperationCanceledException) { } }
    /// <summary>
    /// Incrementing _context invalidates the contexts captured by in-flight CompleteAsync and
    /// CheckAsync calls.
    /// </summary>
    public void Cancel() { _context++; _cancellation?.Cancel(); _cancellation?.Dispose(); _cancellation = null; PendingTask = null; }
    public void Dispose() => Cancel();
}
