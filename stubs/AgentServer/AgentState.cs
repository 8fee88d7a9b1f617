// Stand-in for the Agent server's HTTP API (a host program that can't be had here): the commands of
// command.cgi and q.json that 001_AgentMcpCore sends (shared/agent-api.md), each reply computed from the
// request and the state in Seed.cs. Analytics and rules commands are passed on to Analytics.cs and Rules.cs.
using System.Globalization;
using System.Text.Json.Nodes;

namespace AgentServer;

internal sealed class AgentState
{
    private readonly object _gate = new();
    private readonly DateTimeOffset _start;
    private readonly List<Device> _devices = Seed.Devices();
    private readonly List<Recording> _files;
    private readonly List<Alert> _alerts;
    private readonly Analytics _analytics;
    private readonly Rules _rules;
    private bool _armed;
    private int _profile;

    public AgentState(DateTimeOffset start)
    {
        _start = start;
        (_files, _alerts) = Seed.History(start, _devices);
        _analytics = new Analytics(start);
        _rules = new Rules(start, _devices);
    }

    private static DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <summary>One command, as command.cgi, q.json and the relay route all hand it in. One call at a time.</summary>
    public JsonNode Handle(string cmd, IReadOnlyDictionary<string, string> args, JsonNode? body)
    {
        cmd = cmd.Trim().ToLowerInvariant();
        lock (_gate)
        {
            JsonNode? reply = cmd switch
            {
                "getstatus" => Status(),
                "getcapabilities" => Capabilities(),
                "getobjects" => Objects(),
                "getprofiles" => ProfileList(),
                "arm" => Arm(_profile),
                "armprofile" => Arm((int)Num(args, "ind", -1)),
                "disarm" => Disarm(),
                "getalerts" => Alerts(args),
                "files-window" => FilesWindow(body),
                "recordingsheet" => RecordingSheet(args, false),
                "recordingframes" => RecordingSheet(args, true),
                "eventsheet" => EventSheet(body),
                "timelinesheet" => TimelineSheet(args),
                "activitysummary" => Activity(args),
                "getsystemstats" => SystemStats(),
                "switchoff" or "switchon" => Change(args, true, d => d.Online = cmd == "switchon"),
                "objectdetecton" => Change(args, false, d => d.Detector = true),
                "setaifind" => SetAiFind(args),
                _ => null,
            };
            return reply ?? _analytics.Handle(cmd, args, body) ?? _rules.Handle(cmd, args, body)
                ?? new JsonObject { ["status"] = "Command not found" };
        }
    }

    /// <summary>A placeholder frame: "grab" for a live camera, "filethumb" for a recording's thumbnail; null = 404.</summary>
    public byte[]? Image(string kind, IReadOnlyDictionary<string, string> args)
    {
        lock (_gate)
        {
            var cam = Find(2, (int)Num(args, "oid", 0));
            if (cam is null) return null;
            if (kind == "grab")
            {
                if (!cam.Online) return null;
                var size = Arg(args, "size").Split('x');
                return size.Length == 2 && int.TryParse(size[0], out var w) && int.TryParse(size[1], out var h)
                    ? Jpeg.Blank(w, h) : Jpeg.Blank(cam.Width, cam.Height);
            }
            if (kind != "filethumb") return null;
            var fn = Arg(args, "fn");
            var stem = fn.EndsWith("_large.jpg", StringComparison.OrdinalIgnoreCase) ? fn[..^10]
                      : fn.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? fn[..^4] : fn;
            var hit = _files.Any(r => r.Oid == cam.Oid && Path.GetFileNameWithoutExtension(r.Fn).Equals(stem, StringComparison.OrdinalIgnoreCase));
            return hit ? Jpeg.Blank(640, 640 * cam.Height / cam.Width) : null;
        }
    }

    // ---- server ------------------------------------------------------------

    private JsonNode Status() => new JsonObject
    {
        ["name"] = "Agent (stand-in)",
        ["version"] = "8.1.2",
        ["unique"] = "standin-0001",
        ["armed"] = _armed,
        ["profile"] = Seed.Profiles[_profile].Name,
        ["devices"] = _devices.Count,
        ["active"] = _devices.Count(d => d.Online),
        ["recording"] = _devices.Count(d => d.Online && d.Recording),
        ["remoteAccess"] = false,
    };

    private static readonly (string Cmd, string Tier, string Args, string Desc)[] Examples =
    [
        ("getsystemstats", "read", "", "Server figures: uptime, devices online and recording, alerts and recordings in the last 24 hours."),
        ("switchoff", "control", "ot,oid", "Switch a device off."),
        ("switchon", "control", "ot,oid", "Switch a device on."),
        ("setaifind", "control", "add", "Add a label for the AI to look for (one device with oid, else a group, a location or every camera)."),
        ("objectdetecton", "control", "", "Turn object detection on (one device with oid, else a group, a location or every camera)."),
    ];

    private static JsonNode Capabilities()
    {
        var features = new JsonObject();
        foreach (var f in new[] { "sheets", "activitySummary", "timelineSheet", "rules", "rulesQuiet", "recordingframes",
                     "filesWindow", "streamfile", "profiles", "alertsJson", "apiCatalog" })
            features[f] = true;
        var api = new JsonArray();
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (cmd, tier, args, desc) in Analytics.Catalogue.Concat(Examples))
            if (listed.Add(cmd))
                api.Add(new JsonObject { ["cmd"] = cmd, ["tier"] = tier, ["args"] = args, ["desc"] = desc });
        return new JsonObject
        {
            ["version"] = "8.1.2",
            ["platform"] = "Linux",
            ["features"] = features,
            ["limits"] = new JsonObject { ["filesWindowMax"] = 500 },
            ["api"] = api,
        };
    }

    private JsonNode Objects()
    {
        var list = new JsonArray();
        foreach (var d in _devices)
        {
            var data = new JsonObject
            {
                ["online"] = d.Online,
                ["connected"] = d.Online,
                ["connecting"] = false,
                ["recording"] = d.Online && d.Recording,
                ["alerted"] = false,
                ["detected"] = false,
                ["detectorActive"] = d.Online && d.Detector,
                ["alertsActive"] = d.Online && _armed,
                ["sourcetype"] = d.Ot == 2 ? "FFMPEG" : "LocalDevice",
                ["error"] = "",
            };
            if (d.Ot == 2)
            {
                data["width"] = d.Width;
                data["height"] = d.Height;
            }
            list.Add(new JsonObject
            {
                ["typeID"] = d.Ot, ["id"] = d.Oid, ["name"] = d.Name, ["locationIndex"] = d.Location,
                ["groups"] = d.Groups, ["data"] = data,
            });
        }
        return new JsonObject
        {
            ["locations"] = new JsonArray(Seed.Locations.Select(l => (JsonNode)new JsonObject { ["name"] = l }).ToArray()),
            ["objectList"] = list,
        };
    }

    private JsonNode ProfileList() => new JsonObject
    {
        ["profiles"] = new JsonArray(Seed.Profiles.Select(p => (JsonNode)new JsonObject
        {
            ["id"] = p.Id, ["name"] = p.Name, ["active"] = p.Id == _profile,
        }).ToArray()),
    };

    private JsonNode Arm(int profile)
    {
        if (!Seed.Profiles.Any(p => p.Id == profile))
            return new JsonObject { ["error"] = $"No profile {profile}." };
        _armed = true;
        _profile = profile;
        return new JsonObject { ["result"] = "ok", ["armed"] = true, ["profile"] = Seed.Profiles[profile].Name };
    }

    private JsonNode Disarm()
    {
        _armed = false;
        return new JsonObject { ["result"] = "ok", ["armed"] = false };
    }

    private JsonNode SystemStats()
    {
        var day = Now.AddDays(-1);
        return new JsonObject
        {
            ["uptimeSeconds"] = (long)(Now - _start).TotalSeconds,
            ["armed"] = _armed,
            ["profile"] = Seed.Profiles[_profile].Name,
            ["devices"] = _devices.Count,
            ["online"] = _devices.Count(d => d.Online),
            ["recording"] = _devices.Count(d => d.Online && d.Recording),
            ["alerts24h"] = _alerts.Count(a => a.Utc >= day),
            ["recordings24h"] = _files.Count(r => r.Start >= day),
            ["storedBytes"] = _files.Sum(r => r.Bytes),
        };
    }

    // ---- control examples ----------------------------------------------------

    /// <summary>The devices a control command names: oid (+ot), else a group or location; else every camera
    /// unless a device is required.</summary>
    private List<Device>? Targets(IReadOnlyDictionary<string, string> args, bool required)
    {
        if (args.ContainsKey("oid"))
            return _devices.Where(d => d.Oid == Num(args, "oid", 0) && d.Ot == Num(args, "ot", 2)).ToList();
        var group = Arg(args, "group");
        if (group.Length > 0)
            return _devices.Where(d => d.Groups.Split(',').Contains(group, StringComparer.OrdinalIgnoreCase)).ToList();
        var location = Array.FindIndex(Seed.Locations, l => l.Equals(Arg(args, "location"), StringComparison.OrdinalIgnoreCase));
        if (location >= 0) return _devices.Where(d => d.Location == location).ToList();
        return required ? null : _devices.Where(d => d.Ot == 2).ToList();
    }

    private JsonNode Change(IReadOnlyDictionary<string, string> args, bool required, Action<Device> change)
    {
        var targets = Targets(args, required);
        if (targets is null) return new JsonObject { ["error"] = "Name a device with ot and oid." };
        if (targets.Count == 0) return new JsonObject { ["error"] = "No such device." };
        targets.ForEach(change);
        return new JsonObject
        {
            ["result"] = "ok",
            ["devices"] = new JsonArray(targets.Select(d => (JsonNode)new JsonObject
            {
                ["ot"] = d.Ot, ["oid"] = d.Oid, ["name"] = d.Name, ["online"] = d.Online,
                ["detector"] = d.Detector,
                ["aifind"] = new JsonArray(d.AiFind.Select(l => (JsonNode)l).ToArray()),
            }).ToArray()),
        };
    }

    private JsonNode SetAiFind(IReadOnlyDictionary<string, string> args)
    {
        var label = Arg(args, "add").Trim().ToLowerInvariant();
        if (label.Length == 0) return new JsonObject { ["error"] = "Say what to look for with add=<label>." };
        return Change(args, false, d => { if (!d.AiFind.Contains(label)) d.AiFind.Add(label); });
    }

    // ---- alerts and recordings -------------------------------------------------

    private JsonNode Alerts(IReadOnlyDictionary<string, string> args)
    {
        var to = Num(args, "toMs", Now.ToUnixTimeMilliseconds());
        var from = Num(args, "fromMs", to - 86_400_000);
        var text = Arg(args, "searchtext").Trim();
        var oid = Num(args, "oid", 0);
        var rows = _alerts.Where(a => a.Utc.ToUnixTimeMilliseconds() >= from && a.Utc.ToUnixTimeMilliseconds() < to
                                      && (oid == 0 || a.Oid == oid && a.Ot == Num(args, "ot", 2))
                                      && (text.Length == 0 || Matches(a, text)));
        rows = Arg(args, "desc").Equals("false", StringComparison.OrdinalIgnoreCase) ? rows : rows.Reverse();
        var list = new JsonArray();
        foreach (var a in rows.Take((int)Math.Clamp(Num(args, "limit", 100), 1, 5000)))
        {
            var row = new JsonObject
            {
                ["id"] = a.Id, ["ot"] = a.Ot, ["oid"] = a.Oid,
                ["utc"] = a.Utc.UtcDateTime.ToString("o", CultureInfo.InvariantCulture), ["time"] = a.Utc.UtcTicks,
                ["reason"] = a.Reason, ["msg"] = a.Msg, ["desc"] = a.Desc, ["tags"] = a.Tags, ["read"] = a.Read,
            };
            if (a.Ai is not null)
                row["ai"] = new JsonArray(a.Ai.Select(x => (JsonNode)new JsonObject
                {
                    ["label"] = x.Label, ["ignored"] = x.Ignored, ["vetoed"] = x.Vetoed,
                    ["is_static"] = x.Static, ["not_moving"] = x.Static,
                }).ToArray());
            list.Add(row);
        }
        return new JsonObject { ["alerts"] = list };
    }

    private bool Matches(Alert a, string text)
    {
        bool Has(string s) => s.Contains(text, StringComparison.OrdinalIgnoreCase);
        return Has(a.Reason) || Has(a.Msg) || Has(a.Desc) || Has(a.Tags) || Has(Find(a.Ot, a.Oid)?.Name ?? "")
               || (a.Ai?.Any(x => Has(x.Label)) ?? false);
    }

    private JsonNode FilesWindow(JsonNode? body)
    {
        var objects = (body?["objects"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(o => (Ot: (int)Num(o, "ot", 2), Oid: (int)Num(o, "oid", 0))).ToHashSet();
        var to = Num(body, "winToMs", Now.ToUnixTimeMilliseconds());
        var from = Num(body, "winFromMs", 0);
        var offset = (int)Math.Max(0, Num(body, "offset", 0));
        var limit = (int)Math.Clamp(Num(body, "limit", 100), 1, 500);
        var tl = Num(body, "tl", -1);
        var filter = body?["filter"] as JsonObject;
        bool onlyAlert = Flag(filter, "alert"), onlyAi = Flag(filter, "alertai"), all = Flag(filter, "tagsand");
        var tags = (filter?["taglist"] as JsonArray ?? []).Select(t => t?.ToString().Trim() ?? "").Where(t => t.Length > 0).ToList();

        var rows = _files.Where(r => (objects.Count == 0 || objects.Contains((r.Ot, r.Oid)))
                                     && r.Ms >= from && r.Ms < to
                                     && (tl < 0 || r.Timelapse == (tl == 1))
                                     && (!onlyAlert || r.Alert) && (!onlyAi || r.Ai)
                                     && (tags.Count == 0 || (all ? tags.All(Tagged(r)) : tags.Any(Tagged(r)))))
                         .ToList();
        if (!Flag(body, "asc")) rows.Reverse();
        return new JsonObject
        {
            ["total"] = rows.Count,
            ["offset"] = offset,
            ["items"] = new JsonArray(rows.Skip(offset).Take(limit).Select(Row).ToArray()),
        };
    }

    private static Func<string, bool> Tagged(Recording r) => t => r.TagList.Contains(t, StringComparer.OrdinalIgnoreCase);

    private static JsonNode Row(Recording r) => new JsonObject
    {
        ["c"] = r.Start.UtcTicks, ["fn"] = r.Fn, ["ot"] = r.Ot, ["oid"] = r.Oid,
        ["dd"] = r.Duration, ["d"] = (int)r.Duration,
        ["ca"] = r.Alert ? 1 : 0, ["ai"] = r.Ai ? 1 : 0, ["tl"] = r.Timelapse ? 1 : 0,
        ["ar"] = r.Archived ? 1 : 0, ["l"] = r.Locked ? 1 : 0,
        ["tg"] = r.Tags, ["ma"] = r.Motion, ["sb"] = r.Bytes,
    };

    // ---- sheets ------------------------------------------------------------------

    /// <summary>Columns and rows for n tiles of tileWidth on a sheet at most sheetWidth wide.</summary>
    private static (int Cols, int Rows) Grid(int n, int tileWidth, int sheetWidth)
    {
        var cols = Math.Clamp(sheetWidth / tileWidth, 1, Math.Max(1, n));
        return (cols, (n + cols - 1) / cols);
    }

    private JsonNode RecordingSheet(IReadOnlyDictionary<string, string> args, bool separate)
    {
        var fn = Arg(args, "fn");
        var rec = _files.FirstOrDefault(r => r.Oid == Num(args, "oid", 0) && r.Ot == Num(args, "ot", 2)
                                             && r.Fn.Equals(fn, StringComparison.OrdinalIgnoreCase));
        if (rec is null) return new JsonObject { ["error"] = $"Recording '{fn}' not found." };
        var cam = Find(rec.Ot, rec.Oid)!;
        var n = (int)Math.Clamp(Num(args, "n", 9), 1, 16);
        var width = (int)Math.Clamp(Num(args, "width", 360), 96, 1024);
        var height = width * cam.Height / cam.Width;
        var frames = new JsonArray();
        for (var i = 0; i < n; i++)
        {
            var frame = new JsonObject
            {
                ["offset"] = Math.Round(rec.Duration * (i + 0.5) / n, 1),
                ["motion"] = (int)(Math.Sin(Math.PI * (i + 0.5) / n) * rec.Motion / 60),
            };
            if (separate) frame["jpeg"] = Convert.ToBase64String(Jpeg.Blank(width, height));
            frames.Add(frame);
        }
        var reply = new JsonObject
        {
            ["frames"] = frames,
            ["duration"] = rec.Duration,
            ["selection"] = rec.Motion > 0 ? "motion" : "even",
        };
        if (!separate)
        {
            var (cols, rows) = Grid(n, width, (int)Math.Clamp(Num(args, "sheetwidth", 1024), 256, 2048));
            reply["sheet"] = Convert.ToBase64String(Jpeg.Blank(cols * width, rows * height));
        }
        return reply;
    }

    private JsonNode EventSheet(JsonNode? body)
    {
        var tiles = (body?["tiles"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (tiles.Count == 0) return new JsonObject { ["error"] = "No tiles." };
        var tileWidth = (int)Math.Clamp(Num(body, "tilewidth", 320), 96, 1024);
        var (cols, rows) = Grid(tiles.Count, tileWidth, (int)Math.Clamp(Num(body, "width", 1024), 256, 2048));
        var ok = tiles.Select(t =>
        {
            var fn = t["fn"]?.ToString() ?? "";
            return (JsonNode)new JsonObject
            {
                ["ok"] = _files.Any(r => r.Ot == Num(t, "ot", 2) && r.Oid == Num(t, "oid", 0)
                                         && r.Fn.Equals(fn, StringComparison.OrdinalIgnoreCase)),
            };
        }).ToArray();
        return new JsonObject
        {
            ["sheet"] = Convert.ToBase64String(Jpeg.Blank(cols * tileWidth, rows * tileWidth * 9 / 16)),
            ["tiles"] = new JsonArray(ok),
        };
    }

    private JsonNode TimelineSheet(IReadOnlyDictionary<string, string> args)
    {
        var cam = Find((int)Num(args, "ot", 2), (int)Num(args, "oid", 0));
        if (cam is null || cam.Ot != 2) return new JsonObject { ["error"] = "The timeline needs a camera." };
        var to = Num(args, "toMs", Now.ToUnixTimeMilliseconds());
        var from = Num(args, "fromMs", to - 86_400_000);
        if (from >= to) return new JsonObject { ["error"] = "fromMs must be before toMs." };
        var n = (int)Math.Clamp(Num(args, "n", 12), 1, 16);
        var width = (int)Math.Clamp(Num(args, "width", 320), 96, 1024);
        var step = (to - from) / (double)n;
        var tiles = new JsonArray();
        for (var i = 0; i < n; i++)
        {
            long a = from + (long)(i * step), b = from + (long)((i + 1) * step), mid = (a + b) / 2;
            // The recording running at the tile's middle, else the one starting nearest to it in the slot.
            var rec = _files.Where(r => r.Oid == cam.Oid && r.Ot == 2 && r.Ms < b && r.Ms + (long)(r.Duration * 1000) > a)
                            .OrderBy(r => r.Ms <= mid && r.Ms + (long)(r.Duration * 1000) >= mid ? 0 : Math.Abs(r.Ms - mid))
                            .FirstOrDefault();
            tiles.Add(new JsonObject
            {
                ["time"] = Iso(DateTimeOffset.FromUnixTimeMilliseconds(rec is null ? mid : Math.Clamp(mid, rec.Ms, rec.Ms + (long)(rec.Duration * 1000)))),
                ["fn"] = rec?.Fn ?? "",
                ["ok"] = rec is not null,
            });
        }
        var (cols, rows) = Grid(n, width, (int)Math.Clamp(Num(args, "sheetwidth", 1024), 256, 2048));
        return new JsonObject
        {
            ["sheet"] = Convert.ToBase64String(Jpeg.Blank(cols * width, rows * width * cam.Height / cam.Width)),
            ["tiles"] = tiles,
            ["from"] = Iso(DateTimeOffset.FromUnixTimeMilliseconds(from)),
            ["to"] = Iso(DateTimeOffset.FromUnixTimeMilliseconds(to)),
        };
    }

    // ---- activity summary ------------------------------------------------------

    private JsonNode Activity(IReadOnlyDictionary<string, string> args)
    {
        var toMs = Num(args, "toMs", Now.ToUnixTimeMilliseconds());
        DateTimeOffset to = DateTimeOffset.FromUnixTimeMilliseconds(toMs),
            from = DateTimeOffset.FromUnixTimeMilliseconds(Num(args, "fromMs", toMs - 86_400_000));
        var bucket = Arg(args, "bucket") is "hour" or "day" ? Arg(args, "bucket") : to - from <= TimeSpan.FromDays(3) ? "hour" : "day";
        var devices = Num(args, "oid", 0) > 0
            ? _devices.Where(d => d.Oid == Num(args, "oid", 0) && d.Ot == Num(args, "ot", 2)).ToList()
            : _devices;

        // Buckets start on the local hour or midnight; unasked, by hour for windows up to 3 days, by day beyond.
        Func<DateTimeOffset, DateTimeOffset> floor = t =>
        {
            var l = TimeZoneInfo.ConvertTime(t, TimeZoneInfo.Local);
            return bucket == "day" ? new DateTimeOffset(l.Date, l.Offset) : new DateTimeOffset(l.Date.AddHours(l.Hour), l.Offset);
        };
        var starts = new List<DateTimeOffset>();
        for (var k = floor(from); k < to; k = floor(k.AddHours(bucket == "day" ? 25 : 1)))
            starts.Add(k);

        var list = new JsonArray();
        var busy = starts.ToDictionary(s => s, _ => (Recordings: 0, Alerts: 0));
        int allRecordings = 0, allAlerts = 0;
        foreach (var d in devices)
        {
            var recs = _files.Where(r => r.Ot == d.Ot && r.Oid == d.Oid && r.Start >= from && r.Start < to).ToList();
            var als = _alerts.Where(a => a.Ot == d.Ot && a.Oid == d.Oid && a.Utc >= from && a.Utc < to).ToList();
            allRecordings += recs.Count;
            allAlerts += als.Count;
            foreach (var r in recs) busy[floor(r.Start)] = (busy[floor(r.Start)].Recordings + 1, busy[floor(r.Start)].Alerts);
            foreach (var a in als) busy[floor(a.Utc)] = (busy[floor(a.Utc)].Recordings, busy[floor(a.Utc)].Alerts + 1);

            var row = new JsonObject
            {
                ["ot"] = d.Ot, ["oid"] = d.Oid, ["name"] = d.Name,
                ["recordings"] = recs.Count,
                ["alert_recordings"] = recs.Count(r => r.Alert),
                ["ai_recordings"] = recs.Count(r => r.Ai),
                ["recorded_seconds"] = (long)recs.Sum(r => r.Duration),
                ["triggers"] = Histogram(recs.Select(r => r.Trigger)),
                ["labels"] = Histogram(recs.SelectMany(r => r.TagList)),
                ["alerts"] = als.Count,
                ["alert_reasons"] = Histogram(als.Select(a => a.Reason)),
                ["alert_labels"] = Histogram(als.SelectMany(a => (a.Ai ?? []).Where(x => !x.Ignored && !x.Vetoed && !x.Static)
                                                                              .Select(x => x.Label))),
                ["buckets"] = new JsonArray(starts.Select(s => (Start: s, Recordings: recs.Count(r => floor(r.Start) == s), Alerts: als.Count(a => floor(a.Utc) == s)))
                    .Where(b => b.Recordings + b.Alerts > 0)
                    .Select(b => (JsonNode)new JsonObject { ["start"] = Iso(b.Start), ["recordings"] = b.Recordings, ["alerts"] = b.Alerts }).ToArray()),
            };
            list.Add(row);
        }

        var totals = new JsonObject { ["recordings"] = allRecordings, ["alerts"] = allAlerts };
        var top = busy.Where(b => b.Value.Recordings + b.Value.Alerts > 0)
                      .OrderByDescending(b => b.Value.Recordings + b.Value.Alerts).ThenBy(b => b.Key).FirstOrDefault();
        if (top.Value.Recordings + top.Value.Alerts > 0)
            totals["busiest"] = new JsonObject { ["start"] = Iso(top.Key), ["recordings"] = top.Value.Recordings, ["alerts"] = top.Value.Alerts };
        return new JsonObject
        {
            ["from"] = Iso(from), ["to"] = Iso(to), ["bucket"] = bucket, ["devices"] = list, ["totals"] = totals,
        };
    }

    private static JsonObject Histogram(IEnumerable<string> keys)
    {
        var o = new JsonObject();
        foreach (var g in keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()))
            o[g.Key] = g.Count();
        return o;
    }

    // ---- helpers -----------------------------------------------------------------

    private Device? Find(int ot, int oid) => _devices.FirstOrDefault(d => d.Ot == ot && d.Oid == oid);

    private static string Iso(DateTimeOffset t) =>
        TimeZoneInfo.ConvertTime(t, TimeZoneInfo.Local).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    private static string Arg(IReadOnlyDictionary<string, string> args, string key) =>
        args.TryGetValue(key, out var v) ? v : "";

    private static long Num(IReadOnlyDictionary<string, string> args, string key, long fallback) =>
        long.TryParse(Arg(args, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>A number from a JSON body: a number or a numeric string.</summary>
    private static long Num(JsonNode? node, string key, long fallback)
    {
        if (node is not JsonObject o || o[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return v.TryGetValue<string>(out var s) && long.TryParse(s, CultureInfo.InvariantCulture, out var p) ? p : fallback;
    }

    private static bool Flag(JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonValue v && (v.TryGetValue<bool>(out var b) ? b : v.ToString() is "true" or "1");
}
