/*
 * Plain string key-value store; Read may return null, so callers must handle it.
 */
namespace MelmeVo.Core.Abstractions;

public interface IBusinessStateStore
{
    string? Read(string key);
    void Write(string key, string value);
}
