/*
 * Values are read from memory first, then from a per-key JSON file that is loaded into memory on
 * first use, and the caller's fetch runs only when the entry is older than the key's TTL or a
 * refresh is forced. A non-null fetch result is saved to memory and disk with the current time. A
 * null result falls back to the old entry while its age is within TTL plus the stale window. Disk
 * access goes through one lock, while the memory map is concurrent on its own.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Caching;
using MelmeVo.Core.Models;

namespace MelmeVo.Infrastructure;

/// <summary>
/// Memory in front of one JSON file per key. An entry is fresh for the key's TTL; when a fetch
/// fails, a copy still inside the following stale window is served instead of nothing.
/// </summary>
public sealed class TwoLevelCache : ITwoLevelCache
{
    /// <summary>
    /// SavedAtMs is Unix milliseconds taken from the injected TimeProvider, so a fake clock
    /// controls every age check.
    /// </summary>
    private sealed record Entry(long SavedAtMs, object? Value);

    private readonly ConcurrentDictionary<string, Entry> _memory = new();
    private readonly string _dir;
    private readonly TimeProvider _time;
    private readonly object _diskGate = new();

    public TwoLevelCache(string dir, TimeProvider time)
    {
        _dir = dir;
        _time = time;
    }

    public async Task<T?> GetOrFetchAsync<T>(string key, Func<CancellationToken, Task<T?>> fetch, bool forceRefresh = false, CancellationToken ct = default)
    {
        var (ttl, stale) = CacheKeys.Ttl(key);
        var entry = _memory.GetValueOrDefault(key);
        // A disk hit is copied into memory with its original save time, so its age still counts
        // from when it was written, not from when it was loaded.
        if (entry is null && ReadDisk<T>(key) is { } disk) entry = _memory[key] = disk;
        // With no entry the age is TimeSpan.MaxValue, which fails both the TTL check and the stale
        // check. For example, with a 10-minute TTL, a 1-hour stale window and an entry saved 30
        // minutes ago, the fetch runs; if it returns null, that 30-minute-old copy is served.
        var age = entry is null ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(_time.GetUtcNow().ToUnixTimeMilliseconds() - entry.SavedAtMs);
        if (!forceRefresh && age < ttl) return (T?)entry!.Value;

        var fresh = await fetch(ct);
        if (fresh is not null)
        {
            await SetAsync(key, fresh, ct);
            return fresh;
        }
        return age < ttl + stale ? (T?)entry!.Value : default;
    }

    public Task SetAsync<T>(string key, T? value, CancellationToken ct = default)
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        _memory[key] = new Entry(now, value);
        lock (_diskGate)
        {
            Directory.CreateDirectory(_dir);
            // The file holds savedAtMs and value in web (camelCase) JSON, which is the shape
            // ReadDisk parses back.
            File.WriteAllText(FileOf(key), JsonSerializer.Serialize(new { savedAtMs = now, value }, JsonSerializerOptions.Web));
        }
        return Task.CompletedTask;
    }

    public async Task<T?> PeekAsync<T>(string key, CancellationToken ct = default)
        => (await PeekWithSourceAsync<T>(key, ct)).Value;

    public Task RemoveAsync(string key, CancellationToken ct = default)
    {
        _memory.TryRemove(key, out _);
        lock (_diskGate) File.Delete(FileOf(key));
        return Task.CompletedTask;
    }

    public Task<CacheRead<T>> PeekWithSourceAsync<T>(string key, CancellationToken ct = default)
    {
        if (_memory.TryGetValue(key, out var entry)) return Task.FromResult(new CacheRead<T>((T?)entry.Value, CacheValueSource.Memory));
        // Unlike GetOrFetchAsync, this disk read is not copied into memory. A missing or damaged
        // file gives a default value that is still tagged File.
        return Task.FromResult(new CacheRead<T>((T?)ReadDisk<T>(key)?.Value, CacheValueSource.File));
    }

    /// <summary>
    /// Escaping the key turns characters such as ':' or '/' into a single flat file name inside
    /// _dir.
    /// </summary>
    private string FileOf(string key) => Path.Combine(_dir, Uri.EscapeDataString(key) + ".json");

    private Entry? ReadDisk<T>(string key)
    {
        try
        {
            string json;
            lock (_diskGate) json = File.ReadAllText(FileOf(key));
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return new Entry(root.GetProperty("savedAtMs").GetInt64(), root.GetProperty("value").Deserialize<T>(JsonSerializerOptions.Web));
        }
        // A missing or damaged file is a miss.
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
