/*
 * Turns answers from an Agent server, reached through an IAgentClient, into typed results: server
 * status, capabilities, alerts, devices, recordings, frames, composed sheets, activity summaries,
 * links, profiles and rule commands. Most public methods build a query or a JSON body, call
 * CommandAsync, QueryAsync or GetImageAsync, and return at once when the answer is not ok.
 * Otherwise they map JSON fields through the Str, Int, Long, Double and Bool readers, which give
 * empty, zero, false or a fallback instead of throwing. Capabilities are kept in instance fields
 * for five minutes and the device list for fifteen seconds. Feature-gated methods read
 * capabilities first and answer NotSupported when the needed flag is absent. Device references and
 * event ids are turned into concrete ot/oid pairs before the calls that need them.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentMcp.Core.Client;
using AgentMcp.Core.Model;
using Microsoft.Extensions.Logging;

namespace AgentMcp.Core.Services;

/// <summary>
/// The MCP-shaped view of an Agent DVR server. Wraps the public commands with the small amount of
/// domain logic every surface needs: resolving friendly device references, switching between
/// alerting and all recordings, and turning file timestamps into times.
/// </summary>
public sealed partial class AgentService
{
    /// <summary>DateTime ticks at the Unix epoch. Agent writes event times as .NET UTC ticks.</summary>
    private const long JsEpochTicks = 621355968000000000L;

    /// <summary>
    /// How long a capabilities answer is reused; every feature-gated method calls
    /// GetCapabilitiesAsync first, so this window decides how many of those calls share one
    /// getcapabilities round trip.
    /// </summary>
    private static readonly TimeSpan CapabilitiesTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Short reuse window for the device list, because its entries carry live state such as
    /// connected, recording and alerted; a second resolve within 15 seconds costs no extra
    /// getobjects call.
    /// </summary>
    private static readonly TimeSpan DevicesTtl = TimeSpan.FromSeconds(15);

    private readonly IAgentClient _client;
    private readonly ILogger _log;

    /// <summary>
    /// Cached capabilities and the time they were stored; both are written together after a
    /// successful or legacy answer and read without taking the gate.
    /// </summary>
    private AgentCapabilities? _caps;
    private DateTimeOffset _capsAt;
    /// <summary>
    /// Cached full device list, disabled devices included, with its fill time; filtering by Enabled
    /// happens on the way out, so one cache serves both views.
    /// </summary>
    private IReadOnlyList<DeviceInfo>? _devices;
    private DateTimeOffset _devicesAt;
    /// <summary>
    /// Serializes device-list refreshes, so concurrent callers that miss the cache wait for one
    /// getobjects call and then reuse its result instead of each fetching.
    /// </summary>
    private readonly SemaphoreSlim _cacheGate = new(1, 1);

    /// <summary>
    /// Only stores its dependencies; nothing reaches the server until a method needs it.
    /// </summary>
    public AgentService(IAgentClient client, ILogger<AgentService> log)
    {
        _client = client;
        _log = log;
    }

    /// <summary>The server these answers are for. Null until one has responded.</summary>
    public string? ServerId => _client.ServerId;

    /// <summary>When the server last gave a valid answer (UTC), for "could not reach your Agent since …".</summary>
    public DateTimeOffset? LastSeen => _client.LastSeenUtc;

    // ---- server ---------------------------------------------------------

    public async Task<AgentResult<ServerInfo>> GetServerAsync(CancellationToken ct)
    {
        // Fields missing from the getstatus answer come back as empty strings, zero or false
        // through the readers rather than failing the call.
        var raw = await _client.CommandAsync("getstatus", ct: ct).ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<ServerInfo>();
        var j = raw.Value!;

        // Id is taken from the client rather than from the JSON; the null-forgiving operator
        // relies on ServerId being set once an answer has come back.
        return AgentResult<ServerInfo>.Ok(new ServerInfo(
            Id: ServerId!,
            Name: Str(j, "name"),
            Version: Str(j, "version"),
            UniqueId: Str(j, "unique"),
            Armed: Bool(j, "armed"),
            Devices: Int(j, "devices"),
            Active: Int(j, "active"),
            Recording: Int(j, "recording"),
            RemoteAccess: Bool(j, "remoteAccess")));
    }

    /// <summary>
    /// Serves capabilities from the cache while they are fresh, otherwise from getcapabilities. A
    /// server that answers without a features object is treated as legacy and gets a baseline built
    /// from its getstatus version. An offline server yields its failure, and nothing is cached.
    /// </summary>
    public async Task<AgentResult<AgentCapabilities>> GetCapabilitiesAsync(CancellationToken ct)
    {
        // Read into a local so that the null check and the returned value are the same object even
        // if another call replaces the field meanwhile.
        var cached = _caps;
        if (cached is not null && DateTimeOffset.UtcNow - _capsAt < CapabilitiesTtl)
            return AgentResult<AgentCapabilities>.Ok(cached);

        var raw = await _client.CommandAsync("getcapabilities", ct: ct).ConfigureAwait(false);
        AgentCapabilities caps;
        // Needs an ok answer that is a JSON object and has a features object; anything else falls
        // through to the offline or legacy branches.
        if (raw.IsOk && raw is { Value: JsonObject j } && j["features"] is JsonObject f)
        {
            // Only keys whose value is literally true become features, so a flag given as false, a
            // string or a number counts as absent; {"a":true,"b":false} yields just a.
            var features = f.Where(kv => kv.Value is JsonValue v && v.TryGetValue<bool>(out var b) && b)
                            .Select(kv => kv.Key);
            // Page-size cap for files-window: 500 unless the server publishes
            // limits.filesWindowMax, and a non-numeric value there also gives 500 through Int's
            // fallback.
            var maxWin = 500;
            if (j["limits"] is JsonObject limits)
                maxWin = Int(limits, "filesWindowMax", 500);
            caps = new AgentCapabilities(
                legacy: false,
                version: Str(j, "version"),
                platform: Str(j, "platform"),
                features: features,
                filesWindowMax: maxWin,
                api: ParseApiCatalog(j["api"]));
        }
        else if (raw.Status == AgentStatus.Offline)
        {
            // Offline is passed back as it is and not cached, so a passing outage is not
            // remembered as a legacy server for the whole five-minute window.
            return raw.Cast<AgentCapabilities>();
        }
        else
        {
            // Any other failure or shape is read as a server without getcapabilities; its version
            // comes from getstatus when that works, otherwise it is 'unknown'.
            var server = await GetServerAsync(ct).ConfigureAwait(false);
            caps = AgentCapabilities.LegacyBaseline(server.IsOk ? server.Value!.Version : "unknown", "unknown");
        }

        // The success and legacy paths both stamp the cache, so a legacy baseline is also reused
        // for the full TTL.
        _caps = caps;
        _capsAt = DateTimeOffset.UtcNow;
        return AgentResult<AgentCapabilities>.Ok(caps);
    }

    /// <summary>
    /// Builds the command catalog from the api array. Each entry needs a non-blank cmd and one of
    /// the three known tiers; non-object entries are skipped, and a node that is not an array gives
    /// an empty list.
    /// </summary>
    private static List<ApiCommandInfo> ParseApiCatalog(JsonNode? node)
    {
        var list = new List<ApiCommandInfo>();
        if (node is not JsonArray arr) return list;
        foreach (var item in arr)
        {
            if (item is not JsonObject o) continue;
            // Trimmed and lower-cased so the catalog holds one form of each name; ' GetStatus'
            // becomes 'getstatus', and a blank cmd is skipped.
            var cmd = Str(o, "cmd").Trim().ToLowerInvariant();
            if (cmd.Length == 0) continue;
            // Skip unknown tier strings rather than guessing one.
            var rawTier = Str(o, "tier").Trim().ToLowerInvariant();
            if (rawTier is not ApiTiers.Read and not ApiTiers.Control and not ApiTiers.Configure)
                continue;
            list.Add(new ApiCommandInfo(cmd, rawTier, Str(o, "args"), Str(o, "desc")));
        }
        return list;
    }

    // ---- alerts ---------------------------------------------------------

    /// <summary>
    /// Alerts that occurred in the window, newest first. When narrowed to one device, fetches with
    /// headroom so the per-device filter still has enough to return.
    ///
    /// Each row is kept only if its time falls inside the window; the server may also return rows
    /// from before it.
    /// </summary>
    public async Task<AgentResult<IReadOnlyList<AlertInfo>>> GetAlertsAsync(
        DateTimeOffset from, DateTimeOffset to, DeviceInfo? device, string? search, int limit, CancellationToken ct)
    {
        // Times go out as Unix milliseconds in invariant culture. For one device, limit 50 asks
        // the server for 500 rows, and limit 300 asks for min(3000, 2000) = 2000.
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["desc"] = "true",
            ["fromMs"] = from.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ["toMs"] = to.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            // Over-fetch so client-side per-device filtering still returns the asked-for count.
            ["limit"] = (device is null ? limit : Math.Min(limit * 10, 2000)).ToString(CultureInfo.InvariantCulture)
        };
        // A blank or whitespace-only search is not sent at all, so it cannot narrow the result to
        // nothing.
        if (!string.IsNullOrWhiteSpace(search)) query["searchtext"] = search.Trim();

        // oid and ot are 0, so the query covers every device; narrowing to one device happens in
        // the loop below.
        var raw = await _client.QueryAsync("getalerts", 0, 0, query, ct: ct).ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<IReadOnlyList<AlertInfo>>();

        var list = new List<AlertInfo>();
        if (raw.Value?["alerts"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                // A row is dropped when it is not an object, has no readable time, or lies outside
                // the half-open window [from, to); a row exactly at 'to' is excluded.
                if (node is not JsonObject o || !TryParseAlertTime(o, out var time) || time < from || time >= to) continue;
                var ot = Int(o, "ot");
                var oid = Int(o, "oid");
                // Both type and id must match, because a camera and a microphone can share an oid,
                // as ResolveDeviceAsync also allows for.
                if (device is not null && (ot != device.Ot || oid != device.Oid)) continue;
                var ai = new List<string>();
                // HasAi records that the row carried an ai array at all, even when every detection
                // in it is filtered out, so 'AI ran, nothing kept' differs from 'no AI data'.
                var hasAi = false;
                if (o["ai"] is JsonArray aiArr)
                {
                    hasAi = true;
                    // Skip ignored, vetoed and static detections, and de-dupe labels.
                    foreach (var aiNode in aiArr)
                    {
                        if (aiNode is not JsonObject aiObj) continue;
                        if (Bool(aiObj, "ignored") || Bool(aiObj, "vetoed") || Bool(aiObj, "is_static") || Bool(aiObj, "not_moving"))
                            continue;
                        var label = Str(aiObj, "label");
                        // Labels compare case-insensitively, so 'Person' then 'person' keeps only
                        // the first spelling seen; an empty label is never added.
                        if (label.Length > 0 && !ai.Contains(label, StringComparer.OrdinalIgnoreCase))
                            ai.Add(label);
                    }
                }
                // Tags arrive as one comma-separated string; empty pieces and surrounding spaces
                // are dropped, so 'car, ,person' gives [car, person].
                list.Add(new AlertInfo(
                    Id: Int(o, "id"), Ot: ot, Oid: oid, TimeUtc: time,
                    Reason: Str(o, "reason"), Message: Str(o, "msg"), Description: Str(o, "desc"),
                    Tags: Str(o, "tags").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    AiLabels: ai, HasAi: hasAi, Read: Bool(o, "read")));

                // Stops once enough rows have survived the filters; rows keep the server's order,
                // which desc=true asks to be newest first.
                if (list.Count >= limit) break;
            }
        }
        return AgentResult<IReadOnlyList<AlertInfo>>.Ok(list);
    }

    /// <summary>
    /// Prefers the utc text field, read as UTC when it has no offset. Failing that it uses the time
    /// field as .NET ticks, which must lie in (0, DateTime.MaxValue.Ticks] so the DateTimeOffset
    /// constructor below cannot throw.
    /// </summary>
    private static bool TryParseAlertTime(JsonObject o, out DateTimeOffset time)
    {
        time = default;
        var utc = Str(o, "utc");
        if (utc.Length > 0 &&
            DateTimeOffset.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time))
            return true;

        // A missing time field reads as "", fails to parse, and the caller skips the row; a value
        // of 0 is rejected by the range check in the same way.
        if (long.TryParse(Str(o, "time"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)
            && ticks > 0 && ticks <= DateTime.MaxValue.Ticks)
        {
            time = new DateTimeOffset(ticks, TimeSpan.Zero);
            return true;
        }
        return false;
    }

    // ---- generic API ----------------------------------------------------

    /// <summary>
    /// Call any Agent command by name (from capabilities api_catalog) with normalized device routing.
    /// </summary>
    public Task<AgentResult<JsonNode>> CallApiAsync(
        ApiCommandInfo command,
        DeviceInfo? device = null,
        IReadOnlyDictionary<string, string>? query = null,
        string? lines = null,
        CancellationToken ct = default)
    {
        // Routing starts from the device, or 0/0 without one, and numeric ot or oid query entries
        // override it. Example: device 2:5 with query {oid:"7", x:"1"} sends oid 7, ot 2 and
        // forwards only x=1.
        var oid = device?.Oid ?? 0;
        var ot = device?.Ot ?? 0;
        Dictionary<string, string>? q = null;
        // A null query is forwarded as null rather than as an empty dictionary.
        if (query is not null)
        {
            q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (k, v) in query)
            {
                // An ot or oid entry that does not parse as an integer is not used for routing and
                // is forwarded as an ordinary query key.
                if (k.Equals("ot", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedOt))
                {
                    ot = parsedOt;
                    continue;
                }
                if (k.Equals("oid", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedOid))
                {
                    oid = parsedOid;
                    continue;
                }
                // cmd is never forwarded, so the command name always comes from the catalog entry
                // passed in.
                if (k.Equals("cmd", StringComparison.OrdinalIgnoreCase)) continue;
                q[k] = v;
            }
        }
        return _client.QueryAsync(command.Cmd, oid, ot, q, lines, ct);
    }

    // ---- devices --------------------------------------------------------

    public async Task<AgentResult<IReadOnlyList<DeviceInfo>>> GetDevicesAsync(CancellationToken ct, bool force = false, bool includeDisabled = true)
    {
        // Filters on the way out, so the cache always holds every device; includeDisabled=false
        // keeps only devices whose online flag was true.
        IReadOnlyList<DeviceInfo> Pick(IReadOnlyList<DeviceInfo> all) => includeDisabled ? all : all.Where(d => d.Enabled).ToList();
        // Fast path without the gate; force skips this check and the one under the gate, so a
        // forced call always fetches.
        if (!force && _devices is { } cached && DateTimeOffset.UtcNow - _devicesAt < DevicesTtl)
            return AgentResult<IReadOnlyList<DeviceInfo>>.Ok(Pick(cached));

        // The wait honours cancellation; once it is taken, the finally block releases the gate on
        // every path, early returns included.
        await _cacheGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another request may have filled it while we waited.
            if (!force && _devices is { } cachedAgain && DateTimeOffset.UtcNow - _devicesAt < DevicesTtl)
                return AgentResult<IReadOnlyList<DeviceInfo>>.Ok(Pick(cachedAgain));

            var raw = await _client.CommandAsync("getobjects", ct: ct).ConfigureAwait(false);
            // A failed fetch leaves the previous cache untouched; it is neither cleared nor
            // restamped.
            if (!raw.IsOk) return raw.Cast<IReadOnlyList<DeviceInfo>>();

            var list = new List<DeviceInfo>();
            var locations = new List<string>();
            // Location names are kept by position, with "" for a non-object entry, so each
            // locationIndex still points at the right slot.
            if (raw.Value?["locations"] is JsonArray locs)
                foreach (var l in locs) locations.Add(l is JsonObject o ? Str(o, "name") : "");

            if (raw.Value?["objectList"] is JsonArray objs)
            {
                foreach (var o in objs)
                {
                    if (o is not JsonObject obj) continue;
                    var data = obj["data"] as JsonObject;
                    // Defaults to -1 when absent; an index outside the list or a blank name gives
                    // no location, so locationIndex 2 with two locations yields null.
                    var locIdx = Int(obj, "locationIndex", -1);
                    var location = locIdx >= 0 && locIdx < locations.Count ? NullIfEmpty(locations[locIdx]) : null;

                    // typeID becomes Ot and id becomes Oid. Each live-state flag needs the data
                    // object, so a device without data reads as disabled, disconnected and idle,
                    // with -1 for unknown width and height.
                    list.Add(new DeviceInfo(
                        Ot: Int(obj, "typeID"),
                        Oid: Int(obj, "id"),
                        Name: Str(obj, "name"),
                        Enabled: data is not null && Bool(data, "online"),
                        Connected: data is not null && Bool(data, "connected"),
                        Connecting: data is not null && Bool(data, "connecting"),
                        Recording: data is not null && Bool(data, "recording"),
                        Alerted: data is not null && Bool(data, "alerted"),
                        Detected: data is not null && Bool(data, "detected"),
                        DetectorActive: data is not null && Bool(data, "detectorActive"),
                        AlertsActive: data is not null && Bool(data, "alertsActive"),
                        Width: data is null ? -1 : Int(data, "width", -1),
                        Height: data is null ? -1 : Int(data, "height", -1),
                        SourceType: data is null ? "" : Str(data, "sourcetype"),
                        Error: data is null ? null : NullIfEmpty(Str(data, "error")),
                        Location: location,
                        Groups: Str(obj, "groups").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
                }
            }

            // The unfiltered list is cached and stamped before returning, so a later call with a
            // different includeDisabled can reuse it.
            _devices = list;
            _devicesAt = DateTimeOffset.UtcNow;
            return AgentResult<IReadOnlyList<DeviceInfo>>.Ok(Pick(list));
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    /// <summary>
    /// Resolves "2:3", "3", a device name or part of one to exactly one device. Returns an
    /// informative error when the answer is not clear, so the model can ask the user.
    /// </summary>
    public async Task<AgentResult<DeviceInfo>> ResolveDeviceAsync(string reference, CancellationToken ct)
    {
        // Reads the device list, cached when fresh and disabled devices included. It tries ot:oid,
        // a bare oid, an exact name, then a substring; a stage whose pattern applies returns its
        // answer without falling through to later stages.
        var devices = await GetDevicesAsync(ct).ConfigureAwait(false);
        if (!devices.IsOk) return devices.Cast<DeviceInfo>();
        var all = devices.Value!;

        // A null reference is treated like an empty one.
        var r = (reference ?? "").Trim();
        if (r.Length == 0)
            return AgentResult<DeviceInfo>.Error("A device is required. Use list_devices to find ids.");

        // Exact "ot:oid".
        var colon = r.Split(':');
        // Only two integer parts count: '2:3' looks for ot 2 and oid 3 and gives an error if no
        // such device exists, while 'a:b' or '1:2:3' falls through to the name stages.
        if (colon.Length == 2 && int.TryParse(colon[0], CultureInfo.InvariantCulture, out var ot) &&
            int.TryParse(colon[1], CultureInfo.InvariantCulture, out var oid))
        {
            var exact = all.FirstOrDefault(d => d.Ot == ot && d.Oid == oid);
            return exact is not null
                ? AgentResult<DeviceInfo>.Ok(exact)
                : AgentResult<DeviceInfo>.Error($"No device with id '{r}'. Use list_devices.");
        }

        // Bare number: oid, preferring cameras over microphones.
        if (int.TryParse(r, CultureInfo.InvariantCulture, out var bare))
        {
            // A bare number is an oid; a camera with that oid wins over a microphone with the same
            // oid, and other device types are never matched this way.
            var match = all.FirstOrDefault(d => d.Ot == ObjectTypes.Camera && d.Oid == bare)
                       ?? all.FirstOrDefault(d => d.Ot == ObjectTypes.Microphone && d.Oid == bare);
            return match is not null
                ? AgentResult<DeviceInfo>.Ok(match)
                : AgentResult<DeviceInfo>.Error($"No device with id {bare}. Use list_devices.");
        }

        // Exact name (case-insensitive), then exact name of a kind.
        var byName = all.Where(d => d.Name.Equals(r, StringComparison.OrdinalIgnoreCase)).ToList();
        // Exact names compare case-insensitively, so 'front door' matches 'Front Door'.
        if (byName.Count == 1) return AgentResult<DeviceInfo>.Ok(byName[0]);
        if (byName.Count > 1)
        {
            // Among several exact-name matches, a single camera is chosen; two or more cameras, or
            // none, give an ambiguity error that lists their ids.
            var cam = byName.FirstOrDefault(d => d.Ot == ObjectTypes.Camera);
            if (cam is not null && byName.Count(d => d.Ot == ObjectTypes.Camera) == 1) return AgentResult<DeviceInfo>.Ok(cam);
            return AgentResult<DeviceInfo>.Error(
                $"Ambiguous device name '{r}': {string.Join(", ", byName.Select(d => d.Id))}. Use the id.");
        }

        // Substring.
        var bySub = all.Where(d => d.Name.Contains(r, StringComparison.OrdinalIgnoreCase)).ToList();
        // Runs only when no exact name matched: 'door' picks 'Front Door' alone, but lists ids and
        // names when 'Back Door' also exists.
        if (bySub.Count == 1) return AgentResult<DeviceInfo>.Ok(bySub[0]);
        if (bySub.Count > 1)
            return AgentResult<DeviceInfo>.Error(
                $"'{r}' matches several devices: {string.Join(", ", bySub.Select(d => d.Id + " " + d.Name))}. Use the id.");

        // Reached only when nothing matched at any stage.
        return AgentResult<DeviceInfo>.Error($"No device matches '{r}'. Use list_devices.");
    }

    // ---- events ---------------------------------------------------------

    /// <summary>
    /// Recordings in the window, alertable or not, optionally narrowed to alerts, AI alerts or
    /// detection labels.
    ///
    /// Every device travels in ONE files-window request. A page holds at most 500 rows; callers
    /// page with offset and limit.
    /// </summary>
    public async Task<AgentResult<EventPage>> GetEventsAsync(
        DateTimeOffset from, DateTimeOffset to, DeviceInfo? device, EventKind kind, int offset, int limit,
        CancellationToken ct, bool ascending = false, IReadOnlyList<string>? labels = null, bool allLabels = false)
    {
        // Without a device, every known device, disabled ones included, goes into the one
        // files-window request.
        IReadOnlyList<DeviceInfo> devices;
        if (device is not null)
        {
            devices = [device];
        }
        else
        {
            var known = await GetDevicesAsync(ct).ConfigureAwait(false);
            if (!known.IsOk) return known.Cast<EventPage>();
            devices = known.Value!;
        }
        // No devices means an empty page with total 0 at the caller's offset, and no request is
        // sent.
        if (devices.Count == 0) return AgentResult<EventPage>.Ok(new EventPage(0, offset, []));

        var objects = new JsonArray();
        foreach (var d in devices)
            objects.Add(new JsonObject { ["oid"] = d.Oid, ["ot"] = d.Ot });

        // Alert and AiAlert become server-side filter flags; any other kind sends no flag and so
        // covers all recordings.
        var filter = kind switch
        {
            EventKind.Alert => new JsonObject { ["alert"] = true },
            EventKind.AiAlert => new JsonObject { ["alertai"] = true },
            _ => null
        };

        // Labels are trimmed, lower-cased, emptied entries dropped and duplicates removed: '
        // Person', 'person' and '' give just 'person'.
        var wanted = labels?
            .Select(l => (l ?? "").Trim().ToLowerInvariant())
            .Where(l => l.Length > 0)
            .Distinct()
            .ToArray();
        if (wanted is { Length: > 0 })
        {
            // A filter object is created when only labels are given, so labels also narrow
            // EventKind.All.
            filter ??= new JsonObject();
            filter["taglist"] = new JsonArray(wanted.Select(l => (JsonNode)l).ToArray());
            // tagsand carries allLabels, the all-versus-any choice applied to the label list.
            filter["tagsand"] = allLabels;
        }

        // offset is floored at 0 and limit clamped to 1..500, so limit 0 asks for one row and 2000
        // for 500; filter may be null, which serializes as JSON null.
        var request = new JsonObject
        {
            ["objects"] = objects,
            ["offset"] = Math.Max(0, offset),
            ["limit"] = Math.Clamp(limit, 1, 500),
            ["winFromMs"] = from.ToUnixTimeMilliseconds(),
            ["winToMs"] = to.ToUnixTimeMilliseconds(),
            ["asc"] = ascending,
            ["tl"] = -1,
            ["filter"] = filter
        };
        var body = request.ToJsonString();

        // Devices travel inside the body, so no oid or ot arguments are passed to QueryAsync.
        var raw = await _client.QueryAsync("files-window", body: body, ct: ct).ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<EventPage>();

        var j = raw.Value!;
        var items = new List<EventInfo>();
        // Rows that TryParseEvent rejects are left out, so Items can hold fewer rows than the
        // limit while total is the server's count.
        if (j["items"] is JsonArray arr)
            foreach (var node in arr)
                if (node is JsonObject o && TryParseEvent(o, out var ev))
                    items.Add(ev!);

        // offset echoes the server's value when present, and the requested one otherwise.
        return AgentResult<EventPage>.Ok(new EventPage(Int(j, "total"), Int(j, "offset", offset), items));
    }


    /// <summary>
    /// One recording, located from its id alone.
    ///
    /// An id is the "ot:oid:filename" that get_events hands back. There is no single-event route in
    /// Agent, so this pages through the device's recordings around the time the filename records
    /// and matches on the name.
    /// </summary>
    public async Task<AgentResult<EventInfo>> GetEventAsync(string eventId, CancellationToken ct)
    {
        // The id must decode through EventIdCodec into type, id and file name; anything else is
        // reported before any request.
        if (!EventIdCodec.TryParse(eventId, out var ot, out var oid, out var fn))
            return AgentResult<EventInfo>.Error(
                "'" + eventId + "' is not a valid event id. Ids come from get_events and look like 2:1:filename.mp4.");

        // A window around the time the name records.
        var (from, to) = GuessWindowFromFilename(fn);
        // GetEventsAsync reads only Ot and Oid from a given device, so the other fields here are
        // not used by the search.
        var device = new DeviceInfo(ot, oid, "", true, true, false, false, false, false, false, false, -1, -1, "", null, null, []);

        // Pages of 500 across at most ten pages, so at most 5000 recordings in the window are
        // searched. With total 730, page 0 returns 500 rows and page 500 returns 230, and 500 +
        // 230 >= 730 ends the loop.
        const int pageSize = 500;
        for (var offset = 0; offset < 10 * pageSize; offset += pageSize)
        {
            var page = await GetEventsAsync(from, to, device, EventKind.All, offset, pageSize, ct).ConfigureAwait(false);
            if (!page.IsOk) return page.Cast<EventInfo>();

            // File names compare case-insensitively.
            var hit = page.Value!.Items.FirstOrDefault(e => e.Filename.Equals(fn, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) return AgentResult<EventInfo>.Ok(hit);

            // Stops once the rows seen so far reach the server's total, so a small window costs a
            // single request.
            if (offset + page.Value.Items.Count >= page.Value.Total) break;
        }

        return AgentResult<EventInfo>.Error(
            $"Recording '{fn}' was not found for device {ot}:{oid}. It may have been deleted.");
    }

    /// <summary>
    /// A live frame from a camera, resized to fit within maxSide pixels either way.
    /// </summary>
    public async Task<AgentResult<byte[]>> GetSnapshotAsync(DeviceInfo device, int maxSide, CancellationToken ct)
    {
        // Only cameras give frames; other kinds fail before any request.
        if (device.Ot != ObjectTypes.Camera)
            return AgentResult<byte[]>.Error($"{device.Id} is a {device.Kind}; snapshots need a camera.");

        // The requested bound is clamped to 128..2000 pixels.
        maxSide = Math.Clamp(maxSide, 128, 2000);
        int w, h;
        if (device.Width > 0 && device.Height > 0)
        {
            // Scale never exceeds 1, so small frames are not enlarged: 1920x1080 with maxSide 640
            // gives scale 1/3 and 640x360, while 320x240 stays 320x240.
            var scale = Math.Min(1.0, (double)maxSide / Math.Max(device.Width, device.Height));
            // Each side is at least 10 pixels, so an extreme aspect ratio cannot round a side to
            // zero: 2000x10 at maxSide 200 gives 200x10, not 200x1.
            w = Math.Max(10, (int)Math.Round(device.Width * scale));
            h = Math.Max(10, (int)Math.Round(device.Height * scale));
        }
        else
        {
            // Without known dimensions, ask for a 4:3 frame at the requested size.
            w = maxSide;
            // maxSide 640 gives 640x480; integer division truncates, so 130 gives 97.
            h = maxSide * 3 / 4;
        }

        var query = new Dictionary<string, string>
        {
            ["oid"] = device.Oid.ToString(CultureInfo.InvariantCulture),
            ["size"] = $"{w}x{h}",
            ["maintainAR"] = "true",
            ["backColor"] = "0,0,0"
        };

        var img = await _client.GetImageAsync(ImageKinds.Grab, query, ct).ConfigureAwait(false);
        // An Error from a device whose last known status is not 'online' is reworded to name that
        // status; any other result, success or failure, is returned unchanged.
        if (img.Status == AgentStatus.Error && device.Status != "online")
            return AgentResult<byte[]>.Error($"Camera '{device.Name}' is not delivering frames right now (status: {device.Status}).");
        return img;
    }

    /// <summary>
    /// Several frames from inside one recording, evenly spaced, already resized. Needs an Agent
    /// with the recordingframes command.
    /// </summary>
    public async Task<AgentResult<RecordingFrames>> GetEventFramesAsync(
        EventInfo ev, int count, int width, CancellationToken ct)
    {
        // A failing capabilities call passes its failure on, and a server without the
        // recordingframes feature gets NotSupported naming its version.
        var caps = await GetCapabilitiesAsync(ct).ConfigureAwait(false);
        if (!caps.IsOk) return caps.Cast<RecordingFrames>();
        if (!caps.Value!.Supports(AgentCapabilities.FeatureRecordingFrames))
            return AgentResult<RecordingFrames>.NotSupported(
                "frame extraction needs an Agent with the 'recordingframes' command " +
                "(connected: " + caps.Value.Version + ").");

        // count is clamped to 1..16 frames and width to 96..1024 pixels, so count 40 asks for 16.
        var query = new Dictionary<string, string>
        {
            ["fn"] = ev.Filename,
            ["n"] = Math.Clamp(count, 1, 16).ToString(CultureInfo.InvariantCulture),
            ["width"] = Math.Clamp(width, 96, 1024).ToString(CultureInfo.InvariantCulture)
        };

        // The request is routed with the recording's own oid and ot.
        var raw = await _client.QueryAsync("recordingframes", ev.Oid, ev.Ot, query, ct: ct).ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<RecordingFrames>();
        var j = raw.Value!;

        var frames = new List<RecordingFrame>();
        if (j["frames"] is JsonArray arr)
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                var b64 = Str(o, "jpeg");
                // A frame that does not decode is dropped rather than failing the whole answer:
                // the ones that did come back are still worth showing.
                byte[] jpeg;
                try { jpeg = Convert.FromBase64String(b64); }
                catch (FormatException) { continue; }
                // A missing jpeg field reads as "", which decodes to zero bytes without an
                // exception, so such a frame is still added.
                frames.Add(new RecordingFrame(Double(o, "offset"), Int(o, "motion"), jpeg));
            }

        // The duration falls back to the event's own duration when the answer has none; selection
        // is "" when absent.
        return AgentResult<RecordingFrames>.Ok(new RecordingFrames(
            Filename: ev.Filename,
            DurationSeconds: Double(j, "duration", ev.DurationSeconds),
            Selection: Str(j, "selection"),
            Frames: frames));
    }


    // ---- sheets ---------------------------------------------------------

    /// <summary>
    /// The chosen frames of one recording, composed by the Agent into ONE image, with the offset
    /// and motion of each frame.
    /// </summary>
    public async Task<AgentResult<RecordingSheet>> GetEventSheetAsync(
        EventInfo ev, int count, int tileWidth, int sheetWidth, CancellationToken ct)
    {
        // Gated on the same sheets feature as the overview sheet.
        var caps = await GetCapabilitiesAsync(ct).ConfigureAwait(false);
        if (!caps.IsOk) return caps.Cast<RecordingSheet>();
        if (!caps.Value!.Supports(AgentCapabilities.FeatureSheets))
            return AgentResult<RecordingSheet>.NotSupported(
                "this Agent composites no sheets (needs 8.0.3+)");

        // n is clamped to 1..16, tile width to 96..1024 and sheet width to 256..2048.
        var query = new Dictionary<string, string>
        {
            ["fn"] = ev.Filename,
            ["n"] = Math.Clamp(count, 1, 16).ToString(CultureInfo.InvariantCulture),
            ["width"] = Math.Clamp(tileWidth, 96, 1024).ToString(CultureInfo.InvariantCulture),
            ["sheetwidth"] = Math.Clamp(sheetWidth, 256, 2048).ToString(CultureInfo.InvariantCulture)
        };

        var raw = await _client.QueryAsync("recordingsheet", ev.Oid, ev.Ot, query, ct: ct).ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<RecordingSheet>();
        var j = raw.Value!;

        // A body that does not decode is an error, not an empty sheet.
        byte[] jpeg;
        try { jpeg = Convert.FromBase64String(Str(j, "sheet")); }
        catch (FormatException) { return AgentResult<RecordingSheet>.Error("Agent returned a malformed sheet."); }
        // A missing sheet field reads as "", which decodes to zero bytes without error; this check
        // turns that case into an error too.
        if (jpeg.Length == 0) return AgentResult<RecordingSheet>.Error("Agent returned an empty sheet.");

        // Offsets and motion values are kept in the answer's order; the count is not checked
        // against the number of frames asked for.
        var frames = new List<(double Offset, int Motion)>();
        if (j["frames"] is JsonArray arr)
            foreach (var node in arr)
                if (node is JsonObject o) frames.Add((Double(o, "offset"), Int(o, "motion")));

        return AgentResult<RecordingSheet>.Ok(new RecordingSheet(
            Filename: ev.Filename,
            DurationSeconds: Double(j, "duration", ev.DurationSeconds),
            Selection: Str(j, "selection"),
            Frames: frames,
            Jpeg: jpeg));
    }

    /// <summary>
    /// A listing of recordings composed by the Agent into ONE image, one captioned tile each.
    /// A tile the Agent could not resolve is reported per tile rather than failing the sheet.
    /// </summary>
    public async Task<AgentResult<OverviewSheet>> GetOverviewSheetAsync(
        IReadOnlyList<OverviewTile> tiles, int tileWidth, int sheetWidth, CancellationToken ct)
    {
        // An empty tile list fails before capabilities are fetched.
        if (tiles.Count == 0) return AgentResult<OverviewSheet>.Error("No tiles.");

        var caps = await GetCapabilitiesAsync(ct).ConfigureAwait(false);
        if (!caps.IsOk) return caps.Cast<OverviewSheet>();
        if (!caps.Value!.Supports(AgentCapabilities.FeatureSheets))
            return AgentResult<OverviewSheet>.NotSupported(
                "the overview needs Agent DVR 8.0.3 or later (connected: " + caps.Value.Version +
                "); use get_events for the list");

        // One JSON body carries every tile, each naming its recording by ot, oid and file name
        // plus a caption; widths are sent as given.
        var body = new JsonObject
        {
            ["width"] = sheetWidth,
            ["tilewidth"] = tileWidth,
            ["tiles"] = new JsonArray(tiles.Select(t => (JsonNode)new JsonObject
            {
                ["ot"] = t.Event.Ot,
                ["oid"] = t.Event.Oid,
                ["fn"] = t.Event.Filename,
                ["caption"] = t.Caption
            }).ToArray())
        };

        var raw = await _client.QueryAsync("eventsheet", body: body.ToJsonString(), ct: ct).ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<OverviewSheet>();
        var j = raw.Value!;

        byte[] jpeg;
        try { jpeg = Convert.FromBase64String(Str(j, "sheet")); }
        catch (FormatException) { return AgentResult<OverviewSheet>.Error("Agent returned a malformed sheet."); }
        if (jpeg.Length == 0) return AgentResult<OverviewSheet>.Error("Agent returned an empty sheet.");

        // One slot per requested tile: answer entries beyond that are ignored, and tiles without
        // an answer entry stay false, so 4 tiles with 3 entries leave the fourth marked not ok.
        var resolved = new bool[tiles.Count];
        if (j["tiles"] is JsonArray arr)
            for (var i = 0; i < Math.Min(arr.Count, resolved.Length); i++)
                resolved[i] = arr[i] is JsonObject o && Bool(o, "ok");

        // FirstFailure holds one generic message when any tile failed, and null when all
        // succeeded.
        return AgentResult<OverviewSheet>.Ok(new OverviewSheet(
            Jpeg: jpeg,
            TileOk: resolved,
            FirstFailure: resolved.All(x => x) ? null : "frame extraction failed on the Agent"));
    }

    /// <summary>
    /// Recording and alert counts for the window, per device and optionally per hour or day,
    /// shaped for one tool call instead of a query per kind per period.
    /// </summary>
    public async Task<AgentResult<ActivitySummary>> GetActivitySummaryAsync(
        DateTimeOffset from, DateTimeOffset to, DeviceInfo? device, string bucket, CancellationToken ct)
    {
        // Gated on the activity-summary feature; without it the caller is pointed to get_events
        // and get_alerts.
        var caps = await GetCapabilitiesAsync(ct).ConfigureAwait(false);
        if (!caps.IsOk) return caps.Cast<ActivitySummary>();
        if (!caps.Value!.Supports(AgentCapabilities.FeatureActivitySummary))
            return AgentResult<ActivitySummary>.NotSupported(
                "the activity summary needs Agent DVR 8.0.3 or later (connected: " + caps.Value.Version +
                "); use get_events and get_alerts instead");

        var query = new Dictionary<string, string>
        {
            ["fromMs"] = from.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ["toMs"] = to.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
        };
        // Only 'hour' or 'day' is forwarded, compared case-sensitively; 'week' or 'Hour' sends no
        // bucket.
        if (bucket is "hour" or "day") query["bucket"] = bucket;

        // Without a device, oid and ot are both 0.
        var raw = await _client
            .QueryAsync("activitysummary", device?.Oid ?? 0, device?.Ot ?? 0, query, ct: ct)
            .ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<ActivitySummary>();
        var j = raw.Value!;

        var devices = new List<DeviceActivity>();
        if (j["devices"] is JsonArray arr)
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                var buckets = new List<ActivityBucket>();
                // A bucket is kept only when its start parses as a time; others are dropped
                // without notice.
                if (o["buckets"] is JsonArray bs)
                    foreach (var b in bs)
                        if (b is JsonObject bo && TryParseTime(Str(bo, "start"), out var s))
                            buckets.Add(new ActivityBucket(s, Int(bo, "recordings"), Int(bo, "alerts")));

                devices.Add(new DeviceActivity(
                    Ot: Int(o, "ot"), Oid: Int(o, "oid"), Name: Str(o, "name"),
                    Recordings: Int(o, "recordings"), AlertRecordings: Int(o, "alert_recordings"),
                    AiRecordings: Int(o, "ai_recordings"), RecordedSeconds: Long(o, "recorded_seconds"),
                    Triggers: Histogram(o["triggers"]), Labels: Histogram(o["labels"]),
                    Alerts: Int(o, "alerts"), AlertReasons: Histogram(o["alert_reasons"]),
                    AlertLabels: Histogram(o["alert_labels"]), Buckets: buckets));
            }

        // The busiest bucket comes from totals.busiest and stays null when that is absent or its
        // start does not parse.
        ActivityBucket? busiest = null;
        var totals = j["totals"] as JsonObject;
        if (totals?["busiest"] is JsonObject busy && TryParseTime(Str(busy, "start"), out var busiestStart))
            busiest = new ActivityBucket(busiestStart, Int(busy, "recordings"), Int(busy, "alerts"));

        // From and To echo the server's window when it parses, else the requested one. Totals are
        // summed over the devices only when there is no totals object; a totals object without a
        // recordings field gives 0.
        return AgentResult<ActivitySummary>.Ok(new ActivitySummary(
            From: TryParseTime(Str(j, "from"), out var f) ? f : from,
            To: TryParseTime(Str(j, "to"), out var t) ? t : to,
            Bucket: Str(j, "bucket"),
            Devices: devices,
            TotalRecordings: totals is null ? devices.Sum(x => x.Recordings) : Int(totals, "recordings"),
            TotalAlerts: totals is null ? devices.Sum(x => x.Alerts) : Int(totals, "alerts"),
            Busiest: busiest));
    }

    /// <summary>
    /// Reads a JSON object of name-to-count pairs, and a non-object gives an empty map. Non-numeric
    /// counts become 0, and keys compare case-insensitively, so for 'Car' and 'car' the later count
    /// replaces the earlier one.
    /// </summary>
    private static Dictionary<string, int> Histogram(JsonNode? node)
    {
        var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (node is JsonObject obj)
            foreach (var kv in obj)
                d[kv.Key] = Int(obj, kv.Key);
        return d;
    }

    /// <summary>
    /// Invariant culture with no style flags: text without an offset is read as this process's
    /// local time, and an empty string fails.
    /// </summary>
    private static bool TryParseTime(string text, out DateTimeOffset value)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    /// <summary>Frames spread across a time window of one camera, composed by the Agent into one image.</summary>
    public async Task<AgentResult<TimelineSheet>> GetTimelineSheetAsync(
        DeviceInfo device,
        DateTimeOffset from,
        DateTimeOffset to,
        int count,
        int tileWidth,
        int sheetWidth,
        CancellationToken ct)
    {
        // Only cameras have a timeline; other kinds fail before capabilities are fetched.
        if (device.Ot != ObjectTypes.Camera)
            return AgentResult<TimelineSheet>.Error($"{device.Id} is a {device.Kind}; the timeline needs a camera.");

        var caps = await GetCapabilitiesAsync(ct).ConfigureAwait(false);
        if (!caps.IsOk) return caps.Cast<TimelineSheet>();
        if (!caps.Value!.Supports(AgentCapabilities.FeatureTimelineSheet))
            return AgentResult<TimelineSheet>.NotSupported(
                "the timeline needs Agent DVR 8.0.3 or later (connected: " + caps.Value.Version +
                "); use get_events_overview instead");

        // Same clamps as the recording sheet: n 1..16, tile width 96..1024, sheet width 256..2048.
        var query = new Dictionary<string, string>
        {
            ["fromMs"] = from.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ["toMs"] = to.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ["n"] = Math.Clamp(count, 1, 16).ToString(CultureInfo.InvariantCulture),
            ["width"] = Math.Clamp(tileWidth, 96, 1024).ToString(CultureInfo.InvariantCulture),
            ["sheetwidth"] = Math.Clamp(sheetWidth, 256, 2048).ToString(CultureInfo.InvariantCulture)
        };

        var raw = await _client.QueryAsync("timelinesheet", device.Oid, device.Ot, query, ct: ct).ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<TimelineSheet>();
        var j = raw.Value!;

        byte[] jpeg;
        try { jpeg = Convert.FromBase64String(Str(j, "sheet")); }
        catch (FormatException) { return AgentResult<TimelineSheet>.Error("Agent returned a malformed sheet."); }
        if (jpeg.Length == 0) return AgentResult<TimelineSheet>.Error("Agent returned an empty sheet.");

        var tiles = new List<TimelineTile>();
        if (j["tiles"] is JsonArray arr)
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                // A tile without a parseable time is dropped; a blank fn becomes null, and ok is
                // false when absent.
                if (!TryParseTime(Str(o, "time"), out var t)) continue;
                tiles.Add(new TimelineTile(t, NullIfEmpty(Str(o, "fn")), Bool(o, "ok")));
            }

        // Same window fallback as the activity summary: the server's from and to when they parse,
        // otherwise the requested ones.
        return AgentResult<TimelineSheet>.Ok(new TimelineSheet(
            From: TryParseTime(Str(j, "from"), out var f) ? f : from,
            To: TryParseTime(Str(j, "to"), out var parsedTo) ? parsedTo : to,
            Jpeg: jpeg,
            Tiles: tiles));
    }

    /// <summary>The recording's large thumbnail from the Agent's filethumb route.</summary>
    public Task<AgentResult<byte[]>> GetEventThumbnailAsync(EventInfo ev, CancellationToken ct)
    {
        // Large thumb by basename: 'foo.mp4' → 'foo_large.jpg'.
        var name = Path.GetFileNameWithoutExtension(ev.Filename) + "_large.jpg";
        // GetFileNameWithoutExtension also drops any directory part, so only the base name reaches
        // the fn parameter.
        var query = new Dictionary<string, string>
        {
            ["oid"] = ev.Oid.ToString(CultureInfo.InvariantCulture),
            ["fn"] = name
        };
        // The client's result is returned as it is, with no camera or feature check.
        return _client.GetImageAsync(ImageKinds.FileThumb, query, ct);
    }

    /// <summary>A link that opens the recording in the Agent's web client.</summary>
    public AgentResult<string> BuildEventLink(EventInfo ev)
    {
        // An empty path asks the client for the web client's root; the recording is picked by oid,
        // ot and its start in Unix milliseconds, and a null URL means no public address is known.
        var url = _client.BuildPublicUrl(string.Empty, new Dictionary<string, string>
        {
            ["oid"] = ev.Oid.ToString(CultureInfo.InvariantCulture),
            ["ot"] = ev.Ot.ToString(CultureInfo.InvariantCulture),
            ["timestamp"] = ev.StartUtc.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
        });

        if (url is not null) return AgentResult<string>.Ok(url);
        return AgentResult<string>.Error("No web client address is configured for this server, so a link cannot be built.");
    }

    /// <summary>
    /// A link to the MP4 itself, served by the Agent's streamfile route. Archived recordings are
    /// refused, because that route only serves files in the live media folder.
    /// </summary>
    public AgentResult<string> BuildDownloadUrl(EventInfo ev)
    {
        if (ev.Archived)
            return AgentResult<string>.Error(
                "This recording has been moved to the archive location; the Agent's streamfile route " +
                "only serves files in the live media folder. Use get_event_link to watch it in the web client.");

        // A null URL from the client is answered with the relay message and a pointer to
        // get_event_link.
        var url = _client.BuildPublicUrl("streamfile.cgi", new Dictionary<string, string>
        {
            ["oid"] = ev.Oid.ToString(CultureInfo.InvariantCulture),
            ["ot"] = ev.Ot.ToString(CultureInfo.InvariantCulture),
            ["fn"] = ev.Filename
        });
        if (url is not null) return AgentResult<string>.Ok(url);
        return AgentResult<string>.Error("Direct downloads are not available through the relay; use get_event_link to watch it in the web client.");
    }

    // ---- profiles -------------------------------------------------------

    public async Task<AgentResult<IReadOnlyList<ProfileInfo>>> GetProfilesAsync(CancellationToken ct)
    {
        // Non-object entries are skipped; missing fields give id 0, an empty name or inactive
        // through the readers.
        var raw = await _client.CommandAsync("getprofiles", ct: ct).ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<IReadOnlyList<ProfileInfo>>();

        var list = new List<ProfileInfo>();
        if (raw.Value?["profiles"] is JsonArray arr)
            foreach (var p in arr)
                if (p is JsonObject o) list.Add(new ProfileInfo(Int(o, "id"), Str(o, "name"), Bool(o, "active")));

        return AgentResult<IReadOnlyList<ProfileInfo>>.Ok(list);
    }

    /// <summary>
    /// A blank profile arms with the plain arm command; otherwise the profile is resolved first and
    /// armed by its id. After either command succeeds, a fresh getstatus supplies the result, so
    /// Armed reflects the server after the change.
    /// </summary>
    public async Task<AgentResult<ServerInfo>> ArmAsync(string? profile, CancellationToken ct)
    {
        int? id = null;
        if (!string.IsNullOrWhiteSpace(profile))
        {
            var resolved = await ResolveProfileAsync(profile, ct).ConfigureAwait(false);
            // A profile that cannot be resolved stops here, and nothing is armed.
            if (!resolved.IsOk) return resolved.Cast<ServerInfo>();
            id = resolved.Value!.Id;
        }

        var raw = id is null
            ? await _client.CommandAsync("arm", ct: ct).ConfigureAwait(false)
            : await _client.CommandAsync("armprofile", new Dictionary<string, string>
            {
                ["ind"] = id.Value.ToString(CultureInfo.InvariantCulture)
            }, ct).ConfigureAwait(false);

        if (!raw.IsOk) return raw.Cast<ServerInfo>();
        return await GetServerAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Like ArmAsync, a successful disarm is followed by getstatus, so the caller sees the new
    /// state.
    /// </summary>
    public async Task<AgentResult<ServerInfo>> DisarmAsync(CancellationToken ct)
    {
        var raw = await _client.CommandAsync("disarm", ct: ct).ConfigureAwait(false);
        if (!raw.IsOk) return raw.Cast<ServerInfo>();
        return await GetServerAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the id, then an exact name, then the first substring match. Unlike device resolution,
    /// a substring that hits several profiles takes the first in the server's order instead of
    /// reporting ambiguity.
    /// </summary>
    private async Task<AgentResult<ProfileInfo>> ResolveProfileAsync(string reference, CancellationToken ct)
    {
        var profiles = await GetProfilesAsync(ct).ConfigureAwait(false);
        if (!profiles.IsOk) return profiles.Cast<ProfileInfo>();
        var all = profiles.Value!;

        var r = reference.Trim();
        // A number with no matching id falls through to name matching, so a profile named '2' can
        // still match.
        if (int.TryParse(r, CultureInfo.InvariantCulture, out var id))
        {
            var byId = all.FirstOrDefault(p => p.Id == id);
            if (byId is not null) return AgentResult<ProfileInfo>.Ok(byId);
        }

        var byName = all.FirstOrDefault(p => p.Name.Equals(r, StringComparison.OrdinalIgnoreCase))
                    ?? all.FirstOrDefault(p => p.Name.Contains(r, StringComparison.OrdinalIgnoreCase));
        if (byName is not null) return AgentResult<ProfileInfo>.Ok(byName);

        // The error lists each profile as id=name, or says none are configured.
        var available = all.Count == 0 ? "(none configured)" : string.Join(", ", all.Select(p => $"{p.Id}={p.Name}"));
        return AgentResult<ProfileInfo>.Error($"No profile matches '{r}'. Available: {available}");
    }

    // ---- rules ----------------------------------------------------------

    /// <summary>
    /// A rules command that keeps the Agent's own wording: an answer carrying an error string
    /// becomes a failure with that message.
    /// </summary>
    public async Task<AgentResult<JsonNode>> RuleCommandAsync(
        string cmd, IReadOnlyDictionary<string, string>? args = null, string? body = null, CancellationToken ct = default, bool quiet = false)
    {
        // Two gates: one for rules in general, and a second for quiet conditions when the caller
        // sets quiet.
        var caps = await GetCapabilitiesAsync(ct).ConfigureAwait(false);
        if (!caps.IsOk) return caps.Cast<JsonNode>();
        if (!caps.Value!.Supports(AgentCapabilities.FeatureRules))
            return AgentResult<JsonNode>.NotSupported(
                "rules need Agent DVR 8.0.7 or later (connected: " + caps.Value.Version + ")");

        // Rules about something not happening need their own capability; an Agent without it
        // would not honour them.
        if (quiet && !caps.Value.Supports(AgentCapabilities.FeatureRulesQuiet))
            return AgentResult<JsonNode>.NotSupported(
                "rules about something not happening (quiet_minutes, quiet_since) need a newer " +
                "Agent DVR than the one connected (" + caps.Value.Version + "). " +
                "Update Agent DVR, or offer a rule for every time it does happen");

        // No device routing is passed; any targeting must come in args or body.
        var raw = await _client.QueryAsync(cmd, args: args, body: body, ct: ct).ConfigureAwait(false);
        // A failed call is returned as it is, keeping the client's status.
        if (!raw.IsOk) return raw;

        // Some routes answer with an error string in the body; surface it as the failure.
        if (raw.Value is JsonObject o && o["error"] is JsonValue errorValue && errorValue.TryGetValue<string>(out var msg)
            && !string.IsNullOrEmpty(msg))
            return AgentResult<JsonNode>.Error(msg);

        // An answer without a non-empty error string is returned unchanged, whatever its shape.
        return raw;
    }


    // ---- parsing helpers ------------------------------------------------

    /// <summary>
    /// A UTC window sure to hold the start of the recording a file name records. Agent names
    /// recordings with its own local date and time, and its zone is not known here, so the
    /// window spans every offset a zone can have (UTC-12 to UTC+14), rounded out to a day
    /// each side. A name without a date gives everything up to now.
    /// </summary>
    private static (DateTimeOffset From, DateTimeOffset To) GuessWindowFromFilename(string filename)
    {
        // Uses the first date-time pattern anywhere in the name; a name without one, or with
        // impossible values such as month 13, gives the span from the Unix epoch to a day past
        // now.
        var m = FileTimeRegex().Match(filename);
        if (!m.Success || !DateTime.TryParseExact(m.Value, "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var local))
            return (DateTimeOffset.UnixEpoch, DateTimeOffset.UtcNow.AddDays(1));
        // The local wall-clock reading is labelled UTC unchanged, then widened by a day each way,
        // which covers any zone offset up to 24 hours.
        var asUtc = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Utc));
        return (asUtc.AddDays(-1), asUtc.AddDays(1));
    }

    /// <summary>
    /// The pattern checks only digit shapes; TryParseExact then checks that the values form a real
    /// date and time.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}")]
    private static partial System.Text.RegularExpressions.Regex FileTimeRegex();

    /// <summary>
    /// An events-stream row into an <see cref="EventInfo"/>. A row that cannot be identified (no
    /// timestamp, no filename) is not an event and is skipped rather than invented.
    /// </summary>
    private static bool TryParseEvent(JsonObject o, out EventInfo? ev)
    {
        // A row needs c, the start in ticks, and a non-empty fn; without either it yields false
        // and ev stays null.
        ev = null;
        // The event time is .NET UTC ticks.
        if (!long.TryParse(Str(o, "c"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
            return false;

        var fn = Str(o, "fn");
        if (fn.Length == 0) return false;

        // Duplicates that differ only in case are removed, keeping the first spelling, so
        // 'car,Car, person' gives [car, person].
        var tags = Str(o, "tg")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Each flag is true only when its field reads as the number 1 or the string '1'; any other
        // value, or a missing field, gives false.
        ev = new EventInfo(
            Ot: Int(o, "ot"),
            Oid: Int(o, "oid"),
            Filename: fn,
            StartUtc: new DateTime(ticks, DateTimeKind.Utc),
            // dd when present, otherwise d.
            DurationSeconds: Double(o, "dd", Double(o, "d")),
            Alert: Int(o, "ca") == 1,
            AiAlert: Int(o, "ai") == 1,
            Timelapse: Int(o, "tl") == 1,
            Archived: Int(o, "ar") == 1,
            Locked: Int(o, "l") == 1,
            Tags: tags,
            MaxAlarm: Int(o, "ma"),
            SizeBytes: Long(o, "sb"));
        return true;
    }

    /// <summary>
    /// Missing keys, null values and non-value nodes give ""; other values give their JSON text
    /// with quotes trimmed, so 42 becomes "42" and true becomes "true".
    /// </summary>
    private static string Str(JsonNode? node, string key)
    {
        if (node?[key] is not JsonValue v) return "";
        if (v.TryGetValue<string>(out var s)) return s ?? "";
        return v.ToJsonString().Trim('"');
    }

    /// <summary>
    /// Whitespace-only text also counts as empty.
    /// </summary>
    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Tries int, then long clamped into int range, then double truncated toward zero, then a
    /// numeric string, else the fallback: 3000000000 gives int.MaxValue and 2.9 gives 2.
    /// </summary>
    private static int Int(JsonNode? node, string key, int fallback = 0)
    {
        if (node?[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<long>(out var l)) return (int)Math.Clamp(l, int.MinValue, int.MaxValue);
        if (v.TryGetValue<double>(out var dd)) return (int)dd;
        return v.TryGetValue<string>(out var s) && int.TryParse(s, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Same order as Int without the int step; doubles truncate toward zero and unparseable values
    /// give the fallback.
    /// </summary>
    private static long Long(JsonNode? node, string key, long fallback = 0)
    {
        if (node?[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<double>(out var dd)) return (long)dd;
        return v.TryGetValue<string>(out var s) && long.TryParse(s, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// A number, or a string in invariant culture such as "12.5"; anything else gives the fallback,
    /// which lets callers chain fields as with dd and d.
    /// </summary>
    private static double Double(JsonNode? node, string key, double fallback = 0)
    {
        if (node?[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<double>(out var d)) return d;
        return v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// JSON true, the string "true" in any case or "1", or a non-zero integer counts as true;
    /// everything else is false, including a missing key, "0", "yes" and 0.5.
    /// </summary>
    private static bool Bool(JsonNode? node, string key)
    {
        if (node?[key] is not JsonValue v) return false;
        if (v.TryGetValue<bool>(out var b)) return b;
        if (v.TryGetValue<string>(out var s)) return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
        return v.TryGetValue<int>(out var i) && i != 0;
    }
}
