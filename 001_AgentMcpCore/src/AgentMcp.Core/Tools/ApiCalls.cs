using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using AgentMcp.Core.Model;
using AgentMcp.Core.Services;

namespace AgentMcp.Core.Tools;

/// <summary>
/// Maps onto Agent DVR's documented local API. The catalogue of commands is <em>discovered</em>
/// from the server and each call is restricted to the tier of the tool that makes it: a read tool
/// reaches only read commands and a control tool only control commands. Commands of the
/// configure tier are pointed at their dedicated tools instead.
/// </summary>
internal static class ApiCalls
{
    /// <summary>
    /// Cap on the text returned to the client. Longer output is truncated and the client is told
    /// how to narrow the request instead.
    /// </summary>
    private const int MaxResponseChars = 24_000;
    /// <summary>Individual strings (inline <c>image/jpeg</c> base64, big JavaScript) above this length are elided.</summary>
    private const int MaxStringChars = 512;

    /// <summary>
    /// Checks run in this order: server, catalogue present, command known, tier matches, args
    /// parse, target, body. Only then is the Agent called. The tier check is what keeps each
    /// generic tool to its own tier.
    /// </summary>
    public static async Task<CallToolResult> RunAsync(
        IAgentServiceProvider provider,
        string tier,
        string? server,
        string cmd,
        string? device,
        JsonElement? args,
        string? body,
        CancellationToken ct)
    {
        var resolved = await provider.GetAsync(server, ct).ConfigureAwait(false);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var svc = resolved.Value!;

        // An Agent without a catalogue gets a version message here rather than a not-found from
        // FindCommand.
        var capabilities = await svc.GetCapabilitiesAsync(ct).ConfigureAwait(false);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, svc.ServerId);
        if (!capabilities.Value!.HasApiCatalog)
        {
            return ToolResults.Error(
                $"Server '{svc.ServerId}' (Agent {capabilities.Value.Version}) does not publish an API catalogue; " +
                $"this needs Agent DVR 8.0.3 or later. The other tools still work.");
        }

        // Names are matched trimmed and lower-cased. A null cmd becomes empty and fails the lookup
        // below.
        var name = (cmd ?? "").Trim().ToLowerInvariant();
        var info = capabilities.Value.FindCommand(name);
        if (info == null)
        {
            return ToolResults.Error(
                $"'{name}' is not in the API catalogue of server '{svc.ServerId}'. " +
                $"Call list_api_commands to see what it offers.");
        }
        // Any mismatch is refused, including a control tool asked for a read command.
        if (info.Tier != tier)
        {
            // Analytics configuration has its own dedicated tools; other configure-tier commands are rule commands.
            return info.Tier switch
            {
                ApiTiers.Configure => name.StartsWith("analytics", StringComparison.Ordinal)
                    ? ToolResults.Error(
                        $"'{name}' changes the Analytics configuration: " +
                        $"use the create_analytics_* / update_analytics_* / delete_analytics_* tools, not the generic API tools.")
                    : ToolResults.Error(
                        $"'{name}' creates or removes rules: use create_rule / list_rules / delete_rule, not the generic API tools."),
                ApiTiers.Control => ToolResults.Error($"'{name}' changes state: call it with control_api, not query_api."),
                _ => ToolResults.Error($"'{name}' is a read command: call it with query_api.")
            };
        }

        // Parsed before the device is resolved, so malformed args fail first.
        var queryArgs = ParseArgs(args, out var error);
        if (error != null) return ToolResults.Error(error);

        // Resolve the target device by name or id ("2:1"); commands whose args start with "ot,oid"
        // take it as a positional parameter, e.g. switchoff("ot,oid", "1,2").
        DeviceInfo? target = null;
        // An explicit device wins. Without one, a device-taking command is accepted only when the
        // args already name oid, group or location.
        if (!string.IsNullOrWhiteSpace(device))
        {
            var resolvedDevice = await svc.ResolveDeviceAsync(device, ct).ConfigureAwait(false);
            if (!resolvedDevice.IsOk) return ToolResults.Failure(resolvedDevice, svc.ServerId);
            target = resolvedDevice.Value!;
        }
        else if (info.TakesDevice && !HasTargetArgs(queryArgs))
        {
            return ToolResults.Error(
                $"'{name}' needs a target: pass 'device' (id like '2:1' or a name from list_devices), " +
                $"or a 'group'/'location' arg for the commands that accept one.");
        }

        // A whitespace-only body counts as missing and is sent as null below.
        if (info.TakesBody && string.IsNullOrWhiteSpace(body))
        {
            return ToolResults.Error($"'{name}' takes a JSON body: pass it as 'body' ({info.Args}).");
        }

        var result = await svc.CallApiAsync(info, target, queryArgs, string.IsNullOrWhiteSpace(body) ? null : body, ct).ConfigureAwait(false);
        if (!result.IsOk) return ToolResults.Failure(result, svc.ServerId);

        // Compact runs before the length check, so elided data URIs do not push ordinary output
        // over the cap.
        var json = Compact(result.Value!);
        var header = ToolResults.JsonText(new { server = svc.ServerId, cmd = name, device = target?.Id });
        // The cap applies to the JSON only; the header line is added outside it. Example: a
        // 30,000-character reply keeps 24,000 characters and reports 6,000 of 30,000 cut.
        if (json.Length > MaxResponseChars)
        {
            json = json[..MaxResponseChars] +
                $"\n…[truncated {json.Length - MaxResponseChars:N0} of {json.Length:N0} chars; narrow the request or use a dedicated tool]";
        }
        return ToolResults.Text(header + "\n" + json);
    }

    /// <summary>
    /// Lists the whole catalogue regardless of tier. The note explains why parts of it cannot be
    /// run on this connection.
    /// </summary>
    public static async Task<CallToolResult> ListAsync(IAgentServiceProvider provider, string? server, CancellationToken ct)
    {
        var resolved = await provider.GetAsync(server, ct).ConfigureAwait(false);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var svc = resolved.Value!;

        var capabilities = await svc.GetCapabilitiesAsync(ct).ConfigureAwait(false);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, svc.ServerId);
        var caps = capabilities.Value!;

        // A missing catalogue takes precedence over the scope note.
        var note = !caps.HasApiCatalog
            ? "This Agent does not publish an API catalogue (needs Agent DVR 8.0.3 or later); query_api and control_api are unavailable for it."
            : provider.ControlAllowed
                ? null
                : "Control-tier commands need the 'agentdvr:control' scope; this connection is read-only.";

        return ToolResults.Json(new
        {
            server = svc.ServerId,
            version = caps.Version,
            controlAllowed = provider.ControlAllowed,
            note,
            commands = caps.Api.Select(a => new { name = a.Cmd, tier = a.Tier, args = a.Args.Length == 0 ? null : a.Args, description = a.Description }).ToArray()
        });
    }

    /// <summary>True when the args already name a target (<c>oid</c>, <c>group</c> or <c>location</c>).</summary>
    private static bool HasTargetArgs(Dictionary<string, string>? args) =>
        args != null && (args.ContainsKey("oid") || args.ContainsKey("group") || args.ContainsKey("location"));

    /// <summary>
    /// Accepts the args either as a JSON object (<c>{"n": 9}</c>, the preferred MCP shape) or as a
    /// URL query string (<c>"n=9&amp;width=320"</c>). Values are stringified; the Agent parses them
    /// itself.
    /// </summary>
    private static Dictionary<string, string>? ParseArgs(JsonElement? args, out string? error)
    {
        // Absent, undefined and JSON null all mean no args.
        error = null;
        if (args == null || args.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var value = args.Value;
        switch (value.ValueKind)
        {
            // Duplicate names overwrite earlier ones, compared case-insensitively.
            case JsonValueKind.Object:
                foreach (var prop in value.EnumerateObject())
                {
                    // Example: {"n": 9, "on": true} gives n="9" and on="true".
                    string s = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString() ?? "",
                        JsonValueKind.Null => "",
                        _ => prop.Value.GetRawText() // numbers, booleans, nested JSON: raw JSON text is what the Agent expects
                    };
                    map[prop.Name] = s;
                }
                break;
            case JsonValueKind.String:
                // Empty pieces from '&&' are dropped. A piece with no '=' becomes a key with an
                // empty value. Example: "n=9&flag&w=a+b" gives n=9, flag="" and w="a b".
                foreach (var pair in (value.GetString() ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    var k = eq < 0 ? pair : pair[..eq];
                    // '+' becomes a space before unescaping, as in form encoding, so a literal
                    // plus has to be sent as %2B.
                    var v = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                    // Keys are trimmed and blank keys are dropped. Values are not trimmed.
                    if (k.Trim().Length > 0) map[k.Trim()] = v;
                }
                break;
            // A number, boolean or array as the whole args is refused.
            default:
                error = "args must be a JSON object of query parameters (e.g. {\"n\": 9}) or a query string (\"n=9&width=320\").";
                return null;
        }
        // An empty map comes back as null, so callers test for no args with a single null check.
        return map.Count == 0 ? null : map;
    }

    /// <summary>
    /// Re-serializes compactly and elides strings over <see cref="MaxStringChars"/>: the inline
    /// <c>image/jpeg</c> data URIs that snapshot/cameraframe return would otherwise flood the output,
    /// while a short text reply ("0") passes through untouched.
    /// </summary>
    private static string Compact(JsonNode node)
    {
        // A JSON null result is written as the text "null".
        return Trim(node)?.ToJsonString(new JsonSerializerOptions { WriteIndented = false }) ?? "null";
    }

    /// <summary>
    /// Builds a new tree instead of editing the input. Leaves are deep-cloned because a JsonNode
    /// can have only one parent. Example: a 70,000-character string becomes "[70,000 chars
    /// omitted]".
    /// </summary>
    private static JsonNode? Trim(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Trim(p.Value)))),
        JsonArray arr => new JsonArray(arr.Select(Trim).ToArray()),
        JsonValue val when val.TryGetValue<string>(out var s) && s.Length > MaxStringChars =>
            JsonValue.Create($"[{s.Length.ToString("N0", CultureInfo.InvariantCulture)} chars omitted]"),
        _ => node?.DeepClone()
    };
}
