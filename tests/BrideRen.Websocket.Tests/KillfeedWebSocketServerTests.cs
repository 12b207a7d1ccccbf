/*
 * Tests the WebSocket server singleton end to end on a free local port, with the netsh entries for
 * that port made up front. A client connects, receives a broadcast as compact JSON, and gets a
 * normal close when the server stops. After a restart on the same port, a client can connect again
 * and stops being counted once it drops.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using BraneZa;
using BrideRen.Websocket;

namespace BrideRen.Websocket.Tests;

/// <summary>
/// Runs on .NET 10: Mono's HttpListener cannot accept WebSocket clients.
/// </summary>
public class KillfeedWebSocketServerTests
{
    private static void Netsh(string arguments)
    {
        using var netsh = Process.Start(new ProcessStartInfo("netsh", arguments) { RedirectStandardOutput = true })!;
        // Reading all output before WaitForExit keeps the child from blocking on a full output
        // pipe.
        netsh.StandardOutput.ReadToEnd();
        netsh.WaitForExit();
    }

    private static async Task<string> ReceiveText(ClientWebSocket client, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var result = await client.ReceiveAsync(buffer, ct);
        // Does one receive of up to 4096 bytes, and a close frame is reported as the text <close>.
        return result.MessageType == WebSocketMessageType.Close ? "<close>" : Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    [Fact]
    public async Task ClientReceivesBroadcastsAsJsonUntilTheServerStopsAndAfterARestart()
    {
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the first directory that holds a stubs folder.
        while (!Directory.Exists(Path.Combine(repo.FullName, "stubs")))
            repo = repo.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo.FullName, "stubs", "netsh") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("NETSH_STUB_STATE", Path.Combine(Path.GetTempPath(), "netsh-" + Guid.NewGuid().ToString("N") + ".json"));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The stand-in netsh holds the reservation and the rule, so Start needs no helper.
        Netsh(new NetshArgs(port).UrlAclAdd);
        Netsh(new NetshArgs(port).AdvFirewallAdd);

        var server = KillfeedWebSocketServer.Instance;
        var running = new TaskCompletionSource();
        // TrySetResult tolerates the event firing more than once, and only a change to running
        // completes the wait.
        server.IsRunningChanged += (s, e) => { if (KillfeedWebSocketServer.IsRunning) running.TrySetResult(); };
        server.Settings = new WebSocketServerSettings { Port = port };
        server.Start();
        await running.Task.WaitAsync(TimeSpan.FromSeconds(10));

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri($"ws://localhost:{port}/BrideRen.Websocket/"), timeout.Token);
        // ConnectAsync returning does not mean the server has registered the client yet, so its
        // flag is polled.
        Assert.True(SpinWait.SpinUntil(() => server.ClientsConnected, 5000));

        await server.BroadcastMessageAsync(new JsonObject { ["SendType"] = WebSocketSendTypes.pu_kill.ToString(), ["Attacker"] = "PlayerOne" });
        Assert.Equal("{\"SendType\":\"pu_kill\",\"Attacker\":\"PlayerOne\"}", await ReceiveText(client, timeout.Token));

        // Stop runs on another task so the client can read the server's close frame and answer it
        // before Stop is awaited.
        var stopping = Task.Run(server.Stop);
        Assert.Equal("<close>", await ReceiveText(client, timeout.Token));
        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
        await stopping;
        // CloseStatus is the status the server sent in its close frame.
        Assert.Equal(WebSocketCloseStatus.NormalClosure, client.CloseStatus);
        Assert.False(KillfeedWebSocketServer.IsRunning);

        // Started again on the same port it accepts clients again; one that drops without a
        // close handshake is no longer counted.
        running = new TaskCompletionSource();
        server.Start();
        await running.Task.WaitAsync(TimeSpan.FromSeconds(10));
        using var again = new ClientWebSocket();
        await again.ConnectAsync(new Uri($"ws://localhost:{port}/BrideRen.Websocket/"), timeout.Token);
        Assert.True(SpinWait.SpinUntil(() => server.ClientsConnected, 5000));
        again.Abort();
        Assert.True(SpinWait.SpinUntil(() => !server.ClientsConnected, 5000));
        server.Stop();
    }
}
