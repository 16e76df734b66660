/*
 * Exercises LocalWebSocketServer over real loopback sockets. Each test starts it on a free port
 * with an optional command handler, connects ClientWebSocket clients, and checks origin filtering,
 * command delivery, status broadcast, plain HTTP rejection, and restart and stop. Dispose stops
 * whatever server the test started, so a failed test does not leave its port bound. Receives time
 * out after five seconds, so a frame that never comes fails the test instead of hanging it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvlaVex.OmniRigBridge;
using Newtonsoft.Json.Linq;
using Xunit;

public class LocalWebSocketServerTests : IDisposable
{
    private LocalWebSocketServer _server;

    // Starts the server on a free port, as the program does with its configured one.
    private int StartServer(Func<JObject, Task> onCommand)
    {
        _server = new LocalWebSocketServer(onCommand);
        var port = FreePort();
        _server.Start(port);
        return port;
    }

    public void Dispose()
    {
        _server?.Stop();
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick an unused port, and stopping the listener frees it for the
        // server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task<ClientWebSocket> ConnectAsync(int port, string origin = null)
    {
        var client = new ClientWebSocket();
        // Clients sending no Origin are accepted, as the broadcast and restart tests rely on; only
        // the origin test sets one.
        if (origin != null) client.Options.SetRequestHeader("Origin", origin);
        await client.ConnectAsync(new Uri($"ws://localhost:{port}/"), CancellationToken.None);
        return client;
    }

    private static Task SendAsync(ClientWebSocket client, string text)
    {
        return client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    private static async Task<WebSocketReceiveResult> ReceiveAsync(ClientWebSocket client, byte[] buffer)
    {
        // The 5000 ms token cancels a receive that gets no frame, so that receive throws and fails
        // the test.
        using (var timeout = new CancellationTokenSource(5000))
            return await client.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
    }

    private static async Task<string> ReceiveTextAsync(ClientWebSocket client)
    {
        // A single receive call, so the text is whatever that call delivered, up to 8192 bytes.
        var buffer = new byte[8192];
        var result = await ReceiveAsync(client, buffer);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    [Fact]
    public async Task Command_frame_reaches_handler_after_a_malformed_one_is_ignored()
    {
        // Carries the first parsed command from the server's side to the test; TrySetResult
        // ignores any later ones.
        var received = new TaskCompletionSource<JObject>();
        var port = StartServer(json => { received.TrySetResult(json); return Task.CompletedTask; });

        // A browser page from another site is refused; one served from this machine is taken.
        await Assert.ThrowsAsync<WebSocketException>(() => ConnectAsync(port, "https://example.com"));
        var client = await ConnectAsync(port, $"http://localhost:{port}");
        // The malformed frame goes first. The server must drop it without closing the socket, or
        // the valid frame never reaches the handler.
        await SendAsync(client, "{not json");
        await SendAsync(client, "{\"command\":\"set_freqa\",\"value\":14074000}");

        var json = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Compared by JSON structure, not text, so the handler must get the parsed object with its
        // value intact.
        Assert.True(JToken.DeepEquals(JObject.Parse("{\"command\":\"set_freqa\",\"value\":14074000}"), json));
        Assert.Equal(WebSocketState.Open, client.State);
    }

    [Fact]
    public async Task Broadcast_status_reaches_every_client()
    {
        var port = StartServer(null);
        var first = await ConnectAsync(port);
        var second = await ConnectAsync(port);
        // Both reads are pending before the first broadcast, and WhenAll completes only once each
        // client has a frame.
        var frames = Task.WhenAll(ReceiveTextAsync(first), ReceiveTextAsync(second));

        // As the poll timer does: broadcast until both clients, once registered, have a frame.
        while (!frames.IsCompleted)
        {
            _server.Broadcast(new OmniRigStatus { Connected = true, Rig = 1, FreqA = 14074000 });
            // Each round waits at most 50 ms, so broadcasts repeat at that pace, and a finished
            // pair of reads ends the wait at once.
            await Task.WhenAny(frames, Task.Delay(50));
        }

        foreach (var text in await frames)
        {
            var json = JObject.Parse(text);
            // Matches the names the server serializes, such as "Frame" and "FreqA", so renaming a
            // status field breaks this test.
            Assert.Equal("OmniRigStatus", (string)json["Frame"]);
            Assert.Equal(14074000, (long)json["FreqA"]);
        }
    }

    [Fact]
    public async Task Plain_http_request_gets_400()
    {
        var port = StartServer(null);
        using (var http = new HttpClient())
        {
            // A request without WebSocket upgrade headers must be answered with 400.
            var response = await http.GetAsync($"http://localhost:{port}/");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }

    [Fact]
    public async Task Restart_on_new_port_serves_it_and_stop_closes_clients()
    {
        StartServer(null);
        var port = FreePort();
        // Start runs again on an already started server with a new port, and the client then
        // connects to that new port.
        _server.Start(port);
        var client = await ConnectAsync(port);
        // The receive is pending before Stop so it sees how the session ends.
        var closed = ReceiveAsync(client, new byte[8192]);
        _server.Stop();

        // Stop ends the session with a close frame, or aborts it where the cancelled receive comes first.
        var error = await Record.ExceptionAsync(async () => Assert.Equal(WebSocketMessageType.Close, (await closed).MessageType));
        Assert.True(error == null || error is WebSocketException, error?.ToString());
    }
}
