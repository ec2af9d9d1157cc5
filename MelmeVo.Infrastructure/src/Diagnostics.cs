using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using MelmeVo.Core.Abstractions;
using MelmeVo.Infrastructure.Common;
using MelmeVo.Infrastructure.Proxy;
using Microsoft.Extensions.Configuration;

namespace MelmeVo.Infrastructure;

/// <summary>
/// Support tools. Connectivity is checked layer by layer, from the machine's network outwards, and
/// the first failing layer is reported, so the message names the cause rather than a symptom.
/// </summary>
public sealed class Diagnostics : IDiagnostics
{
    /// <summary>
    /// Store key. Its value is bool.TrueString or bool.FalseString, as written by
    /// SetDiagnosticMode.
    /// </summary>
    private const string ModeKey = "diagnostic_mode";
    /// <summary>
    /// One shared client for URL checks. Its 10-second timeout surfaces as a TaskCanceledException
    /// and is reported as an http failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly IBusinessStateStore _store;
    private readonly IApiClient _api;
    private readonly IConnectionManager _conn;
    private readonly ICoreController _core;
    private readonly ITunManager _tun;
    private readonly AppFolders _folders;
    private readonly TimeProvider _time;
    private readonly string? _backendHost;
    private readonly int _socksPort;

    public Diagnostics(IBusinessStateStore store, IApiClient api, IConnectionManager conn, ICoreController core,
        ITunManager tun, AppFolders folders, TimeProvider time, IConfiguration? configuration = null)
    {
        _store = store;
        _api = api;
        _conn = conn;
        _core = core;
        _tun = tun;
        _folders = folders;
        _time = time;
        // A missing or non-absolute Backend:BaseUrl leaves the host null, which the dns step
        // reports as no backend address.
        _backendHost = Uri.TryCreate(configuration?["Backend:BaseUrl"], UriKind.Absolute, out var backend) ? backend.DnsSafeHost : null;
        _socksPort = LocalSocks.PortFrom(configuration);
        // A mode left on in an earlier run turns verbose logging on again.
        if (DiagnosticMode) LogControl.SetVerbose(true);
    }

    /// <summary>
    /// Any stored value other than bool.TrueString, or no value at all, reads as off.
    /// </summary>
    public bool DiagnosticMode => _store.Read(ModeKey) == bool.TrueString;

    public void SetDiagnosticMode(bool enabled)
    {
        _store.Write(ModeKey, enabled.ToString());
        LogControl.SetVerbose(enabled);
    }

    public async Task<ConnectivityReport> DiagnoseConnectivityAsync(int? lineId, CancellationToken ct = default)
    {
        var steps = new List<DiagStep>();
        // Times one check on its own and records it. A null detail means the check passed.
        async Task<bool> Check(string name, Func<Task<string?>> failure)
        {
            var watch = Stopwatch.StartNew();
            var detail = await failure();
            steps.Add(new DiagStep(name, detail is null, detail ?? "ok", watch.ElapsedMilliseconds));
            return detail is null;
        }
        // The report takes the last step's detail. That is the failing step, because every caller
        // returns right after a failed check.
        ConnectivityReport Report(DiagLayer layer, string key) => new(layer, steps[^1].Detail, key, steps);

        if (!await Check("local network", () => Task.FromResult(NetworkInterface.GetIsNetworkAvailable() ? null : "no network interface is up")))
            return Report(DiagLayer.LocalNetwork, "diag_result_local_network");
        if (!await Check("dns", () => ResolveAsync(_backendHost, ct)))
            return Report(DiagLayer.Dns, "diag_result_dns");
        // Node reachability is checked only when a line is given.
        if (lineId is { } id && !await Check("node info", async () =>
            {
                var node = await _api.GetNodeInfoAsync(id, ct);
                return node.IsSuccess ? null : $"code {node.Code}: {node.Msg}";
            }))
            return Report(DiagLayer.NodeReachability, "diag_result_node_unreachable");
        // The engine and the client side can only be judged while a connection is up.
        if (_conn.State == ConnectionState.Connected)
        {
            if (!await Check("engine", () => Task.FromResult(_core.IsRunning ? null : "the engine is not running")))
                return Report(DiagLayer.Node, "diag_result_node");
            if (!await Check("client config", async () => _tun.IsRunning && await LocalSocks.AnswersAsync(_socksPort, ct) ? null : "the adapter or the local port is down"))
                return Report(DiagLayer.ClientConfig, "diag_result_client_config");
        }
        // Also reached when not connected: the engine and client checks are then skipped, not
        // failed.
        return new ConnectivityReport(DiagLayer.Healthy, "ok", "diag_result_healthy", steps);
    }

    public async Task<UrlDiagReport> DiagnoseUrlAsync(string url, CancellationToken ct = default)
    {
        var steps = new List<DiagStep>();
        // One watch for all steps, so each step records the time since the start.
        // DiagnoseConnectivityAsync instead times each check alone.
        var watch = Stopwatch.StartNew();
        bool Step(string name, string? failure)
        {
            steps.Add(new DiagStep(name, failure is null, failure ?? "ok", watch.ElapsedMilliseconds));
            return failure is null;
        }
        UrlDiagReport Report(string verdict, string key) => new(url, verdict, key, steps);

        // Trimmed before parsing. Only http and https pass, so an ftp address or a relative path
        // is reported invalid.
        var valid = Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
        if (!Step("parse", valid ? null : "not an http(s) address")) return Report("invalid", "diag_url_invalid");
        // uri is set here, because the parse step returned early otherwise.
        if (!Step("dns", await ResolveAsync(uri!.DnsSafeHost, ct))) return Report("dns", "diag_url_dns_failed");
        string? httpFailure = null;
        try
        {
            // Any answer counts: the address is reachable, whatever the page says.
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // A timeout of the shared client arrives without ct cancelled and counts as an http
            // failure. The caller's own cancellation propagates.
            httpFailure = e.Message;
        }
        return Step("http", httpFailure) ? Report("ok", "diag_url_ok") : Report("http", "diag_url_http_failed");
    }

    public Task<string> ExportDiagnosticBundleAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        // LogDir is created so enumerating it cannot throw on a first run. DataDir receives the
        // zip.
        Directory.CreateDirectory(_folders.LogDir);
        Directory.CreateDirectory(_folders.DataDir);
        // The time orders the bundles; the suffix gives exports within one second their own file.
        var path = Path.Combine(_folders.DataDir, $"diagnostics-{_time.GetLocalNow():yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Only files directly in LogDir are taken. Subfolders are not included.
        foreach (var file in Directory.EnumerateFiles(_folders.LogDir))
        {
            // The logger keeps today's file open for writing, so it is read with sharing allowed.
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var entry = zip.CreateEntry(Path.GetFileName(file)).Open();
            source.CopyTo(entry);
        }
        return path;
    }, ct);

    /// <summary> Null when the host resolves, otherwise why not. </summary>
    private static async Task<string?> ResolveAsync(string? host, CancellationToken ct)
    {
        // Only the backend host can be missing here, hence the message.
        if (string.IsNullOrEmpty(host)) return "no backend address is configured";
        try
        {
            // An empty address list counts as a failure, just as an exception does.
            return (await Dns.GetHostAddressesAsync(host, ct)).Length > 0 ? null : $"{host} has no address";
        }
        catch (Exception e) when (e is System.Net.Sockets.SocketException or ArgumentException)
        {
            return e.Message;
        }
    }
}
