// Stand-in for the Agent server's HTTP API (a host program that can't be had here), and for a comms node
// holding one live Agent connection. Listens on 127.0.0.1 only. Routes: command.cgi, q.json, grab.jpg,
// filethumb.jpg (Basic auth when a user name is set, as Agent's API password does) and POST /api/Agent/Call,
// the relay route (X-Relay-Secret when a relay secret is set), which runs the same commands.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace AgentServer;

/// <summary>A running stand-in. Start one per test on a free port; dispose it to stop.</summary>
public sealed class AgentServerHost : IAsyncDisposable, IDisposable
{
    /// <summary>The id of the one live Agent connection the relay route holds, unless told another.</summary>
    public const string DefaultConnectionId = "conn-1";

    private readonly HttpListener _listener = new();
    private readonly AgentState _state = new(DateTimeOffset.UtcNow);
    private readonly string? _credentials;
    private readonly string? _relaySecret;
    private readonly Task _loop;

    private AgentServerHost(int port, string? username, string? password, string? relaySecret, string connectionId)
    {
        Port = port;
        ConnectionId = connectionId;
        _credentials = string.IsNullOrEmpty(username) ? null : username + ":" + password;
        _relaySecret = string.IsNullOrEmpty(relaySecret) ? null : relaySecret;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _loop = Task.Run(AcceptAsync);
    }

    /// <summary>Listens on http://127.0.0.1:<paramref name="port"/>. With a user name, the Agent routes answer 401
    /// without it and the password; with a relay secret, the relay route answers 401 to any other.</summary>
    public static AgentServerHost Start(int port = 8090, string? username = null, string? password = null,
        string? relaySecret = null, string connectionId = DefaultConnectionId) =>
        new(port, username, password, relaySecret, connectionId);

    public int Port { get; }

    /// <summary>http://127.0.0.1:port — the library's BaseUrl, and the relay's node URL.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>The connection id the relay route answers for; any other gets 404 not_connected.</summary>
    public string ConnectionId { get; }

    public void Dispose()
    {
        if (!_listener.IsListening) return;
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        try
        {
            var raw = ctx.Request.RawUrl ?? "/";
            var q = raw.IndexOf('?');
            var path = (q < 0 ? raw : raw[..q]).ToLowerInvariant();
            var args = ParseQuery(q < 0 ? "" : raw[(q + 1)..]);

            if (path == "/api/agent/call" && ctx.Request.HttpMethod == "POST")
            {
                Relay(ctx);
                return;
            }
            if (path is not ("/command.cgi" or "/q.json" or "/grab.jpg" or "/filethumb.jpg"))
            {
                Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                return;
            }
            if (_credentials is not null && !Authorised(ctx.Request.Headers["Authorization"]))
            {
                ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Agent\"");
                Json(ctx, 401, new JsonObject { ["error"] = "unauthorized" });
                return;
            }
            if (path is "/grab.jpg" or "/filethumb.jpg")
            {
                var jpeg = _state.Image(path == "/grab.jpg" ? "grab" : "filethumb", args);
                if (jpeg is null) Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("No image"));
                else Send(ctx, 200, "image/jpeg", jpeg);
                return;
            }
            var body = ReadBody(ctx.Request);
            Json(ctx, 200, _state.Handle(args.GetValueOrDefault("cmd", ""), args, body.Length == 0 ? null : JsonNode.Parse(body)));
        }
        catch (Exception ex)
        {
            try { Json(ctx, 500, new JsonObject { ["error"] = ex.Message }); } catch (Exception) { }
        }
    }

    /// <summary>POST /api/Agent/Call {connectionID, cmd ("name&amp;k=v…"), oid, ot, data, scope, timeoutMs}: the command
    /// run against the same state; images as getimage (kind=grab|filethumb) answered with {"jpeg": base64}.</summary>
    private void Relay(HttpListenerContext ctx)
    {
        if (_relaySecret is not null && ctx.Request.Headers["X-Relay-Secret"] != _relaySecret)
        {
            Json(ctx, 401, new JsonObject { ["error"] = "unauthorized" });
            return;
        }
        var call = JsonNode.Parse(ReadBody(ctx.Request)) as JsonObject ?? [];
        if (call["connectionID"]?.ToString() != ConnectionId)
        {
            Json(ctx, 404, new JsonObject { ["error"] = "not_connected" });
            return;
        }

        var text = call["cmd"]?.ToString() ?? "";
        var amp = text.IndexOf('&');
        var cmd = amp < 0 ? text : text[..amp];
        var args = ParseQuery(amp < 0 ? "" : text[(amp + 1)..]);
        var oid = call["oid"] is JsonValue o && o.TryGetValue<int>(out var i) ? i : 0;
        if (oid > 0)
        {
            args.TryAdd("oid", oid.ToString());
            args.TryAdd("ot", call["ot"]?.ToString() ?? "2");
        }
        var body = call["data"] is JsonValue d && d.TryGetValue<string>(out var s)
            ? (string.IsNullOrWhiteSpace(s) ? null : JsonNode.Parse(s))
            : call["data"]?.DeepClone();

        if (cmd.Equals("getimage", StringComparison.OrdinalIgnoreCase))
        {
            var jpeg = _state.Image(args.GetValueOrDefault("kind", ""), args);
            Json(ctx, 200, jpeg is null ? new JsonObject { ["error"] = "No image available." }
                                        : new JsonObject { ["jpeg"] = Convert.ToBase64String(jpeg) });
            return;
        }
        Json(ctx, 200, _state.Handle(cmd, args, body));
    }

    private bool Authorised(string? header)
    {
        if (header is null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())) == _credentials; }
        catch (FormatException) { return false; }
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            string Un(string x) => Uri.UnescapeDataString(x.Replace('+', ' '));
            args[Un(eq < 0 ? pair : pair[..eq])] = eq < 0 ? "" : Un(pair[(eq + 1)..]);
        }
        return args;
    }

    private static string ReadBody(HttpListenerRequest req)
    {
        if (!req.HasEntityBody) return "";
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static void Json(HttpListenerContext ctx, int status, JsonNode node) =>
        Send(ctx, status, "application/json", Encoding.UTF8.GetBytes(node.ToJsonString()));

    private static void Send(HttpListenerContext ctx, int status, string type, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
