/*
 * Runs a WebSocket endpoint on localhost over HttpListener, hands each text frame parsed as a JSON
 * object to the command callback given at construction, and pushes serialized frames to every
 * connected client. Start launches an accept loop that spawns one receive task per client, and
 * each task registers its socket in the shared client map that Broadcast walks and Stop empties.
 * One cancellation source per Start ends the accept and receive loops together. Start can be
 * called again at any time because it first tears down the previous listener and clients.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvlaVex.OmniRigBridge
{
    /// <summary>
    /// Localhost-only WebSocket server:
    /// - accepts control commands (set_freqa/set_freqb/set_mode/swap VFO/vfoA/vfoB/vfoAB/vfoBA)
    /// - broadcasts status frames (frequency/mode) to all connected clients
    /// </summary>
    internal sealed class LocalWebSocketServer : IDisposable
    {
        private readonly Func<JObject, Task> _onCommand;
        private HttpListener _listener;
        private CancellationTokenSource _cts;
        private readonly ConcurrentDictionary<Guid, WebSocket> _clients = new ConcurrentDictionary<Guid, WebSocket>();
        // A WebSocket takes one send at a time; overlapping broadcasts wait their turn.
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public bool IsRunning { get { return _listener != null && _listener.IsListening; } }
        public int Port { get; private set; }

        public LocalWebSocketServer(Func<JObject, Task> onCommand)
        {
            _onCommand = onCommand;
        }

        public void Start(int port)
        {
            // Stopping first makes Start usable as a restart, because the old listener, its port
            // and all old clients are released before the new prefix is bound.
            Stop();
            Port = port;

            _cts = new CancellationTokenSource();
            _listener = new HttpListener();
            // Security policy: localhost only.
            _listener.Prefixes.Add($"http://localhost:{port}/");
            // Throws if the prefix cannot be registered, for instance when the port is taken, and
            // no accept loop starts in that case.
            _listener.Start();

            _ = Task.Run(() => AcceptLoopAsync(_cts.Token), _cts.Token);
        }

        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }

            if (_listener != null)
            {
                try { _listener.Stop(); } catch { }
                try { _listener.Close(); } catch { }
                _listener = null;
            }

            foreach (var kvp in _clients)
            {
                var ws = kvp.Value;
                try
                {
                    // Avoid blocking UI/app exit indefinitely on slow/broken sockets.
                    if (ws != null && ws.State == WebSocketState.Open)
                    {
                        // Each open client gets at most 300 ms to finish the close handshake
                        // before it is disposed anyway.
                        ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Server stopping", CancellationToken.None).Wait(300);
                    }
                }
                catch { }
                finally
                {
                    try { ws?.Dispose(); } catch { }
                }
            }

            _clients.Clear();
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener != null && _listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Stop closes the listener, which makes this await throw and ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    break;
                }

                if (!context.Request.IsWebSocketRequest)
                {
                    // A plain HTTP request gets 400, and the loop keeps accepting.
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }

                // Browsers send the page's Origin: only pages served from this machine may connect.
                var origin = context.Request.Headers["Origin"];
                Uri originUri;
                if (origin != null && !(Uri.TryCreate(origin, UriKind.Absolute, out originUri) && originUri.IsLoopback))
                {
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                    continue;
                }

                // Each client runs on its own task, so a slow session never holds up later
                // accepts.
                _ = Task.Run(() => HandleClientAsync(context, ct), ct);
            }
        }

        private async Task HandleClientAsync(HttpListenerContext context, CancellationToken ct)
        {
            WebSocket socket = null;
            var id = Guid.NewGuid();

            try
            {
                var wsContext = await context.AcceptWebSocketAsync(null);
                socket = wsContext.WebSocket;
                // Registering here makes the socket a broadcast target as soon as the handshake
                // completes.
                _clients[id] = socket;

                var buffer = new byte[8192];
                while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    // Each receive result is decoded and parsed as one JSON object on its own.
                    // Commands from one client are awaited in order, so a later frame waits until
                    // the previous handler finishes.
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    if (result.MessageType != WebSocketMessageType.Text) continue;

                    var payload = Encoding.UTF8.GetString(buffer, 0, result.Count);

                    try
                    {
                        var json = JObject.Parse(payload);
                        if (_onCommand != null)
                            await _onCommand(json);
                    }
                    catch
                    {
                        // Ignore malformed frames and keep session alive.
                    }
                }
            }
            catch
            {
                // Ignore one client failure without killing server.
            }
            finally
            {
                // The socket is removed before closing so that broadcasts stop targeting a socket
                // that is shutting down.
                _clients.TryRemove(id, out _);
                try
                {
                    if (socket != null && socket.State == WebSocketState.Open)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                    }
                }
                catch { }

                try { socket?.Dispose(); } catch { }
            }
        }

        public void Broadcast(object frame)
        {
            // Serialization happens on the caller's thread, but the send is not awaited, so
            // Broadcast returns at once and send errors never reach the caller.
            var json = JsonConvert.SerializeObject(frame);
            _ = BroadcastRawAsync(json);
        }

        private async Task BroadcastRawAsync(string text)
        {
            if (string.IsNullOrEmpty(text) || _clients.IsEmpty) return;

            var bytes = Encoding.UTF8.GetBytes(text);
            // Enumerating a ConcurrentDictionary tolerates clients being added or removed during
            // the loop.
            foreach (var pair in _clients)
            {
                var ws = pair.Value;
                if (ws == null || ws.State != WebSocketState.Open)
                {
                    _clients.TryRemove(pair.Key, out _);
                    continue;
                }

                // The lock is taken for each client in turn, so one slow socket delays every later
                // send in this broadcast and in any other broadcast.
                await _sendLock.WaitAsync();
                try
                {
                    await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch
                {
                    // A failed send drops and disposes only that client, and the others still
                    // receive the frame.
                    _clients.TryRemove(pair.Key, out _);
                    try { ws.Dispose(); } catch { }
                }
                finally
                {
                    _sendLock.Release();
                }
            }
        }

        public void Dispose()
        {
            Stop();
            _cts?.Dispose();
        }
    }
}
