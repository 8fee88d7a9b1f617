// Stand-in for the Agent server's Analytics commands (analyticssources ... analyticssalesadd in the
// getcapabilities catalogue), part of the stand-in for the Agent server's HTTP API. Written from its
// callers in 001 (ReadTools' get_analytics_*, RuleTools, AnalyticsShaping): the set-up (cameras with
// lines and zones, counters, speed measurements, alerts, sales sets) and the crossings, zone visits
// and sales are seeded in memory, and every reply is computed from them and the request.
using System.Globalization;
using System.Text.Json.Nodes;

namespace AgentServer;

internal sealed class Analytics
{
    /// <summary>The catalogue entries getcapabilities lists: reads are "read", changes "configure".</summary>
    public static readonly (string Cmd, string Tier, string Args, string Desc)[] Catalogue =
    [
        ("analyticssources", "read", "", "Analytics cameras, lines and zones with their source ids"),
        ("analyticstotals", "read", "sources,from,to,step,label", "Line crossings and zone figures per hour or day (from/to in unix ms)"),
        ("analyticslive", "read", "", "Who is in each zone now, and each occupancy counter's count"),
        ("analyticscounters", "read", "", "Analytics set-up: cameras, lines, zones, counters, speed measurements, classes, speed unit"),
        ("analyticsalerts", "read", "", "Analytics alerts and the alerts they raised"),
        ("analyticszonedwell", "read", "sources,from,to,label", "How long visits to zones lasted"),
        ("analyticsspeed", "read", "id,from,to,label", "Speeds (m/s) timed by one speed measurement"),
        ("analyticssales", "read", "", "Sales figure sets"),
        ("analyticsdashboards", "read", "", "Analytics dashboards and their reports"),
        ("analyticsconversion", "read", "id,sources,from,to,step,label", "Visitors set against sales figures"),
        ("analyticscounteradd", "configure", "body:{counter}", "Add an occupancy counter"),
        ("analyticsalertadd", "configure", "body:{alert}", "Add an Analytics alert"),
        ("analyticsspeedadd", "configure", "body:{trap}", "Add a speed measurement"),
        ("analyticscounterupdate", "configure", "body:{id,...}", "Change an occupancy counter or speed measurement"),
        ("analyticscounterdelete", "configure", "id", "Delete an occupancy counter or speed measurement"),
        ("analyticsalertupdate", "configure", "body:{id,...}", "Change an Analytics alert"),
        ("analyticsalertdelete", "configure", "id", "Delete an Analytics alert"),
        ("analyticssalesadd", "configure", "body:{set,step,unit,rows}", "Record sales figures"),
        ("analyticscounterset", "control", "id,count", "Set an occupancy counter's count by hand"),
    ];

    private static readonly string[] Classes = ["person", "car", "truck", "bicycle", "dog", "cat"];
    private static readonly string[] AlertTypes = ["zonecount", "queue", "dwell", "line", "tailgating", "occupancy", "speed"];
    private static readonly int[] Edges = [10, 30, 60, 120, 300, 900];

    private sealed record Src(int Id, string Key, int Number, string Name);
    private sealed record Cam(int Id, int Oid, string Ident, string Name, Src[] Lines, Src[] Zones);
    private readonly record struct Crossing(long T, int Line, bool Right, string Label, int Track, bool Close);
    private readonly record struct Visit(long T, long End, int Zone, string Label);

    private readonly Cam[] _cams =
    [
        new(1, 1, "cam1", "Front Door", [new(2, "L1", 1, "Entrance")], [new(3, "z1", 1, "Porch"), new(4, "z2", 2, "Path")]),
        new(5, 2, "cam2", "Driveway", [new(6, "L1", 1, "Gate"), new(7, "L2", 2, "Garage end")], [new(8, "z1", 1, "Parking bay")]),
    ];

    private readonly List<Crossing> _crossings = [];
    private readonly List<Visit> _visits = [];
    private readonly List<JsonObject> _counters = [];
    private readonly List<JsonObject> _traps = [];
    private readonly List<JsonObject> _alerts = [];
    private readonly List<JsonObject> _log = []; // newest first
    private readonly List<JsonObject> _sets = [];
    private readonly Dictionary<string, SortedDictionary<DateTime, (double? Amount, double? Txns)>> _sales = [];
    private readonly Dictionary<string, (long At, int Count)> _counted = []; // a count set by hand, or 0 when made
    private int _next = 10;

    public Analytics(DateTimeOffset start)
    {
        var end = start.ToUnixTimeMilliseconds();
        var rng = new Random(5);
        var track = 0;
        for (var hour = end - 8 * 86_400_000L; hour < end; hour += 3_600_000L)
        {
            var busy = Local(hour).Hour is >= 8 and < 20;
            // Front Door: people (and the odd dog) through the entrance, each passing the path and
            // those coming in waiting on the porch.
            for (var n = rng.Next(busy ? 7 : 2); n > 0; n--)
            {
                var t = hour + rng.Next(3_600_000);
                var inward = rng.NextDouble() < 0.55;
                var label = rng.NextDouble() < 0.9 ? "person" : "dog";
                _crossings.Add(new(t, 2, inward, label, 0, false));
                if (rng.NextDouble() < 0.05)
                    _crossings.Add(new(t + 1000, 2, inward, label, 0, true));
                _visits.Add(new(t - 15_000, t - 15_000 + 1000L * rng.Next(3, 40), 4, label));
                if (inward)
                    _visits.Add(new(t - 60_000, t - 60_000 + 1000L * rng.Next(5, 240), 3, label));
            }
            // Driveway: cars coming in through the gate towards the garage or going out, each timed
            // between the two lines 12 m apart; those coming in park in the bay.
            for (var n = rng.Next(busy ? 4 : 2); n > 0; n--)
            {
                var t = hour + rng.Next(3_600_000);
                var arriving = rng.NextDouble() < 0.5;
                var label = rng.NextDouble() < 0.8 ? "car" : rng.NextDouble() < 0.5 ? "truck" : "bicycle";
                var metresPerSecond = rng.NextDouble() < 0.05 ? 12 : 2 + rng.NextDouble() * 7;
                var later = t + (long)(12_000 / metresPerSecond);
                track++;
                _crossings.Add(new(arriving ? t : later, 6, arriving, label, track, false));
                _crossings.Add(new(arriving ? later : t, 7, arriving, label, track, false));
                if (arriving && label != "bicycle")
                    _visits.Add(new(later, later + 1000L * rng.Next(60, 3600), 8, label));
            }
        }
        // In view now: someone on the porch and a car in the bay, for some hours after the start.
        _visits.Add(new(end - 40_000, end + 6 * 3_600_000L, 3, "person"));
        _visits.Add(new(end - 7_200_000, end + 12 * 3_600_000L, 8, "car"));
        _crossings.Sort((a, b) => a.T.CompareTo(b.T));

        _counters.Add(Obj("""{"id":"c1","name":"Indoors","labels":["person"],"lines":[{"camera":"cam1","line":"L1","in":"right"}],"reset":"04:00","capacity":8,"opentext":"","fulltext":"","rules":[]}"""));
        _counters.Add(Obj("""{"id":"c2","name":"Driveway","labels":["car","truck"],"lines":[{"camera":"cam2","line":"L1","in":"right"}],"reset":"00:00","capacity":3,"opentext":"","fulltext":"","rules":[]}"""));
        _traps.Add(Obj("""{"id":"t1","name":"Driveway","camera":"cam2","first":"L1","second":"L2","distance":12}"""));
        _alerts.Add(Obj("""{"id":"a1","name":"Porch busy","enabled":true,"type":"zonecount","camera":"cam1","source":"z1","counter":"","direction":"","when":"atleast","value":3,"hold":10,"cooldown":60,"from":"","to":"","labels":["person"],"actions":[{"type":"notify"}]}"""));
        _alerts.Add(Obj("""{"id":"a2","name":"Speeding on the drive","enabled":true,"type":"speed","camera":"","source":"","counter":"t1","direction":"","when":"atleast","value":25,"hold":3,"cooldown":60,"from":"","to":"","labels":[],"actions":[{"type":"notify"},{"type":"email","to":"me@example.com"}]}"""));
        foreach (var row in SpeedRows(_traps[0], 0, end, "").Where(r => r.Speed * 3.6 >= 25).OrderByDescending(r => r.T).Take(200))
            _log.Add(new JsonObject { ["time"] = row.T, ["name"] = "Speeding on the drive", ["text"] = $"Speeding on the drive: {Math.Round(row.Speed * 3.6)} km/h on Driveway" });

        _sets.Add(Obj("""{"id":"s1","name":"Shop takings","step":"day","unit":"£"}"""));
        _sales["s1"] = [];
        var today = Local(end).Date;
        for (var d = 1; d <= 7; d++)
            _sales["s1"][today.AddDays(-d)] = (Math.Round(150 + rng.NextDouble() * 400, 2), rng.Next(4, 14));
    }

    /// <summary>Null when the command is not an Analytics one; otherwise its reply.</summary>
    public JsonNode? Handle(string cmd, IReadOnlyDictionary<string, string> args, JsonNode? body)
    {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        string Arg(string key) => args.TryGetValue(key, out var v) ? (v ?? "").Trim() : "";
        var to = long.TryParse(Arg("to"), out var t) ? t : now;
        var from = long.TryParse(Arg("from"), out var f) ? f : to - 86_400_000L;
        var step = Arg("step").ToLowerInvariant() == "hour" ? "hour" : "day";
        var label = Arg("label").ToLowerInvariant();
        var ids = Arg("sources").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var i) ? i : 0).ToHashSet();
        var b = body as JsonObject ?? new JsonObject();
        return cmd.Trim().ToLowerInvariant() switch
        {
            "analyticssources" => Sources(),
            "analyticstotals" => Totals(ids, from, to, step, label, now),
            "analyticslive" => Live(now),
            "analyticscounters" => Setup(),
            "analyticsalerts" => new JsonObject { ["alerts"] = List(_alerts), ["log"] = List(_log) },
            "analyticszonedwell" => Dwell(ids, from, to, label, now),
            "analyticsspeed" => Speed(Arg("id"), from, to, label),
            "analyticssales" => new JsonObject { ["sets"] = List(_sets) },
            "analyticsdashboards" => Obj("""{"dashboards":[{"name":"Shop","reports":[{"type":"conversion","sales":"s1","sources":["cam1|L1"],"who":"person"}]}]}"""),
            "analyticsconversion" => Conversion(Arg("id"), ids, from, to, step, label),
            "analyticscounteradd" => AddCounter(b, now),
            "analyticsalertadd" => AddAlert(b),
            "analyticsspeedadd" => AddTrap(b),
            "analyticscounterupdate" => UpdateCounter(b),
            "analyticscounterdelete" => Delete(Arg("id"), _counters) ?? Delete(Arg("id"), _traps) ?? Error("unknown counter"),
            "analyticsalertupdate" => Update(b, _alerts, "alert", "unknown alert",
                ["name", "enabled", "direction", "when", "value", "hold", "cooldown", "from", "to", "labels", "actions"]),
            "analyticsalertdelete" => Delete(Arg("id"), _alerts) ?? Error("unknown alert"),
            "analyticssalesadd" => AddSales(b),
            "analyticscounterset" => SetCount(Arg("id"), Arg("count"), now),
            _ => null,
        };
    }

    // ------------------------------------------------------------------ reads

    private JsonObject Sources()
    {
        var list = new JsonArray();
        foreach (var c in _cams)
        {
            list.Add(new JsonObject { ["id"] = c.Id, ["kind"] = "camera", ["cameraIdent"] = c.Ident, ["camera"] = c.Name, ["oid"] = c.Oid, ["number"] = 0, ["name"] = c.Name, ["current"] = true });
            foreach (var (kind, s) in c.Lines.Select(l => ("line", l)).Concat(c.Zones.Select(z => ("zone", z))))
            {
                var row = new JsonObject { ["id"] = s.Id, ["kind"] = kind, ["cameraIdent"] = c.Ident, ["camera"] = c.Name, ["number"] = s.Number, ["name"] = s.Name, ["current"] = true };
                if (kind == "line")
                    row["key"] = s.Key;
                list.Add(row);
            }
        }
        return new JsonObject { ["sources"] = list };
    }

    private JsonObject Totals(HashSet<int> ids, long from, long to, string step, string label, long now)
    {
        var series = new JsonArray();
        void Add(int source, string metric, IEnumerable<(long T, double V)> values, bool max = false)
        {
            var points = new SortedDictionary<long, double>();
            foreach (var (t, v) in values)
            {
                var at = Bucket(t, step);
                points[at] = max ? Math.Max(points.GetValueOrDefault(at), v) : points.GetValueOrDefault(at) + v;
            }
            if (points.Count > 0)
                series.Add(new JsonObject
                {
                    ["source"] = source,
                    ["metric"] = metric,
                    ["points"] = new JsonArray(points.Select(p => (JsonNode)new JsonArray(p.Key, Math.Round(p.Value, 1))).ToArray()),
                });
        }
        bool Asked(Src s) => ids.Count == 0 || ids.Contains(s.Id);
        foreach (var line in _cams.SelectMany(c => c.Lines).Where(Asked))
        {
            var xs = _crossings.Where(x => x.Line == line.Id && x.T >= from && x.T < to && Is(label, x.Label)).ToList();
            Add(line.Id, "lineright", xs.Where(x => x.Right).Select(x => (x.T, 1.0)));
            Add(line.Id, "lineleft", xs.Where(x => !x.Right).Select(x => (x.T, 1.0)));
            Add(line.Id, "linetailgating", xs.Where(x => x.Close).Select(x => (x.T, 1.0)));
        }
        foreach (var zone in _cams.SelectMany(c => c.Zones).Where(Asked))
        {
            var all = _visits.Where(v => v.Zone == zone.Id && Is(label, v.Label)).ToList();
            var vs = all.Where(v => v.T >= from && v.T < to && v.T <= now).ToList();
            int Inside(long t, long stayed) => all.Count(v => v.T <= t - stayed && v.End > t);
            Add(zone.Id, "zoneentries", vs.Select(v => (v.T, 1.0)));
            Add(zone.Id, "zoneseconds", vs.Where(v => v.End <= now).Select(v => (v.T, (v.End - v.T) / 1000.0)));
            Add(zone.Id, "zonemaxcount", vs.Select(v => (v.T, (double)Inside(v.T, 0))), max: true);
            Add(zone.Id, "zonequeue", vs.Where(v => v.End - v.T >= 5000).Select(v => (v.T, (double)Inside(v.T + 5000, 5000))), max: true);
        }
        return new JsonObject { ["series"] = series, ["tz"] = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes };
    }

    private JsonObject Live(long now)
    {
        var cameras = new JsonArray();
        foreach (var c in _cams)
        {
            var zones = new JsonArray();
            var total = 0;
            foreach (var z in c.Zones)
            {
                var inside = _visits.Where(v => v.Zone == z.Id && v.T <= now && v.End > now).ToList();
                total += inside.Count;
                var labels = new JsonObject();
                foreach (var g in inside.GroupBy(v => v.Label))
                    labels[g.Key] = g.Count();
                zones.Add(new JsonObject { ["zone"] = z.Number, ["count"] = inside.Count, ["labels"] = labels });
            }
            cameras.Add(new JsonObject { ["oid"] = c.Oid, ["cameraIdent"] = c.Ident, ["running"] = true, ["total"] = total, ["zones"] = zones });
        }
        var counters = new JsonArray();
        foreach (var counter in _counters)
        {
            var id = Str(counter["id"]);
            var since = LastReset(Str(counter["reset"]), now);
            var count = 0;
            if (_counted.TryGetValue(id, out var set) && set.At > since)
                (since, count) = set;
            var (ins, outs) = Tally(counter, since, now);
            counters.Add(new JsonObject { ["id"] = id, ["count"] = Math.Max(0, count + ins - outs), ["in"] = ins, ["out"] = outs });
        }
        return new JsonObject { ["cameras"] = cameras, ["counters"] = counters };
    }

    /// <summary>The crossings of a counter's lines since a moment, coming in and going out.</summary>
    private (int In, int Out) Tally(JsonObject counter, long since, long now)
    {
        var labels = Texts(counter["labels"]);
        int ins = 0, outs = 0;
        foreach (var line in (counter["lines"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var src = LineOf(Str(line["camera"]), Str(line["line"]));
            var inRight = Str(line["in"]) != "left";
            foreach (var x in _crossings.Where(x => x.Line == src?.Id && x.T >= since && x.T <= now && (labels.Count == 0 || labels.Contains(x.Label))))
                if (x.Right == inRight) ins++; else outs++;
        }
        return (ins, outs);
    }

    private JsonObject Setup()
    {
        var cameras = new JsonArray();
        var lines = new JsonArray();
        foreach (var c in _cams)
        {
            cameras.Add(new JsonObject
            {
                ["camera"] = c.Ident,
                ["cameraName"] = c.Name,
                ["oid"] = c.Oid,
                ["zones"] = new JsonArray(c.Zones.Select(z => (JsonNode)new JsonObject { ["number"] = z.Number, ["name"] = z.Name }).ToArray()),
            });
            foreach (var l in c.Lines)
                lines.Add(new JsonObject { ["camera"] = c.Ident, ["cameraName"] = c.Name, ["line"] = l.Key, ["number"] = l.Number, ["name"] = l.Name });
        }
        return new JsonObject
        {
            ["cameras"] = cameras,
            ["lines"] = lines,
            ["counters"] = List(_counters),
            ["traps"] = List(_traps),
            ["classes"] = new JsonArray(Classes.Select(c => (JsonNode)c).ToArray()),
            ["speedunit"] = "kmh",
        };
    }

    private JsonObject Dwell(HashSet<int> ids, long from, long to, string label, long now)
    {
        var zones = new JsonArray();
        foreach (var zone in _cams.SelectMany(c => c.Zones).Where(z => ids.Count == 0 || ids.Contains(z.Id)))
        {
            var seconds = _visits.Where(v => v.Zone == zone.Id && v.T >= from && v.T < to && v.End <= now && Is(label, v.Label))
                .Select(v => (v.End - v.T) / 1000.0).OrderBy(s => s).ToList();
            var counts = new int[Edges.Length + 1];
            foreach (var s in seconds)
                counts[Edges.Count(e => s >= e)]++;
            zones.Add(new JsonObject
            {
                ["source"] = zone.Id,
                ["visits"] = seconds.Count,
                ["average"] = seconds.Count > 0 ? Math.Round(seconds.Average(), 1) : 0,
                ["median"] = seconds.Count > 0 ? seconds[seconds.Count / 2] : 0,
                ["counts"] = new JsonArray(counts.Select(n => (JsonNode)n).ToArray()),
            });
        }
        return new JsonObject { ["edges"] = new JsonArray(Edges.Select(e => (JsonNode)e).ToArray()), ["zones"] = zones };
    }

    private JsonObject Speed(string id, long from, long to, string label)
    {
        var trap = _traps.FirstOrDefault(t => Str(t["id"]) == id);
        if (trap is null) return Error("unknown counter");
        var rows = SpeedRows(trap, from, to, label)
            .Select(r => (JsonNode)new JsonArray(r.T, Math.Round(r.Speed, 2), r.Forward ? 1 : 0)).ToArray();
        return new JsonObject { ["rows"] = new JsonArray(rows) };
    }

    /// <summary>Each object that crossed both of a speed measurement's lines: when, how fast (m/s), which way.</summary>
    private IEnumerable<(long T, double Speed, bool Forward)> SpeedRows(JsonObject trap, long from, long to, string label)
    {
        var camera = Str(trap["camera"]);
        var first = LineOf(camera, Str(trap["first"]))?.Id;
        var second = LineOf(camera, Str(trap["second"]))?.Id;
        var atSecond = _crossings.Where(x => x.Track != 0 && x.Line == second).GroupBy(x => x.Track).ToDictionary(g => g.Key, g => g.First().T);
        foreach (var x in _crossings.Where(x => x.Track != 0 && x.Line == first && Is(label, x.Label)))
        {
            if (atSecond.TryGetValue(x.Track, out var t2) && t2 != x.T && Math.Min(x.T, t2) >= from && Math.Min(x.T, t2) < to)
                yield return (Math.Min(x.T, t2), Num(trap["distance"]) / (Math.Abs(t2 - x.T) / 1000.0), x.T < t2);
        }
    }

    private JsonObject Conversion(string id, HashSet<int> lines, long from, long to, string step, string label)
    {
        var set = _sets.FirstOrDefault(s => Str(s["id"]) == id);
        if (set is null) return Error("unknown sales");
        var byHour = Str(set["step"]) == "hour";
        var figures = _sales[id].Where(r => Ms(r.Key) >= from && Ms(r.Key) < to).ToList();
        var periods = figures.Select(r => Ms(r.Key)).ToHashSet();
        var points = new SortedDictionary<long, (int Visitors, double? Amount, double? Txns)>();
        int visitors = 0, counted = 0;
        foreach (var x in _crossings.Where(x => lines.Contains(x.Line) && x.Right && x.T >= from && x.T < to && Is(label, x.Label)))
        {
            visitors++;
            counted += periods.Contains(Bucket(x.T, byHour ? "hour" : "day")) ? 1 : 0;
            var at = Bucket(x.T, step);
            var p = points.GetValueOrDefault(at);
            points[at] = (p.Visitors + 1, p.Amount, p.Txns);
        }
        foreach (var (start, (amount, txns)) in figures.Where(_ => byHour || step == "day")) // daily figures say nothing about an hour
        {
            var at = Bucket(Ms(start), step);
            var p = points.GetValueOrDefault(at);
            points[at] = (p.Visitors, Sum(p.Amount, amount), Sum(p.Txns, txns));
        }
        var totalAmount = figures.Aggregate((double?)null, (s, r) => Sum(s, r.Value.Amount));
        var totalTxns = figures.Aggregate((double?)null, (s, r) => Sum(s, r.Value.Txns));
        return new JsonObject
        {
            ["name"] = Str(set["name"]),
            ["unit"] = Str(set["unit"]),
            ["visitors"] = visitors,
            ["amount"] = totalAmount,
            ["transactions"] = totalTxns,
            ["perVisitor"] = totalAmount is { } a && counted > 0 ? Math.Round(a / counted, 2) : null,
            ["rate"] = totalTxns is { } n && counted > 0 ? Math.Round(n / counted, 4) : null,
            ["step"] = step,
            ["points"] = new JsonArray(points.Select(p => (JsonNode)new JsonArray(p.Key, p.Value.Visitors, p.Value.Amount, p.Value.Txns)).ToArray()),
        };

        static double? Sum(double? a, double? b) => a is null && b is null ? null : (a ?? 0) + (b ?? 0);
    }

    // ------------------------------------------------------------------ changes

    private JsonObject AddCounter(JsonObject b, long now)
    {
        if (Str(b["name"]).Trim().Length == 0) return Error("invalid");
        if (_counters.Count >= 50) return Error("toomany");
        if (!LinesUsable(b["lines"])) return Error("invalid lines");
        var counter = (JsonObject)b.DeepClone();
        counter["id"] = "c" + ++_next;
        counter["labels"] ??= new JsonArray();
        counter["reset"] = Str(b["reset"]).Length > 0 ? Str(b["reset"]) : "00:00";
        counter["capacity"] = Num(b["capacity"]);
        _counters.Add(counter);
        _counted[Str(counter["id"])] = (now, 0);
        return new JsonObject { ["counter"] = counter.DeepClone() };
    }

    private JsonObject AddTrap(JsonObject b)
    {
        var camera = Str(b["camera"]);
        var first = LineOf(camera, Str(b["first"]));
        var second = LineOf(camera, Str(b["second"]));
        if (first is null || second is null || first == second) return Error("invalid lines");
        if (Str(b["name"]).Trim().Length == 0 || Num(b["distance"]) is < 0.1 or > 10000) return Error("invalid");
        if (_traps.Count >= 50) return Error("toomany");
        var trap = (JsonObject)b.DeepClone();
        trap["id"] = "t" + ++_next;
        _traps.Add(trap);
        return new JsonObject { ["trap"] = trap.DeepClone() };
    }

    private JsonObject AddAlert(JsonObject b)
    {
        var type = Str(b["type"]);
        var cam = _cams.FirstOrDefault(c => c.Ident == Str(b["camera"]));
        var source = Str(b["source"]);
        var usable = type switch
        {
            "occupancy" => _counters.Any(c => Str(c["id"]) == Str(b["counter"])),
            "speed" => _traps.Any(t => Str(t["id"]) == Str(b["counter"])),
            "line" or "tailgating" => cam is not null && cam.Lines.Any(l => l.Key == source),
            _ => cam is not null && (source == "all" || cam.Zones.Any(z => "z" + z.Number == source)),
        };
        if (!usable || !AlertTypes.Contains(type) || Str(b["name"]).Trim().Length == 0) return Error("invalid");
        if (_alerts.Count >= 100) return Error("toomany");
        var alert = (JsonObject)b.DeepClone();
        alert["id"] = "a" + ++_next;
        _alerts.Add(alert);
        return new JsonObject { ["alert"] = alert.DeepClone() };
    }

    private JsonObject UpdateCounter(JsonObject b)
    {
        if (b["lines"] is not null && !LinesUsable(b["lines"])) return Error("invalid lines");
        return _traps.Any(t => Str(t["id"]) == Str(b["id"]))
            ? Update(b, _traps, "trap", "unknown counter", ["name", "distance"])
            : Update(b, _counters, "counter", "unknown counter", ["name", "lines", "labels", "capacity", "reset"]);
    }

    /// <summary>Copies the given keys of a change onto the item with its id.</summary>
    private static JsonObject Update(JsonObject b, List<JsonObject> items, string kind, string unknown, string[] keys)
    {
        var item = items.FirstOrDefault(i => Str(i["id"]) == Str(b["id"]));
        if (item is null) return Error(unknown);
        foreach (var key in keys.Where(b.ContainsKey))
            item[key] = b[key]?.DeepClone();
        return new JsonObject { [kind] = item.DeepClone() };
    }

    /// <summary>Removes the item with its id; null when there is none.</summary>
    private static JsonObject? Delete(string id, List<JsonObject> items)
    {
        var item = items.FirstOrDefault(i => Str(i["id"]) == id);
        return item is not null && items.Remove(item) ? new JsonObject { ["deleted"] = id } : null;
    }

    private JsonObject SetCount(string id, string count, long now)
    {
        var counter = _counters.FirstOrDefault(c => Str(c["id"]) == id || string.Equals(Str(c["name"]), id, StringComparison.OrdinalIgnoreCase));
        if (counter is null) return Error("unknown counter");
        if (!int.TryParse(count, out var n) || n < 0) return Error("invalid");
        _counted[Str(counter["id"])] = (now, n);
        return new JsonObject { ["id"] = Str(counter["id"]), ["count"] = n };
    }

    private JsonObject AddSales(JsonObject b)
    {
        var wanted = Str(b["set"]).Trim();
        if (wanted.Length == 0) return Error("invalid");
        var set = _sets.FirstOrDefault(s => Str(s["id"]) == wanted)
            ?? _sets.FirstOrDefault(s => string.Equals(Str(s["name"]), wanted, StringComparison.CurrentCultureIgnoreCase));
        if (set is null)
        {
            set = new JsonObject { ["id"] = "s" + ++_next, ["name"] = wanted, ["step"] = Str(b["step"]) == "hour" ? "hour" : "day", ["unit"] = Str(b["unit"]) };
            _sets.Add(set);
            _sales[Str(set["id"])] = [];
        }
        var rows = _sales[Str(set["id"])];
        var byHour = Str(set["step"]) == "hour";
        var saved = 0;
        foreach (var row in (b["rows"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var date = Str(row["date"]).Trim().Replace('T', ' ');
            if (!DateTime.TryParseExact(date, ["yyyy-MM-dd", "yyyy-MM-dd H", "yyyy-MM-dd H:mm", "yyyy-MM-dd HH:mm"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) || (byHour && date.Length <= 10))
                continue;
            at = byHour ? at.Date.AddHours(at.Hour) : at.Date;
            double? amount = row["amount"] is JsonValue a && a.TryGetValue<double>(out var x) ? x : null;
            double? txns = row["transactions"] is JsonValue tv && tv.TryGetValue<double>(out var y) ? y : null;
            if (amount is null && txns is null)
                rows.Remove(at);
            else
            {
                rows[at] = (amount, txns);
                saved++;
            }
        }
        return new JsonObject { ["saved"] = saved, ["set"] = set.DeepClone() };
    }

    // ------------------------------------------------------------------ helpers

    private bool LinesUsable(JsonNode? lines) =>
        lines is JsonArray { Count: > 0 } list
        && list.All(l => l is JsonObject o && LineOf(Str(o["camera"]), Str(o["line"])) is not null && Str(o["in"]) is "right" or "left");

    private Src? LineOf(string ident, string key) =>
        _cams.FirstOrDefault(c => c.Ident == ident)?.Lines.FirstOrDefault(l => l.Key == key);

    private static bool Is(string wanted, string label) => wanted.Length == 0 || wanted == label;

    private static DateTime Local(long ms) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), TimeZoneInfo.Local).DateTime;

    private static long Ms(DateTime local) => new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).ToUnixTimeMilliseconds();

    /// <summary>The start of the local hour or day a moment falls in.</summary>
    private static long Bucket(long ms, string step)
    {
        var local = Local(ms);
        return Ms(step == "hour" ? local.Date.AddHours(local.Hour) : local.Date);
    }

    /// <summary>The last time a counter went back to nothing: its reset time today, or yesterday.</summary>
    private static long LastReset(string reset, long now)
    {
        var local = Local(now);
        var at = TimeSpan.TryParseExact(reset, "hh\\:mm", CultureInfo.InvariantCulture, out var r) ? local.Date + r : local.Date;
        return Ms(at > local ? at.AddDays(-1) : at);
    }

    private static JsonArray List(IEnumerable<JsonObject> items) => new(items.Select(i => (JsonNode)i.DeepClone()).ToArray());

    private static JsonObject Obj(string json) => (JsonObject)JsonNode.Parse(json)!;

    private static JsonObject Error(string code) => new() { ["error"] = code };

    private static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";

    private static double Num(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    private static List<string> Texts(JsonNode? node) => (node as JsonArray ?? []).Select(Str).Where(s => s.Length > 0).ToList();
}
