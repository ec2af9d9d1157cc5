// Stand-in for the native proxy engine (ICoreController): it checks its start parameters and holds
// the local SOCKS port it is given, answering a SOCKS5 greeting there, but proxies no traffic.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MelmeVo.Core.Abstractions;

namespace MelmeVo.Stubs.VpnEngine;

public sealed class CoreControllerStandIn : ICoreController
{
    private TcpListener? _listener;

    public bool IsRunning { get; private set; }

    public bool StartNode(string paramsJson, out string error)
    {
        Stop();
        int port;
        try
        {
            using var doc = JsonDocument.Parse(paramsJson);
            var root = doc.RootElement;
            port = root.GetProperty("socksPort").GetInt32();
            if (!Uri.TryCreate(root.GetProperty("nodeData").GetString(), UriKind.Absolute, out _) || port is < 1 or > 65535)
            {
                error = "invalid node data or port";
                return false;
            }
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            error = "invalid parameters: " + e.Message;
            return false;
        }

        // Like the native engine, a port that cannot be held does not fail the start: it only shows
        // in the engine's output, and the caller's port check finds it.
        try
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AnswerAsync(_listener);
        }
        catch (SocketException e)
        {
            _listener = null;
            Console.Error.WriteLine($"[engine] cannot listen on 127.0.0.1:{port}: {e.Message}");
        }
        IsRunning = true;
        error = string.Empty;
        return true;
    }

    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
        IsRunning = false;
    }

    public string Version() => "stand-in";

    /// <summary> Replies "version 5, no authentication" to each greeting, then closes. </summary>
    private static async Task AnswerAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            _ = GreetAsync(client);
        }
    }

    private static async Task GreetAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                await stream.ReadExactlyAsync(new byte[3]);
                await stream.WriteAsync(new byte[] { 5, 0 });
            }
            // The client went away before the greeting ended.
            catch (Exception e) when (e is IOException or SocketException) { }
        }
    }
}

// Stand-in for the TUN adapter (ITunManager): no device is made; the start checks that the engine's
// local port answers, since the adapter forwards all traffic into it.
public sealed class TunManagerStandIn : ITunManager
{
    public bool IsRunning { get; private set; }

    public bool Start(int socksPort, out string error)
    {
        using var client = new TcpClient();
        try
        {
            client.Connect(IPAddress.Loopback, socksPort);
        }
        catch (SocketException e)
        {
            error = $"the local port {socksPort} does not answer: {e.Message}";
            return false;
        }
        IsRunning = true;
        error = string.Empty;
        return true;
    }

    public void Stop() => IsRunning = false;
}

// Stand-in for the OS route table (IRoutingManager): routes are only recorded, never written.
public sealed class RoutingManagerStandIn : IRoutingManager
{
    public bool IsSetUp { get; private set; }

    public bool Setup() => IsSetUp = true;

    public void Teardown() => IsSetUp = false;

    public void ReconcileOnStartup() => IsSetUp = false;
}
