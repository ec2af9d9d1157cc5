using System.Net;
using System.Net.Sockets;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using MelmeVo.Infrastructure;
using MelmeVo.Stubs.Backend;
using MelmeVo.Stubs.VpnEngine;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;

namespace MelmeVo.Tests;

/// <summary> The stand-in backend, started once for all tests on a free loopback port. </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    private readonly string _smsLog = Path.Combine(Path.GetTempPath(), $"melmevo-sms-{Guid.NewGuid():N}.log");
    private WebApplication _app = null!;

    public string BaseUrl { get; private set; } = string.Empty;
    public BackendState State { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = BackendServer.Create(["--urls", "http://127.0.0.1:0", "--SmsLog", _smsLog, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First() + "/";
        State = _app.Services.GetRequiredService<BackendState>();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        File.Delete(_smsLog);
    }

    /// <summary> The last one-time code the SMS stand-in wrote for this phone. </summary>
    public string LastOtp(string phone) => File.ReadLines(_smsLog).Last(l => l.Contains($" {phone} ")).Split(' ')[^1];
}

[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>;

/// <summary>
/// One client as the App builds it: AddInfrastructure plus the engine stand-ins, with its own data
/// folder and a fake clock set to now.
/// </summary>
public sealed class Client : IDisposable
{
    public Client(string baseUrl, string? dataDir = null, int? socksPort = null)
    {
        DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), $"melmevo-{Guid.NewGuid():N}");
        var now = DateTimeOffset.UtcNow;
        Time = new FakeTimeProvider(now);
        // Local time starts at noon, so a test that moves the clock by hours stays within one day.
        var offset = TimeSpan.FromMinutes(Math.Round((TimeSpan.FromHours(12) - now.TimeOfDay).TotalMinutes));
        Time.SetLocalTimeZone(TimeZoneInfo.CreateCustomTimeZone("noon", offset, "noon", "noon"));
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Backend:BaseUrl"] = baseUrl,
            ["DataDir"] = Path.Combine(DataDir, "data"),
            ["LogDir"] = Path.Combine(DataDir, "logs"),
            ["Proxy:SocksPort"] = (socksPort ?? FreePort()).ToString(),
        }).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        DependencyInjection.AddInfrastructure(services, false);
        services.AddVpnEngineStandIn();
        services.AddSingleton<TimeProvider>(Time);
        Services = services.BuildServiceProvider();
    }

    public string DataDir { get; }
    public FakeTimeProvider Time { get; }
    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary> Registers a new account and signs it in; a level above Free is granted by the backend's test call. </summary>
    public async Task<MemberInfo> SignUpAsync(BackendFixture backend, MemberLevel level = MemberLevel.Free, int days = 30, string inviteCode = "")
    {
        var session = Get<IMemberSession>();
        var account = "u" + Guid.NewGuid().ToString("N")[..10];
        Assert.True((await session.RegisterAsync(account, "secret1", inviteCode)).IsSuccess);
        if (level != MemberLevel.Free)
        {
            backend.State.Upgrade(account, (int)level, days);
            await session.RefreshAsync();
        }
        return session.Current!;
    }

    public void Dispose()
    {
        Services.Dispose();
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
    }

    /// <summary> A loopback port nothing listens on. </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
