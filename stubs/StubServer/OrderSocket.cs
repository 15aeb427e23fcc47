// Stand-in for the real-time order socket (JSON text frames over a WebSocket; no STOMP). Not the real service.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Channels;

namespace StubServer;

public sealed record SocketRefuseBody(bool? Refuse);

public static class OrderSocket
{
    public const string Path = "/api/pos/ws";
    /// <summary>The close codes the client reads as "unauthorized" (stop retrying, recover the account).</summary>
    public const WebSocketCloseStatus Unauthorized = (WebSocketCloseStatus)4001, AccountTypeMismatch = (WebSocketCloseStatus)4002;

    private static readonly JsonSerializerOptions Json = new(StubState.Json) { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };
    private static readonly ConditionalWeakTable<StubState, Hub> Hubs = new();

    public static void Map(WebApplication app, StubState state)
    {
        var hub = HubFor(state);
        OrderBook.For(state).Changed += (type, order) => hub.Send(order.AccountId, type, new { order });
        app.Lifetime.ApplicationStopping.Register(() => hub.CloseAll(WebSocketCloseStatus.EndpointUnavailable, "server stopping"));
        app.UseWebSockets();

        // ws://…/api/pos/ws?accountId=<id>&clientType=POS_PC with X-BUSINESS-USER-TOKEN and Account-Type headers.
        // A bad token (or a store not the user's) is accepted and then closed with 4001, the way the client can see it.
        app.Map(Path, async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
                return StubState.Error(400, 40000, "websocket upgrade expected");
            if (hub.Refuse)
                return StubState.Error(503, 50300, "socket connections refused (POST /stub/socket/refuse)");
            if (!long.TryParse(ctx.Request.Query["accountId"], out var accountId))
                return StubState.Error(400, 40000, "accountId query parameter required");

            var user = state.RequireBusinessUser(ctx.Request);
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new Connection(ws, accountId);
            var sending = conn.SendLoopAsync(ctx.RequestAborted);
            if (user == null || !user.AccountIds.Contains(accountId))
                conn.Close(Unauthorized, "unauthorized");
            else if (ctx.Request.Headers["Account-Type"] != "business_profile")
                conn.Close(AccountTypeMismatch, "account type mismatch");
            else
                hub.Open[conn] = 0;
            try { await conn.ReceiveLoopAsync(ctx.RequestAborted); }
            finally
            {
                hub.Open.TryRemove(conn, out _);
                conn.Close(WebSocketCloseStatus.NormalClosure, "");
                await sending;
            }
            return Results.Empty;
        });

        // {"refuse":true}: upgrades answer 503 and open sockets are closed normally, so the client keeps retrying
        // and its polling fallback takes over after 60 s. {"refuse":false} lets it connect again.
        app.MapPost("/stub/socket/refuse", async (HttpRequest req) =>
        {
            SocketRefuseBody? body;
            try { body = await JsonSerializer.DeserializeAsync<SocketRefuseBody>(req.Body, StubState.Json); }
            catch (JsonException) { body = null; }
            if (body?.Refuse is not { } refuse)
                return StubState.Error(400, 40000, "body {\"refuse\":true|false} required");
            hub.Refuse = refuse;
            return Results.Json(new { refuse, closed = refuse ? hub.CloseAll(WebSocketCloseStatus.NormalClosure, "refused") : 0 });
        });

        // Closes every open socket normally; the client reconnects.
        app.MapPost("/stub/socket/close-all", () =>
            Results.Json(new { closed = hub.CloseAll(WebSocketCloseStatus.NormalClosure, "closed by stub") }));

        // The switch and the account of each open (authorized) socket.
        app.MapGet("/stub/socket", () => Results.Json(new { refuse = hub.Refuse, open = hub.Open.Keys.Select(c => c.AccountId).ToArray() }));
    }

    /// <summary>Pushes {"type":type,"body":body} ({} when body is null) to every open socket of the account, e.g.
    /// Broadcast(state, 70001, "operationStatusChange"). Returns how many sockets it went to.</summary>
    public static int Broadcast(StubState state, long accountId, string type, object? body = null) =>
        HubFor(state).Send(accountId, type, body ?? new { });

    private static Hub HubFor(StubState state) => Hubs.GetValue(state, _ => new Hub());

    private sealed class Hub
    {
        /// <summary>Authorized open sockets (the value is unused).</summary>
        public readonly ConcurrentDictionary<Connection, byte> Open = new();
        public volatile bool Refuse;

        public int Send(long accountId, string type, object body)
        {
            var text = JsonSerializer.Serialize(new { type, body }, Json);
            var targets = Open.Keys.Where(c => c.AccountId == accountId).ToList();
            targets.ForEach(c => c.Post(text));
            return targets.Count;
        }

        public int CloseAll(WebSocketCloseStatus status, string description)
        {
            var all = Open.Keys.ToList();
            all.ForEach(c => c.Close(status, description));
            return all.Count;
        }
    }

    /// <summary>One socket. Every frame it sends, the close frame too, goes through one queue, in order.</summary>
    private sealed class Connection(WebSocket ws, long accountId)
    {
        private readonly Channel<(string? Text, WebSocketCloseStatus Status, string Description)> _outbox =
            Channel.CreateUnbounded<(string?, WebSocketCloseStatus, string)>(new UnboundedChannelOptions { SingleReader = true });

        public long AccountId => accountId;

        public void Post(string text) => _outbox.Writer.TryWrite((text, default, ""));

        /// <summary>Queues the close frame; later posts are dropped. Only the first close counts.</summary>
        public void Close(WebSocketCloseStatus status, string description)
        {
            if (_outbox.Writer.TryWrite((null, status, description)))
                _outbox.Writer.TryComplete();
        }

        public async Task SendLoopAsync(CancellationToken ct)
        {
            try
            {
                await foreach (var (text, status, description) in _outbox.Reader.ReadAllAsync(ct))
                {
                    if (text != null)
                    {
                        await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
                        continue;
                    }
                    if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                        await ws.CloseOutputAsync(status, description, ct);
                    // A client that never answers the close frame is cut off.
                    _ = Task.Delay(5000).ContinueWith(_ => Abort());
                    return;
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                Abort();
            }
        }

        /// <summary>Answers {"type":"ping"} with {"type":"pong"}; ignores everything else. Ends on the close
        /// handshake or a broken connection.</summary>
        public async Task ReceiveLoopAsync(CancellationToken ct)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            try
            {
                while (ws.State is WebSocketState.Open or WebSocketState.CloseSent)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (r.MessageType == WebSocketMessageType.Close)
                        return;
                    if (message.Length + r.Count > 65536)
                    {
                        Close(WebSocketCloseStatus.MessageTooBig, "message too big");
                        message.SetLength(0);
                        continue;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage)
                        continue;
                    if (r.MessageType == WebSocketMessageType.Text && IsPing(message.ToArray()))
                        Post("{\"type\":\"pong\"}");
                    message.SetLength(0);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        }

        private static bool IsPing(byte[] utf8)
        {
            try
            {
                using var doc = JsonDocument.Parse(utf8);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
                    && type.GetString() == "ping";
            }
            catch (JsonException) { return false; }
        }

        private void Abort()
        {
            try { if (ws.State != WebSocketState.Closed) ws.Abort(); }
            catch (ObjectDisposedException) { }
        }
    }
}
