using System.Text.Json;
using MelmeVo.Core.Abstractions;

namespace MelmeVo.Infrastructure;

/// <summary>
/// A string key/value map kept in one JSON file and rewritten on every change. It serves both the
/// business state and, in a file of its own, the token and user name of the secure store.
/// </summary>
public sealed class JsonFileStore : IBusinessStateStore, ISecureStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _values;

    public JsonFileStore(string path)
    {
        _path = path;
        // A missing or unreadable file starts an empty map; the next write replaces it.
        try { _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { _values = new(); }
    }

    public string? Read(string key)
    {
        lock (_gate) return _values.GetValueOrDefault(key);
    }

    public void Write(string key, string value)
    {
        lock (_gate)
        {
            _values[key] = value;
            Save();
        }
    }

    public string? Get(string key) => Read(key);

    public void Set(string key, string value) => Write(key, value);

    public void Remove(string key)
    {
        lock (_gate)
        {
            if (_values.Remove(key)) Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_values));
    }
}
