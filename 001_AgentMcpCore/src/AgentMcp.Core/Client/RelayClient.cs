// ─────────────────────────────────────────────────────────────────────────────
//  RelayClient.cs — IAgentClient that reaches an Agent through the central relay.
//
//  An Agent in server mode dials OUT to the comms servers and stays connected,
//  so this client never contacts the Agent's port. A call becomes:
//  locate the node registered for the serverId → POST the command to that ComNode
//  → it forwards over the Agent's open WebSocket → the response comes back as JSON.
// ─────────────────────────────────────────────────────────────────────────────

using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentMcp.Core.Model;
using Microsoft.Extensions.Logging;

namespace AgentMcp.Core.Client;

/// <summary>
/// One node the relay says this Agent is connected to. The <see cref="ConnectionId"/> is
/// what that node uses to find the live WebSocket.
/// </summary>
public sealed record RelayServerEndpoint(string NodeUrl, string ConnectionId, DateTimeOffset? LastSeen);

/// <summary>Answers "which ComNode is this Agent connected to right now".</summary>
public interface IRelayServerLocator
{
    /// <summary>The live connection for the serverId, or null when no node has it.</summary>
    Task<RelayServerEndpoint?> LocateAsync(string serverId, CancellationToken ct);

    /// <summary>When the relay last saw any node holding this serverId.</summary>
    Task<DateTimeOffset?> LastSeenAsync(string serverId, CancellationToken ct);
}

/// <summary>
/// Settings for reaching an Agent through the central relay.
/// </summary>
public sealed class RelayClientOptions
{
    /// <summary>The shared secret a ComNode requires on every /api/Agent/Call, or null/empty
    /// when relay-wide authentication is off. Sent as X-Relay-Secret.</summary>
    public string? RelaySecret { get; set; }

    /// <summary>Tier this client asks for. Passed through the relay untouched.</summary>
    public string Scope { get; set; } = ApiTiers.Read;

    /// <summary>How long the Agent gets to answer once the command is relayed.</summary>
    public int TimeoutMs { get; set; } = 12000;

    /// <summary>Root of the Agent's own Web UI, to complete BuildPublicUrl into a real link —
    /// the relay has no Web UI of its own for it to point at.</summary>
    public string? PublicWebRoot { get; set; }
}

/// <summary>
/// Reaches one Agent by serverId via the relay. It registers nothing and knows no
/// connection up front — that is the whole point of this transport.
/// </summary>
public sealed class RelayAgentClient : IAgentClient
{
    private readonly IRelayServerLocator _locator;
    private readonly HttpClient _http;
    private readonly RelayClientOptions _opts;
    private readonly ILogger _log;

    /// <summary>Last time any call through this client was answered. The relay owns real
    /// presence, so this is a courtesy figure for callers that only see the client object.</summary>
    private DateTimeOffset? _lastAnswer;

    /// <summary>
    /// Only stores its dependencies. No lookup or network call happens until the first command, so
    /// a client can be built for a serverId that is not connected yet.
    /// </summary>
    public RelayAgentClient(string serverId, IRelayServerLocator locator, HttpClient http,
        RelayClientOptions opts, ILogger log)
    {
        ServerId = serverId;
        _locator = locator;
        _http = http;
        _opts = opts;
        _log = log;
    }

    public string ServerId { get; }

    /// <summary>
    /// Null until a call through this client gets an HTTP 200. Failures never reset it.
    /// </summary>
    public DateTimeOffset? LastSeenUtc => _lastAnswer;

    /// <inheritdoc/>
    public Task<AgentResult<JsonNode>> CommandAsync(string cmd,
        IReadOnlyDictionary<string, string>? args = null, CancellationToken ct = default) =>
        CallAsync(AppendArgs(cmd, args), 0, 0, null, ct);

    /// <inheritdoc/>
    public Task<AgentResult<JsonNode>> QueryAsync(string cmd, int oid = 0, int ot = 0,
        IReadOnlyDictionary<string, string>? args = null, string? body = null, CancellationToken ct = default) =>
        CallAsync(AppendArgs(cmd, args), oid, ot, body, ct);

    /// <inheritdoc/>
    public async Task<AgentResult<byte[]>> GetImageAsync(string kind,
        IReadOnlyDictionary<string, string>? args = null, CancellationToken ct = default)
    {
        // Only the two kinds the Agent serves as images are relayed. Anything else is refused
        // before any relay lookup, so a wrong kind costs no network call.
        if (kind != ImageKinds.Grab && kind != ImageKinds.FileThumb)
            return AgentResult<byte[]>.Error($"Unknown image kind '{kind}'.");

        // Images travel as a getimage command with the kind as an argument; an oid
        // argument is lifted out and sent as the call's object id.
        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["kind"] = kind };
        // Stays 0 when no oid arg is given or its value does not parse, because TryParse writes 0
        // on failure.
        int oid = 0;
        if (args != null)
        {
            foreach (var (k, v) in args)
            {
                // oid is matched case-insensitively and is lifted out of the query string, so it
                // is never sent twice. A 'kind' entry in args replaces the one set above, because
                // the map ignores case.
                if (k.Equals("oid", StringComparison.OrdinalIgnoreCase)) int.TryParse(v, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out oid);
                else pairs[k] = v;
            }
        }

        // Image calls always carry the camera object type, whatever the oid names.
        var result = await CallAsync(AppendArgs("getimage", pairs), oid, ObjectTypes.Camera, null, ct).ConfigureAwait(false);
        // The JSON result is handed over for conversion to bytes whether or not the call
        // succeeded.
        return AgentResponseParser.ExtractJpeg(result);
    }

    /// <inheritdoc/>
    public string? BuildPublicUrl(string path, IReadOnlyDictionary<string, string>? args = null)
    {
        // The relay serves no Web UI, so the only honest link is the Agent's own,
        // selecting the right server — never a literal serverId path that can 404.
        if (path.Length != 0 || string.IsNullOrWhiteSpace(_opts.PublicWebRoot)) return null;
        var url = new StringBuilder(_opts.PublicWebRoot.TrimEnd('/')).Append("/?server=")
            .Append(Uri.EscapeDataString(ServerId));
        // Extra args follow as &key=value with both parts escaped, in the dictionary's enumeration
        // order.
        if (args != null)
            foreach (var (k, v) in args)
                url.Append('&').Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v));
        return url.ToString();
    }

    /// <summary>
    /// Makes at most two POSTs. The first goes where presence says. A second is made only when the
    /// relay reports the connection gone and a fresh lookup names a different node or connection.
    /// </summary>
    private async Task<AgentResult<JsonNode>> CallAsync(string cmd, int oid, int ot, string? body, CancellationToken ct)
    {
        // Locator exceptions are not caught here, so they reach the caller.
        var endpoint = await _locator.LocateAsync(ServerId, ct).ConfigureAwait(false);
        // No presence entry: the call is reported offline with the best last-seen time, and no
        // node is contacted.
        if (endpoint == null)
            return AgentResult<JsonNode>.Offline(
                await LastSeenFallbackAsync(ct).ConfigureAwait(false), "not in presence");

        var first = await PostAsync(endpoint, cmd, oid, ot, body, ct).ConfigureAwait(false);
        // NotSupported from the relay means "no live connection" (not_connected /
        // node_unavailable), not a wire-API gap — re-locate once: this is how a server
        // that reconnected to a different node right now still gets an answer.
        if (first.Status != AgentStatus.NotSupported || first.Message is not ("not_connected" or "node_unavailable")) return first;

        // The reason wording comes from the first failure and is reused even if the second attempt
        // fails for the other reason.
        var why = first.Message == "node_unavailable" ? "its comms node is busy or draining"
                                                      : "not connected to its comms node";
        var again = await _locator.LocateAsync(ServerId, ct).ConfigureAwait(false);
        // The same node and connection again would only repeat the failure, so it is reported
        // offline without a second POST.
        if (again == null || (again.NodeUrl == endpoint.NodeUrl && again.ConnectionId == endpoint.ConnectionId))
            return AgentResult<JsonNode>.Offline(endpoint.LastSeen ?? _lastAnswer, why);

        // The retry sends the original arguments unchanged to the newly located endpoint.
        var second = await PostAsync(again, cmd, oid, ot, body, ct).ConfigureAwait(false);
        // A second not-connected answer is not retried again. It becomes Offline with the second
        // endpoint's last-seen time.
        return second.Status == AgentStatus.NotSupported && second.Message is "not_connected" or "node_unavailable"
            ? AgentResult<JsonNode>.Offline(again.LastSeen ?? _lastAnswer, why) : second;
    }

    /// <summary>
    /// One POST to a node's /api/Agent/Call, with its HTTP status mapped onto an AgentResult.
    /// Cancellation through the caller's token propagates; only the local cap becomes Offline.
    /// </summary>
    private async Task<AgentResult<JsonNode>> PostAsync(RelayServerEndpoint endpoint, string cmd, int oid,
        int ot, string? body, CancellationToken ct)
    {
        // These field names, including the casing of connectionID, are what the node reads. A null
        // body goes out as "data": null.
        var payload = new JsonObject
        {
            ["connectionID"] = endpoint.ConnectionId,
            ["cmd"] = cmd,
            ["oid"] = oid,
            ["ot"] = ot,
            ["data"] = body,
            ["scope"] = _opts.Scope,
            ["timeoutMs"] = _opts.TimeoutMs,
        };

        // NodeUrl may end with a slash; trimming it avoids a double slash before api.
        using var req = new HttpRequestMessage(HttpMethod.Post,
            endpoint.NodeUrl.TrimEnd('/') + "/api/Agent/Call")
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // The header is added only when a secret is set. An empty string sends no header.
        if (!string.IsNullOrEmpty(_opts.RelaySecret))
            req.Headers.TryAddWithoutValidation("X-Relay-Secret", _opts.RelaySecret);

        try
        {
            // Linked so that either the caller's token or the local cap cancels both the send and
            // the body read. With the default 12000 ms the whole exchange is capped at 17 s.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The cap covers the Agent's hop plus our own — never HttpClient's 100s default.
            cts.CancelAfter(TimeSpan.FromMilliseconds(_opts.TimeoutMs + 5000));

            // ResponseHeadersRead returns once the headers arrive. The body is read next under the
            // same token, so a slow body still counts against the cap.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            // The body is read for every status, because the error branches inspect or quote it.
            var text = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

            switch (resp.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    // Fresh answer: record it so LastSeenUtc reflects calls this client
                    // is actually serving.
                    _lastAnswer = DateTimeOffset.UtcNow;
                    return AgentResponseParser.Parse(text, cmd);

                case System.Net.HttpStatusCode.NotFound:
                    // Only an explicit not_connected means "not where you said". Without that
                    // marker this is a ComNode predating the relay transport, and the honest
                    // message is "needs a deploy", not "Agent offline".
                    return text.Contains("not_connected", StringComparison.Ordinal)
                        ? AgentResult<JsonNode>.NotSupported("not_connected")
                        : AgentResult<JsonNode>.Error(
                            $"Comms node {endpoint.NodeUrl} does not support API calls yet (needs a CommsHost deploy).");

                case System.Net.HttpStatusCode.ServiceUnavailable:
                    // Surfaced as NotSupported so the caller's re-locate picks a node that can
                    // serve, rather than reporting the Agent offline from our end.
                    return AgentResult<JsonNode>.NotSupported("node_unavailable");

                // 504 means the node got no answer from the Agent in time. It is reported as
                // Offline, not Error, so callers treat it as presence.
                case System.Net.HttpStatusCode.GatewayTimeout:
                    return AgentResult<JsonNode>.Offline(endpoint.LastSeen ?? _lastAnswer, "no reply from the Agent in time");

                // 502 means the node could not hand the request over to the Agent.
                case System.Net.HttpStatusCode.BadGateway:
                    return AgentResult<JsonNode>.Offline(endpoint.LastSeen ?? _lastAnswer, "the comms node could not deliver the request");

                // 401 is a configuration problem on this side, not presence, so it is reported as
                // an error and never retried.
                case System.Net.HttpStatusCode.Unauthorized:
                    return AgentResult<JsonNode>.Error("The comms node rejected the relay secret.");

                // Any other status keeps its numeric code and at most 160 characters of the body.
                default:
                    return AgentResult<JsonNode>.Error($"Comms node answered HTTP {(int)resp.StatusCode}: {Trim(text)}");
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the local cap fired. A cancellation by the caller's own token is
            // not caught and propagates.
            return AgentResult<JsonNode>.Offline(endpoint.LastSeen ?? _lastAnswer, "comms node did not answer");
        }
        catch (HttpRequestException ex)
        {
            // A node that cannot be reached at all is logged and returned as Error, not Offline.
            // The Agent's presence is unknown in that case.
            _log.LogWarning(ex, "Comms node {Node} unreachable", endpoint.NodeUrl);
            return AgentResult<JsonNode>.Error($"Comms node {endpoint.NodeUrl} is unreachable: {ex.Message}");
        }
    }

    private async Task<DateTimeOffset?> LastSeenFallbackAsync(CancellationToken ct)
    {
        // The relay's figure takes precedence; the client's own last answer is the
        // fallback when the relay has none or the lookup fails.
        try
        {
            var relay = await _locator.LastSeenAsync(ServerId, ct).ConfigureAwait(false);
            return relay ?? _lastAnswer;
        }
        catch (Exception ex)
        {
            // Logged at debug level only: a failed lookup degrades the timestamp, not the call.
            _log.LogDebug(ex, "LastSeen lookup failed for {Server}", ServerId);
            return _lastAnswer;
        }
    }

    /// <summary>
    /// Args travel on the command string as escaped &amp;key=value pairs. Example: cmd "x" with
    /// {"n":"9"} gives "x&amp;n=9". Null or empty args leave cmd untouched.
    /// </summary>
    private static string AppendArgs(string cmd, IReadOnlyDictionary<string, string>? args)
    {
        if (args == null || args.Count == 0) return cmd;
        var sb = new StringBuilder(cmd);
        foreach (var (k, v) in args)
            sb.Append('&').Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v));
        return sb.ToString();
    }

    /// <summary>
    /// Example: a 500-character body becomes its first 160 characters plus "...", 163 characters in
    /// all.
    /// </summary>
    private static string Trim(string s) => s.Length > 160 ? s[..160] + "..." : s;
}
