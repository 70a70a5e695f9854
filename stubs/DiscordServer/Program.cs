// Stand-in for Discord's servers (REST API v10 and the gateway), for local runs only.
// Usage: DiscordServer STATE.json --urls http://127.0.0.1:PORT
// Holds the state of STATE.json in memory, changes it as the calls ask and answers from it.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

// Serves the gateway and four REST routes from the JSON tree of STATE.json, locked on that tree,
// and pushes each created channel to every open socket that has identified.
var state = JsonNode.Parse(File.ReadAllText(args[0]))!;
var guilds = state["guilds"]!.AsArray();
var messages = state["messages"]!.AsObject();
var clients = new List<WebSocket>();
var sending = new SemaphoreSlim(1);
long lastId = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1420070400000) << 22, seq = 0;

var builder = WebApplication.CreateBuilder(args[1..]);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

string NewId() => Interlocked.Increment(ref lastId).ToString();
JsonNode Copy(JsonNode node) { lock (state) return node.DeepClone(); }
IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

async Task Send(WebSocket ws, int op, JsonNode? d, string? t = null)
{
    var frame = new JsonObject { ["op"] = op, ["d"] = d, ["s"] = t == null ? null : Interlocked.Increment(ref seq), ["t"] = t };
    await sending.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, default); }
    finally { sending.Release(); }
}

// Gateway: HELLO, an ACK for each heartbeat, READY then GUILD_CREATE for each guild after IDENTIFY (a large
// one without members), and GUILD_MEMBERS_CHUNK for each guild of a member request.
app.Map("/", async (HttpContext context) =>
{
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    await Send(ws, 10, new JsonObject { ["heartbeat_interval"] = 41250 });
    var buffer = new byte[1 << 16];
    while (true)
    {
        using var text = new MemoryStream();
        WebSocketReceiveResult received;
        do
        {
            received = await ws.ReceiveAsync(buffer, default);
            text.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        if (received.MessageType == WebSocketMessageType.Close)
            break;
        var frame = JsonNode.Parse(text.ToArray())!;
        var op = (int)frame["op"]!;
        if (op == 1)
            await Send(ws, 11, null);
        // Only a list of guild ids is read here, and each guild's members go out in one chunk with
        // no chunk_index or chunk_count, whereas Discord also takes a single id and splits long
        // member lists.
        if (op == 8)
            foreach (var id in frame["d"]!["guild_id"]!.AsArray())
                await Send(ws, 0, new JsonObject
                {
                    ["guild_id"] = id!.ToString(), ["members"] = Copy(guilds.First(g => (string?)g!["id"] == id.ToString())!["members"]!)
                }, "GUILD_MEMBERS_CHUNK");
        // The token in IDENTIFY is never checked, unlike Discord, which closes the connection on a
        // bad one.
        if (op != 2)
            continue;
        await Send(ws, 0, new JsonObject
        {
            ["v"] = 10, ["user"] = Copy(state["user"]!), ["session_id"] = NewId(), ["private_channels"] = new JsonArray(),
            ["guilds"] = new JsonArray([.. guilds.Select(g => new JsonObject { ["id"] = Copy(g!["id"]!), ["unavailable"] = true })])
        }, "READY");
        foreach (var guild in guilds)
        {
            var whole = Copy(guild!);
            whole["unavailable"] = false;
            whole["member_count"] = whole["members"]!.AsArray().Count;
            if ((bool?)whole["large"] == true)
                whole["members"] = new JsonArray();
            foreach (var name in new[] { "threads", "presences", "voice_states", "guild_scheduled_events" })
                whole[name] = new JsonArray();
            await Send(ws, 0, whole, "GUILD_CREATE");
        }
        lock (clients)
            clients.Add(ws);
    }
    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
});

app.MapGet("/api/v10/channels/{channelId}/messages", (string channelId, int limit) =>
{
    lock (state)
        return Json(new JsonArray([.. (messages[channelId]?.AsArray() ?? []).Reverse().Take(limit).Select(m => m!.DeepClone())]));
});

app.MapDelete("/api/v10/channels/{channelId}/messages/{messageId}", (string channelId, string messageId) =>
{
    lock (state)
    {
        var list = messages[channelId]?.AsArray();
        var message = list?.FirstOrDefault(m => (string?)m!["id"] == messageId);
        if (message == null)
            return Results.Json(new { message = "Unknown Message", code = 10008 }, statusCode: 404);
        list!.Remove(message);
        Console.WriteLine($"Deleted message {messageId} in channel {channelId}: {message["content"]}");
        return Results.NoContent();
    }
});

app.MapPost("/api/v10/guilds/{guildId}/channels", async (string guildId, HttpRequest request) =>
{
    var channel = (await JsonNode.ParseAsync(request.Body))!;
    channel["id"] = NewId();
    channel["guild_id"] = guildId;
    lock (state)
        guilds.First(g => (string?)g!["id"] == guildId)!["channels"]!.AsArray().Add(channel.DeepClone());
    Console.WriteLine($"Created channel {channel["name"]} ({channel["id"]}) in guild {guildId}, permission overwrites: {channel["permission_overwrites"]?.ToJsonString()}");
    WebSocket[] connected;
    lock (clients)
        connected = [.. clients];
    foreach (var ws in connected.Where(c => c.State == WebSocketState.Open))
        await Send(ws, 0, channel.DeepClone(), "CHANNEL_CREATE");
    return Json(channel);
});

app.MapPost("/api/v10/channels/{channelId}/messages", async (string channelId, HttpRequest request) =>
{
    var message = new JsonObject
    {
        ["id"] = NewId(), ["channel_id"] = channelId, ["type"] = 0, ["author"] = Copy(state["user"]!),
        ["content"] = (await JsonNode.ParseAsync(request.Body))!["content"]?.DeepClone(), ["timestamp"] = DateTimeOffset.UtcNow.ToString("o")
    };
    lock (state)
        (messages[channelId] ??= new JsonArray()).AsArray().Add(message.DeepClone());
    Console.WriteLine($"Message {message["id"]} in channel {channelId}: {message["content"]}");
    return Json(message);
});

app.Run();
