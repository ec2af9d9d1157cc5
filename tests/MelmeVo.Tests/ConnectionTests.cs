using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;

namespace MelmeVo.Tests;

/// <summary> Connect, disconnect and diagnostics through the registered classes and the engine stand-ins. </summary>
[Collection("backend")]
public sealed class ConnectionTests
{
    /// <summary>
    /// Shared by every test in the collection; supplies the base URL and the backend state that
    /// SignUpAsync uses to raise a member's level.
    /// </summary>
    private readonly BackendFixture _backend;

    public ConnectionTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task ConnectsAMembersLineAndDisconnects()
    {
        using var client = new Client(_backend.BaseUrl);
        await client.SignUpAsync(_backend, MemberLevel.Vip);
        var conn = client.Get<IConnectionManager>();
        var states = new List<ConnectionState>();
        // Subscribed before connecting so that every transition is captured, in order, for the
        // comparison after disconnecting.
        conn.StateChanged += states.Add;

        Assert.True(await conn.ConnectAsync(101));
        Assert.Equal(101, conn.CurrentLineId);
        Assert.True(client.Get<ITunManager>().IsRunning);
        await conn.DisconnectAsync();

        // The sequence must match exactly, so any extra event, such as an Error in between, fails
        // the test.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnecting, ConnectionState.Disconnected], states);
        Assert.Null(conn.CurrentLineId);
        Assert.False(client.Get<ICoreController>().IsRunning);
    }

    [Fact]
    public async Task AVipLineIsRefusedToAFreeAccountAtNodeInfo()
    {
        using var client = new Client(_backend.BaseUrl);
        await client.SignUpAsync(_backend);
        var conn = client.Get<IConnectionManager>();

        Assert.False(await conn.ConnectAsync(101));
        Assert.Equal(ConnectionState.Error, conn.State);
        // If no failure was recorded, the null-conditional yields null and the assertion fails.
        Assert.Equal(ConnectFailureStage.NodeInfoFetch, conn.LastFailure?.Stage);
        Assert.False(string.IsNullOrEmpty(conn.LastError));
        Assert.False(client.Get<ICoreController>().IsRunning);
    }

    [Fact]
    public async Task ATakenLocalPortStopsTheEngineAtLocalPortBlocked()
    {
        // Port 0 makes the system pick a free port, and the listener keeps it bound, so the
        // client's SOCKS port is already taken.
        using var squatter = new TcpListener(IPAddress.Loopback, 0);
        squatter.Start();
        using var client = new Client(_backend.BaseUrl, socksPort: ((IPEndPoint)squatter.LocalEndpoint).Port);
        var conn = client.Get<IConnectionManager>();

        Assert.False(await conn.ConnectAsync(0));
        Assert.Equal(ConnectFailureStage.LocalPortBlocked, conn.LastFailure?.Stage);
        Assert.False(client.Get<ICoreController>().IsRunning);
        Assert.False(client.Get<ITunManager>().IsRunning);
    }

    [Fact]
    public async Task ConnectivityIsHealthyWhileConnectedAndNamesTheNodeLayerWhenTheBackendIsDown()
    {
        using var client = new Client(_backend.BaseUrl);
        Assert.True(await client.Get<IConnectionManager>().ConnectAsync(0));
        var report = await client.Get<IDiagnostics>().DiagnoseConnectivityAsync(0);
        Assert.Equal(DiagLayer.Healthy, report.Layer);
        Assert.All(report.Steps, s => Assert.True(s.Ok));

        // FreePort stops its listener before returning, so nothing answers at this base URL and
        // diagnosis stops at node reachability.
        using var offline = new Client($"http://127.0.0.1:{Client.FreePort()}/");
        report = await offline.Get<IDiagnostics>().DiagnoseConnectivityAsync(0);
        Assert.Equal(DiagLayer.NodeReachability, report.Layer);
        Assert.Equal("diag_result_node_unreachable", report.MessageKey);
    }

    [Fact]
    public async Task UrlDiagnosisReachesAPageAndRejectsAMalformedAddress()
    {
        using var client = new Client(_backend.BaseUrl);
        var diagnostics = client.Get<IDiagnostics>();
        var ok = await diagnostics.DiagnoseUrlAsync(_backend.BaseUrl + "page/help");
        Assert.Equal("diag_url_ok", ok.MessageKey);
        // A reachable page yields three steps.
        Assert.Equal(3, ok.Steps.Count);

        var bad = await diagnostics.DiagnoseUrlAsync("not a url");
        Assert.Equal("invalid", bad.Verdict);
        Assert.Equal("diag_url_invalid", bad.MessageKey);
    }

    [Fact]
    public async Task BundleExportZipsTheLogFolder()
    {
        using var client = new Client(_backend.BaseUrl);
        var logs = Directory.CreateDirectory(Path.Combine(client.DataDir, "logs"));
        // FileShare.Read lets the export open the log for reading while this handle still holds it
        // for writing.
        await using (var open = new FileStream(Path.Combine(logs.FullName, "app-1.log"), FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            open.Write("still being written"u8);
            open.Flush();
            // The fake clock stands still, so both exports fall within one second.
            var first = await client.Get<IDiagnostics>().ExportDiagnosticBundleAsync();
            var path = await client.Get<IDiagnostics>().ExportDiagnosticBundleAsync();
            // Both exports fall in the same second, yet each must get its own path.
            Assert.NotEqual(first, path);
            foreach (var bundle in new[] { first, path })
            {
                using var zip = ZipFile.OpenRead(bundle);
                // The log is expected at the zip root under its own file name; a missing entry
                // throws here.
                using var reader = new StreamReader(zip.GetEntry("app-1.log")!.Open());
                Assert.Equal("still being written", reader.ReadToEnd());
            }
        }
    }
}
