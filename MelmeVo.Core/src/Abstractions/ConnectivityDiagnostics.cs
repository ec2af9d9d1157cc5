using System.Collections.Generic;

namespace MelmeVo.Core.Abstractions
{
    /// <summary>一次连接尝试的失败原因（携带阶段与细节）</summary>
    public sealed record ConnectFailure(ConnectFailureStage Stage, string Detail);

    /// <summary>单个诊断步骤结果（协议/加密层）</summary>
    public sealed record DiagStep(string Name, bool Ok, string Detail, long ElapsedMs);

    /// <summary>连接诊断报告（分层）</summary>
    public sealed record ConnectivityReport(
        DiagLayer Layer, string Summary, string MessageKey, IReadOnlyList<DiagStep> Steps);

    /// <summary>扫码 URL 自检报告</summary>
    public sealed record UrlDiagReport(
        string Url, string Verdict, string MessageKey, IReadOnlyList<DiagStep> Steps);
}
