/*
 * Drives the Analytics tools through the MCP server fixture and checks their JSON replies against
 * the seeded cameras, lines, zones, counters, alerts and sales. AnalyticsReadTests only read,
 * mostly over a window of the last 24 hours. AnalyticsChangeTests create, change and delete
 * counters, speed measurements and alerts, confirming each step through the readers, and also
 * record a day's sales. The create-change-delete tests remove what they make, so that exact list
 * comparisons in other tests of that class still match the seed. The JsonReading helpers at the
 * end shorten property access and throw on a missing property or one of the wrong kind.
 */
using System.Text.Json;

namespace AgentMcp.Tests;

/// <summary>The Analytics readers through the MCP server program, against the stand-in's seeded
/// Front Door (line Entrance, zones Porch and Path) and Driveway (lines Gate and Garage end, a speed trap).</summary>
public class AnalyticsReadTests(McpServer server) : IClassFixture<McpServer>
{
    /// <summary>
    /// Both ends are fixed once, when the class is first used, as local time with its UTC offset;
    /// From lies 24 hours before To.
    /// </summary>
    private static readonly string To = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
    private static readonly string From = DateTimeOffset.Now.AddHours(-24).ToString("yyyy-MM-ddTHH:mm:sszzz");

    [Fact(Timeout = 60_000)]
    public async Task CountsTotalsBucketsAndOneClass()
    {
        // Local helper: asks for Front Door counts with an optional bucket and label, requires
        // exactly one camera in the reply, checks its device id and returns its Entrance line.
        async Task<JsonElement> Entrance(string? bucket = null, string? label = null)
        {
            var camera = Assert.Single((await server.Json("get_analytics_counts", new { device = "Front Door", from = From, to = To, bucket, label })).A("cameras"));
            Assert.Equal("2:1", camera.S("device"));
            return camera.A("lines").Named("Entrance");
        }

        var all = await Entrance();
        // Total must be positive and equal inward plus outward; with no bucket asked, the line
        // carries no buckets property.
        var total = all.I("total");
        Assert.True(total > 0);
        Assert.Equal(total, all.I("inward") + all.I("outward"));
        Assert.False(all.TryGetProperty("buckets", out _));

        var buckets = (await Entrance(bucket: "hour")).A("buckets");
        // Hourly buckets over a 24-hour window: at least 3, and up to 25 because a window that
        // doesn't start on the hour touches 25 hour slots.
        Assert.InRange(buckets.Count, 3, 25);
        // In an ISO start such as T10:00, [14..16] is the minutes field and [11..13] the hour
        // field.
        Assert.All(buckets, b => Assert.Equal("00", b.S("start")[14..16]));    // whole local hours, not days
        // At least three different hours appear, and the next check allows no repeated start.
        Assert.True(buckets.Select(b => b.S("start")[11..13]).Distinct().Count() >= 3);
        Assert.Equal(buckets.Count, buckets.Select(b => b.S("start")).Distinct().Count());
        // The buckets must add up exactly to the unbucketed totals in each direction.
        Assert.Equal((all.I("inward"), all.I("outward")), (buckets.Sum(b => b.I("inward")), buckets.Sum(b => b.I("outward"))));

        // People and the odd dog cross the Entrance: each class alone is less, together the whole.
        var dogs = (await Entrance(label: "dog")).I("total");
        // The label is given as 'Person' with a capital; people must fall between 1 and total
        // minus 1, so it has to match some crossings and not all.
        var people = (await Entrance(label: "Person")).I("total");
        Assert.InRange(people, 1, total - 1);
        Assert.Equal(total, dogs + people);
    }

    [Fact(Timeout = 60_000)]
    public async Task LiveShowsZonesAndCounters()
    {
        // Called with no arguments, so every camera is listed.
        var live = await server.Json("get_analytics_live");
        var cameras = live.A("cameras");
        // The ids are sorted before comparing, so camera order in the reply doesn't matter.
        Assert.Equal(["2:1", "2:2"], cameras.Select(c => c.S("device")).Order());
        Assert.True(cameras.Named("Front Door").A("zones").Named("Porch").GetProperty("by_class").I("person") >= 1);
        Assert.True(cameras.Named("Driveway").A("zones").Named("Parking bay").I("count") >= 1);
        // 8 and 3 are the seeded capacities of the Indoors and Driveway counters.
        Assert.Equal((8, 3), (live.A("occupancy_counters").Named("Indoors").I("capacity"), live.A("occupancy_counters").Named("Driveway").I("capacity")));

        // The device filter is given by name and answered with its id.
        var one = await server.Json("get_analytics_live", new { device = "Driveway" });
        Assert.Equal("2:2", Assert.Single(one.A("cameras")).S("device"));
    }

    [Fact(Timeout = 60_000)]
    public async Task AlertsListRulesAndTheLog()
    {
        // limit 3 caps only the alert log; both rules are still listed.
        var reply = await server.Json("get_analytics_alerts", new { limit = 3 });
        var rules = reply.A("rules");
        // Compared in order, so the rules must come back in this order.
        Assert.Equal(["Porch busy", "Speeding on the drive"], rules.Select(r => r.S("name")));
        var porch = rules.Named("Porch busy");
        Assert.Equal(("objects in a zone", "at or above 3", "person"), (porch.S("watches"), porch.S("limit"), porch.S("classes")));
        Assert.Equal("notification, email", rules.Named("Speeding on the drive").S("does"));

        var log = reply.A("alerts");
        Assert.Equal(3, log.Count);
        Assert.All(log, a => Assert.Equal("Speeding on the drive", a.S("rule")));
        // Times are parsed so the order check compares instants, not strings.
        var times = log.Select(a => DateTimeOffset.Parse(a.S("time"))).ToList();
        Assert.Equal(times.OrderDescending(), times);                        // newest first
    }

    [Fact(Timeout = 60_000)]
    public async Task TimeInZoneSpreadsFinishedVisits()
    {
        var camera = Assert.Single((await server.Json("get_analytics_time_in_zone", new { device = "Front Door", from = From, to = To })).A("cameras"));
        Assert.Equal(["Porch", "Path"], camera.A("zones").Select(z => z.S("name")));
        var path = camera.A("zones").Named("Path");                          // visits of 3 to 40 seconds
        Assert.True(path.I("finished_visits") > 0);
        Assert.InRange(path.D("median_seconds"), 3, 40);
        // The visit-length histogram counts each finished visit once, so its values sum to
        // finished_visits.
        Assert.Equal(path.I("finished_visits"), path.GetProperty("visits_by_length").EnumerateObject().Sum(p => p.Value.GetInt32()));
    }

    [Fact(Timeout = 60_000)]
    public async Task SpeedsAreInTheServersUnit()
    {
        var reply = await server.Json("get_analytics_speeds", new { from = From, to = To });
        Assert.Equal("km/h", reply.S("unit"));
        var trap = Assert.Single(reply.A("measurements"));
        Assert.Equal(("Driveway", "Gate and Garage end"), (trap.S("name"), trap.S("between")));
        Assert.True(trap.I("timed") > 0);
        // Per-direction timed counts must sum to the overall timed count.
        Assert.Equal(trap.I("timed"), trap.A("by_direction").Sum(d => d.I("timed")));
        // Cars pass at 2 to 9 m/s (the odd one at 12): 7.2 to 43.2 km/h.
        Assert.True(7.1 <= trap.D("slowest") && trap.D("slowest") <= trap.D("median") && trap.D("median") <= trap.D("fastest")
                    && trap.D("fastest") <= 43.3, trap.ToString());

        // 'Drive' is only a prefix of the one measurement's name and doesn't match it; the error
        // lists the names that exist.
        var (text, isError) = await server.Call("get_analytics_speeds", new { measurement = "Drive" });
        Assert.True(isError);
        Assert.Equal("There is no speed measurement called 'Drive'. There are: 'Driveway'.", text);
    }

    [Fact(Timeout = 60_000)]
    public async Task SetupListsWhatThereIs()
    {
        var setup = await server.Json("get_analytics_setup");
        Assert.Equal(["Gate", "Garage end"], setup.A("cameras").Named("Driveway").A("lines").Select(l => l.S("name")));
        Assert.Equal(["Porch", "Path"], setup.A("cameras").Named("Front Door").A("zones").Select(z => z.S("name")));
        // Each counter line is shown as camera - line, with the direction that counts as coming
        // in.
        Assert.Equal("Front Door - Entrance (inward counts as coming in)", setup.A("occupancy_counters").Named("Indoors").A("lines")[0].GetString());
        // Order matters: the seeded counters come back as Indoors, then Driveway.
        Assert.Equal(["Indoors", "Driveway"], setup.A("occupancy_counters").Select(c => c.S("name")));
        Assert.Equal(["Driveway"], setup.A("speed_measurements").Select(c => c.S("name")));
        Assert.Equal("km/h", setup.S("speed_unit"));
    }

    [Fact(Timeout = 60_000)]
    public async Task ConversionSetsVisitorsAgainstSales()
    {
        // Called with no arguments; the sales set, currency and visitor class are read from the
        // reply.
        var reply = await server.Json("get_analytics_conversion");
        Assert.Equal(("Shop takings", "£", "person"), (reply.S("sales_figures"), reply.S("currency"), reply.S("visitors_are")));
        Assert.Equal(["Front Door - Entrance"], reply.A("entrance_lines").Select(l => l.GetString()));
        Assert.True(reply.I("visitors") > 0 && reply.D("sales_amount") > 0);
        // Daily visitor counts must add up to the overall visitors.
        Assert.Equal(reply.I("visitors"), reply.A("by_day").Sum(d => d.I("visitors")));
    }

    [Fact(Timeout = 60_000)]
    public async Task QueryApiSendsAnalyticsWritesToTheirTools()
    {
        // query_api refuses Analytics write commands and points to the dedicated tools; body is
        // passed as a JSON string.
        var (text, isError) = await server.Call("query_api", new { cmd = "analyticscounteradd", body = "{\"name\":\"x\"}" });
        Assert.True(isError);
        Assert.StartsWith("'analyticscounteradd' changes the Analytics configuration: use the create_analytics_*", text);
    }
}

/// <summary>The Analytics tools that change the set-up, each checked through the readers afterwards.</summary>
public class AnalyticsChangeTests(McpServer server) : IClassFixture<McpServer>
{
    /// <summary>
    /// Names from one list of the setup reply, in reply order; list is the property name, such as
    /// occupancy_counters.
    /// </summary>
    private async Task<List<string>> Names(string list) => (await server.Json("get_analytics_setup")).A(list).Select(e => e.S("name")).ToList();

    /// <summary>
    /// Calls a tool that must fail and returns its error text; if the call succeeds, the text shows
    /// in the failure.
    /// </summary>
    private async Task<string> Refused(string tool, object args)
    {
        var (text, isError) = await server.Call(tool, args);
        Assert.True(isError, text);
        return text;
    }

    [Fact(Timeout = 60_000)]
    public async Task CounterIsCreatedChangedAndDeleted()
    {
        var lines = new[] { new { camera = "Front Door", line = "Entrance", counts_in = "inward" } };
        // With preview true, the reply describes the counter with created false and the setup list
        // stays without it.
        var preview = await server.Json("create_analytics_counter", new { name = "Shop floor", lines, preview = true });
        Assert.False(preview.GetProperty("created").GetBoolean());
        Assert.Equal("Front Door - Entrance (inward counts as coming in)", preview.GetProperty("counter").A("lines")[0].GetString());
        Assert.DoesNotContain("Shop floor", await Names("occupancy_counters"));

        // The same lines with classes, capacity and a reset time, without preview, so the counter
        // is made.
        var made = (await server.Json("create_analytics_counter", new { name = "Shop floor", lines, classes = new[] { "person" }, capacity = 20, reset = "05:00" })).GetProperty("counter");
        Assert.Equal(("person", 20, "05:00"), (made.S("counts"), made.I("capacity"), made.S("resets_at")));
        Assert.Contains("Shop floor", await Names("occupancy_counters"));

        // The counter is looked up as 'shop floor' in lower case, which must still find it; the
        // reply lists lines before capacity as changed.
        var changed = await server.Json("update_analytics_counter",
            new { name = "shop floor", capacity = 30, add_lines = new[] { new { camera = "Driveway", line = "Gate", counts_in = "outward" } } });
        Assert.Equal(["lines", "capacity"], changed.A("changed").Select(c => c.GetString()));
        var now = (await server.Json("get_analytics_setup")).A("occupancy_counters").Named("Shop floor");
        Assert.Equal(30, now.I("capacity"));
        // The added Gate line is appended after Entrance, as the second entry.
        Assert.Equal("Driveway - Gate (outward counts as coming in)", now.A("lines")[1].GetString());

        // The delete tool reports which kind of thing it removed.
        Assert.Equal("occupancy counter", (await server.Json("delete_analytics_counter", new { name = "Shop floor" })).S("what"));
        Assert.DoesNotContain("Shop floor", await Names("occupancy_counters"));
    }

    [Fact(Timeout = 60_000)]
    public async Task WrongLinesClassesAndAmbiguousNamesAreRefused()
    {
        // Each refusal names the bad value and lists the valid ones for that camera.
        Assert.Equal("Front Door has no line 'Exit'. It has: 'Entrance'.", await Refused("create_analytics_counter",
            new { name = "Lobby", lines = new[] { new { camera = "Front Door", line = "Exit" } } }));
        Assert.Equal("Front Door has no line 'Side gate'. It has: 'Entrance'.", await Refused("create_analytics_alert",
            new { name = "Wrong way", type = "line", device = "Front Door", line = "Side gate" }));
        // StartsWith, because the refusal's list of classes goes on past car.
        Assert.StartsWith("'horse' is not a class this server counts. It counts: person, car,", await Refused("create_analytics_counter",
            new { name = "Lobby", lines = new[] { new { camera = "Front Door", line = "Entrance" } }, classes = new[] { "horse" } }));
        // Driveway names both a counter and a speed measurement, so a delete without kind is
        // refused.
        Assert.Equal("'Driveway' is the name of both an occupancy counter and a speed measurement: say which with kind ('counter' or 'speed').",
            await Refused("delete_analytics_counter", new { name = "Driveway" }));
        Assert.Equal(["Indoors", "Driveway"], await Names("occupancy_counters"));   // nothing made or deleted
        Assert.Equal(["Driveway"], await Names("speed_measurements"));
    }

    [Fact(Timeout = 60_000)]
    public async Task SpeedMeasurementIsCreatedChangedAndDeleted()
    {
        // Without first and second lines, the preview pairs the camera's lines as Gate and Garage
        // end.
        var preview = await server.Json("create_analytics_speed_measurement", new { name = "Drive long", device = "Driveway", distance_metres = 15, preview = true });
        Assert.Equal((false, "Gate and Garage end"), (preview.GetProperty("created").GetBoolean(), preview.GetProperty("speed_measurement").S("between")));
        Assert.DoesNotContain("Drive long", await Names("speed_measurements"));

        // With first_line Garage end, the pair comes back in that order: Garage end, then Gate.
        var made = await server.Json("create_analytics_speed_measurement",
            new { name = "Drive long", device = "Driveway", distance_metres = 15, first_line = "Garage end", second_line = "1" });
        Assert.Equal("Garage end and Gate", made.GetProperty("speed_measurement").S("between"));
        Assert.Contains("Drive long", await Names("speed_measurements"));

        // Rename and distance change in one call; the reply lists name, then distance, as changed.
        var changed = await server.Json("update_analytics_speed_measurement", new { name = "Drive long", new_name = "Drive far", distance_metres = 20 });
        Assert.Equal(["name", "distance"], changed.A("changed").Select(c => c.GetString()));
        Assert.Equal(20, (await server.Json("get_analytics_setup")).A("speed_measurements").Named("Drive far").D("distance_metres"));

        // delete_analytics_counter also removes speed measurements when kind is speed.
        Assert.Equal("speed measurement", (await server.Json("delete_analytics_counter", new { name = "Drive far", kind = "speed" })).S("what"));
        Assert.Equal(["Driveway"], await Names("speed_measurements"));
    }

    [Fact(Timeout = 60_000)]
    public async Task AlertIsCreatedChangedAndDeleted()
    {
        // Returns the alert rule with this name, or null when absent; SingleOrDefault throws if
        // two share it.
        async Task<JsonElement?> Listed() =>
            (await server.Json("get_analytics_alerts")).A("rules").Where(r => r.S("name") == "Queue on the path").Select(r => (JsonElement?)r).SingleOrDefault();

        // zone is given in lower case as 'path' and must resolve to the Path zone, as the about
        // text shows.
        var args = new { name = "Queue on the path", type = "queue", device = "Front Door", zone = "path", value = 4, preview = true };
        var preview = await server.Json("create_analytics_alert", args);
        Assert.Equal((false, "Front Door - Path"), (preview.GetProperty("created").GetBoolean(), preview.S("about")));
        Assert.Null(await Listed());

        // The same arguments as a copy with preview turned off, using a with-expression on the
        // anonymous type.
        await server.Json("create_analytics_alert", args with { preview = false });
        var rule = (await Listed())!.Value;
        Assert.Equal(("objects waiting in a zone", "at or above 4", true), (rule.S("watches"), rule.S("limit"), rule.GetProperty("enabled").GetBoolean()));

        // Setting email_to adds email to what the alert does, next to notification.
        await server.Json("update_analytics_alert", new { name = "Queue on the path", value = 6, enabled = false, email_to = "shop@example.com" });
        rule = (await Listed())!.Value;
        Assert.Equal(("at or above 6", false, "notification, email"), (rule.S("limit"), rule.GetProperty("enabled").GetBoolean(), rule.S("does")));

        // The lower-case name must still find and delete the alert.
        Assert.True((await server.Json("delete_analytics_alert", new { name = "queue on the path" })).GetProperty("deleted").GetBoolean());
        Assert.Null(await Listed());
    }

    [Fact(Timeout = 60_000)]
    public async Task RecordedSalesShowInTheConversion()
    {
        var day = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        var recorded = await server.Json("record_analytics_sales", new { sales = "Shop takings", date = day, amount = 321.5, transactions = 12 });
        // new_set false: Shop takings already exists as a sales set.
        Assert.Equal((true, false), (recorded.GetProperty("recorded").GetBoolean(), recorded.GetProperty("new_set").GetBoolean()));

        // A window from yesterday to today covers the recorded day; the totals must equal the one
        // record exactly.
        var conversion = await server.Json("get_analytics_conversion", new { from = day, to = DateTime.Today.ToString("yyyy-MM-dd") });
        Assert.Equal((321.5, 12), (conversion.D("sales_amount"), conversion.I("transactions")));
    }
}

file static class JsonReading
{
    public static List<JsonElement> A(this JsonElement e, string name) => e.GetProperty(name).EnumerateArray().ToList();
    /// <summary>
    /// Named throws unless exactly one element carries that name.
    /// </summary>
    public static JsonElement Named(this List<JsonElement> list, string name) => list.Single(x => x.S("name") == name);
    public static string S(this JsonElement e, string name) => e.GetProperty(name).GetString()!;
    public static int I(this JsonElement e, string name) => e.GetProperty(name).GetInt32();
    public static double D(this JsonElement e, string name) => e.GetProperty(name).GetDouble();
}
