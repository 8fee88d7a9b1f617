// Stand-in for the Agent server's rule commands (createrule, listrules, deleterule, pauserule,
// resumerule, getruleoptions, behind the features rules and rulesQuiet), part of the stand-in for the
// Agent server's HTTP API. Written from its callers in 001 (RuleTools): a rule is checked, kept in
// memory as it was given, and summed up in words worked out from it.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AgentServer;

internal sealed class Rules
{
    // What each device of the seed (Seed.Devices) can detect and do, as rules see it.
    private static readonly Dictionary<string, (string[] Finds, bool Faces, bool Plates, bool Speaker, string[] Presets)> Abilities = new()
    {
        ["2:1"] = (["person", "package", "dog", "cat"], true, false, true, []),
        ["2:2"] = (["person", "car", "truck", "bicycle"], false, true, false, ["Gate", "Garage"]),
        ["2:3"] = (["person", "dog", "cat", "bird"], false, false, false, []),
        ["2:4"] = (["person", "car"], false, false, false, []),
    };

    private static readonly string[] CameraEvents = ["objectfound", "objectnotfound", "facerecognized", "facenotrecognized", "licenseplaterecognized", "licenseplatenotrecognized", "detected", "alert", "loiterdetected", "disconnect", "reconnect", "recordingstarted", "covered"];
    private static readonly string[] MicEvents = ["soundrecognized", "detected", "alert", "disconnect", "reconnect"];
    private static readonly string[] SystemEvents = ["armed", "disarmed", "profileapplied", "uiconnected", "uidisconnected", "uinosessions"];
    private static readonly string[] CanFind = ["person", "bicycle", "car", "motorcycle", "bus", "truck", "bird", "cat", "dog", "horse", "sheep", "cow", "backpack", "umbrella", "handbag", "suitcase", "package"];

    // Every task a rule can run: code, what it does, its parameters, what it needs.
    private static readonly (string Type, string Does, string Params, string Needs)[] Tasks =
    [
        ("PM", "push notification to the user's app", "param1: message", ""),
        ("E", "email", "param1: to, param4: message", "an email account on the server"),
        ("SMS", "text message", "to, message", "SMS credit"),
        ("SPTC", "say something through a camera", "text, device (optional)", "a camera with a speaker"),
        ("ATC", "play a sound file through a camera", "file, device (optional)", "a camera with a speaker"),
        ("URL", "call a URL", "url", ""),
        ("TRGR", "record on another camera", "device, seconds", ""),
        ("PRESET", "move a PTZ camera to a preset", "device, command", "a PTZ camera"),
        ("ARM", "arm the system", "", ""),
        ("DISARM", "disarm the system", "", ""),
        ("TAG", "tag the recording", "tag", ""),
    ];

    private readonly List<Device> _devices;
    private readonly List<JsonObject> _rules = [];
    private int _next;

    public Rules(DateTimeOffset start, List<Device> devices)
    {
        _devices = devices;
        var (rule, _, _) = Compile((JsonObject)JsonNode.Parse("""
            {"instruction":"Tell me when a parcel is left at the front door","origin":"user","devices":[{"ot":2,"oid":1}],"scope":null,
             "what":{"event":"objectfound","tags":["package"]},"then":[{"type":"PM","param1":"A parcel at {NAME}"}],"when":{},"guards":{"maxruns":1}}
            """)!, start);
        Keep(rule!);
    }

    /// <summary>Null when the command is not a rule command; otherwise its reply.</summary>
    public JsonNode? Handle(string cmd, IReadOnlyDictionary<string, string> args, JsonNode? body)
    {
        var ident = args.TryGetValue("ident", out var i) ? (i ?? "").Trim() : "";
        var rule = _rules.FirstOrDefault(r => Str(r["ident"]) == ident);
        var unknown = new JsonObject { ["error"] = $"There is no rule '{ident}'. list_rules shows the rules there are." };
        switch (cmd.Trim().ToLowerInvariant())
        {
            case "createrule":
                var (made, warnings, error) = Compile(body as JsonObject ?? [], DateTimeOffset.Now);
                if (made is null) return new JsonObject { ["error"] = error };
                var preview = body?["preview"] is JsonValue p && p.TryGetValue<bool>(out var yes) && yes;
                return new JsonObject
                {
                    ["rule"] = preview ? made : Shown(Keep(made)),
                    ["warnings"] = new JsonArray(warnings.Select(w => (JsonNode)w).ToArray()),
                    ["preview"] = preview,
                };
            case "listrules":
                return new JsonObject { ["rules"] = new JsonArray(_rules.Select(r => (JsonNode)Shown(r)).ToArray()) };
            case "deleterule":
                return rule is not null && _rules.Remove(rule) ? new JsonObject { ["deleted"] = ident } : unknown;
            case "pauserule":
            case "resumerule":
                if (rule is null) return unknown;
                var pausing = cmd.Trim().Equals("pauserule", StringComparison.OrdinalIgnoreCase);
                rule["paused"] = pausing;
                if (!pausing) rule["fired"] = 0; // resuming re-arms a rule that used up its runs
                return new JsonObject { ["rule"] = Shown(rule) };
            case "getruleoptions":
                return Options(args.TryGetValue("devices", out var d) ? d : "");
            default:
                return null;
        }
    }

    /// <summary>Stores a compiled rule under a new ident, which is listed first.</summary>
    private JsonObject Keep(JsonObject rule)
    {
        var kept = new JsonObject { ["ident"] = "r" + ++_next };
        foreach (var (key, value) in rule.ToList())
        {
            rule.Remove(key);
            kept[key] = value;
        }
        _rules.Add(kept);
        return kept;
    }

    /// <summary>A rule as listed: a copy, with whether it can fire now.</summary>
    private static JsonObject Shown(JsonObject rule)
    {
        var shown = (JsonObject)rule.DeepClone();
        var expires = Str(rule["expires"]);
        var maxRuns = Num(rule["guards"]?["maxruns"]);
        shown["active"] = !rule["paused"]!.GetValue<bool>()
            && (expires.Length == 0 || DateTimeOffset.Parse(expires, CultureInfo.InvariantCulture) > DateTimeOffset.Now)
            && (maxRuns == 0 || Num(rule["fired"]) < maxRuns);
        return shown;
    }

    /// <summary>
    /// The rule a createrule body describes, with warnings, or the reason it cannot fire. The rule
    /// keeps what it was given, with the guards filled in, when it expires and its summary.
    /// </summary>
    private (JsonObject? Rule, List<string> Warnings, string? Error) Compile(JsonObject b, DateTimeOffset now)
    {
        var warnings = new List<string>();
        (JsonObject?, List<string>, string?) Fail(string error) => (null, warnings, error);

        var instruction = Str(b["instruction"]).Trim();
        if (instruction.Length == 0) return Fail("instruction is required.");

        // The devices named, or those the scope covers.
        var scope = Str(b["scope"]).Trim();
        var system = scope.Equals("system", StringComparison.OrdinalIgnoreCase);
        var devices = new List<Device>();
        foreach (var node in (b["devices"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var device = _devices.FirstOrDefault(d => d.Ot == (int)Num(node["ot"]) && d.Oid == (int)Num(node["oid"]));
            if (device is null) return Fail($"There is no device {Num(node["ot"])}:{Num(node["oid"])} on this server.");
            devices.Add(device);
        }
        var match = Regex.Match(scope, "^(group|location):(.+)$", RegexOptions.IgnoreCase);
        if (scope.Equals("all", StringComparison.OrdinalIgnoreCase))
            devices = [.. _devices];
        else if (match.Success && match.Groups[1].Value.Equals("group", StringComparison.OrdinalIgnoreCase))
            devices = _devices.Where(d => d.Groups.Split(',').Contains(match.Groups[2].Value.Trim(), StringComparer.OrdinalIgnoreCase)).ToList();
        else if (match.Success)
            devices = _devices.Where(d => Seed.Locations[d.Location].Equals(match.Groups[2].Value.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        else if (scope.Length > 0 && !system)
            return Fail($"scope '{scope}' is not one of: all, group:<name>, location:<name>, system.");
        if (devices.Count == 0 && !system)
            return Fail(scope.Length > 0
                ? $"No device is in {scope}. Groups: {string.Join(", ", Groups())}; locations: {string.Join(", ", Seed.Locations)}."
                : "A rule needs devices, or a scope: all, group:<name>, location:<name> or system.");
        foreach (var device in devices.Where(d => !d.Online))
            warnings.Add($"{device.Name} is switched off: the rule cannot fire on it until it is switched on.");

        var what = b["what"] as JsonObject ?? [];
        var when = b["when"] as JsonObject ?? [];
        var guards = b["guards"] as JsonObject ?? [];
        var ev = Str(what["event"]).ToLowerInvariant();
        var tags = Texts(what["tags"]);
        var gate = what["gate"] as JsonObject;
        var at = when["at"] as JsonObject;
        var window = when["window"] as JsonObject;
        var every = Num(when["every_minutes"]);
        var quietMinutes = Num(when["quiet_minutes"]);
        var quietSince = Str(when["quiet_since"]);
        var quiet = quietMinutes > 0 || quietSince.Length > 0;
        var timer = at is not null || every > 0;

        var events = system ? SystemEvents : devices.All(d => d.Ot == 1) ? MicEvents : devices.All(d => d.Ot == 2) ? CameraEvents : [.. CameraEvents.Union(MicEvents)];
        if (ev.Length == 0 && (!timer || quiet)) return Fail("The rule needs an event (what.event): one of " + string.Join(", ", events) + ".");
        if (ev.Length > 0 && ev != "time" && !events.Contains(ev))
            return Fail($"'{ev}' is not an event {(system ? "of the system" : "these devices raise")}. They raise: {string.Join(", ", events)}.");
        if (ev == "time" && !timer) return Fail("A time rule needs when.at (HH:mm) or when.every_minutes.");
        if (quiet && gate is not null) return Fail("A quiet rule cannot ask the AI a question: there is no moment to look at.");
        if (quietSince.Length > 0 && at is null) return Fail("quiet_since needs when.at: the time the check is made.");
        if (gate is not null && Str(gate["prompt"]).Trim().Length == 0) return Fail("The gate needs a prompt: the YES/NO question asked about the image.");
        if (window is not null && (Str(window["start"]).Length == 0 || Str(window["end"]).Length == 0)) return Fail("A window needs both start and end.");
        foreach (var time in new[] { Str(at?["time"]), Str(window?["start"]), Str(window?["end"]), quietSince }.Where(t => t.Length > 0))
        {
            if (!Regex.IsMatch(time, @"^(([01]?\d|2[0-3]):[0-5]\d|(sunrise|sunset)([+-]\d+)?)$", RegexOptions.IgnoreCase))
                return Fail($"'{time}' is not a time of day: use HH:mm, or sunrise / sunset with an optional offset in minutes.");
        }
        if (ev == "objectfound")
        {
            if (tags.FirstOrDefault(t => !CanFind.Contains(t)) is { } tag)
                return Fail($"'{tag}' is not something the object detector can find (it can find: {string.Join(", ", CanFind)}). Use event=detected with a gate prompt.");
            foreach (var device in devices.Where(d => d.Ot == 2))
            {
                if (!device.Detector)
                    warnings.Add($"Object detection is off on {device.Name}: turn it on with control_api objectdetecton.");
                foreach (var label in tags.Where(t => !Abilities[device.Ot + ":" + device.Oid].Finds.Contains(t) && !device.AiFind.Contains(t)))
                    warnings.Add($"{device.Name} does not look for '{label}' now: add it with control_api setaifind add={label}.");
            }
        }

        var then = b["then"] as JsonArray ?? [];
        if (then.Count == 0) return Fail("The rule does nothing: give at least one task in then.");
        foreach (var task in then)
        {
            var type = Str(task?["type"]).ToUpperInvariant();
            if (!Tasks.Any(t => t.Type == type))
                return Fail($"'{type}' is not a task. Tasks: {string.Join(", ", Tasks.Select(t => t.Type))} (describe_rule_options lists them).");
            if (type is "SPTC" or "ATC" && Str(task?["device"]).Length == 0 && !devices.Any(d => Abilities.GetValueOrDefault(d.Ot + ":" + d.Oid).Speaker))
                return Fail("None of these devices has a speaker to play through: give the task the device of one that has (Front Door).");
        }

        // The guards as the Agent keeps them: max runs per opening of a window unless "ever", a
        // cooldown of 60 s for a rule that notifies and 30 s for one that acts, 30 AI calls an hour.
        var maxRuns = Num(guards["maxruns"]);
        var kept = (JsonObject)guards.DeepClone();
        kept["per"] = Str(guards["per"]) == "ever" || window is null || maxRuns == 0 ? "ever" : "window";
        kept["cooldown"] = guards["cooldown"] is null ? then.Any(t => Str(t?["type"]) is "PM" or "E" or "SMS") ? 60 : 30 : Num(guards["cooldown"]);
        if (gate is not null)
        {
            kept["airate"] = guards["airate"] is null ? 30 : Num(guards["airate"]);
            warnings.Add($"Every time it runs it asks the vision AI the question: one AI call each, at most {kept["airate"]} an hour.");
        }
        if (quiet)
            warnings.Add("It notifies once per quiet spell, stays silent while the device is offline, and starts watching afresh after a restart.");

        DateTimeOffset? expires = null;
        if (Num(when["hours"]) > 0)
            expires = now.AddHours(Num(when["hours"]));
        if (Str(when["until"]).Length > 0)
        {
            if (!DateTime.TryParse(Str(when["until"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var until))
                return Fail($"until '{Str(when["until"])}' is not a date and time.");
            expires = new DateTimeOffset(until);
        }
        if (Str(when["date"]).Length > 0)
        {
            if (!DateTime.TryParseExact(Str(when["date"]), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return Fail($"date '{Str(when["date"])}' is not a day (yyyy-MM-dd).");
            expires = new DateTimeOffset(day.AddDays(1));
        }
        if (expires <= now) return Fail("The rule would have expired before it starts: check hours, until and date.");

        // The summary, in words.
        var where = system ? "the system" : scope.Length > 0 ? $"{scope} ({string.Join(", ", devices.Select(d => d.Name))})" : string.Join(", ", devices.Select(d => d.Name));
        var subject = string.Join(" or ", tags);
        var (happens, missing) = ev switch
        {
            "objectfound" => ((subject.Length > 0 ? subject : "an object") + " is seen", (subject.Length > 0 ? subject : "object") + " seen"),
            "facerecognized" => ((subject.Length > 0 ? subject : "a known face") + " is recognised", (subject.Length > 0 ? subject : "known face") + " recognised"),
            "licenseplaterecognized" => ($"number plate {subject} is read", $"number plate {subject} read"),
            "soundrecognized" => ((subject.Length > 0 ? subject : "a sound") + " is heard", (subject.Length > 0 ? subject : "sound") + " heard"),
            "detected" => ("there is movement", "movement"),
            _ => ($"'{ev}' happens", ev),
        };
        var summary = quietMinutes > 0 ? $"If there is no {missing} on {where} for {quietMinutes} minutes"
            : quietSince.Length > 0 ? $"At {Str(at?["time"])}{Days(at?["days"])}, if there has been no {missing} on {where} since {quietSince}"
            : at is not null ? $"At {Str(at["time"])}{Days(at["days"])} on {where}"
            : every > 0 ? $"Every {every} minutes on {where}"
            : $"When {happens} on {where}";
        if (gate is not null)
            summary += $", if the AI answers {(Str(gate["on"]) == "no" ? "NO" : "YES")} to \"{Str(gate["prompt"]).Trim()}\"";
        summary += ": " + string.Join(", ", then.Select(Does));
        if (window is not null)
            summary += $"; between {Str(window["start"])} and {Str(window["end"])}{Days(window["days"])}";
        if (Str(when["date"]).Length > 0)
            summary += "; on " + Str(when["date"]);
        if (expires is not null)
            summary += "; until " + expires.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        summary += maxRuns <= 0 ? "; every time."
            : $"; {(maxRuns == 1 ? "once" : maxRuns + " times")}{(Str(kept["per"]) == "window" ? " each time the window opens" : "")}, then it pauses.";

        return (new JsonObject
        {
            ["instruction"] = instruction,
            ["origin"] = Str(b["origin"]).Length > 0 ? Str(b["origin"]) : "assistant",
            ["summary"] = summary,
            ["devices"] = new JsonArray(devices.Select(d => (JsonNode)new JsonObject { ["id"] = d.Ot + ":" + d.Oid, ["name"] = d.Name }).ToArray()),
            ["scope"] = scope.Length > 0 ? scope : null,
            ["what"] = what.DeepClone(),
            ["when"] = when.DeepClone(),
            ["then"] = then.DeepClone(),
            ["guards"] = kept,
            ["paused"] = false,
            ["fired"] = 0,
            ["created"] = now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            ["expires"] = expires?.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            // What the Agent stores: an action per device, and a schedule row for a window or a time.
            ["actions"] = new JsonArray(devices.Select(d => (JsonNode)new JsonObject { ["device"] = d.Ot + ":" + d.Oid, ["event"] = ev.Length > 0 ? ev : "time", ["tasks"] = then.Count }).ToArray()),
            ["schedule_rows"] = window is null && at is null ? new JsonArray()
                : new JsonArray((JsonNode)new JsonObject { ["start"] = Str(window?["start"] ?? at?["time"]), ["end"] = Str(window?["end"]) }),
        }, warnings, null);
    }

    /// <summary>A task in words.</summary>
    private static string Does(JsonNode? task) => Str(task?["type"]).ToUpperInvariant() switch
    {
        "PM" => "push notification" + (Str(task?["param1"]).Length > 0 ? $" \"{Str(task?["param1"])}\"" : ""),
        "E" => "email " + Str(task?["param1"]),
        "SMS" => "text " + Str(task?["to"]),
        "SPTC" => $"say \"{Str(task?["text"])}\"",
        "ATC" => "play " + Str(task?["file"]),
        "URL" => "call " + Str(task?["url"]),
        "TRGR" => "record " + Str(task?["device"]),
        "PRESET" => $"move {Str(task?["device"])} to {Str(task?["command"])}",
        var other => Tasks.First(t => t.Type == other).Does,
    };

    private static string Days(JsonNode? days) => Texts(days) is { Count: > 0 } list ? " on " + string.Join(", ", list) : "";

    private IEnumerable<string> Groups() => _devices.SelectMany(d => d.Groups.Split(',', StringSplitOptions.RemoveEmptyEntries)).Distinct();

    private JsonObject Options(string wanted)
    {
        var ids = wanted.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var unknown = ids.FirstOrDefault(id => _devices.All(d => d.Ot + ":" + d.Oid != id));
        if (unknown is not null) return new JsonObject { ["error"] = $"There is no device {unknown}." };
        JsonArray Texts(IEnumerable<string> items) => new(items.Select(s => (JsonNode)s).ToArray());

        var devices = new JsonArray();
        foreach (var d in _devices.Where(d => ids.Length > 0 ? ids.Contains(d.Ot + ":" + d.Oid) : d.Online))
        {
            var entry = new JsonObject
            {
                ["id"] = d.Ot + ":" + d.Oid,
                ["name"] = d.Name,
                ["type"] = d.Ot == 2 ? "camera" : "microphone",
                ["enabled"] = d.Online,
                ["events"] = Texts(d.Ot == 2 ? CameraEvents : MicEvents),
            };
            if (Abilities.TryGetValue(d.Ot + ":" + d.Oid, out var can))
            {
                entry["object_detection"] = d.Detector;
                entry["finds"] = Texts(can.Finds.Union(d.AiFind));
                entry["can_find"] = Texts(CanFind);
                entry["face_recognition"] = can.Faces;
                entry["plate_recognition"] = can.Plates;
                entry["speaker"] = can.Speaker;
                entry["ptz_presets"] = Texts(can.Presets);
            }
            else
            {
                entry["sound_recognition"] = true;
                entry["sounds"] = Texts(["dog bark", "glass breaking", "doorbell", "speech"]);
            }
            entry["alerts"] = d.Online;
            devices.Add(entry);
        }
        return new JsonObject
        {
            ["local_time"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            ["timezone"] = TimeZoneInfo.Local.Id,
            ["ai_provider"] = "gemini",
            ["devices"] = devices,
            ["groups"] = Texts(Groups()),
            ["locations"] = Texts(Seed.Locations),
            ["profiles"] = Texts(Seed.Profiles.Select(p => p.Name)),
            ["faces"] = Texts(["Max", "Sam"]),
            ["sound_files"] = Texts(["dogbark.wav", "doorbell.wav", "siren.wav"]),
            ["system_events"] = Texts(SystemEvents),
            ["tasks"] = new JsonArray(Tasks.Select(t => (JsonNode)new JsonObject { ["type"] = t.Type, ["does"] = t.Does, ["params"] = t.Params, ["needs"] = t.Needs }).ToArray()),
            ["not_possible"] = new JsonArray(
                new JsonObject { ["request"] = "counting, queues, time in a zone", ["instead"] = "Analytics: create_analytics_counter / create_analytics_alert" },
                new JsonObject { ["request"] = "a sequence across cameras", ["instead"] = "one rule per camera" }),
        };
    }

    private static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";

    private static double Num(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    private static List<string> Texts(JsonNode? node) => (node as JsonArray ?? []).Select(n => Str(n).Trim().ToLowerInvariant()).Where(s => s.Length > 0).ToList();
}
