/*
 * Exposes the read-only tools an MCP client can call against Agent servers: lists of servers and
 * devices, the alert log, recordings, contact-sheet images, activity and Analytics figures, links,
 * workflows and raw read API access. Every tool first turns the optional server id into an
 * `AgentService` through the shared provider, then validates its arguments, calls the service and
 * shapes the reply into compact JSON, text or a JPEG with a JSON caption. Failures come back as
 * tool results rather than exceptions, so each step returns early with `ToolResults.Failure` or
 * `ToolResults.Error`. `ParseEventQueryAsync`, `TryParseTime` and `AnalyticsBasicsAsync` hold the
 * argument and setup checks that several tools share. The Analytics readers move the nodes built
 * by `AnalyticsShaping` into a result object that starts with the server id and window.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentMcp.Core.Client;
using AgentMcp.Core.Model;
using AgentMcp.Core.Prompts;
using AgentMcp.Core.Services;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace AgentMcp.Core.Tools;

/// <summary>
/// Read-only tools. These carry MCP readOnly hints and cost no Agent CPU time beyond
/// JPEG compression for image-returning calls (snapshots are cached on the Agent).
/// </summary>
[McpServerToolType]
public sealed class ReadTools
{
    /// <summary>What every reader says when there is no Analytics to read from.</summary>
    private const string NoAnalytics =
        "This server has no Analytics to read: it needs Agent DVR 8.1.1 or later, a subscription, and "
        + "Analytics switched on for a camera (Analytics > Cameras in the web UI).";

    /// <summary>Default number of recordings returned when the caller doesn't say.</summary>
    private const int DefaultEventLimit = 50;

    /// <summary>Default number of frames packed into a single event image.</summary>
    private const int DefaultFrameCount = 9;

    /// <summary>Recordings per overview sheet. A 4x4 grid of 320 px tiles is readable and about one
    /// image's worth of tokens; the caller pages with <c>page_token</c> for more.</summary>
    private const int OverviewPageSize = 16;

    /// <summary>Width of each overview tile in pixels.</summary>
    private const int OverviewTileWidth = 320;

    /// <summary>
    /// Resolves a server id, or none when only one server is reachable, to the service that talks
    /// to that Agent; every tool goes through it before anything else and the class keeps no other
    /// state.
    /// </summary>
    private readonly IAgentServiceProvider _provider;

    /// <summary>The parsed, validated arguments shared by <c>get_events</c> and
    /// <c>get_events_overview</c>.</summary>
    private sealed record EventQuery(
        DateTimeOffset From, DateTimeOffset To, DeviceInfo? Device, EventKind Kind, int Offset,
        CallToolResult? Error)
    {
        /// <summary>Wraps a validation failure.</summary>
        public static EventQuery Fail(CallToolResult error)
            => new(default, default, null, EventKind.All, 0, error);
    }

    /// <summary>
    /// The provider is the only dependency, so one instance can serve all tools and calls share
    /// nothing but the provider.
    /// </summary>
    public ReadTools(IAgentServiceProvider provider)
    {
        _provider = provider;
    }

    // ------------------------------------------------------------------ list_servers

    [McpServerTool(Name = "list_servers", Title = "List servers",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("List the Agent DVR servers this connection can reach, with online state, version and armed "
        + "state. Cheap; call this first when you don't know the server id. When there is exactly one server "
        + "the other tools may omit 'server'.")]
    public async Task<CallToolResult> ListServers(CancellationToken ct)
    {
        // No per-server lookup happens here, because this is the tool a caller uses to learn the
        // ids the other tools take.
        var servers = await _provider.ListServersAsync(ct);
        // last_seen stays null when the server reports no last-seen time, so the field drops out
        // rather than showing a made-up value.
        var rows = servers.Select(s => new
        {
            id = s.Id,
            name = s.Name,
            online = s.Online,
            last_seen = s.LastSeen is { } seen ? ToolResults.LocalTime(seen) : null,
            version = s.Version,
            armed = s.Armed,
            cameras = s.Devices,
            cameras_enabled = s.DevicesEnabled,
            capabilities = s.Features,
        }).ToArray();

        // The note picks one of three cases: no servers at all, at least one offline server, or
        // none needed when every listed server is online.
        return ToolResults.Json(new
        {
            servers = rows,
            note = rows.Length == 0
                ? "No servers are connected right now. The Agent must be running and connected to "
                    + "selvirel.com remote access."
                : rows.Any(r => !r.online)
                    ? "Offline servers cannot be queried until they reconnect."
                    : null,
        });
    }

    // ------------------------------------------------------------------ list_devices

    [McpServerTool(Name = "list_devices", Title = "List cameras and microphones",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("List cameras and microphones on a server with their health: enabled, online/offline/connecting, "
        + "recording, alert flags and resolution. Cheap. Device ids look like '2:1' (camera 1) or '1:3' "
        + "(microphone 3) and are what the other tools take as 'device'.")]
    public async Task<CallToolResult> ListDevices(
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        CancellationToken ct = default)
    {
        // Failures are reported against the id the caller gave, or the word "server" when none was
        // given and the provider chose or refused to choose one.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        // Disabled devices are included on purpose so the health listing shows them with their
        // state instead of hiding them.
        var devices = await svc.GetDevicesAsync(ct, includeDisabled: true);
        if (!devices.IsOk)
        {
            return ToolResults.Failure(devices, svc.ServerId);
        }

        // Flags that are only interesting when set (motion, alert) become true or null so false
        // values drop out of the JSON; resolution is built only when both sides are positive, e.g.
        // 1920 and 1080 give "1920x1080" while 0 gives null; empty source and folder lists also
        // become null.
        var rows = devices.Value.Select(d => new
        {
            id = d.Id,
            name = d.Name,
            kind = d.Kind,
            status = d.Status,
            recording = d.Recording,
            alerting = d.AlertsActive,
            detecting = d.DetectorActive,
            motion = d.Detected ? true : (bool?)null,
            alert = d.Alerted ? true : (bool?)null,
            resolution = d.Width > 0 && d.Height > 0 ? $"{d.Width}x{d.Height}" : null,
            source = string.IsNullOrEmpty(d.SourceType) ? null : d.SourceType,
            location = d.Location,
            folders = d.Groups.Count > 0 ? d.Groups : null,
            error = d.Error,
        }).ToArray();

        // The server id the provider resolved is echoed, so a caller that omitted 'server' learns
        // which one answered.
        return ToolResults.Json(new { server = svc.ServerId, devices = rows });
    }

    // ------------------------------------------------------------------ get_alerts

    [McpServerTool(Name = "get_alerts", Title = "Alert log",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("The Agent's alert log (the Alerts panel) in a time window, newest first: when, which device, "
        + "why (motion, AI detection, sound...), the alert message, tags and the AI labels that triggered it. "
        + "When the camera has 'Describe alerts with AI' on, each row also carries 'description', a written "
        + "account of what the camera saw: use it to answer 'who came to the door' when you cannot view images "
        + "yourself. Defaults to the last 24 hours, max 100 rows. This is the tool for "
        + "'what alerts did I have yesterday'. get_events with type 'alert' lists the recordings instead; "
        + "get_events_overview shows them.")]
    public async Task<CallToolResult> GetAlerts(
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Start of window, ISO-8601 (e.g. 2026-09-08 or 2026-09-08T18:00:00+10:00). Default: 24 hours before 'to'.")]
        string? from = null,
        [Description("End of window, ISO-8601. Default: now.")]
        string? to = null,
        [Description("Optional device id ('2:1') or name to restrict to one camera/microphone.")]
        string? device = null,
        [Description("Optional free-text filter; every word must appear in the alert's device name, "
            + "reason, message, description or tags.")]
        string? search = null,
        [Description("Rows to return, 1-100. Default 50.")]
        int limit = 50,
        CancellationToken ct = default)
    {
        // Same server resolution as the other tools; the window and device checks below only run
        // once a service exists, because device names are resolved against that server.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        // Now is captured once so that the 'to' default and the 24-hour 'from' default derived
        // from it agree.
        var now = DateTimeOffset.Now;
        // 'to' is parsed before 'from' because the default for 'from' depends on it: a 'to' of
        // 18:00 with no 'from' gives a window starting at 18:00 the day before.
        if (!TryParseTime(to, now, out var toTime))
        {
            return ToolResults.Error($"'to' is not a recognisable date/time: {to}");
        }
        if (!TryParseTime(from, toTime.AddHours(-24), out var fromTime))
        {
            return ToolResults.Error($"'from' is not a recognisable date/time: {from}");
        }
        // Equal times are refused as well as reversed ones, so every window passed on has positive
        // length.
        if (fromTime >= toTime)
        {
            return ToolResults.Error("'from' must be before 'to'.");
        }

        // Out-of-range limits are pulled in rather than refused: 0 becomes 1 and 500 becomes 100.
        limit = Math.Clamp(limit, 1, 100);

        DeviceInfo? target = null;
        // A blank device means every device; a given one must resolve on this server or the call
        // fails with the service's own reason.
        if (!string.IsNullOrWhiteSpace(device))
        {
            var dev = await svc.ResolveDeviceAsync(device, ct);
            if (!dev.IsOk)
            {
                return ToolResults.Failure(dev, svc.ServerId);
            }
            target = dev.Value;
        }

        // The free-text search, the window, the device and the clamped limit all go to the
        // service, which does the filtering.
        var alerts = await svc.GetAlertsAsync(fromTime, toTime, target, search, limit, ct);
        if (!alerts.IsOk)
        {
            return ToolResults.Failure(alerts, svc.ServerId);
        }

        // Device names aren't in the alert row, so look each one up; best-effort, the id stays
        // as the fallback label and the call still works if device enumeration fails.
        var devices = await svc.GetDevicesAsync(ct, includeDisabled: false);
        // Id-to-name map for labelling rows; when enumeration fails it is empty and every row
        // falls back to its device id alone.
        var names = devices.IsOk
            ? devices.Value.ToDictionary(d => d.Id, d => d.Name)
            : new Dictionary<string, string>();

        // Empty strings and empty lists become null so they drop from the JSON, and unread is true
        // only for unread alerts, so read ones carry no flag.
        var rows = alerts.Value.Select(a => new
        {
            id = a.Id,
            time = ToolResults.LocalTime(a.TimeUtc),
            device_id = a.DeviceId,
            device = names.TryGetValue(a.DeviceId, out var n) ? n : null,
            reason = NullIfEmpty(a.Reason),
            message = NullIfEmpty(a.Message),
            description = NullIfEmpty(a.Description),
            tags = a.Tags.Count > 0 ? a.Tags : null,
            ai = a.AiLabels.Count > 0 ? a.AiLabels : null,
            unread = a.Read ? null : (bool?)true,
        }).ToArray();

        // When exactly 'limit' rows come back there may be more in the window, so the note tells
        // the caller how to see them; e.g. limit 50 with 50 rows shows it, 37 rows does not.
        return ToolResults.Json(new
        {
            server = svc.ServerId,
            from = ToolResults.LocalTime(fromTime),
            to = ToolResults.LocalTime(toTime),
            alerts = rows.Length,
            note = rows.Length >= limit
                ? $"Only the newest {limit} are shown; narrow the window, filter by device, or raise "
                    + "'limit' (max 100)."
                : null,
            items = rows,
        });
    }

    /// <summary>Null for an empty or whitespace string, so absent fields drop out of the JSON instead of
    /// showing as empty strings. Alert rows often carry no reason.</summary>
    private static string? NullIfEmpty(string s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;

    // ------------------------------------------------------------------ get_events

    [McpServerTool(Name = "get_events", Title = "List recordings",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("List recordings (motion/alert/manual/timelapse) on a server in a time window, newest first. "
        + "Compact rows: id, device, type, start, duration, detection labels. Pass labels to find "
        + "recordings of something ('recordings with a car in the last 6 hours' = labels=['car']). Max 50 per "
        + "call; pass page_token to continue. Defaults to the last 24 hours. Use get_events_overview to SEE a "
        + "whole window in one image, get_event_frames to see one event, get_event_link for a human-viewable "
        + "link. Cheap.")]
    public async Task<CallToolResult> GetEvents(
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Start of window, ISO-8601 (e.g. 2026-09-08T00:00:00+10:00 or 2026-09-08). Default: 24 hours before 'to'.")]
        string? from = null,
        [Description("End of window, ISO-8601. Default: now.")]
        string? to = null,
        [Description("Optional device id ('2:1') or name to restrict to one camera/microphone.")]
        string? device = null,
        [Description("Filter: 'all' (default), 'alert' (recordings containing an alert), or 'ai' (alerts raised by AI detection).")]
        string? type = null,
        [Description("Continuation token from a previous call.")]
        string? page_token = null,
        [Description("Rows per page, 1-50. Default 50.")]
        int limit = DefaultEventLimit,
        [Description("Only recordings tagged with these detection labels: objects ('person','car','dog'), "
            + "face names, number plates, sound labels, or the user's own tags. Lower case. A recording only "
            + "has a label if that detector was running on the camera at the time - no match does not prove it "
            + "did not happen.")]
        string[]? labels = null,
        [Description("With several labels: true = the recording must have all of them, false (default) = "
            + "any of them.")]
        bool all_labels = false,
        CancellationToken ct = default)
    {
        // Server resolution first; the shared query parser needs the resolved service to look up a
        // named device.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        // Window, type, device and page_token are validated the same way as for
        // get_events_overview; a non-null Error is already the tool result to return.
        var query = await ParseEventQueryAsync(svc, from, to, device, type, page_token, ct);
        if (query.Error is not null)
        {
            return query.Error;
        }

        // The page size is held to 1..50, the same ceiling as the default, so 0 becomes 1 and 200
        // becomes 50.
        limit = Math.Clamp(limit, 1, DefaultEventLimit);
        // Newest first here, unlike the overview sheet which asks for oldest first; the offset
        // from the page token is handed to the service as is.
        var page = await svc.GetEventsAsync(query.From, query.To, query.Device, query.Kind, query.Offset,
            limit, ct, ascending: false, labels: labels, allLabels: all_labels);
        if (!page.IsOk)
        {
            return ToolResults.Failure(page, svc.ServerId);
        }

        // Camera names are nice to have but event rows already carry the id; a failed device
        // enumeration must not fail the whole call.
        var devices = await svc.GetDevicesAsync(ct, includeDisabled: false);
        // Names are looked up by the "ot:oid" key built from each event row.
        var deviceNames = devices.IsOk
            ? devices.Value.ToDictionary(d => d.Id, d => d.Name)
            : new Dictionary<string, string>();

        var value = page.Value;
        // The device label falls back to the raw "ot:oid" when no name is known, duration is
        // rounded to whole seconds (12.5 becomes 12 under the default banker's rounding, 12.6
        // becomes 13), and alert and archived appear only when true.
        var rows = value.Items.Select(e => new
        {
            id = e.Id,
            device = deviceNames.TryGetValue($"{e.Ot}:{e.Oid}", out var n) ? n : $"{e.Ot}:{e.Oid}",
            type = e.Type,
            alert = e.AiAlert ? true : (bool?)null,
            start = ToolResults.LocalTime(e.StartUtc),
            duration_seconds = (int)Math.Round(e.DurationSeconds),
            tags = e.Tags.Count > 0 ? e.Tags : null,
            archived = e.Archived ? true : (bool?)null,
        }).ToArray();

        // The next token is the offset just past this page: offset 50 with 50 rows and total 120
        // gives "100"; the following call at 100 returns 20 rows, 120 is not below 120, so no
        // token is given and paging stops.
        var nextOffset = value.Offset + rows.Length;
        // labels are echoed only when some were given, so an unfiltered listing has no labels
        // field.
        return ToolResults.Json(new
        {
            server = svc.ServerId,
            from = ToolResults.LocalTime(query.From),
            to = ToolResults.LocalTime(query.To),
            total = value.Total,
            labels = labels is { Length: > 0 } ? labels : null,
            items = rows,
            next_page_token = nextOffset < value.Total && rows.Length > 0
                ? nextOffset.ToString(CultureInfo.InvariantCulture)
                : null,
        });
    }

    // ------------------------------------------------------------------
    // get_events_overview: many recordings, one image.
    // ------------------------------------------------------------------

    [McpServerTool(Name = "get_events_overview", Title = "Recordings overview sheet",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Visual overview of a time window: ONE contact-sheet JPEG with a single representative frame "
        + "(the motion peak) per recording, oldest first, up to 16 recordings per page, plus a numbered legend "
        + "giving each tile's event id. Use this first for questions like 'what happened this morning' or "
        + "'anything unusual overnight': it costs one image no matter how many recordings there are. Then call "
        + "get_event_frames only on the tiles that look interesting. Defaults to the last 24 hours; use "
        + "page_token for the next 16.")]
    public async Task<CallToolResult> GetEventsOverview(
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Start of window, ISO-8601. Default: 24 hours before 'to'.")]
        string? from = null,
        [Description("End of window, ISO-8601. Default: now.")]
        string? to = null,
        [Description("Optional device id ('2:1') or name to restrict to one camera.")]
        string? device = null,
        [Description("Filter: 'all' (default), 'alert', or 'ai'.")]
        string? type = null,
        [Description("Continuation token from a previous call.")]
        string? page_token = null,
        [Description("Only recordings tagged with these detection labels ('car', 'person', a face name, a plate...). "
            + "Lower case. 'Show me every car today' = labels=['car'].")]
        string[]? labels = null,
        [Description("With several labels: true = all of them, false (default) = any.")]
        bool all_labels = false,
        CancellationToken ct = default)
    {
        // Resolve the server, parse the shared query, fetch at most one page of recordings, then
        // build one JPEG with a numbered tile per recording and a JSON legend that ties each tile
        // number to its event id.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        var query = await ParseEventQueryAsync(svc, from, to, device, type, page_token, ct);
        if (query.Error is not null)
        {
            return query.Error;
        }

        // Oldest first and a fixed page of 16 (OverviewPageSize), so tile 1 is the earliest
        // recording on the sheet and paging moves forward in time.
        var page = await svc.GetEventsAsync(query.From, query.To, query.Device, query.Kind, query.Offset,
            OverviewPageSize, ct, ascending: true, labels: labels, allLabels: all_labels);
        if (!page.IsOk)
        {
            return ToolResults.Failure(page, svc.ServerId);
        }

        var value = page.Value;
        var devices = await svc.GetDevicesAsync(ct, includeDisabled: false);
        var deviceNames = devices.IsOk
            ? devices.Value.ToDictionary(d => d.Id, d => d.Name)
            : new Dictionary<string, string>();

        // Shared by the tile captions and the legend so both show the same label for each
        // recording.
        string DeviceOf(EventInfo e) =>
            deviceNames.TryGetValue($"{e.Ot}:{e.Oid}", out var n) ? n : $"{e.Ot}:{e.Oid}";

        // The token is worked out before the empty check so it follows the same rule as
        // get_events: offset plus items returned, only while that stays below the total.
        var nextOffset = value.Offset + value.Items.Count;
        var nextToken = nextOffset < value.Total && value.Items.Count > 0
            ? nextOffset.ToString(CultureInfo.InvariantCulture)
            : null;

        // With nothing to draw no image is requested at all; the caller gets plain JSON saying the
        // window is empty.
        if (value.Items.Count == 0)
        {
            return ToolResults.Json(new
            {
                server = svc.ServerId,
                from = ToolResults.LocalTime(query.From),
                to = ToolResults.LocalTime(query.To),
                total = 0,
                message = "No recordings in this window.",
            });
        }

        // Tile captions drop the date when all the tiles start the same day, which is almost always.
        var spansDays = value.Items.Count > 1
                        && value.Items[^1].StartUtc.ToLocalTime().Date
                        != value.Items[0].StartUtc.ToLocalTime().Date;
        // Captions read "HH:mm:ss" when the first and last tiles start on the same local day and
        // "dd MMM HH:mm" when they don't; because the page is oldest first, comparing the two ends
        // is enough.
        var captionFormat = spansDays ? "dd MMM HH:mm" : "HH:mm:ss";

        // Captions are numbered from 1 in list order, e.g. "3. 07:42:10 Driveway", matching the
        // tile numbers in the legend below.
        var tiles = value.Items.Select((e, i) => new OverviewTile(
            e,
            $"{i + 1}. {e.StartUtc.ToLocalTime().ToString(captionFormat, CultureInfo.InvariantCulture)} "
            + DeviceOf(e))).ToList();

        // The sheet is built on the Agent side from the tile list, at 320 px per tile.
        var sheet = await svc.GetOverviewSheetAsync(tiles, OverviewTileWidth, 1024, ct);
        if (!sheet.IsOk)
        {
            return ToolResults.Failure(sheet, svc.ServerId);
        }

        var built = sheet.Value;
        // TileOk is read by index alongside the items, one flag per tile; when every flag is false
        // the image would be blank, so an error that names the first failure is returned instead.
        if (built.TileOk.All(ok => !ok))
        {
            // No tile got a frame: say that rather than handing over a blank image.
            return ToolResults.Error($"Found {value.Items.Count} recordings but could not get a frame from any "
                + $"of them ({built.FirstFailure ?? "no frames"}). Use get_events for the list and "
                + "get_event_link to view them.");
        }

        // The legend repeats each tile's number and event id so the caller can pass the id to
        // get_event_frames; tiles whose frame failed are marked thumbnail_failed.
        var items = new List<object>(value.Items.Count);
        for (var i = 0; i < value.Items.Count; i++)
        {
            var e = value.Items[i];
            items.Add(new
            {
                tile = i + 1,
                id = e.Id,
                device = DeviceOf(e),
                type = e.Type,
                alert = e.AiAlert ? true : (bool?)null,
                start = ToolResults.LocalTime(e.StartUtc),
                duration_seconds = (int)Math.Round(e.DurationSeconds),
                tags = e.Tags.Count > 0 ? e.Tags : null,
                thumbnail_failed = built.TileOk[i] ? null : (bool?)true,
            });
        }

        // The summary is serialised to text because it travels with the image block as its caption
        // rather than as a separate JSON result.
        var summary = ToolResults.JsonText(new
        {
            server = svc.ServerId,
            from = ToolResults.LocalTime(query.From),
            to = ToolResults.LocalTime(query.To),
            total = value.Total,
            shown = value.Items.Count,
            next_page_token = nextToken,
            legend_note = "Tiles are numbered left-to-right, top-to-bottom, oldest first; each shows the "
                + "motion peak of that recording.",
            items,
        });

        // One image block plus the legend text is the whole reply, whatever the number of
        // recordings on the page.
        return ToolResults.Image(built.Jpeg, summary);
    }

    // ------------------------------------------------------------------
    // get_activity_summary: time per day, not frames per day.
    // ------------------------------------------------------------------

    [McpServerTool(Name = "get_activity_summary", Title = "Activity summary",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Counts, not images: for each device, how many recordings and alerts happened in a window, "
        + "broken down by hour (or by day for windows over 3 days), with histograms of detection labels "
        + "(person, car, bird...) and alert reasons, plus the busiest hour overall. Cheap and small. Use it "
        + "FIRST for 'how busy was it', 'when do the birds visit', 'anything happen overnight', 'summarise "
        + "the day', then drill into the interesting hours with get_events_overview or get_timeline. It never "
        + "answers 'show me' or 'what did it look like' on its own: when the user wants to SEE something, "
        + "follow it with get_events_overview (a window), get_event_frames (one recording) or get_snapshot "
        + "(live). Defaults to the last 24 hours. Hours are the camera server's local time.")]
    public async Task<CallToolResult> GetActivitySummary(
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Start of window, ISO-8601 (e.g. 2026-09-08 or 2026-09-08T18:00:00+10:00). Default: 24 hours before 'to'.")]
        string? from = null,
        [Description("End of window, ISO-8601. Default: now.")]
        string? to = null,
        [Description("Optional device id ('2:1') or name to summarise one camera/microphone; omit for every device.")]
        string? device = null,
        [Description("'hour' or 'day'. Default: hour for windows up to 3 days, day beyond.")]
        string? bucket = null,
        CancellationToken ct = default)
    {
        // Counts only: validates the window, optional bucket and device, asks the service for the
        // summary, then trims empty parts out of it.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        var now = DateTimeOffset.Now;
        if (!TryParseTime(to, now, out var toTime))
        {
            return ToolResults.Error($"'to' is not a recognisable date/time: {to}");
        }
        if (!TryParseTime(from, toTime.AddHours(-24), out var fromTime))
        {
            return ToolResults.Error($"'from' is not a recognisable date/time: {from}");
        }
        if (fromTime >= toTime)
        {
            return ToolResults.Error("'from' must be before 'to'.");
        }
        // Windows longer than 31 days are refused here rather than passed to the Agent.
        if (toTime - fromTime > TimeSpan.FromDays(31))
        {
            return ToolResults.Error("The window is limited to 31 days.");
        }

        // The bucket hint is trimmed and lower-cased, so " Hour " is accepted as "hour"; anything
        // other than empty, hour or day is refused.
        var bucketHint = (bucket ?? "").Trim().ToLowerInvariant();
        if (bucketHint.Length > 0 && bucketHint != "hour" && bucketHint != "day")
        {
            return ToolResults.Error("bucket must be 'hour' or 'day'.");
        }

        // Null means "not given" to the Agent, which defaults by window length.
        var bucketParam = bucketHint.Length == 0 ? null : bucketHint;

        DeviceInfo? target = null;
        if (!string.IsNullOrWhiteSpace(device))
        {
            var dev = await svc.ResolveDeviceAsync(device, ct);
            if (!dev.IsOk)
            {
                return ToolResults.Failure(dev, svc.ServerId);
            }

            target = dev.Value;
        }

        // A null bucket is forwarded untouched so the Agent applies its own choice by window
        // length.
        var summary = await svc.GetActivitySummaryAsync(fromTime, toTime, target, bucketParam, ct);
        if (!summary.IsOk)
        {
            return ToolResults.Failure(summary, svc.ServerId);
        }

        var report = summary.Value;
        // quiet is true only when both totals are zero, and it selects the note below.
        var quiet = report.TotalRecordings == 0 && report.TotalAlerts == 0;

        // recorded_minutes uses integer division of seconds, so 3599 seconds reports 59 minutes;
        // zero counts and empty lists become null so they drop from the JSON, and bucket lists are
        // omitted when a device has none.
        return ToolResults.Json(new
        {
            server = svc.ServerId,
            from = ToolResults.LocalTime(report.From),
            to = ToolResults.LocalTime(report.To),
            bucket = report.Bucket,
            total_recordings = report.TotalRecordings,
            total_alerts = report.TotalAlerts,
            busiest = report.Busiest is null ? null : new
            {
                start = ToolResults.LocalTime(report.Busiest.Start),
                recordings = report.Busiest.Recordings,
                alerts = report.Busiest.Alerts,
            },
            note = quiet
                ? "Nothing was recorded and no alerts fired in this window."
                : "Buckets with no activity are omitted. 'triggers' says why recordings started (detected = "
                    + "motion, manual, trigger...); 'labels' is what object detection saw in them; "
                    + "'alert_labels' comes from the alert log.",
            devices = report.Devices.Select(d => new
            {
                id = d.Id,
                name = d.Name,
                recordings = d.Recordings,
                alert_recordings = d.AlertRecordings is 0 ? (int?)null : d.AlertRecordings,
                ai_recordings = d.AiRecordings is 0 ? (int?)null : d.AiRecordings,
                // Whole minutes; per-recording seconds rounding errors add up over many.
                recorded_minutes = d.RecordedSeconds is 0 ? (long?)null : d.RecordedSeconds / 60,
                triggers = d.Triggers.Count == 0 ? null : d.Triggers,
                labels = d.Labels.Count == 0 ? null : d.Labels,
                alerts = d.Alerts,
                alert_reasons = d.AlertReasons.Count == 0 ? null : d.AlertReasons,
                alert_labels = d.AlertLabels.Count == 0 ? null : d.AlertLabels,
                buckets = d.Buckets.Count == 0
                    ? null
                    : d.Buckets.Select(b => new
                    {
                        start = ToolResults.LocalTime(b.Start),
                        recordings = b.Recordings,
                        alerts = b.Alerts,
                    }).ToArray(),
            }).ToArray(),
        });
    }

    // ------------------------------------------------------------------
    // get_timeline: one camera, many instants, one image. End to end.
    // ------------------------------------------------------------------

    [McpServerTool(Name = "get_timeline", Title = "Camera timeline sheet",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("See a camera ACROSS TIME: one frame at each of N evenly spaced instants in a window (e.g. "
        + "every 2 hours over a day), taken from whatever recordings cover those instants, composited into "
        + "one captioned JPEG. Returns an image block. Use for 'show me the driveway over the day', 'when did "
        + "the car leave', 'what did the weather do', 'is the gate still open'. Best on cameras that record "
        + "continuously or on a timelapse; on motion-only recording, instants with no footage show as dark "
        + "'no recording' tiles (then use get_events_overview instead). Defaults to the last 24 hours in 12 "
        + "tiles. Costs one image.")]
    public async Task<CallToolResult> GetTimeline(
        [Description("Camera id ('2:1') or name.")] string device,
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Start of window, ISO-8601. Default: 24 hours before 'to'.")]
        string? from = null,
        [Description("End of window, ISO-8601. Default: now.")]
        string? to = null,
        [Description("Number of tiles, 1-16. Default 12.")]
        int tiles = 12,
        CancellationToken ct = default)
    {
        // Resolve the server, check the window, resolve the one camera, and let the service build
        // a sheet of evenly spaced instants from whatever recordings cover them.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        var now = DateTimeOffset.Now;
        if (!TryParseTime(to, now, out var toTime))
        {
            return ToolResults.Error($"'to' is not a recognisable date/time: {to}");
        }
        if (!TryParseTime(from, toTime.AddHours(-24), out var fromTime))
        {
            return ToolResults.Error($"'from' is not a recognisable date/time: {from}");
        }
        if (fromTime >= toTime)
        {
            return ToolResults.Error("'from' must be before 'to'.");
        }
        if (toTime - fromTime > TimeSpan.FromDays(31))
        {
            return ToolResults.Error("The window is limited to 31 days.");
        }

        // The tile count is held to 1..16 (the same ceiling as an overview page), so 0 becomes 1
        // and 40 becomes 16.
        tiles = Math.Clamp(tiles, 1, OverviewPageSize);

        // The camera is required here, so it is resolved unconditionally and a name that does not
        // match fails the call.
        var devResult = await svc.ResolveDeviceAsync(device, ct);
        if (!devResult.IsOk)
        {
            return ToolResults.Failure(devResult, svc.ServerId);
        }

        var cam = devResult.Value;
        // The sheet uses the same 320 px tile width as the overview sheet.
        var sheet = await svc.GetTimelineSheetAsync(cam, fromTime, toTime, tiles, OverviewTileWidth,
            1024, ct);
        if (!sheet.IsOk)
        {
            return ToolResults.Failure(sheet, svc.ServerId);
        }

        var built = sheet.Value;
        // covered counts the tiles that found footage; zero means the image would be all dark
        // tiles.
        var covered = built.Tiles.Count(t => t.Ok);
        if (covered == 0)
        {
            // The error quotes the window as the sheet reports it and points at the tools that
            // still help when nothing was recorded.
            return ToolResults.Error($"No recordings of '{cam.Name}' cover {ToolResults.LocalTime(built.From)} "
                + $"to {ToolResults.LocalTime(built.To)}, so there is nothing to show. Use get_events to see "
                + "what was recorded, or get_snapshot for the live view.");
        }

        // The gap sentence is added only when some tiles are dark, and each tile that found
        // footage gets an event id built from the camera's ot, oid and the recording's filename,
        // usable with the event tools.
        var summary = ToolResults.JsonText(new
        {
            server = svc.ServerId,
            device = cam.Id,
            name = cam.Name,
            from = ToolResults.LocalTime(built.From),
            to = ToolResults.LocalTime(built.To),
            tiles = built.Tiles.Count,
            covered,
            note = "Tiles read left-to-right, top-to-bottom, oldest first; each caption is the instant shown. "
                + "Dark tiles had no recording at that instant."
                + (covered < built.Tiles.Count
                    ? " Gaps are normal on motion-triggered recording."
                    : ""),
            items = built.Tiles.Select((t, i) => new
            {
                tile = i + 1,
                time = ToolResults.LocalTime(t.Time),
                id = t.Filename is null ? null : EventIdCodec.Encode(cam.Ot, cam.Oid, t.Filename),
                gap = t.Ok ? null : (bool?)true,
            }).ToArray(),
        });

        // Image plus JSON caption, as with the overview sheet.
        return ToolResults.Image(built.Jpeg, summary);
    }

    // ------------------------------------------------------------------ get_snapshot

    [McpServerTool(Name = "get_snapshot", Title = "Live snapshot",
        ReadOnly = true, Idempotent = false, Destructive = false, OpenWorld = false)]
    [Description("Current live JPEG from a camera (not a recording), longest side 1024 px by default. "
        + "Returns an image block. Use this only for 'what does the camera see right now'; for what happened "
        + "during an event use get_event_frames. Costs one image per call.")]
    public async Task<CallToolResult> GetSnapshot(
        [Description("Camera id ('2:1') or name.")] string device,
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Longest side in pixels, 128-2000. Default 1024.")]
        int max_size = 1024,
        CancellationToken ct = default)
    {
        // Resolve the server and the camera; the snapshot needs a resolved device rather than a
        // raw id.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        var devResult = await svc.ResolveDeviceAsync(device, ct);
        if (!devResult.IsOk)
        {
            return ToolResults.Failure(devResult, svc.ServerId);
        }

        var cam = devResult.Value;
        // max_size goes to the service unchanged; the 128-2000 range in the description is not
        // checked here.
        var snap = await svc.GetSnapshotAsync(cam, max_size, ct);
        if (!snap.IsOk)
        {
            return ToolResults.Failure(snap, svc.ServerId);
        }

        // The caption checks the status string for exactly "online"; any other status warns that
        // the frame may be stale or blank. Each call returns the current frame, which is why the
        // tool is not marked idempotent.
        var caption = cam.Status == "online"
            ? $"Live snapshot from '{cam.Name}' ({cam.Id}) at {ToolResults.LocalTime(DateTimeOffset.UtcNow)}"
            : $"Snapshot from '{cam.Name}' ({cam.Id}) at {ToolResults.LocalTime(DateTimeOffset.UtcNow)}. "
                + $"Camera status is '{cam.Status}', so this may be a stale or blank frame rather than live video.";
        // The caption's time is taken when the reply is built, not from the frame itself.
        return ToolResults.Image(snap.Value, caption);
    }

    // ------------------------------------------------------------------ get_event_frames

    [McpServerTool(Name = "get_event_frames", Title = "Recording frames sheet",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("See what happened in a recording: frames sampled across the event (biased to motion peaks), "
        + "composited into one timestamped contact-sheet JPEG. Returns an image block. Prefer this over "
        + "get_snapshot when asked about a past event. Costs one recording decode on the Agent plus one image. "
        + "On Agents without frame extraction, returns the recording's stored thumbnail instead and says so.")]
    public async Task<CallToolResult> GetEventFrames(
        [Description("Event id from get_events, e.g. 2:1:2026-09-08_10-12-33.mp4.")] string event_id,
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Number of frames to sample, 1-16. Default 9.")]
        int frames = DefaultFrameCount,
        CancellationToken ct = default)
    {
        // Resolve the server and the event; if the Agent can build a frame sheet that is returned,
        // otherwise the stored thumbnail is used, unless the server is offline.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        // The event id is turned into the recording's details by the service; an id that does not
        // parse or match fails here.
        var evResult = await svc.GetEventAsync(event_id, ct);
        if (!evResult.IsOk)
        {
            return ToolResults.Failure(evResult, svc.ServerId);
        }

        var ev = evResult.Value;
        // Asks for the requested number of frames at 360 px per frame; the frames argument is
        // passed on without clamping here.
        var agentSheet = await svc.GetEventSheetAsync(ev, frames, 360, 1024, ct);
        if (agentSheet.IsOk)
        {
            var sheet = agentSheet.Value;
            return ToolResults.Image(sheet.Jpeg,
                $"{sheet.Frames.Count} frames from '{ev.Filename}' ({ev.Type}, {ev.DurationSeconds:0}s, "
                + $"start {ToolResults.LocalTime(ev.StartUtc)}, selection: {sheet.Selection})");
        }

        // When the server is offline the thumbnail would come from the same unreachable service,
        // so the failure is returned as is with no fallback.
        if (agentSheet.Status == AgentStatus.Offline)
        {
            return ToolResults.Failure(agentSheet, svc.ServerId);
        }

        // Frame sampling is unsupported or failed: fall back to the stored thumbnail and say so.
        var thumb = await svc.GetEventThumbnailAsync(ev, ct);
        // When the thumbnail also fails, the error quotes the sheet failure, which is the more
        // useful of the two reasons.
        if (!thumb.IsOk)
        {
            return ToolResults.Error($"Could not get frames for {ev.Id}: {agentSheet.Describe(svc.ServerId)}. "
                + $"The stored thumbnail is also unavailable. Use get_event_link to view it in the web client.");
        }

        // The note tells apart an Agent that cannot extract frames at all from one where
        // extraction failed this time, quoting that failure's message.
        var fallbackNote = agentSheet.Status == AgentStatus.NotSupported
            ? "This Agent version cannot extract frames; showing the single thumbnail taken when the "
                + "recording closed. Use get_event_link to watch the full clip."
            : $"Frame extraction failed ({agentSheet.Message}); showing the stored thumbnail instead.";
        return ToolResults.Image(thumb.Value,
            $"Thumbnail of '{ev.Filename}' ({ev.Type}, {ev.DurationSeconds:0}s, "
            + $"start {ToolResults.LocalTime(ev.StartUtc)}). {fallbackNote}");
    }

    // ------------------------------------------------------------------ get_event_link

    [McpServerTool(Name = "get_event_link", Title = "Recording link",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Deep link that opens the Agent DVR web client playing this recording. Give this to a human "
        + "who wants to watch the clip. No cost; makes no media call.")]
    public async Task<CallToolResult> GetEventLink(
        [Description("Event id from get_events.")] string event_id,
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        CancellationToken ct = default)
    {
        // Resolve the server and the event, then build a web-client link; no media is fetched.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        var evResult = await svc.GetEventAsync(event_id, ct);
        if (!evResult.IsOk)
        {
            return ToolResults.Failure(evResult, svc.ServerId);
        }

        var ev = evResult.Value;
        // BuildEventLink is synchronous and can still fail, so its result is checked like the
        // others.
        var linkResult = svc.BuildEventLink(ev);
        if (!linkResult.IsOk)
        {
            // The link failure is reported against this server's id.
            return ToolResults.Failure(linkResult, svc.ServerId!);
        }

        return ToolResults.Json(new
        {
            id = ev.Id,
            url = linkResult.Value,
            start = ToolResults.LocalTime(ev.StartUtc),
            note = "Opens the web client at this recording. The viewer needs access to the Agent and its "
                + "login if one is configured.",
        });
    }

    // ------------------------------------------------------------------ get_event_download

    [McpServerTool(Name = "get_event_download", Title = "Recording download URL",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("URL of the recorded MP4 via the Agent's normal file-serving route (supports range requests). "
        + "For humans or download tools; never fetch video into the model. Only available when the Agent is "
        + "reached directly, not through the hosted relay. No cost.")]
    public async Task<CallToolResult> GetEventDownload(
        [Description("Event id from get_events.")] string event_id,
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        CancellationToken ct = default)
    {
        // Resolve the server and the event, then build the MP4 download URL if the connection
        // allows one.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var svc = resolved.Value;
        var evResult = await svc.GetEventAsync(event_id, ct);
        if (!evResult.IsOk)
        {
            return ToolResults.Failure(evResult, svc.ServerId);
        }

        var ev = evResult.Value;
        // Building the URL can fail, e.g. when the server is not reached directly, and that
        // failure is passed back as the result.
        var urlResult = svc.BuildDownloadUrl(ev);
        if (!urlResult.IsOk)
        {
            return ToolResults.Failure(urlResult, svc.ServerId);
        }

        // size_bytes is null rather than 0 when the size is unknown.
        return ToolResults.Json(new
        {
            id = ev.Id,
            url = urlResult.Value,
            filename = ev.Filename,
            size_bytes = ev.SizeBytes > 0 ? ev.SizeBytes : (long?)null,
            duration_seconds = (int)Math.Round(ev.DurationSeconds),
        });
    }

    // ------------------------------------------------------------------ helpers

    private static async Task<EventQuery> ParseEventQueryAsync(
        AgentService svc, string? from, string? to, string? device, string? type,
        string? page_token, CancellationToken ct)
    {
        // Validates everything get_events and get_events_overview share and returns it as one
        // EventQuery; on any problem the record carries the ready error result and its other
        // fields are defaults.
        var now = DateTimeOffset.Now;
        if (!TryParseTime(to, now, out var toTime))
        {
            return EventQuery.Fail(ToolResults.Error(
                $"Could not parse 'to' = '{to}'. Use ISO-8601, e.g. 2026-09-08T18:00:00+10:00."));
        }

        if (!TryParseTime(from, toTime.AddHours(-24), out var fromTime))
        {
            return EventQuery.Fail(ToolResults.Error(
                $"Could not parse 'from' = '{from}'. Use ISO-8601, e.g. 2026-09-08T00:00:00+10:00."));
        }

        if (fromTime >= toTime)
        {
            return EventQuery.Fail(ToolResults.Error("'from' must be earlier than 'to'."));
        }

        // Type words are matched after trimming and lower-casing with a few accepted spellings, so
        // " Alerts " maps to Alert and a blank or whitespace type maps to All; anything else
        // yields null.
        EventKind? kind = (type ?? "all").Trim().ToLowerInvariant() switch
        {
            "all" or "" => EventKind.All,
            "alert" or "alerts" => EventKind.Alert,
            "ai" or "ai_alert" or "aialert" => EventKind.AiAlert,
            _ => null,
        };
        // An unknown type is refused rather than treated as all, so a typo does not silently widen
        // the listing.
        if (kind is null)
        {
            return EventQuery.Fail(ToolResults.Error($"Unknown type '{type}'. Use all, alert or ai."));
        }

        DeviceInfo? target = null;
        if (!string.IsNullOrWhiteSpace(device))
        {
            var dev = await svc.ResolveDeviceAsync(device, ct);
            if (!dev.IsOk)
            {
                return EventQuery.Fail(ToolResults.Failure(dev, svc.ServerId));
            }

            target = dev.Value;
        }

        // Without a token the listing starts at the first row.
        var offset = 0;
        if (!string.IsNullOrWhiteSpace(page_token))
        {
            // The token is just the numeric offset this class hands out, parsed with the invariant
            // culture; text that is not an integer, or a negative one, is refused.
            if (!int.TryParse(page_token, NumberStyles.Integer, CultureInfo.InvariantCulture, out offset)
                || offset < 0)
            {
                return EventQuery.Fail(ToolResults.Error(
                    "page_token is not valid for this server; start again without it."));
            }
        }

        // Only a fully valid query has a null Error, which is what both callers test.
        return new EventQuery(fromTime, toTime, target, kind.Value, offset, null);
    }

    /// <summary>
    /// Parses a caller's time, treating a blank one as "use the default"; returns false only for
    /// text that parses neither as a DateTimeOffset nor as a DateTime.
    /// </summary>
    private static bool TryParseTime(string? text, DateTimeOffset fallback, out DateTimeOffset value)
    {
        // The fallback is stored first so a null, empty or whitespace input returns true with the
        // default value.
        value = fallback;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Surrounding whitespace is trimmed before parsing.
        text = text.Trim();
        // Invariant-culture parsing with AssumeLocal: text with an explicit offset keeps it, and
        // text without one, such as a bare date, is read as the local time on this machine, a bare
        // date being local midnight.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out value))
        {
            return true;
        }

        // Second attempt as a plain DateTime, converted to an offset using its local kind.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var local))
        {
            value = new DateTimeOffset(local);
            return true;
        }

        // A parse failure leaves value at its default, but callers only use value when the method
        // returns true.
        return false;
    }

    // ------------------------------------------------------------------ turn-by-turn guides

    [McpServerTool(Name = "get_workflow", Title = "Get a ready-made workflow",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("The server's ready-made workflows (morning_briefing, door_report, wildlife_report, "
        + "camera_health, day_in_review, counting_report, set_up_a_rule) as step-by-step instructions to "
        + "follow, for assistants that do not show MCP prompts. Call with the workflow name and its arguments, "
        + "then carry out the steps in the returned text. Call with no name to list them. No cost.")]
    public Task<CallToolResult> GetWorkflow(
        [Description("Workflow name: morning_briefing, door_report, wildlife_report, camera_health, "
            + "day_in_review, counting_report or set_up_a_rule. Omit to list them.")]
        string? workflow = null,
        [Description("Camera name or id, for door_report, wildlife_report and day_in_review (optional for "
            + "counting_report and set_up_a_rule).")]
        string? camera = null,
        [Description("Hours back to cover, for morning_briefing, door_report, wildlife_report and "
            + "counting_report.")]
        string? hours = null,
        [Description("Day to show (e.g. 2026-09-08), for day_in_review. Default today.")]
        string? date = null,
        [Description("Server id or name when there is more than one.")]
        string? server = null)
    {
        // Expand returns the workflow's filled-in steps, or null when no name was given, the name
        // is unknown, or the workflow lacks an argument it needs.
        var text = AgentPrompts.Expand(workflow, camera, hours, date, server);
        if (text is null)
        {
            // The name is trimmed and compared case-insensitively against the catalogue, so the
            // note can tell an unknown workflow from a known one that returned nothing.
            var exists = AgentPrompts.Catalog.Any(
                w => w.Name.Equals((workflow ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            // On null the reply is the catalogue with a note: none when no name was given, "needs
            // 'camera'" for a known name, "Unknown workflow" otherwise.
            return Task.FromResult(ToolResults.Json(new
            {
                note = string.IsNullOrWhiteSpace(workflow) ? null : exists
                    ? $"'{workflow}' needs 'camera'."
                    : $"Unknown workflow '{workflow}'.",
                workflows = AgentPrompts.Catalog.Select(
                    w => new { name = w.Name, description = w.Description }).ToArray(),
            }));
        }
        // The method does no awaiting, so the results are wrapped in completed tasks.
        return Task.FromResult(ToolResults.Text(text));
    }

    // ------------------------------------------------------------------ raw API access

    [McpServerTool(Name = "list_api_commands", Title = "List API commands",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("List every Agent DVR API command this server allows through query_api (read) and control_api "
        + "(control), with the parameters each takes. Use it when no dedicated tool covers what the user asked "
        + "for (e.g. enabling a single camera, PTZ presets, system stats). Cheap; cached. API reference: "
        + "https://www.selvirel.com/docs/agent/api")]
    public Task<CallToolResult> ListApiCommands(
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        CancellationToken ct = default)
    {
        // Listing is left to ApiCalls, which uses the same provider to reach the server.
        return ApiCalls.ListAsync(_provider, server, ct);
    }

    [McpServerTool(Name = "query_api", Title = "Run read API command",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Run one read-only command of the Agent DVR local API (https://www.selvirel.com/docs/agent/api) "
        + "on the user's own server, restricted to the read-tier commands listed by list_api_commands, and "
        + "return the Agent's raw JSON (long strings such as base64 images are elided; replies over 24k chars "
        + "are cut). Prefer the dedicated tools for events, snapshots and frames; use this for everything else "
        + "the catalogue offers (system stats, PTZ presets, one device's full config...).")]
    public Task<CallToolResult> QueryApi(
        [Description("Command name exactly as listed by list_api_commands, e.g. 'getsystemstats'.")] string cmd,
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Device id ('2:1') or name for commands whose args start with 'ot,oid'.")]
        string? device = null,
        [Description("Extra query parameters as a JSON object, e.g. {\"fn\": \"1_2026-09-08_10-12-33.mp4\", \"n\": 9}.")]
        JsonElement? args = null,
        [Description("JSON body text for commands whose args are 'body:{...}'.")]
        string? body = null,
        CancellationToken ct = default)
    {
        // Runs through ApiCalls with the read tier, so only read-tier commands can be run from
        // this tool.
        return ApiCalls.RunAsync(_provider, ApiTiers.Read, server, cmd, device, args, body, ct);
    }

    // ------------------------------------------------------------------
    // Analytics readers: counts, not images (see AnalyticsShaping)
    // ------------------------------------------------------------------

    /// <summary>
    /// The pieces every analytics reader needs: the Agent's source list (to name lines and
    /// zones), its live tallies (zone headcounts and counter levels), and the camera the counts
    /// are restricted to when one is named.
    /// </summary>
    private sealed record AnalyticsBasics(
        CallToolResult? Error, AgentCapabilities? Caps, JsonNode? Sources, JsonNode? Live,
        JsonNode? Counters, int? CameraOid);

    /// <summary>
    /// Reads capabilities, validates the optional device, and fetches the features analytics
    /// needs. Every reader starts here, so the "no analytics" answer is the same everywhere.
    /// </summary>
    private async Task<AnalyticsBasics> AnalyticsBasicsAsync(AgentService s, string? device,
                                                             CancellationToken ct)
    {
        // Capabilities come first because they say which Analytics commands this Agent offers.
        var cap = await s.GetCapabilitiesAsync(ct);
        if (!cap.IsOk)
        {
            return new AnalyticsBasics(ToolResults.Failure(cap, s.ServerId), null, null, null, null, null);
        }

        var caps = cap.Value;
        // All three of sources, totals and live must be present for any reader to work; if any is
        // missing every reader gives the same NoAnalytics answer.
        var sourcesCmd = caps.FindCommand("analyticssources");
        var totalsCmd = caps.FindCommand("analyticstotals");
        var liveCmd = caps.FindCommand("analyticslive");
        if (sourcesCmd is null || totalsCmd is null || liveCmd is null)
        {
            return new AnalyticsBasics(ToolResults.Error(NoAnalytics), null, null, null, null, null);
        }

        // Handing an id the camera list doesn't have to analyticstotals makes the Agent treat it as
        // "no camera filter" and answer for the whole server - the caller would get figures for the
        // wrong camera and never know. So a name that isn't an analytics camera is refused here.
        int? cameraOid = null;
        if (!string.IsNullOrWhiteSpace(device))
        {
            var dev = await s.ResolveDeviceAsync(device, ct);
            if (!dev.IsOk)
            {
                return new AnalyticsBasics(ToolResults.Failure(dev, s.ServerId), null, null, null, null, null);
            }

            // Only a camera can carry Analytics, so a microphone or other device type is refused
            // with its own message.
            if (dev.Value.Ot != ObjectTypes.Camera)
            {
                return new AnalyticsBasics(ToolResults.Error(
                    $"'{device}' is not a camera: Analytics counts on cameras."), null, null, null, null, null);
            }

            cameraOid = dev.Value.Oid;
        }

        // The source list is required: without it no line or zone can be named, so any failure
        // here ends the reading.
        var sources = await s.CallApiAsync(sourcesCmd, ct: ct);
        if (!sources.IsOk)
        {
            return new AnalyticsBasics(ToolResults.Failure(sources, s.ServerId), null, null, null, null, null);
        }

        // A reply can succeed at the transport level but carry an Analytics error; ErrorOf pulls
        // that out and AnalyticsProblem turns it into words.
        var sourcesError = AnalyticsShaping.ErrorOf(sources.Value);
        if (sourcesError is not null)
        {
            return new AnalyticsBasics(ToolResults.Error(AnalyticsProblem(sourcesError)), null, null, null,
                                       null, null);
        }

        // The two below are best-effort: without them the reading still answers, the lines side
        // and everything else working without headcounts, occupancy or counter levels.
        var live = await s.CallApiAsync(liveCmd, ct: ct);
        // The counters command is optional; when the Agent does not offer it no call is made and
        // counter levels are simply absent.
        var counters = caps.FindCommand("analyticscounters") is { } countersCmd
            ? await s.CallApiAsync(countersCmd, ct: ct)
            : null;
        // Live tallies and counters are kept only when their call succeeded and carried no
        // Analytics error; otherwise they are null and the shaping leaves out headcounts and
        // counter levels.
        return new AnalyticsBasics(
            null, caps, sources.Value,
            live.IsOk && AnalyticsShaping.ErrorOf(live.Value) is null ? live.Value : null,
            counters is { IsOk: true } && AnalyticsShaping.ErrorOf(counters.Value) is null ? counters.Value : null,
            cameraOid);
    }

    /// <summary>
    /// Validates the window and bucket, does the shared Analytics setup, asks the Agent for totals
    /// over only this camera's lines and zones, then shapes totals, live tallies and counters into
    /// one per-camera report.
    /// </summary>
    [McpServerTool(Name = "get_analytics_counts", Title = "People and vehicle counts",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Counts from Agent's Analytics over a time window: for each camera, every counting line "
        + "with how many crossed it inward (the direction of the line's arrow), outward and in total, and "
        + "every zone with its visits, average time spent in it and the most in it at once; plus, when "
        + "the window runs up to now, who is in each zone and each occupancy counter's count at this "
        + "moment. Counts, not images. This is the tool for 'how many people came in today', 'how many "
        + "cars used the driveway this week', 'how long do people wait at the till', "
        + "'which entrance is busiest'. Set bucket to hour or day for 'when was it busiest'. Only cameras "
        + "with Analytics switched on appear, and a camera counts only at the lines and zones drawn on it. "
        + "Each camera counts on its own: never add two cameras' figures together unless they watch "
        + "different doors, or the same person is counted twice. Defaults to the last 24 hours; times "
        + "are the camera server's local time. For who is there right now use get_analytics_live.")]
    public async Task<CallToolResult> GetAnalyticsCounts(
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        [Description("Start of window, ISO-8601 (e.g. 2026-09-08 or 2026-09-08T18:00:00+10:00). Default: 24 hours before 'to'.")]
        string? from = null,
        [Description("End of window, ISO-8601. Default: now.")]
        string? to = null,
        [Description("Optional camera id ('2:1') or name; omit for every camera with Analytics.")]
        string? device = null,
        [Description("Omit for totals only. 'hour' (windows up to 14 days) or 'day' adds each line's and zone's figures per hour or day.")]
        string? bucket = null,
        [Description("Optional object class to count alone, e.g. 'person' or 'car'. Default: everything the camera counts.")]
        string? label = null,
        CancellationToken ct = default)
    {
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var s = resolved.Value;
        var now = DateTimeOffset.Now;
        if (!TryParseTime(to, now, out var toTime))
        {
            return ToolResults.Error($"'to' is not a recognisable date/time: {to}");
        }

        if (!TryParseTime(from, toTime.AddHours(-24), out var fromTime))
        {
            return ToolResults.Error($"'from' is not a recognisable date/time: {from}");
        }

        if (fromTime >= toTime)
        {
            return ToolResults.Error("'from' must be before 'to'.");
        }

        // Windows longer than 366 days are refused.
        if (toTime - fromTime > TimeSpan.FromDays(366))
        {
            return ToolResults.Error("The window is limited to a year.");
        }

        var bucketHint = (bucket ?? "").Trim().ToLowerInvariant();
        if (bucketHint.Length > 0 && bucketHint != "hour" && bucketHint != "day")
        {
            return ToolResults.Error("bucket must be 'hour' or 'day'.");
        }

        // Hourly buckets are limited to 14 days; a 15-day window with bucket 'hour' is refused
        // with a pointer to 'day'.
        if (bucketHint == "hour" && toTime - fromTime > TimeSpan.FromDays(14))
        {
            return ToolResults.Error("bucket 'hour' is limited to 14 days; use 'day' for longer windows.");
        }

        // On any setup failure the ready error result is returned as is.
        var read = await AnalyticsBasicsAsync(s, device, ct);
        if (read.Error is { } error)
        {
            return error;
        }

        // Only ask for the lines and zones this camera draws on itself: the Agent's totals
        // endpoint takes source ids, and an id that isn't on this camera is nothing to us.
        var ids = AnalyticsShaping.LineAndZoneIds(read.Sources, read.CameraOid);
        // totals stays null when no lines or zones were found, and the shaping then reports no
        // cameras rather than a zero count.
        JsonNode? totals = null;
        if (ids.Count > 0)
        {
            // Times go to the Agent as Unix milliseconds and ids as a comma-separated list in
            // invariant culture, so a 24-hour window spans 86,400,000 ms.
            var query = new Dictionary<string, string>
            {
                ["sources"] = string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture))),
                ["from"] = fromTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                ["to"] = toTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                ["step"] = bucketHint == "hour" ? "hour" : "day",
            };
            // Only the one class is asked for: counting everything and discarding it here would
            // double the work the Agent does for a question that names a class ("how many cars").
            if (!string.IsNullOrWhiteSpace(label))
            {
                query["label"] = label.Trim().ToLowerInvariant();
            }

            // Totals were confirmed present by the setup step, so the lookup is repeated here for
            // the command object itself.
            var cmd = read.Caps.FindCommand("analyticstotals");
            var usage = await s.CallApiAsync(cmd, query: query, ct: ct);
            if (!usage.IsOk)
            {
                return ToolResults.Failure(usage, s.ServerId);
            }

            // An Analytics error in the totals reply ends the call with a readable explanation
            // rather than empty figures.
            var usageError = AnalyticsShaping.ErrorOf(usage.Value);
            if (usageError is not null)
            {
                return ToolResults.Error(AnalyticsProblem(usageError));
            }

            totals = usage.Value;
        }

        // The live tallies matter only for a window that still includes now: a finished period has
        // no "currently inside", and saying one would mislead.
        var atNow = toTime >= now.AddMinutes(-2);
        // atNow is true when 'to' is no more than two minutes before now: the default 'to'
        // qualifies, a 'to' an hour ago does not; bucketing is on only when a bucket was given.
        var counts = AnalyticsShaping.Counts(read.Sources, totals, read.Live, read.Counters,
                                              read.CameraOid, bucketHint.Length > 0, atNow);
        // An empty cameras array, as opposed to a missing one, selects the "nothing set up" note.
        var cameras = counts["cameras"] as JsonArray;
        var noneFound = cameras is not null && cameras.Count == 0;

        // The note explains the direction words and that cameras are counted separately, or says
        // how to set up counting when nothing is found.
        var result = new JsonObject
        {
            ["server"] = s.ServerId,
            ["from"] = ToolResults.LocalTime(fromTime),
            ["to"] = ToolResults.LocalTime(toTime),
            ["note"] = noneFound
                ? "No camera here has counting lines or zones with Analytics switched on"
                    + (read.CameraOid is null ? "." : " (for that camera).")
                    + " They are set up under Analytics > Cameras in the web UI."
                : "inward = crossings in the direction of the arrow drawn on the line; outward = the "
                    + "other way. A zone's visit counts when it begins. Cameras count separately: the "
                    + "same person on two cameras is two.",
        };
        // Each node is removed from the shaped object before being added to the result, because a
        // JsonNode can have only one parent and adding one that still has a parent throws; the
        // ToList copy lets the loop change the object it is reading.
        foreach (var (key, value) in counts.ToList())
        {
            counts.Remove(key);
            result[key] = value;
        }

        return ToolResults.Json(result);
    }

    /// <summary>
    /// Shares the Analytics setup with the other readers and shapes only the live tallies and
    /// counters; no time window is involved.
    /// </summary>
    [McpServerTool(Name = "get_analytics_live", Title = "Who is in view now",
        ReadOnly = true, Idempotent = false, Destructive = false, OpenWorld = false)]
    [Description("Right now, from Agent's Analytics: for each camera with Analytics running, how many "
        + "objects are in view, how many are in each zone (by class: person, car...), and each occupancy "
        + "counter's count (how many are inside, by lines counted in and out). Counts, not images; cheap. "
        + "Use for 'is anyone in the shop', 'how many are inside right now', 'how long is the queue', 'is "
        + "the car park full'. For totals over a period use get_analytics_counts; to see the scene use "
        + "get_snapshot.")]
    public async Task<CallToolResult> GetAnalyticsLive(
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        [Description("Optional camera id ('2:1') or name; omit for every camera with Analytics.")]
        string? device = null,
        CancellationToken ct = default)
    {
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var s = resolved.Value;
        var read = await AnalyticsBasicsAsync(s, device, ct);
        if (read.Error is { } error)
        {
            return error;
        }

        // Live figures come only from the setup step's best-effort reads, so a live call that
        // failed there yields empty tallies rather than an error.
        var live = AnalyticsShaping.Live(read.Sources, read.Live, read.Counters, read.CameraOid);
        var result = new JsonObject
        {
            ["server"] = s.ServerId,
            ["time"] = ToolResults.LocalTime(DateTimeOffset.Now),
        };
        // The note is added only when the shaping returns an empty cameras array.
        if (live["cameras"] is JsonArray list && list.Count == 0)
        {
            result["note"] = "No camera here has Analytics switched on"
                + (read.CameraOid is null ? "." : " (not that camera).");
        }

        // Same detach-and-move of nodes as the other Analytics readers, after server and time.
        foreach (var (key, value) in live.ToList())
        {
            live.Remove(key);
            result[key] = value;
        }

        return ToolResults.Json(result);
    }

    /// <summary>
    /// Reads Analytics' own alert rules and raised alerts; it checks capabilities itself instead of
    /// using the shared setup, because it needs neither the source list nor a device.
    /// </summary>
    [McpServerTool(Name = "get_analytics_alerts", Title = "Analytics alerts",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Agent's Analytics alerts: the rules that are set up (too many in a zone, a queue too "
        + "long, someone staying too long in a zone, a line crossed the wrong way, following closely, an "
        + "occupancy counter at its limit, a speed over a limit) and the alerts they have raised, newest "
        + "first, each with when it happened and what it said. Text, not images; cheap. Use for 'were "
        + "there any analytics alerts today', 'how often was the queue too long', 'did anyone go the "
        + "wrong way', 'what alerts are set up'. These are Analytics' own alerts (counting rules), not "
        + "the cameras' motion or AI alerts - for those use get_alerts.")]
    public async Task<CallToolResult> GetAnalyticsAlerts(
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        [Description("The most alerts to return, newest first (1-200). Default 50.")]
        int limit = 50,
        CancellationToken ct = default)
    {
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var s = resolved.Value;
        var capResult = await s.GetCapabilitiesAsync(ct);
        if (!capResult.IsOk)
        {
            return ToolResults.Failure(capResult, s.ServerId);
        }

        // Only the alerts command is required; an Agent without it gets a message rather than an
        // empty list.
        var cmd = capResult.Value.FindCommand("analyticsalerts");
        if (cmd is null)
        {
            return ToolResults.Error("This server has no Analytics alerts to read: it needs a later version "
                + "of Agent DVR.");
        }

        var alerts = await s.CallApiAsync(cmd, ct: ct);
        if (!alerts.IsOk)
        {
            return ToolResults.Failure(alerts, s.ServerId);
        }

        var problem = AnalyticsShaping.ErrorOf(alerts.Value);
        if (problem is not null)
        {
            return ToolResults.Error(AnalyticsProblem(problem));
        }

        // The limit is held to 1..200 before shaping, and times are handed over as Unix
        // milliseconds, shown as local time.
        var shaped = AnalyticsShaping.Alerts(alerts.Value, Math.Clamp(limit, 1, 200),
                                             ms => ToolResults.LocalTime(
                                                 DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()));
        var result = new JsonObject { ["server"] = s.ServerId };
        foreach (var (key, value) in shaped.ToList())
        {
            shaped.Remove(key);
            result[key] = value;
        }

        return ToolResults.Json(result);
    }

    /// <summary>
    /// Validates the window, runs the shared setup, then asks the zone-dwell command about this
    /// camera's zones and shapes visit lengths per zone.
    /// </summary>
    [McpServerTool(Name = "get_analytics_time_in_zone", Title = "Time spent in zones",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("How long visits to each Analytics zone lasted over a time window: per camera, each "
        + "zone with its finished visits, their average and median length in seconds, and how many fell "
        + "in each band (under 10 s, 10 s to 30 s ... 15 min or more). Use for 'how long do people wait "
        + "at the till', 'how long do cars stay in the loading bay', 'do people stop at the display or "
        + "walk past'. The median is the typical visit; the average is pulled up by a few long ones, so "
        + "quote the median for 'how long do people usually stay'. Only visits that have ended are "
        + "counted, and only within the server's retention period (older days have totals in "
        + "get_analytics_counts but not this spread). Defaults to the last 24 hours.")]
    public async Task<CallToolResult> GetAnalyticsTimeInZone(
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        [Description("Start of window, ISO-8601. Default: 24 hours before 'to'.")]
        string? from = null,
        [Description("End of window, ISO-8601. Default: now.")]
        string? to = null,
        [Description("Optional camera id ('2:1') or name; omit for every camera with Analytics.")]
        string? device = null,
        [Description("Optional object class to look at alone, e.g. 'person' or 'car'. Default: every class.")]
        string? label = null,
        CancellationToken ct = default)
    {
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var s = resolved.Value;
        if (!TryParseTime(to, DateTimeOffset.Now, out var toTime))
        {
            return ToolResults.Error($"'to' is not a recognisable date/time: {to}");
        }

        if (!TryParseTime(from, toTime.AddHours(-24), out var fromTime))
        {
            return ToolResults.Error($"'from' is not a recognisable date/time: {from}");
        }

        if (fromTime >= toTime)
        {
            return ToolResults.Error("'from' must be before 'to'.");
        }

        var read = await AnalyticsBasicsAsync(s, device, ct);
        if (read.Error is { } error)
        {
            return error;
        }

        // The dwell command is looked up after the shared setup, so an Agent without Analytics
        // gets the common answer and one with Analytics but no dwell command gets this one.
        var cmd = read.Caps.FindCommand("analyticszonedwell");
        if (cmd is null)
        {
            return ToolResults.Error("This server cannot report time in zone: it needs a later version "
                + "of Agent DVR.");
        }

        // Only zones are asked about here, unlike the counts reader which also sends lines.
        var ids = AnalyticsShaping.ZoneIds(read.Sources, read.CameraOid);
        JsonNode? dwell = null;
        if (ids.Count > 0)
        {
            // At most the first 200 zone ids are sent; an optional class label goes in lower case.
            var query = new Dictionary<string, string>
            {
                ["sources"] = string.Join(",", ids.Take(200).Select(i => i.ToString(CultureInfo.InvariantCulture))),
                ["from"] = fromTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                ["to"] = toTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            };
            if (!string.IsNullOrWhiteSpace(label))
            {
                query["label"] = label.Trim().ToLowerInvariant();
            }

            var reply = await s.CallApiAsync(cmd, query: query, ct: ct);
            if (!reply.IsOk)
            {
                return ToolResults.Failure(reply, s.ServerId);
            }

            var problem = AnalyticsShaping.ErrorOf(reply.Value);
            if (problem is not null)
            {
                return ToolResults.Error(AnalyticsProblem(problem));
            }

            dwell = reply.Value;
        }

        // dwell stays null when the camera has no zones, and the shaping then returns an empty
        // cameras array.
        var shaped = AnalyticsShaping.TimeInZone(read.Sources, dwell, read.CameraOid);
        var result = new JsonObject
        {
            ["server"] = s.ServerId,
            ["from"] = ToolResults.LocalTime(fromTime),
            ["to"] = ToolResults.LocalTime(toTime),
            ["note"] = shaped["cameras"] is JsonArray list && list.Count == 0
                ? "No camera here has an Analytics zone" + (read.CameraOid is null ? "." : " (not that camera).")
                    + " Zones are drawn under Analytics > Cameras in the web UI."
                : "Visits that began in the window and have ended. Kept for the server's retention period "
                    + "only: a zone with no finished visits may simply be older than that.",
        };
        // The cameras node is copied with DeepClone because it still belongs to the shaped object,
        // and a JsonNode cannot have two parents; other keys of the shaped object are not carried
        // over.
        result["cameras"] = shaped["cameras"]!.DeepClone();
        return ToolResults.Json(result);
    }

    /// <summary>Turns an Analytics error code into words a caller can act on.</summary>
    private static string AnalyticsProblem(string error) => AnalyticsShaping.Problem(error);

    /// <summary>
    /// Reads the counters catalogue for its speed measurements, narrows them to a named one when
    /// asked, then fetches timed speeds for each measurement in turn and shapes them together.
    /// </summary>
    [McpServerTool(Name = "get_analytics_speeds", Title = "Measured speeds",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("The speeds timed by Agent's Analytics speed measurements over a time window. A speed "
        + "measurement is two counting lines on one camera a known distance apart: each object that "
        + "crosses both is timed. For each measurement: how many were timed, the average, median, 85th "
        + "percentile, fastest and slowest, the same for each direction of travel, and the fastest few "
        + "with when they passed - in the unit the server shows speeds in (km/h or mph, given as 'unit'). "
        + "Use for 'how "
        + "fast do cars go down the drive', 'did anyone speed past today', 'what was the fastest this "
        + "week'. These are estimates from video, good for 'typical' and 'far too fast', not for "
        + "enforcement. Within the server's retention period. Defaults to the last 24 hours. "
        + "get_analytics_setup lists the speed measurements; create_analytics_speed_measurement makes one.")]
    public async Task<CallToolResult> GetAnalyticsSpeeds(
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        [Description("Start of window, ISO-8601. Default: 24 hours before 'to'.")]
        string? from = null,
        [Description("End of window, ISO-8601. Default: now.")]
        string? to = null,
        [Description("Optional name of one speed measurement; omit for all of them.")]
        string? measurement = null,
        [Description("Optional object class to look at alone, e.g. 'car' or 'truck'. Default: every class.")]
        string? label = null,
        CancellationToken ct = default)
    {
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var s = resolved.Value;
        if (!TryParseTime(to, DateTimeOffset.Now, out var toTime))
        {
            return ToolResults.Error($"'to' is not a recognisable date/time: {to}");
        }
        if (!TryParseTime(from, toTime.AddHours(-24), out var fromTime))
        {
            return ToolResults.Error($"'from' is not a recognisable date/time: {from}");
        }
        if (fromTime >= toTime)
        {
            return ToolResults.Error("'from' must be before 'to'.");
        }

        var capResult = await s.GetCapabilitiesAsync(ct);
        if (!capResult.IsOk)
        {
            return ToolResults.Failure(capResult, s.ServerId);
        }

        // Both the counters catalogue and the speed command must be offered; either missing ends
        // the call.
        var countersCmd = capResult.Value.FindCommand("analyticscounters");
        var speedCmd = capResult.Value.FindCommand("analyticsspeed");
        if (countersCmd is null || speedCmd is null)
        {
            return ToolResults.Error("This server has no speed measurements to read: it needs Agent DVR "
                + "8.1.1 or later.");
        }

        var counters = await s.CallApiAsync(countersCmd, ct: ct);
        if (!counters.IsOk)
        {
            return ToolResults.Failure(counters, s.ServerId);
        }

        var countersProblem = AnalyticsShaping.ErrorOf(counters.Value);
        if (countersProblem is not null)
        {
            return ToolResults.Error(AnalyticsProblem(countersProblem));
        }

        // Measurements are the JSON objects under "traps"; a missing or non-array value gives an
        // empty list, and entries that are not objects are skipped.
        var traps = ((counters.Value?["traps"] as JsonArray) ?? []).OfType<JsonObject>().ToList();

        // A name that matches nothing is worth answering: a typo would otherwise look like
        // "nothing has been timed".
        var wanted = (measurement ?? "").Trim();
        // A blank or whitespace name means every measurement.
        if (wanted.Length > 0)
        {
            // Names match case-insensitively, so "Drive" finds "drive"; an unknown name lists the
            // names that exist, and with none set up it explains how to make one.
            var match = traps.Where(t => string.Equals(TrapName(t), wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (match.Count == 0)
            {
                var message = traps.Count > 0
                    ? $"There is no speed measurement called '{wanted}'. There are: "
                      + string.Join(", ", traps.Select(t => "'" + TrapName(t) + "'")) + "."
                    : "No speed measurement is set up on this server. They are made under Analytics > Counters "
                      + "in the web UI: two counting lines on one camera and the distance between them.";
                return ToolResults.Error(message);
            }

            traps = match;
        }

        // Replies are keyed by measurement id so the shaping can pair each one with its entry in
        // the catalogue.
        var reads = new Dictionary<string, JsonNode?>();
        foreach (var t in traps)
        {
            // A measurement without an id cannot be queried and is skipped without a reading.
            var id = t["id"]?.ToString() ?? "";
            if (id.Length == 0)
            {
                continue;
            }

            var query = new Dictionary<string, string>
            {
                ["id"] = id,
                ["from"] = fromTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                ["to"] = toTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            };
            if (!string.IsNullOrWhiteSpace(label))
            {
                query["label"] = label.Trim().ToLowerInvariant();
            }

            // One call per measurement, one after another; the first failed or erroring reply ends
            // the whole tool call.
            var reply = await s.CallApiAsync(speedCmd, query: query, ct: ct);
            if (!reply.IsOk)
            {
                return ToolResults.Failure(reply, s.ServerId);
            }

            var problem = AnalyticsShaping.ErrorOf(reply.Value);
            if (problem is not null)
            {
                return ToolResults.Error(AnalyticsProblem(problem));
            }

            // A duplicate id would simply overwrite the earlier reading.
            reads[id] = reply.Value;
        }

        // The whole catalogue goes to the shaping alongside the readings, and times are converted
        // from Unix milliseconds to local time.
        var shaped = AnalyticsShaping.Speeds(counters.Value, reads,
            ms => ToolResults.LocalTime(
                DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()));
        var result = new JsonObject
        {
            ["server"] = s.ServerId,
            ["from"] = ToolResults.LocalTime(fromTime),
            ["to"] = ToolResults.LocalTime(toTime),
        };
        // traps is empty only when no name was given and none exist, since an unmatched name has
        // already returned an error.
        if (traps.Count == 0)
        {
            result["note"] = "No speed measurement is set up on this server. They are made under "
                + "Analytics > Counters in the web UI: two counting lines on one camera and the distance "
                + "between them.";
        }

        foreach (var (key, value) in shaped.ToList())
        {
            shaped.Remove(key);
            result[key] = value;
        }

        return ToolResults.Json(result);
    }

    /// <summary>
    /// Reads the counters catalogue and shapes it into the setup description; nothing is changed on
    /// the server.
    /// </summary>
    [McpServerTool(Name = "get_analytics_setup", Title = "What Analytics is set up to count",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("What Agent's Analytics has to count with on this server, read live: each camera with "
        + "Analytics switched on and the counting lines and zones drawn on it (by name and number), the "
        + "occupancy counters (which lines each counts, its capacity and daily reset time), the speed "
        + "measurements, the classes of object that can be counted, and the unit speeds are shown in. "
        + "Changes nothing. Call it before create_analytics_counter or create_analytics_alert, and to "
        + "answer 'what is being counted', 'which cameras have zones', 'what counters are there'. Lines "
        + "and zones themselves are drawn on the camera's picture in the web UI (Analytics > Cameras) - an "
        + "assistant cannot draw them.")]
    public async Task<CallToolResult> GetAnalyticsSetup(
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var s = resolved.Value;
        var capResult = await s.GetCapabilitiesAsync(ct);
        if (!capResult.IsOk)
        {
            return ToolResults.Failure(capResult, s.ServerId);
        }

        // The counters catalogue holds the whole setup: lines, classes, counters and speed measurements.
        var countersCmd = capResult.Value.FindCommand("analyticscounters");
        if (countersCmd is null)
        {
            return ToolResults.Error(NoAnalytics);
        }

        // This reader depends on the counters command alone, not on the commands the shared setup
        // requires.
        var reply = await s.CallApiAsync(countersCmd, ct: ct);
        if (!reply.IsOk)
        {
            return ToolResults.Failure(reply, s.ServerId);
        }

        var problem = AnalyticsShaping.ErrorOf(reply.Value);
        if (problem is not null)
        {
            return ToolResults.Error(AnalyticsProblem(problem));
        }

        // Shaping turns the catalogue into cameras, lines, zones, counters, speed measurements,
        // classes and the speed unit.
        var shaped = AnalyticsShaping.Setup(reply.Value);
        var result = new JsonObject { ["server"] = s.ServerId };
        // The note appears only when the cameras array is present and empty.
        if (shaped["cameras"] is JsonArray cams && cams.Count == 0)
        {
            result["note"] = "No camera here has Analytics switched on. It is switched on, and lines and "
                + "zones are drawn, under Analytics > Cameras in the web UI.";
        }

        foreach (var (key, value) in shaped.ToList())
        {
            shaped.Remove(key);
            result[key] = value;
        }

        return ToolResults.Json(result);
    }

    // ------------------------------------------------------------------ get_analytics_conversion

    [McpServerTool(Name = "get_analytics_conversion", Title = "Sales and conversion",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Visitors set against sales figures over a time window: how many came in (crossings "
        + "of the entrance's counting lines in the direction of their arrows, people by default), the sales "
        + "kept on the server for those days (typed in, imported from a till system, or recorded with "
        + "record_analytics_sales), the sales per visitor, and the conversion rate - the share of visitors who "
        + "bought something (transactions over visitors) - with the same by day, or by hour for figures kept "
        + "by the hour. Use for 'what was our conversion rate on "
        + "Saturday', 'how much did each visitor spend this week', 'which day converted best'. "
        + "Sales and transactions are set against the visitors on the days that have figures only, so a "
        + "day not filled in yet doesn't drag the rate down. The lines are those of the Conversion report "
        + "on a dashboard that uses the sales figures, unless lines are given. Defaults to the last 7 "
        + "days, in the camera server's local days.")]
    public async Task<CallToolResult> GetAnalyticsConversion(
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        [Description("Start of window, ISO-8601 (e.g. 2026-10-10 for that whole day onwards). Default: 7 days before 'to'.")]
        string? from = null,
        [Description("End of window, ISO-8601. Default: now.")]
        string? to = null,
        [Description("The sales figures' name, e.g. 'Shop takings'. Omit when there is only one set.")]
        string? sales = null,
        [Description("Optional: the counting lines people come in by, comma separated, as "
            + "'Camera - Line' or the line's name. Default: the lines of the Conversion report "
            + "that uses these sales figures.")]
        string? lines = null,
        [Description("Optional: the class counted as visitors, e.g. 'person'; 'all' for everything that "
            + "crosses. Default: the Conversion report's, else person.")]
        string? visitors = null,
        CancellationToken ct = default)
    {
        // Reads the sales sets, picks one, works out the entrance lines and visitor class, then
        // asks the conversion command for visitors against sales over the window and shapes the
        // result.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk)
        {
            return ToolResults.Failure(resolved, server ?? "server");
        }

        var s = resolved.Value;
        if (!TryParseTime(to, DateTimeOffset.Now, out var toTime))
        {
            return ToolResults.Error($"'to' is not a recognisable date/time: {to}");
        }

        // The default window here is seven days before 'to', not 24 hours, and longer than 366
        // days is refused below.
        if (!TryParseTime(from, toTime.AddDays(-7), out var fromTime))
        {
            return ToolResults.Error($"'from' is not a recognisable date/time: {from}");
        }

        if (fromTime >= toTime)
        {
            return ToolResults.Error("'from' must be before 'to'.");
        }

        if (toTime - fromTime > TimeSpan.FromDays(366))
        {
            return ToolResults.Error("The window is limited to a year.");
        }

        var cap = await s.GetCapabilitiesAsync(ct);
        if (!cap.IsOk)
        {
            return ToolResults.Failure(cap, s.ServerId);
        }

        var caps = cap.Value;
        var salesCmd = caps.FindCommand("analyticssales");
        var convCmd = caps.FindCommand("analyticsconversion");
        var sourcesCmd = caps.FindCommand("analyticssources");
        var dashCmd = caps.FindCommand("analyticsdashboards");
        // Sales, conversion and sources are required; dashboards are optional and only supply
        // default lines.
        if (salesCmd is null || convCmd is null || sourcesCmd is null)
        {
            return ToolResults.Error("This server keeps no sales figures: it needs a later version of "
                + "Agent DVR.");
        }

        // The sales set to read: the one named, or the only one.
        var setReply = await s.CallApiAsync(salesCmd, ct: ct);
        if (!setReply.IsOk)
        {
            return ToolResults.Failure(setReply, s.ServerId);
        }

        var setProblem = AnalyticsShaping.ErrorOf(setReply.Value);
        if (setProblem is not null)
        {
            return ToolResults.Error(AnalyticsProblem(setProblem));
        }

        // FindSales returns either the chosen set or an error text: the named set, or the only one
        // when no name is given.
        var (set, setError) = AnalyticsShaping.FindSales(setReply.Value, sales);
        if (set is null)
        {
            return ToolResults.Error(setError!);
        }

        var sources = await s.CallApiAsync(sourcesCmd, ct: ct);
        if (!sources.IsOk)
        {
            return ToolResults.Failure(sources, s.ServerId);
        }

        // A missing dashboards command or a failed call leaves the dashboards null, and
        // ConversionLines must then rely on the lines given.
        var dash = dashCmd is null ? null : await s.CallApiAsync(dashCmd, ct: ct);
        // ConversionLines yields the source ids to count, their display names, the visitor class
        // (empty for everything) and an error text when the lines cannot be settled.
        var (ids, names, who, error) = AnalyticsShaping.ConversionLines(
            sources.Value, dash is { IsOk: true } ? dash.Value : null,
            set["id"]?.ToString() ?? "", lines, visitors);
        if (error is not null)
        {
            return ToolResults.Error(error);
        }

        // Visitors over the entrance lines, set against the sales figures for the same days.
        var query = new Dictionary<string, string>
        {
            ["id"] = set["id"]?.ToString() ?? "",
            ["sources"] = string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture))),
            ["from"] = fromTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ["to"] = toTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ["step"] = toTime - fromTime <= TimeSpan.FromDays(2) ? "hour" : "day",
        };
        // An empty class sends no label, so every crossing counts as a visitor.
        if (who.Length > 0)
        {
            query["label"] = who;
        }

        // Windows of up to two days are asked for by the hour and longer ones by the day: the
        // default seven days gives daily figures.
        var conversion = await s.CallApiAsync(convCmd, query: query, ct: ct);
        if (!conversion.IsOk)
        {
            return ToolResults.Failure(conversion, s.ServerId);
        }

        var conversionError = AnalyticsShaping.ErrorOf(conversion.Value);
        if (conversionError is not null)
        {
            return ToolResults.Error(AnalyticsProblem(conversionError));
        }

        // Times come back as Unix milliseconds and are formatted for the caller.
        var readings = AnalyticsShaping.Conversion(conversion.Value,
            ms => ToolResults.LocalTime(DateTimeOffset.FromUnixTimeMilliseconds(ms)));
        // Entrance line names and the visitor class are echoed so the caller can say what was
        // counted.
        var result = new JsonObject
        {
            ["server"] = s.ServerId,
            ["from"] = ToolResults.LocalTime(fromTime),
            ["to"] = ToolResults.LocalTime(toTime),
            ["entrance_lines"] = new JsonArray(names.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray()),
            ["visitors_are"] = who.Length > 0 ? who : "everything that crossed",
            ["note"] = "Visitors = crossings into the place over its entrance lines (people coming back "
                + "in count again). Sales per visitor and the conversion rate only use the days that "
                + "have sales figures; null = no figures for that.",
        };
        // The shaped readings are moved into the result after the header fields, detaching each
        // node first as in the other Analytics readers.
        foreach (var (key, value) in readings.ToList())
        {
            readings.Remove(key);
            result[key] = value;
        }

        return ToolResults.Json(result);
    }

    /// <summary>The name of a speed measurement as the Agent lists it, or empty.</summary>
    internal static string TrapName(JsonObject t) => t["name"]?.ToString() ?? "";
}
