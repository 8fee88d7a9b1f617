/*
 * Sends requests to an Agent server over HTTP and turns every reply into an AgentResult instead of
 * an exception. Each public call builds a case-insensitive query dictionary, merges the caller's
 * arguments over it, and turns it into a path relative to the base address. SendAsync does the
 * actual request: it records the time the Agent was last reached and maps HTTP status codes to
 * result kinds. Timeouts and connection failures become Offline results that carry the stored
 * last-seen time. JSON calls then pass the body to AgentResponseParser, and image calls return the
 * bytes as they are.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace AgentMcp.Core.Client;

/// <summary>
/// <see cref="IAgentClient"/> over Agent's plain web API.
///
/// <para><b>Authentication</b> defaults to disabled (<c>ApiPasswordDisabled=1</c>).
/// Basic auth is sent when credentials are configured.</para>
/// </summary>
public sealed class LocalHttpAgentClient : IAgentClient
{
    private readonly HttpClient _http;
    private readonly AgentClientOptions _opts;
    private readonly ILogger _log;
    private readonly LastSeenStore _lastSeen;

    public LocalHttpAgentClient(AgentClientOptions opts, ILogger<LocalHttpAgentClient> log)
        : this(opts, log, null)
    {
    }

    /// <summary>
    /// A supplied HttpClient is configured in place: its BaseAddress, Timeout, User-Agent and
    /// Authorization header are all set here.
    /// </summary>
    public LocalHttpAgentClient(AgentClientOptions opts, ILogger log, HttpClient? http)
    {
        _opts = opts;
        _log  = log;
        _lastSeen = new LastSeenStore(opts.LastSeenFilePath, log);
        _http = http ?? new HttpClient(new SocketsHttpHandler
        {
            // Agent is localhost; a long connect timeout just makes a dead Agent
            // feel hung to anyone waiting on it.
            ConnectTimeout = TimeSpan.FromSeconds(3),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });

        _http.BaseAddress = new Uri(opts.BaseUrl.TrimEnd('/') + "/");
        // Out-of-range settings are pulled into 1 to 60 seconds, so 0 becomes 1 s and 120 becomes
        // 60 s.
        _http.Timeout = TimeSpan.FromSeconds(Math.Clamp(opts.TimeoutSeconds, 1, 60));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("AgentMcp/0.1");

        if (!string.IsNullOrEmpty(opts.Username))
        {
            // A null password is sent as empty, so user "admin" with no password encodes "admin:".
            var raw = Encoding.UTF8.GetBytes(opts.Username + ":" + (opts.Password ?? string.Empty));
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(raw));
        }
    }

    public string ServerId => "local";

    public DateTimeOffset? LastSeenUtc => _lastSeen.LastSeenUtc;

    public Task<AgentResult<JsonNode?>> CommandAsync(string cmd, IReadOnlyDictionary<string, string>? args = null, CancellationToken ct = default)
    {
        // Because keys compare case-insensitively and Merge writes last, a caller argument named
        // "CMD" replaces this cmd value.
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["cmd"] = cmd };
        Merge(query, args);
        return GetJsonAsync(new HttpRequestMessage(HttpMethod.Get, BuildRelative("command.cgi", query)), cmd, ct);
    }

    public Task<AgentResult<JsonNode?>> QueryAsync(string cmd, int oid = 0, int ot = 0, IReadOnlyDictionary<string, string>? args = null, string? body = null, CancellationToken ct = default)
    {
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["cmd"] = cmd };
        // oid and ot are sent only together and only for a positive oid, so oid 0 with ot 2 sends
        // neither.
        if (oid > 0)
        {
            query["oid"] = oid.ToString(CultureInfo.InvariantCulture);
            query["ot"] = ot.ToString(CultureInfo.InvariantCulture);
        }
        Merge(query, args);

        var path = BuildRelative("q.json", query);

        // Send the body as a JSON POST when one is given, otherwise a plain GET.
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path)
        {
            Content = body is null ? null : new StringContent(body, Encoding.UTF8, "application/json"),
        };

        return GetJsonAsync(request, cmd, ct);
    }

    public async Task<AgentResult<byte[]>> GetImageAsync(string kind, IReadOnlyDictionary<string, string>? args = null, CancellationToken ct = default)
    {
        // Only the snapshot kinds below are mapped to an endpoint; anything else is rejected.
        var relative = kind switch
        {
            ImageKinds.Grab      => "grab.jpg",
            ImageKinds.FileThumb => "filethumb.jpg",
            _           => "",
        };
        // An empty path marks an unmatched kind, and no request is made for it.
        if (relative.Length == 0)
        {
            return AgentResult<byte[]>.Error($"Unknown image kind '{kind}'.");
        }

        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Merge(query, args);

        // SendAsync reports a 404 as NotSupported. This method turns only that case into Error and
        // passes every other result through unchanged.
        var outcome = await SendAsync(new HttpRequestMessage(HttpMethod.Get, BuildRelative(relative, query)), ct).ConfigureAwait(false);

        // Agent answers a missing snapshot with 404, which is this server's
        // "no thumbnail" convention rather than a fault.
        return outcome.Status == AgentStatus.NotSupported
            ? AgentResult<byte[]>.Error("No image available.")
            : outcome;
    }

    public string BuildPublicUrl(string path, IReadOnlyDictionary<string, string>? args = null)
    {
        // Same path the loopback calls in this client use, against the address a
        // remote client can reach rather than the one the MCP server dials.
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Merge(query, args);
        return _opts.PublicRoot + "/" + BuildRelative(path, query);
    }

    private async Task<AgentResult<JsonNode?>> GetJsonAsync(HttpRequestMessage req, string what, CancellationToken ct)
    {
        var raw = await SendAsync(req, ct).ConfigureAwait(false);
        // Value is set whenever SendAsync returns Ok, because Ok wraps the body that was read.
        return raw.IsOk ? AgentResponseParser.Parse(raw.Value!, what) : raw.Cast<JsonNode?>();
    }

    private async Task<AgentResult<byte[]>> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        try
        {
            // The response is disposed when this block ends, after the full body has been read
            // into memory.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // The Agent is marked as seen before the status is checked, so 401, 404 and 500
            // replies all count as reachable.
            _lastSeen.Touch();

            // Auth rejections are checked first, then 404, then any other non-success code; only a
            // success code yields Ok.
            return resp.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    AgentResult<byte[]>.Error($"Agent rejected the request (HTTP {(int)resp.StatusCode}). " +
                                              "Configure AGENTDVR_USERNAME / AGENTDVR_PASSWORD with an admin user, " +
                                              "or turn off 'API password' in Agent server settings."),
                HttpStatusCode.NotFound =>
                    AgentResult<byte[]>.NotSupported($"HTTP 404 for {req.RequestUri}"),
                _ when !resp.IsSuccessStatusCode =>
                    AgentResult<byte[]>.Error($"HTTP {(int)resp.StatusCode} from Agent for {req.RequestUri}"),
                _ => AgentResult<byte[]>.Ok(body),
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter lets a cancellation from the caller's own token propagate. Any other
            // cancellation, such as the HttpClient timeout firing, is reported as Offline.
            _log.LogDebug("Timeout calling {Uri}", req.RequestUri);
            return AgentResult<byte[]>.Offline(_lastSeen.LastSeenUtc, "timeout");
        }
        catch (HttpRequestException ex)
        {
            _log.LogDebug(ex, "Transport failure calling {Uri}", req.RequestUri);
            return AgentResult<byte[]>.Offline(_lastSeen.LastSeenUtc, ex.Message);
        }
        finally
        {
            // The request is disposed here in every case, so each HttpRequestMessage passed in can
            // be sent only once.
            req.Dispose();
        }
    }

    private static void Merge(Dictionary<string, string> target, IReadOnlyDictionary<string, string>? args)
    {
        if (args is null)
        {
            return;
        }
        foreach (var kv in args)
        {
            // Later values win, so a caller's argument overwrites a key already set, such as cmd,
            // oid or ot.
            target[kv.Key] = kv.Value;
        }
    }

    private static string BuildRelative(string path, Dictionary<string, string> query)
    {
        // Keys and values are both escaped. An empty query adds no "?", so the result is just the
        // path.
        var sb = new StringBuilder(path.TrimStart('/'));
        bool first = true;
        foreach (var kv in query)
        {
            sb.Append(first ? '?' : '&');
            first = false;
            sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
        }
        return sb.ToString();
    }
}
