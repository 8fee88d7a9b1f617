using System.Globalization;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace AgentMcp.Tests;

/// <summary>The read tools, called through the server program against the seeded stand-in.</summary>
public class ReadToolTests(McpServer server) : IClassFixture<McpServer>
{
    /// <summary>
    /// Seeded devices by id; the reply checks look names up here by the device_id each row carries.
    /// </summary>
    private static readonly Dictionary<string, string> SeedIds = new()
    {
        ["2:1"] = "Front Door", ["2:2"] = "Driveway", ["2:3"] = "Back Garden", ["2:4"] = "Garage", ["1:1"] = "Porch Mic",
    };

    /// <summary>
    /// Dictionary.Values is a live view of SeedIds, so the two cannot drift apart.
    /// </summary>
    private static readonly IEnumerable<string> SeedNames = SeedIds.Values;

    [Fact(Timeout = 60_000)]
    public async Task ListsTheServerAndItsDevices()
    {
        // Assert.Single both requires exactly one server and hands it back.
        var s = Assert.Single((await server.Json("list_servers")).GetProperty("servers").EnumerateArray());
        Assert.Equal("local", S(s, "id"));
        Assert.True(s.GetProperty("online").GetBoolean());
        Assert.Equal("8.1.2", S(s, "version"));
        Assert.False(s.GetProperty("armed").GetBoolean());
        // Five devices in all and four enabled: the Garage is the disabled one (see the status
        // check below).
        Assert.Equal((5, 4), (s.GetProperty("cameras").GetInt32(), s.GetProperty("cameras_enabled").GetInt32()));
        Assert.Contains("sheets", s.GetProperty("capabilities").EnumerateArray().Select(f => f.GetString()));

        // ToDictionary throws on a repeated name, so this also asserts that device names are
        // unique.
        var devices = (await server.Json("list_devices")).GetProperty("devices").EnumerateArray()
            .ToDictionary(d => S(d, "name")!);
        // Both sides are sorted, so the order list_devices returns does not matter here.
        Assert.Equal(SeedNames.Order(), devices.Keys.Order());
        Assert.Equal("2:1", S(devices["Front Door"], "id"));
        Assert.Equal("online", S(devices["Driveway"], "status"));
        Assert.Equal("disabled", S(devices["Garage"], "status"));
        Assert.Equal(("1:1", "microphone"), (S(devices["Porch Mic"], "id"), S(devices["Porch Mic"], "kind")));
    }

    [Fact(Timeout = 60_000)]
    public async Task AlertsAllForOneDeviceAndBySearchText()
    {
        // One large page, so the newest-first check and the fox comparison below work on the same
        // rows.
        var all = Items(await server.Json("get_alerts", new { limit = 100 }));
        Assert.NotEmpty(all);
        // The Garage is switched off and the code names enabled devices only (reported), so its rows carry the id alone.
        Assert.All(all.Where(a => S(a, "device_id") != "2:4"),
            a => Assert.Equal(SeedIds[S(a, "device_id")!], S(a, "device")));
        // Invariant culture so the ISO times parse the same under any machine locale.
        var times = all.Select(a => DateTimeOffset.Parse(S(a, "time")!, CultureInfo.InvariantCulture)).ToList();
        // OrderByDescending is stable, so rows with equal times still compare equal and the check
        // only fails on a real inversion.
        Assert.Equal(times.OrderByDescending(t => t), times);

        var mic = Items(await server.Json("get_alerts", new { device = "Porch Mic" }));
        Assert.NotEmpty(mic);
        Assert.All(mic, a => Assert.Equal(("1:1", "Porch Mic"), (S(a, "device_id"), S(a, "device"))));

        var fox = Items(await server.Json("get_alerts", new { search = "fox" }));
        Assert.NotEmpty(fox);
        // The search must narrow the list, not just return everything.
        Assert.True(fox.Count < all.Count);
        // Matched against the whole raw row, so "fox" may sit in any field, in any case.
        Assert.All(fox, a => Assert.Contains("fox", a.GetRawText(), StringComparison.OrdinalIgnoreCase));

        var (text, isError) = await server.Call("get_alerts", new { device = "Attic" });
        Assert.True(isError);
        Assert.Equal("Agent error: No device matches 'Attic'. Use list_devices.", text);
    }

    [Fact(Timeout = 60_000)]
    public async Task EventsPageFilterByTypeAndByLabel()
    {
        // total must exceed the limit, or there is no second page to compare against.
        var first = await server.Json("get_events", new { limit = 10 });
        var total = first.GetProperty("total").GetInt32();
        Assert.True(total > 10);
        // The page token is the offset of the next page as a string: a limit of 10 gives "10".
        Assert.Equal("10", S(first, "next_page_token"));
        var second = await server.Json("get_events", new { limit = 10, page_token = "10" });
        var ids1 = Items(first).Select(e => S(e, "id")).ToList();
        var ids2 = Items(second).Select(e => S(e, "id")).ToList();
        Assert.Equal((10, 10), (ids1.Count, ids2.Count));
        // Consecutive pages must not share an event.
        Assert.Empty(ids1.Intersect(ids2));

        var alerts = await server.Json("get_events", new { type = "alert" });
        // The type filter keeps at least one event and drops at least one.
        Assert.InRange(alerts.GetProperty("total").GetInt32(), 1, total - 1);
        Assert.All(Items(alerts), e => Assert.Equal("alert", S(e, "type")));

        var foxes = await server.Json("get_events", new { labels = new[] { "fox" } });
        Assert.NotEmpty(Items(foxes));
        Assert.All(Items(foxes), e =>
        {
            // In the seed, fox-labelled recordings exist only on Back Garden.
            Assert.Equal("Back Garden", S(e, "device"));
            Assert.Contains("fox", e.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        });
    }

    [Fact(Timeout = 60_000)]
    public async Task OverviewSheetShowsTheWindowOldestFirst()
    {
        // The caption text is JSON and lists the events drawn on the sheet.
        var (text, _) = await Image("get_events_overview", new { device = "Driveway" });
        var json = JsonDocument.Parse(text).RootElement;
        var items = Items(json);
        Assert.InRange(items.Count, 1, 16);
        Assert.All(items, e => Assert.Equal("Driveway", S(e, "device")));
        var starts = items.Select(e => DateTimeOffset.Parse(S(e, "start")!, CultureInfo.InvariantCulture)).ToList();
        // Oldest first here, unlike get_alerts, which is newest first.
        Assert.Equal(starts.Order(), starts);
    }

    [Fact(Timeout = 60_000)]
    public async Task ActivitySummaryCountsWhatGetEventsLists()
    {
        var to = DateTimeOffset.Now;
        // The "o" format keeps the local offset, and the same window goes to both tools so their
        // counts cover identical bounds.
        var window = new { from = to.AddHours(-12).ToString("o"), to = to.ToString("o") };
        var summary = await server.Json("get_activity_summary", window);
        var events = await server.Json("get_events", window);
        Assert.True(summary.GetProperty("total_recordings").GetInt32() > 0);
        Assert.Equal(events.GetProperty("total").GetInt32(), summary.GetProperty("total_recordings").GetInt32());
        var devices = summary.GetProperty("devices").EnumerateArray().ToList();
        Assert.Equal(SeedNames.Order(), devices.Select(d => S(d, "name")!).Order());
        // Only the presence of "busiest" is checked, not its value.
        Assert.True(summary.TryGetProperty("busiest", out _));

        // Unasked, the bucket is the hour up to 3 days and the day beyond; buckets with nothing in them are left out.
        Assert.Equal("hour", S(summary, "bucket"));
        // Devices with nothing recorded are skipped, since they have no buckets to add up.
        foreach (var d in devices.Where(d => d.GetProperty("recordings").GetInt32() + d.GetProperty("alerts").GetInt32() > 0))
        {
            var buckets = d.GetProperty("buckets").EnumerateArray()
                .Select(b => (Recordings: b.GetProperty("recordings").GetInt32(), Alerts: b.GetProperty("alerts").GetInt32())).ToList();
            Assert.All(buckets, b => Assert.True(b.Recordings + b.Alerts > 0));
            // Each device's buckets must add up to its own recording and alert totals.
            Assert.Equal((d.GetProperty("recordings").GetInt32(), d.GetProperty("alerts").GetInt32()),
                (buckets.Sum(b => b.Recordings), buckets.Sum(b => b.Alerts)));
        }
        // Four days back exceeds the three-day limit, so the bucket becomes the day.
        Assert.Equal("day", S(await server.Json("get_activity_summary", new { from = to.AddDays(-4).ToString("o") }), "bucket"));
    }

    [Fact(Timeout = 60_000)]
    public async Task TimelineShowsOneCameraAcrossTheDay()
    {
        var (text, _) = await Image("get_timeline", new { device = "Back Garden", tiles = 6 });
        var json = JsonDocument.Parse(text).RootElement;
        Assert.Equal(("2:3", "Back Garden"), (S(json, "device"), S(json, "name")));
        Assert.Equal(6, json.GetProperty("tiles").GetInt32());
        // Tiles with nothing to show do not count, so covered ranges from 1 to the number of tiles
        // asked for.
        Assert.InRange(json.GetProperty("covered").GetInt32(), 1, 6);
    }

    [Fact(Timeout = 60_000)]
    public async Task SnapshotOfALiveCameraAndRefusals()
    {
        var (caption, jpeg) = await Image("get_snapshot", new { device = "Front Door", max_size = 512 });
        Assert.Contains("'Front Door' (2:1)", caption);
        Assert.Equal((512, 288), JpegSize(jpeg));   // 1920x1080 fitted into 512

        Assert.Equal((true, "Agent error: Camera 'Garage' is not delivering frames right now (status: disabled)."),
            Flip(await server.Call("get_snapshot", new { device = "Garage" })));
        Assert.Equal((true, "Agent error: 1:1 is a microphone; snapshots need a camera."),
            Flip(await server.Call("get_snapshot", new { device = "1:1" })));
    }

    [Fact(Timeout = 60_000)]
    public async Task OneRecordingFramesLinkAndDownload()
    {
        var ev = Items(await server.Json("get_events", new { device = "2:1", limit = 1 })).Single();
        var id = S(ev, "id")!;
        // Event ids are "ot:oid:filename". Cutting the "2:1:" prefix leaves the filename.
        var fn = id["2:1:".Length..];

        var (caption, _) = await Image("get_event_frames", new { event_id = id, frames = 4 });
        Assert.StartsWith($"4 frames from '{fn}'", caption);

        var link = await server.Json("get_event_link", new { event_id = id });
        Assert.Equal(id, S(link, "id"));
        var ms = DateTimeOffset.Parse(S(ev, "start")!, CultureInfo.InvariantCulture).ToUnixTimeMilliseconds();
        var url = S(link, "url")!;
        Assert.StartsWith($"{server.Agent.BaseUrl}/?oid=1&ot=2&timestamp=", url);
        // The link may carry milliseconds that the listed start drops, so its timestamp may be up
        // to 999 ms later.
        Assert.InRange(long.Parse(url[(url.LastIndexOf('=') + 1)..], CultureInfo.InvariantCulture), ms, ms + 999);

        var download = await server.Json("get_event_download", new { event_id = id });
        Assert.Equal($"{server.Agent.BaseUrl}/streamfile.cgi?oid=1&ot=2&fn={fn}", S(download, "url"));

        // A filename that steps up a directory is refused as an id before any lookup.
        Assert.Equal((true, "Agent error: '2:1:../secret.mp4' is not a valid event id. Ids come from get_events and look like 2:1:filename.mp4."),
            Flip(await server.Call("get_event_frames", new { event_id = "2:1:../secret.mp4" })));
    }

    [Fact(Timeout = 60_000)]
    public async Task WorkflowsListAndExpand()
    {
        var list = await server.Json("get_workflow");
        // The names must match exactly and in this order.
        Assert.Equal(["morning_briefing", "door_report", "wildlife_report", "camera_health", "day_in_review", "counting_report", "set_up_a_rule"],
            list.GetProperty("workflows").EnumerateArray().Select(w => S(w, "name")));

        var (text, isError) = await server.Call("get_workflow", new { workflow = "day_in_review", camera = "Driveway", date = "2026-09-08" });
        Assert.False(isError, text);
        // A date alone expands to the whole day, 00:00 to 23:59.
        Assert.Contains("get_timeline for 'Driveway' from 2026-09-08 00:00 to 2026-09-08 23:59", text);

        var missing = await server.Json("get_workflow", new { workflow = "door_report" });
        // A workflow with a missing argument comes back as a note naming that argument.
        Assert.Equal("'door_report' needs 'camera'.", S(missing, "note"));
    }

    [Fact(Timeout = 60_000)]
    public async Task ApiCatalogueAndReadCommands()
    {
        var commands = (await server.Json("list_api_commands")).GetProperty("commands").EnumerateArray()
            .ToDictionary(c => S(c, "name")!, c => S(c, "tier"));
        Assert.Equal("read", commands["getsystemstats"]);
        Assert.Equal("control", commands["switchoff"]);

        // The command is matched without regard to case and echoed back lower-cased.
        var (text, isError) = await server.Call("query_api", new { cmd = "GetSystemStats" });
        Assert.False(isError, text);
        // The first line is a JSON header and the rest is the Agent's answer. A count of 2 keeps
        // any newlines inside the answer.
        var lines = text.Split('\n', 2);
        Assert.Equal("getsystemstats", S(JsonDocument.Parse(lines[0]).RootElement, "cmd"));
        var stats = JsonDocument.Parse(lines[1]).RootElement;
        Assert.Equal((5, 4), (stats.GetProperty("devices").GetInt32(), stats.GetProperty("online").GetInt32()));

        // Control-tier commands are refused by query_api. Unknown ones are refused with a pointer
        // to list_api_commands.
        Assert.Equal((true, "'switchoff' changes state: call it with control_api, not query_api."),
            Flip(await server.Call("query_api", new { cmd = "switchoff", device = "2:1" })));
        Assert.Equal((true, "'frobnicate' is not in the API catalogue of server 'local'. Call list_api_commands to see what it offers."),
            Flip(await server.Call("query_api", new { cmd = "frobnicate" })));
    }

    /// <summary>
    /// GetProperty throws when the field is missing, so an absent field fails the test instead of
    /// reading as null.
    /// </summary>
    private static string? S(JsonElement e, string name) => e.GetProperty(name).GetString();

    private static List<JsonElement> Items(JsonElement reply) => reply.GetProperty("items").EnumerateArray().ToList();

    /// <summary>
    /// Swaps the pair to (isError, text), so one tuple assertion checks both parts.
    /// </summary>
    private static (bool, string) Flip((string Text, bool IsError) r) => (r.IsError, r.Text);

    /// <summary>Calls a tool that answers with a caption and one JPEG block.</summary>
    private async Task<(string Text, byte[] Jpeg)> Image(string tool, object args)
    {
        // A JSON round trip turns the anonymous object into the name/value dictionary
        // CallToolAsync takes, keeping the snake_case names as written.
        var dict = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(args))!;
        var result = await server.Client.CallToolAsync(tool, dict);
        var text = string.Join("\n", result.Content.OfType<TextContentBlock>().Select(t => t.Text));
        // IsError is nullable, so null counts as success.
        Assert.False(result.IsError == true, text);
        var image = Assert.Single(result.Content.OfType<ImageContentBlock>());
        Assert.Equal("image/jpeg", image.MimeType);
        var jpeg = image.DecodedData.ToArray();
        // FF D8 is the JPEG start-of-image marker.
        Assert.Equal([0xFF, 0xD8], jpeg[..2]);
        return (text, jpeg);
    }

    /// <summary>Width and height from a baseline JPEG's SOF0 segment.</summary>
    private static (int W, int H) JpegSize(byte[] jpeg)
    {
        // The scan starts past the start-of-image marker, and i + 8 < Length keeps every read in
        // bounds. Progressive frames (SOF2) are not recognised and end in the throw.
        for (var i = 2; i + 8 < jpeg.Length; i++)
            if (jpeg[i] == 0xFF && jpeg[i + 1] == 0xC0)
                return ((jpeg[i + 7] << 8) | jpeg[i + 8], (jpeg[i + 5] << 8) | jpeg[i + 6]);
        throw new InvalidDataException("No SOF0 segment.");
    }
}
