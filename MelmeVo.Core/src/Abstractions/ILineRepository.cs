/*
 * Supplies the line catalog as a ResResult, with an optional forceRefresh flag.
 */
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Abstractions;

/// <summary> 线路目录仓储。 </summary>
public interface ILineRepository
{
    Task<ResResult<LineCatalog>> GetLinesAsync(bool forceRefresh = false, CancellationToken ct = default);
}
