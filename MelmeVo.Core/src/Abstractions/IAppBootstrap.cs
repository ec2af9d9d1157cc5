/*
 * Startup hook: an initial load that reports success, and a refresh bounded by maxAge.
 */
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Abstractions;

public interface IAppBootstrap
{
    Task<bool> InitAsync(CancellationToken ct = default);

    Task RefreshIfStaleAsync(TimeSpan maxAge, CancellationToken ct = default);
}
