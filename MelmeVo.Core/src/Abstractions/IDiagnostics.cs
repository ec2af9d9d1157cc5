/*
 * Diagnostics service: a switchable diagnostic mode, connectivity and URL checks that return
 * reports, and export of a bundle file.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary>诊断/诊断模式服务。</summary>
public interface IDiagnostics
{
    bool DiagnosticMode { get; }
    void SetDiagnosticMode(bool enabled);

    Task<ConnectivityReport> DiagnoseConnectivityAsync(int? lineId, CancellationToken ct = default);

    Task<UrlDiagReport> DiagnoseUrlAsync(string url, CancellationToken ct = default);

    /// <summary>打诊断包；返回文件路径</summary>
    Task<string> ExportDiagnosticBundleAsync(CancellationToken ct = default);
}
/// <summary>
/// Layers a connectivity result can point to, from the local network through to client config, or
/// Healthy.
/// </summary>
public enum DiagLayer
{ Unknown, LocalNetwork, Dns, NodeReachability, Node, ClientConfig, Healthy }
