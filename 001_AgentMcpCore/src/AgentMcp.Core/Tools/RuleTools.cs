/*
 * Exposes MCP tools that let an assistant create, list, pause and delete event or schedule rules
 * on an Agent server, and create, change and delete its Analytics counters, alerts, speed
 * measurements and sales figures. Most tools follow the same path. They check that the connection
 * may configure, which the read-only tools skip. They resolve the optional server id to a service
 * through the injected provider, check and reshape the arguments into a JSON body, send one
 * command, and turn the reply into a compact JSON answer with wording the assistant is told to
 * pass on. Rule tools go through RuleCommandAsync. Analytics tools first look their commands up in
 * the server's capabilities, read the current counters or alerts, and let AnalyticsShaping build
 * and describe the body from that snapshot. Problems come back early as tool errors rather than
 * exceptions, so a request is not sent once a check has failed.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using AgentMcp.Core.Client;
using AgentMcp.Core.Model;
using AgentMcp.Core.Services;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace AgentMcp.Core.Tools;

/// <summary>
/// "Make the Agent do something when something happens" as the assistant sees it: one tool call that
/// turns plain words ("if a person sees a red car, tell me") into a temporary or scheduled rule on
/// the user's Agent. The Agent stores it as ordinary actions the household can see and delete in
/// the camera's Actions list.
/// </summary>
[McpServerToolType]
public sealed class RuleTools
{
    // Shown when the server lacks the Analytics commands: one wording per kind of change, each
    // pointing at the web UI.
    private const string NoAnalyticsAdd = "This server cannot have Analytics counters or alerts added by an assistant: it needs a later version of Agent DVR. They can be made under Analytics in the web UI.";
    private const string NoAnalyticsUpdate = "This server cannot have Analytics counters or alerts changed by an assistant: it needs a later version of Agent DVR. They can be changed under Analytics in the web UI.";
    private const string NoAnalyticsDelete = "This server cannot have Analytics counters or alerts deleted by an assistant: it needs a later version of Agent DVR. They can be deleted under Analytics in the web UI.";

    /// <summary>
    /// Shared by every tool. ConfigureAllowed decides whether the connection may change anything,
    /// and GetAsync turns the optional server argument into the service the call talks to. That
    /// lookup is done again on each tool call.
    /// </summary>
    private readonly IAgentServiceProvider _provider;

    public RuleTools(IAgentServiceProvider provider) => _provider = provider;

    /// <summary>
    /// Compiles the arguments into one createrule request with four parts. what holds the event,
    /// tags and vision gate; then holds the notification plus raw tasks; when holds expiry, window,
    /// timer and quiet settings; guards holds run limits, AI rate and cooldown. Every combination
    /// of timing arguments is checked here first, so only consistent requests are sent. On success
    /// it may delete the rule being replaced, and returns the server's summary with extra wording
    /// about cost and how often the rule repeats.
    /// </summary>
    [McpServerTool(Name = "create_rule", Title = "Create assistant rule",
        ReadOnly = false, Idempotent = false, Destructive = false, OpenWorld = false)]
    [Description(
        "Create a temporary or scheduled rule on the user's Agent: WHEN a detector event happens " +
        "on some cameras (optionally confirmed by asking a vision AI a question), THEN notify and/or " +
        "act (speak through the camera, play a sound, call a URL, record, move a PTZ...). The Agent " +
        "stores it as ordinary actions the user can see and delete in the camera's Actions list.\n" +
        "Call describe_rule_options FIRST unless the request is a plain notification on a camera you " +
        "already know about: it says what each camera can detect right now, which faces are enrolled, " +
        "which cameras can talk, the PTZ presets, the local time, and every task a rule can run. " +
        "Never tell the user something cannot be done without checking it.\n" +
        "How to compile a request: (1) pick the cheapest detector event that can see it - " + Events +
        ". (2) Put what to match in tags (object labels, face names, plates). (3) Use gate_prompt " +
        "ONLY for attributes a detector cannot see (colour, make, clothing, 'carrying a package'): " +
        "every trigger then costs one vision-model call, so tell the user, keep the trigger narrow " +
        "(e.g. tags=[car]) and set ai_calls_per_hour on busy cameras. Write gate_prompt as one plain " +
        "YES/NO question about the image ('Is there a red car in this image?') and leave gate_keywords " +
        "out: the Agent makes the AI answer YES or NO first and runs the tasks on YES. " +
        "When nothing the detector knows is a sensible trigger for the subject (a kangaroo is not a " +
        "dog), trigger on event=detected (motion) with the question instead of a wrong label. " +
        "If describe_rule_options says ai_provider is 'none', a question cannot be asked at all: tell " +
        "the user how to add one (Server Settings - AI Settings; Google Gemini has a free tier) - you " +
        "cannot do it for them, it is an API key - and offer the rule without the question (every car, " +
        "not just red ones), which can still notify, record and tag; you can look through those " +
        "recordings yourself later. Say when the camera cannot reliably tell the exact model at night. " +
        "(4) Time: hours / until for 'in the next N hours', days+start+end for a weekly window, date " +
        "for one day; they combine. No time = until deleted. " +
        "(5) max_runs is REQUIRED - decide it from the user's wording: 'tell me if/when', 'let me know " +
        "when', 'alert me if', 'the first time' = 1 (tell them once, then the rule pauses); " +
        "'every time', 'whenever', 'each time', 'keep telling me' = 0 (unlimited); 'the first three times' = 3. " +
        "When the wording is genuinely unclear use 1 and say so. That is for telling the USER; a rule " +
        "that acts on the scene ('tell visitors the office is round the back', 'play a bark when someone " +
        "is there', 'record the corridor when someone is at the door') normally means every time (0) " +
        "unless the user names one person or one occasion. Always tell the user which you chose. " +
        "When describe_rule_options shows a detector off or a label missing from 'finds', fix that first " +
        "(ask the user if it is a setting they may not expect to change), then create the rule - do not " +
        "wait for the refusal. Add a label from 'can_find' with control_api setaifind add=<label> (never " +
        "objects=, which replaces the list); a label that is not in 'can_find' cannot be added - use " +
        "event=detected with gate_prompt. " +
        "Something NOT happening is a quiet rule: event = what should have happened (detected = any " +
        "movement, or any sound on a microphone; objectfound + tags=[person] = nobody seen) with " +
        "quiet_minutes for 'no movement for an hour' (add start/end for 'during the day' - without them " +
        "it also fires overnight) or at_time + quiet_since for 'no movement by 9am' (at_time='09:00', " +
        "quiet_since = when the quiet period starts; ask if the user did not say, e.g. 05:00). No " +
        "gate_prompt on a quiet rule. Tell the user it notifies once per quiet spell, stays silent while " +
        "the camera is offline, and starts watching afresh after Agent DVR restarts. " +
        "Not supported: counting, dwell, sequences across cameras - say so instead of approximating. " +
        "The Agent refuses rules that cannot fire and its error names the fix (e.g. enable object " +
        "detection with control_api objectdetecton); relay that to the user rather than retrying blindly. " +
        "Always report the returned summary and any warnings so the user knows exactly what was set up. " +
        "When the Agent lists several things to fix, fix them all, then retry once. " +
        "Use preview=true to check a rule and read it back before creating it when the request was " +
        "vague or has a cost. " +
        "To change an existing rule ('send it to my wife too', 'make it every time') create the new " +
        "version with replaces=<its ident>. " +
        "A check at a set time ('if the bins aren't out on Sunday at 8pm message Max', 'is the gate shut " +
        "at 10pm') is event='time' + at_time (+days or date) + gate_prompt + act_on; max_runs=0 for " +
        "'every Sunday', 1 with a date for a one-off. " +
        "A message to someone other than the user is SMS or email (ask for the number or address) - " +
        "push only reaches the user. Configure tool: only call when the user asked for the rule.")]
    public async Task<CallToolResult> CreateRule(
        [Description("The user's request in their own words, verbatim. Shown in the Agent UI as the rule's name.")]
        string instruction,
        [Description("Cameras/microphones the rule covers: ids ('2:1') or names from list_devices. Pass an empty array when you give 'scope' instead.")]
        string[] devices,
        [Description("Detector event that triggers the rule - or, with quiet_minutes / quiet_since, the event that should have happened and did not. One of: " + Events + ". Use 'time' with at_time (a set time of day) or every_minutes (a timer) for a rule that runs on a schedule instead of on an event.")]
        string @event,
        [Description("REQUIRED. How many times to notify before the rule pauses itself: 1 for 'tell me if/when...' (once), 0 for 'every time / whenever' (unlimited), N for 'the first N times'.")]
        int max_runs,
        [Description("What the event must contain: object labels for objectfound, names for facerecognized, plates for licenseplaterecognized, sound labels for soundrecognized. Empty = any. Lower case.")]
        string[]? tags = null,
        [Description("Optional YES/NO question the vision AI is asked about the image on each trigger, e.g. 'Is the car in this image a red Fiat Punto or similar small red hatchback?'. The tasks run when it answers YES. Only for attributes detectors cannot see. Costs one AI call per trigger.")]
        string? gate_prompt = null,
        [Description("Usually omit. Only for a question with several possible answers: the tasks run when the reply contains one of these words (the Agent tells the AI to answer with a listed word or NONE). Never 'yes', 'no' or 'none'.")]
        string[]? gate_keywords = null,
        [Description("How to tell the USER: 'push' (default; the user's mobile app), 'email', or 'none' (only run 'tasks' - e.g. a message spoken to a visitor).")]
        string notify = "push",
        [Description("Notification text. Tokens: {NAME} camera, {TAGS} what matched, {AI} the AI reply, {TIME}, {DATE}. Empty = the camera's default template.")]
        string? message = null,
        [Description("Recipient for notify='email'.")]
        string? email_to = null,
        [Description("Things to DO when it fires, as a JSON array of tasks from describe_rule_options, each {\"type\":CODE, <param name>:value}. Examples: [{\"type\":\"SPTC\",\"text\":\"I left the key under the mat\"}] says it through the camera; [{\"type\":\"ATC\",\"file\":\"dogbark.wav\"}]; [{\"type\":\"URL\",\"url\":\"https://example.com/hook\"}]; [{\"type\":\"TRGR\",\"device\":\"Corridor 2\",\"seconds\":60}] records on another camera; [{\"type\":\"PRESET\",\"device\":\"Gate cam\",\"command\":\"Gate\"}]. Runs as well as 'notify'.")]
        JsonElement? tasks = null,
        [Description("Expire after this many hours from now ('in the next 6 hours' → 6).")]
        double? hours = null,
        [Description("Expire at this local date/time, ISO 8601 (e.g. 2026-09-20T18:00). Alternative to hours.")]
        string? until = null,
        [Description("Weekly window days: ['mon','tue',...] or ['sat','sun']. Needs start and end. Empty with start/end = every day.")]
        string[]? days = null,
        [Description("Window start: local 24h HH:mm ('14:00'), or 'sunrise' / 'sunset' with an optional offset in minutes ('sunset', 'sunset+30', 'sunrise-15') - the Agent works the time out again every day. 'After dark' = start='sunset', end='sunrise'.")]
        string? start = null,
        [Description("Window end: local HH:mm, or sunrise / sunset (+/- minutes) like start. Before start = overnight.")]
        string? end = null,
        [Description("One specific local day, yyyy-MM-dd ('this Tuesday' → its date). The rule expires at the end of that day/window.")]
        string? date = null,
        [Description("With event='time': the local time, HH:mm - or sunrise / sunset with an optional offset in minutes ('sunset-30') - at which the rule runs - on 'days' (empty = every day) or on 'date'. With gate_prompt it looks at the camera then and acts on the answer ('if the bins aren't out on Sunday at 8pm...': days=['sun'], at_time='20:00', gate_prompt='Are the wheelie bins out at the kerb?', act_on='no'). Without gate_prompt it just runs the tasks then. Do not combine with start/end.")]
        string? at_time = null,
        [Description("With event='time': run every this many minutes (1-1440; at least 5 with gate_prompt) instead of at one time of day - 'take a photo every hour' = 60, 'check the gate every 15 minutes' = 15. Combine with start/end/days to limit it to a window ('every 10 minutes overnight'). Each run with gate_prompt is one AI call: say the cost. Not with at_time.")]
        int? every_minutes = null,
        [Description("Quiet rule, rolling: run the tasks when 'event' has NOT happened for this many minutes (2-10080). 'Tell me if nothing has moved in the kitchen for an hour during the day' = event='detected', quiet_minutes=60, start='08:00', end='21:00'. 'Let me know if there is no movement on camera 11 in the next 2 minutes' = event='detected', quiet_minutes=2, max_runs=1, hours=1 (so the rule tidies itself away); the count starts when the rule is created. Needs only the motion detector on - not alerts, not recording. It fires once per quiet spell; the clock starts when the window opens. Not with at_time, every_minutes or gate_prompt.")]
        int? quiet_minutes = null,
        [Description("Quiet rule, by a deadline: with at_time, the local HH:mm the quiet period starts. The rule checks at at_time and runs the tasks only if 'event' has NOT happened since then. 'Alert me if no movement by 9am' = event='detected', at_time='09:00', quiet_since='05:00'. If it is later in the day than at_time it means yesterday (quiet_since='22:00', at_time='07:00' = overnight). Not with quiet_minutes or gate_prompt.")]
        string? quiet_since = null,
        [Description("Which answer to gate_prompt runs the tasks: 'yes' (default) or 'no'. Ask the natural question and use 'no' for 'if X is NOT...' - do not invert the question.")]
        string act_on = "yes",
        [Description("Cap on vision-AI calls per hour when gate_prompt is used. Default 30. Raise only if the user accepts the cost.")]
        int? ai_calls_per_hour = null,
        [Description("With a weekly window, max_runs counts per opening of the window by default ('weekdays 9 to 5, tell me if...' = once a day). true = stop for good after max_runs.")]
        bool stop_for_good = false,
        [Description("Least number of seconds between two runs of the rule. Usually omit: the Agent uses 60 for rules that notify and 30 for rules that act (speak, play a sound, record, call a URL), because a detector reports a person on every cycle while they stand there and 'every time' means every visit. Raise it for 'no more than once an hour' (3600); 0 = every single detection.")]
        int? min_seconds_between = null,
        [Description("Instead of listing devices: 'all' (every device), 'group:<name>' or 'location:<name>' (names from describe_rule_options) - the rule follows the group, so a camera added to it later is covered; or 'system' for a rule of the server itself, which needs no device: it runs on a system event (event = armed, disarmed, profileapplied, uiconnected, uidisconnected, uinosessions) or at a set time ('arm the system at 2pm' = scope='system', event='time', at_time='14:00', notify='none', tasks=[{\"type\":\"ARM\"}]). Use it whenever the user names a group, a location, 'all the cameras' or the system rather than particular cameras. A system rule cannot ask the AI about an image or speak through a camera, and its tasks must name any device they act on.")]
        string? scope = null,
        [Description("true = check the rule and return what it would do, with warnings, WITHOUT creating it.")]
        bool preview = false,
        [Description("Ident of an existing rule this one replaces: it is deleted once the new rule has been created.")]
        string? replaces = null,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        // The same rule the Agent's UI builds: devices + a detector event + optional extra tags +
        // tasks (pushes, URL calls, recordings...) + a when window, and, when a vision question is
        // wanted, a gate that asks it first. The Agent compiles that and stores ordinary actions.
        if (!_provider.ConfigureAllowed) return NotAllowed();

        // The permission check comes first, so a connection without the configure scope never
        // reaches a server. A failed server lookup is reported under the id given, or under
        // 'server' when none was given.
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        // The instruction is required because it becomes the rule's name; a blank one is refused
        // before any device is resolved.
        if (string.IsNullOrWhiteSpace(instruction))
            return ToolResults.Error("instruction is required: the user's request in their own words.");
        // A scope stands in for the device list, so devices are only required when no scope is
        // given.
        var scoped = !string.IsNullOrWhiteSpace(scope);
        if (!scoped && (devices is null || devices.Length == 0))
            return ToolResults.Error("devices is required: at least one camera or microphone (id or name from list_devices) - or give scope: all, group:<name>, location:<name> or system.");
        // With a scope, any devices passed are dropped: the request carries an empty devices array
        // and the scope alone decides what the rule covers.
        if (scoped) devices = [];
        // Only a blank event is refused here; an unknown event name is passed on for the server to
        // judge.
        if (string.IsNullOrWhiteSpace(@event))
            return ToolResults.Error("event is required. One of: " + Events);

        // The Agent sees ids, not names: resolve what the user said, and remember names so the
        // summary in the answer matches what the assistant told the user.
        var devs = new JsonArray();
        // Names are collected in the same order as the devices, for the evaluation text, which
        // joins them with commas.
        var names = new List<string>();
        // devices cannot be null here: without a scope it was checked to be non-empty, and with
        // one it was set to an empty array. Each name is resolved in turn and the first failure
        // ends the call, so no rule with part of its devices is sent.
        foreach (var name in devices)
        {
            var d = await service.ResolveDeviceAsync(name, ct);
            if (!d.IsOk) return ToolResults.Failure(d, service.ServerId);
            // The server is given the object type and object id pair, not the name the user used.
            devs.Add(new JsonObject { ["ot"] = d.Value.Ot, ["oid"] = d.Value.Oid });
            names.Add(d.Value.Name);
        }

        // A gate_prompt of only whitespace counts as no gate.
        var gated = !string.IsNullOrWhiteSpace(gate_prompt);
        // Keywords are possible answers to a question, so giving them without a prompt is refused.
        if (!gated && gate_keywords is { Length: > 0 })
            return ToolResults.Error("gate_keywords needs gate_prompt.");

        // Four flags describe the timing: timedRule (at_time set), intervalRule (every_minutes
        // above zero), quiet (quiet_minutes above zero) and since (quiet_since set). A zero or
        // negative every_minutes or quiet_minutes counts as not given. The event is trimmed and
        // lower-cased once, and that form is what gets sent.
        var timedRule = !string.IsNullOrWhiteSpace(at_time);
        var intervalRule = every_minutes is > 0;
        var ev = @event.Trim().ToLowerInvariant();
        var quiet = quiet_minutes is > 0;
        var since = !string.IsNullOrWhiteSpace(quiet_since);
        // The quiet-rule checks return at the first conflict. For example quiet_minutes=60 with
        // at_time='09:00' fails the rolling check, while event='detected' with at_time='09:00' and
        // quiet_since='05:00' passes all of them.
        if (quiet || since)
        {
            // quiet_minutes and quiet_since are two different kinds of quiet rule and cannot be
            // mixed in one rule.
            if (quiet && since)
                return ToolResults.Error("Give quiet_minutes ('not for this long') or quiet_since with at_time ('not since a time, checked at another'), not both.");
            // A quiet rule watches for an event that does not happen, so it needs a real event;
            // 'time' and 'none' have nothing to miss.
            if (ev is "time" or "none")
                return ToolResults.Error("A quiet rule needs the event that should have happened: detected (any movement), objectfound with tags=['person'], soundrecognized...");
            // A quiet rule fires on the absence of an event, so there is no image at a moment for
            // the AI to be asked about.
            if (gated)
                return ToolResults.Error("A quiet rule cannot use gate_prompt: there is no moment to look at. For 'is X there at 9am' use event='time' + at_time + gate_prompt instead.");
            // A timer and a quiet period are two ways of deciding when to run, and only one is
            // accepted.
            if (intervalRule)
                return ToolResults.Error("every_minutes cannot be combined with quiet_minutes / quiet_since.");
            // quiet_minutes is a rolling check, so at_time with it is refused; its hours are
            // limited with start/end instead.
            if (quiet && timedRule)
                return ToolResults.Error("quiet_minutes is a rolling check: limit it to certain hours with start/end, not at_time. For 'nothing by 9am' use at_time='09:00' with quiet_since.");
            // quiet_since measures back from the check made at at_time, so it cannot stand without
            // one.
            if (since && !timedRule)
                return ToolResults.Error("quiet_since needs at_time: the time the check is made ('no movement by 9am' = at_time='09:00', quiet_since='05:00').");
            // The pattern binds as quiet_minutes is (< 2 or > 10080): 1 and 10081 are refused,
            // while 2 and 10080 (a week in minutes) pass.
            if (quiet && quiet_minutes is < 2 or > 10080)
                return ToolResults.Error("quiet_minutes must be 2-10080.");
        }
        // This check and the two after it apply to every rule, quiet or not.
        if (timedRule && intervalRule)
            return ToolResults.Error("at_time and every_minutes cannot be combined: at_time runs the rule at one time of day, every_minutes runs it on a timer.");
        // A timer rule that is not a quiet rule must use event 'time' or 'none'. For example
        // event='objectfound' with at_time is refused and pointed at start/end.
        if (!(quiet || since) && (timedRule || intervalRule) && ev is not "time" and not "none")
            return ToolResults.Error("at_time / every_minutes make a rule that runs on a timer, so event must be 'time'. To limit an event rule to certain hours use start/end instead.");
        // The other direction: event 'time' with neither at_time nor a positive every_minutes has
        // nothing to run it.
        if (!timedRule && !intervalRule && ev == "time")
            return ToolResults.Error("event='time' needs at_time (HH:mm) or every_minutes.");
        // At most a day between runs; a rule that asks the AI a question runs at most every 5 minutes.
        if (intervalRule && (every_minutes > 1440 || (every_minutes < 5 && !string.IsNullOrWhiteSpace(gate_prompt))))
            return ToolResults.Error("every_minutes must be 1-1440, and at least 5 when the rule asks the AI a question.");
        // A null act_on falls back to 'yes'; case and spaces are ignored, so ' NO ' becomes 'no'.
        act_on = (act_on ?? "yes").Trim().ToLowerInvariant();
        if (act_on is not "yes" and not "no")
            return ToolResults.Error("act_on must be 'yes' or 'no'.");

        // what is the trigger. The event is left out for plain timer rules, which run on the
        // clock. It is kept for quiet rules, where it names what should have happened.
        JsonObject what = new();
        if (quiet || since || !(timedRule || intervalRule)) what["event"] = ev;   // quiet rules name what should have happened; timer rules have no event
        // Tags are trimmed and lower-cased. A null or empty array sends no tags key at all.
        if (tags is { Length: > 0 }) what["tags"] = new JsonArray(tags.Select(t => (JsonNode)t.Trim().ToLowerInvariant()).ToArray());
        if (gated)
        {
            // The gate carries the trimmed question and the answer ('yes' or 'no') that runs the
            // tasks.
            JsonObject g = new() { ["prompt"] = gate_prompt!.Trim(), ["on"] = act_on };
            // Keywords are trimmed and lower-cased, and blanks, 'yes' and 'no' are dropped; for
            // example ['Red', ' yes ', ''] becomes ['red']. When nothing is left no keywords key
            // is sent, and the gate stays a YES/NO question.
            var kw = (gate_keywords ?? []).Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length > 0 && k != "yes" && k != "no").ToArray();
            if (kw.Length > 0) g["keywords"] = new JsonArray(kw.Select(k => (JsonNode)k).ToArray());
            what["gate"] = g;
        }

        // then is the list of actions run on a match, starting with the notification chosen by
        // notify and followed by any tasks.
        JsonArray then = [];
        // A null notify means push; matching ignores case and surrounding spaces.
        switch ((notify ?? "push").Trim().ToLowerInvariant())
        {
            case "push":
                // Push becomes a PM task whose first parameter is the message text; a null message
                // is sent as an empty string.
                then.Add(new JsonObject { ["type"] = "PM", ["param1"] = message ?? "" });
                break;
            case "email":
                // Email needs a recipient. The E task carries the trimmed address, a fixed '1', an
                // empty third parameter and the message text.
                if (string.IsNullOrWhiteSpace(email_to)) return ToolResults.Error("email_to is required for notify='email'.");
                then.Add(new JsonObject { ["type"] = "E", ["param1"] = email_to!.Trim(), ["param2"] = "1", ["param3"] = "", ["param4"] = message ?? "" });
                break;
            case "none":
                break;
            default: return ToolResults.Error("notify must be 'push', 'email' or 'none'.");
        }
        // Tasks are read only when the argument is a JSON array, and any other kind of value adds
        // nothing. Each element must be an object and is copied into then unchanged, after the
        // notification. Nothing here checks its codes or parameters.
        if (tasks is { ValueKind: JsonValueKind.Array } arr)
            foreach (var t in arr.EnumerateArray())
            {
                if (t.ValueKind != JsonValueKind.Object) return ToolResults.Error("tasks must be an array of {type, param1..param6} objects.");
                // Parsing the raw text again turns a JsonElement, which belongs to the incoming
                // argument, into a JsonNode that can be added to the JsonArray.
                then.Add(JsonNode.Parse(t.GetRawText())!);
            }
        // A rule must do something, so notify='none' with no tasks, or with an empty tasks array,
        // is refused.
        if (then.Count == 0)
            return ToolResults.Error("Nothing to do: set notify to push/email or give tasks.");

        // when holds expiry, window, schedule and quiet settings. hours and until are both passed
        // if both are given. until, like date below, goes as the trimmed text the caller wrote and
        // is not parsed here.
        JsonObject when = new();
        if (hours is > 0) when["hours"] = hours.Value;
        if (!string.IsNullOrWhiteSpace(until)) when["until"] = until!.Trim();
        // A window exists when start or end is given, or when days are given on a rule without
        // at_time; for at_time rules the days go in the at block instead. For example
        // days=['sat','sun'] with no start, no end and no at_time makes a window, which the next
        // check then refuses for its missing times.
        var windowed = !string.IsNullOrWhiteSpace(start) || !string.IsNullOrWhiteSpace(end) || (days is { Length: > 0 } && !timedRule);
        // every_minutes, quiet_minutes and quiet_since go into when as given. The first two were
        // range-checked above; quiet_since is passed as trimmed text.
        if (intervalRule) when["every_minutes"] = every_minutes!.Value;
        if (quiet) when["quiet_minutes"] = quiet_minutes!.Value;
        if (since) when["quiet_since"] = quiet_since!.Trim();
        if (windowed)
        {
            // Both ends are needed. Values such as 'sunset+30' are not parsed here and go to the
            // server as written.
            if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end))
                return ToolResults.Error("A window needs both start and end (HH:mm).");
            JsonObject w = new() { ["start"] = start!.Trim(), ["end"] = end!.Trim() };
            // Days are trimmed and lower-cased; when none are given the window has no days key.
            if (days is { Length: > 0 }) w["days"] = new JsonArray(days.Select(d => (JsonNode)d.Trim().ToLowerInvariant()).ToArray());
            when["window"] = w;
        }
        // date is passed through as trimmed text and can be combined with the other time settings.
        if (!string.IsNullOrWhiteSpace(date)) when["date"] = date!.Trim();
        // For at_time rules the time and any days go into an at block. A start or end given
        // together with at_time made windowed true, and is refused here before anything is built.
        if (timedRule)
        {
            if (windowed) return ToolResults.Error("at_time cannot be combined with start/end.");
            when.Remove("window");
            JsonObject at = new() { ["time"] = at_time!.Trim() };
            if (days is { Length: > 0 }) at["days"] = new JsonArray(days.Select(d => (JsonNode)d.Trim().ToLowerInvariant()).ToArray());
            when["at"] = at;
        }

        // guards limits how often the rule runs. Each key is sent only when set, otherwise the
        // server's default applies.
        JsonObject guards = new();
        // max_runs of 0 or below sends no maxruns key, which is the unlimited case.
        if (max_runs > 0) guards["maxruns"] = max_runs;
        // The AI rate is sent only when positive. With null or 0 it is left out, and the
        // evaluation text below reports 30 in that case.
        if (ai_calls_per_hour is > 0) guards["airate"] = ai_calls_per_hour.Value;
        if (stop_for_good) guards["per"] = "ever";          // per a window instead is the server's default
        // Unlike the other guards, 0 is sent here, meaning every detection. Only null or a
        // negative value leaves the cooldown to the server.
        if (min_seconds_between is >= 0) guards["cooldown"] = min_seconds_between.Value;

        // scope is sent as JSON null when none was given, and origin marks the rule as made by the
        // assistant.
        JsonObject args = new()
        {
            ["instruction"] = instruction.Trim(),
            ["origin"] = "assistant",
            ["devices"] = devs,
            ["scope"] = scoped ? scope!.Trim() : null,
            ["what"] = what,
            ["then"] = then,
            ["when"] = when,
            ["guards"] = guards,
        };
        // A preview sends exactly the same rule with one extra flag, so what the server reports
        // back matches what a real create would make.
        if (preview) args["preview"] = true;

        // The whole rule goes as one JSON string; the last argument is true only for quiet rules.
        var res = await service.RuleCommandAsync("createrule", null, args.ToJsonString(), ct, quiet || since);
        // A refusal from the server is returned as it comes, under this server's id, and the
        // replaced rule is not touched.
        if (!res.IsOk) return ToolResults.Failure(res, service.ServerId);

        // rule may be missing from the reply; Str and Compact both accept null.
        var rule = res.Value["rule"];
        // A reply without a warnings array gives no warnings; null or empty entries are dropped.
        var warningsNode = res.Value["warnings"] as JsonArray;
        var warnings = warningsNode is null ? Array.Empty<string>()
            : warningsNode.Select(w => w?.ToString() ?? "").Where(w => w.Length > 0).ToArray();

        string? replaced = null;
        // The old rule is deleted only after the new one was created, and never on a preview, so a
        // failed create leaves the old rule in place. A failed delete does not fail the call:
        // replaced then tells the assistant that both rules now exist.
        if (!preview && !string.IsNullOrWhiteSpace(replaces))
        {
            var del = await service.RuleCommandAsync("deleterule", new Dictionary<string, string> { ["ident"] = replaces.Trim() }, ct: ct);
            replaced = del.IsOk ? replaces.Trim() : $"NOT deleted ({replaces.Trim()}): delete it with delete_rule or there are now two rules";
        }

        string? evaluation = null;
        // Gated rules add a cost note: event rules cost one AI call per trigger, up to the hourly
        // cap, and timer rules one per run.
        if (gated)
        {
            // The cap shown is the caller's value when positive, otherwise 30.
            int aiCallsPerHour = ai_calls_per_hour is > 0 ? ai_calls_per_hour.Value : 30;
            // Worked estimates for timer rules: every_minutes=90 is over 60, so integer division
            // gives 1440/90 = 16 a day. every_minutes=15 gives 60/15 = 4 an hour. every_minutes=45
            // gives 60/45 = 0, and Math.Max raises it to 1. An at_time rule gets no count.
            evaluation = !(timedRule || intervalRule)
                ? $"This rule asks the vision AI a question every time '{@event}' fires on {(scoped ? scope!.Trim() : string.Join(", ", names))} (at most {aiCallsPerHour} calls per hour). " +
                  "Tell the user it costs an AI call per trigger and that small details (exact car model, colour at night on infrared) are not always reliable."
                : $"This rule looks at {(scoped ? scope!.Trim() : string.Join(", ", names))} {(timedRule ? $"at {at_time}" : $"every {every_minutes} minutes")} and asks the vision AI the question - one AI call each time it runs{(intervalRule ? every_minutes > 60 ? $", about {1440 / every_minutes} a day" : $", about {Math.Max(1, 60 / every_minutes!.Value)} an hour" : "")}. " +
                  $"It acts only on a clear {act_on.ToUpperInvariant()}; if the AI cannot tell (dark, infrared, view blocked) nothing happens. Tell the user.";
        }

        // created is false on a preview. For repeats, max_runs of 0 or below means every time.
        // Otherwise the wording follows the guards the server stored: per 'window' means the count
        // starts again each time the window opens, and anything else means the rule pauses after
        // max_runs.
        return ToolResults.Json(new
        {
            server = service.ServerId,
            created = !preview,
            preview = preview ? "Nothing was created. Read the summary and warnings back to the user, then call again without preview." : null,
            warnings,
            replaced,
            summary = Str(rule, "summary"),
            rule = Compact(rule),
            repeats = max_runs <= 0
                ? "Notifies every time it matches until it expires or is deleted. Tell the user."
                : rule?["guards"]?["per"]?.ToString() == "window"
                    ? $"Notifies {(max_runs == 1 ? "once" : max_runs + " times")} each time its time window opens (e.g. once a day), not once for ever. Tell the user; stop_for_good=true changes that."
                    : $"Notifies {(max_runs == 1 ? "once" : max_runs + " times")}, then pauses itself (resume with pause_rule paused=false). Tell the user.",
            evaluation,
        });
    }

    /// <summary>
    /// Read-only, so there is no permission check. With devices, each one is resolved and their ids
    /// go as one comma-separated devices query; without devices no query is sent. The server's
    /// reply is returned as its raw JSON text, not reshaped.
    /// </summary>
    [McpServerTool(Name = "describe_rule_options", Title = "What rules can do here",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description(
        "What a rule can be made of on THIS server, read live: the server's local time and timezone; " +
        "for each device the events it can raise, whether object / face / number plate / sound " +
        "recognition is on, which objects it looks for now ('finds') and which it could look for " +
        "('can_find'), whether it can talk (speaker), its PTZ presets, whether its schedule and " +
        "alerts are on; the enrolled face names, sound files and profiles; every task a rule can run " +
        "(speak through a camera, play a sound, call a URL, record on another camera, move a PTZ, " +
        "email, SMS...) with its parameters and what it needs; and the kinds of request that are not " +
        "possible with what to offer instead. " +
        "Call it before create_rule for anything beyond a plain notification, and to answer questions " +
        "like 'which cameras can spot dogs?', 'who do you recognise?', 'can the door camera talk?'. " +
        "Changes nothing.")]
    public async Task<CallToolResult> DescribeRuleOptions(
        [Description("Devices to describe: ids ('2:1') or names from list_devices. Omit for every enabled device.")]
        string[]? devices = null,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        Dictionary<string, string>? query = null;
        if (devices is { Length: > 0 })
        {
            var ids = new List<string>();
            foreach (var name in devices)
            {
                var d = await service.ResolveDeviceAsync(name, ct);
                if (!d.IsOk) return ToolResults.Failure(d, service.ServerId);
                // This tool sends each device's Id string, whereas create_rule sends the ot and
                // oid pair.
                ids.Add(d.Value.Id);
            }
            query = new() { ["devices"] = string.Join(",", ids) };
        }

        var res = await service.RuleCommandAsync("getruleoptions", query, ct: ct);
        return res.IsOk ? ToolResults.Text(res.Value!.ToJsonString())
                        : ToolResults.Failure(res, service.ServerId);
    }

    /// <summary>
    /// Read-only. Each rule in the reply goes through Compact, so stored actions and schedule rows
    /// are dropped. A reply with no rules array gives count 0 and an empty list.
    /// </summary>
    [McpServerTool(Name = "list_rules", Title = "List assistant rules",
        ReadOnly = true, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description(
        "List the rules on the Agent (rules made with create_rule, or by the user through the same " +
        "feature): ident, the original instruction, a one-line summary, devices, what/when/then, " +
        "whether it is active, how often it fired and when it expires.")]
    public async Task<CallToolResult> ListRules(
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        var res = await service.RuleCommandAsync("listrules", ct: ct);
        if (!res.IsOk) return ToolResults.Failure(res, service.ServerId);

        // Keep the stored action list out of the answer: the assistant needs only the ident to delete a
        // rule, and the detail lives in the camera's Actions list in Agent.
        var rules = new List<object?>();
        // A reply whose rules value is not an array counts as no rules rather than an error.
        if (res.Value["rules"] is JsonArray arr)
            foreach (var r in arr) rules.Add(Compact(r));
        return ToolResults.Json(new { server = service.ServerId, count = rules.Count, rules });
    }

    /// <summary>
    /// Permission is checked before the server is resolved, and the ident after. The ident is
    /// trimmed and echoed back in the answer.
    /// </summary>
    [McpServerTool(Name = "delete_rule", Title = "Delete assistant rule",
        ReadOnly = false, Idempotent = true, Destructive = true, OpenWorld = false)]
    [Description(
        "Delete a rule and everything it created on the Agent (its actions and schedule entries). Use the " +
        "ident from list_rules or create_rule. Configure tool: only call when the user asked.")]
    public async Task<CallToolResult> DeleteRule(
        [Description("Rule ident from list_rules / create_rule.")] string ident,
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return NotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        if (string.IsNullOrWhiteSpace(ident)) return ToolResults.Error("ident is required (from list_rules).");
        var res = await service.RuleCommandAsync("deleterule", new Dictionary<string, string> { ["ident"] = ident.Trim() }, ct: ct);
        return res.IsOk ? ToolResults.Json(new { server = service.ServerId, deleted = true, ident = ident.Trim() })
                        : ToolResults.Failure(res, service.ServerId);
    }

    /// <summary>
    /// One tool covers both directions: paused=true sends pauserule and false sends resumerule. The
    /// answer echoes the flag along with the server's summary and compacted rule.
    /// </summary>
    [McpServerTool(Name = "pause_rule", Title = "Pause or resume assistant rule",
        ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description(
        "Pause a rule (it stays listed but never fires) or resume it. Resuming a rule that hit its " +
        "max_runs re-arms it. Configure tool: only call when the user asked.")]
    public async Task<CallToolResult> PauseRule(
        [Description("Rule ident from list_rules / create_rule.")] string ident,
        [Description("true to pause (default), false to resume.")] bool paused = true,
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return NotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        if (string.IsNullOrWhiteSpace(ident)) return ToolResults.Error("ident is required (from list_rules).");
        var res = await service.RuleCommandAsync(paused ? "pauserule" : "resumerule", new Dictionary<string, string> { ["ident"] = ident.Trim() }, ct: ct);
        if (!res.IsOk) return ToolResults.Failure(res, service.ServerId);
        var rule = res.Value["rule"];
        return ToolResults.Json(new { server = service.ServerId, paused, summary = Str(rule, "summary"), rule = Compact(rule) });
    }

    /// <summary>
    /// Used by the four rule tools that change things; the Analytics tools use AnalyticsNotAllowed
    /// instead.
    /// </summary>
    private static CallToolResult NotAllowed() => ToolResults.Error(
        "This connection was not authorized to create rules. Rules need the 'agentdvr:configure' " +
        "scope; reconnect and grant it to use them.");

    /// <summary>
    /// Shared by the Analytics counter, alert and speed tools; the sales tool has its own wording.
    /// </summary>
    private static CallToolResult AnalyticsNotAllowed() => ToolResults.Error(
        "This connection was not authorized to add Analytics counters or alerts. They need the " +
        "'agentdvr:configure' scope; reconnect and grant it to use them.");

    /// <summary>A value of a rule as text: strings as they are, anything else as its JSON.</summary>
    private static string Str(JsonNode? node, string key)
    {
        // A null node, a missing key, or an object or array value gives ''. A string is returned
        // as it is. Any other value is returned as its JSON text with surrounding quotes trimmed,
        // so 5 becomes '5' and true becomes 'true'.
        if (node?[key] is not JsonValue value) return "";
        return value.TryGetValue<string>(out var text) ? text ?? "" : value.ToJsonString().Trim('"');
    }

    /// <summary>A rule without its stored actions and schedule rows.</summary>
    private static JsonNode? Compact(JsonNode? rule)
    {
        // Anything that is not an object, null included, comes back unchanged. Objects are
        // deep-cloned first, so removing actions and schedule_rows leaves the caller's node
        // untouched.
        if (rule is not JsonObject obj) return rule;
        var copy = (JsonObject)obj.DeepClone();
        copy.Remove("actions");
        copy.Remove("schedule_rows");
        return copy;
    }

    /// <summary>
    /// A const, so it can be joined into attribute descriptions, which need compile-time strings.
    /// It also fills the error text for a missing event.
    /// </summary>
    private const string Events = "objectfound (labels via tags: person, car, truck, dog, cat, bicycle, package...), objectnotfound, facerecognized (tags = names from the face database), facenotrecognized, licenseplaterecognized (tags = plates), licenseplatenotrecognized, soundrecognized (microphones; tags = sound labels), detected (any motion), alert, loiterdetected, disconnect, reconnect, recordingstarted, covered";

    /// <summary>
    /// The order matters. First the capabilities must show both the read and the add command. Then
    /// the lines argument is resolved to cameras, and then the current counters are read, because
    /// NewCounter builds the body against that snapshot. A preview stops before the add command.
    /// Otherwise the counter the server returned is described, or the body sent when there is none.
    /// </summary>
    [McpServerTool(Name = "create_analytics_counter", Title = "Create occupancy counter",
        ReadOnly = false, Idempotent = false, Destructive = false, OpenWorld = false)]
    [Description(
        "Add an occupancy counter to Agent's Analytics: a running count of how many are inside, from one " +
        "or more counting lines - each crossing in the direction that counts as coming in adds one, the " +
        "other way takes one away - going back to nothing at its daily reset time. A venue with one " +
        "entrance and three exits, a camera on each, is ONE counter with four lines. " +
        "Call get_analytics_setup first: it lists each camera's counting lines by name and number. " +
        "The lines must already be drawn (Analytics > Cameras in the web UI); you cannot draw one. " +
        "For each line say which way is coming in: 'inward' is the way the arrow drawn on the line " +
        "points, 'outward' the other. If the user has not said which way the arrow points at a door, ask, " +
        "or say which you assumed - a counter with a line the wrong way round counts down as people arrive. " +
        "Set capacity when there is a limit ('no more than 50 in the shop'): the full-screen Go / Wait " +
        "display and occupancy alerts use it. Set reset to a time the place is empty (default midnight; " +
        "05:00 for a club that closes at 03:00). It starts at zero: if people are already inside, tell the " +
        "user the count can be set by hand (control_api analyticscounterset). Use preview=true to check " +
        "and read it back first. Follow with create_analytics_alert (type occupancy) for 'tell me when " +
        "it is full'. The running count is in get_analytics_live. Configure tool: only call when the user " +
        "asked for a counter.")]
    public async Task<CallToolResult> CreateAnalyticsCounter(
        [Description("What the counter is called, e.g. 'Shop floor'. Must not be the name of an existing counter.")]
        string name,
        [Description("The counting lines, as a JSON array: " +
            "[{\"camera\":\"Front door\",\"line\":\"Entrance\",\"counts_in\":\"inward\"}]. camera = id ('2:1') or " +
            "name; line = the line's name or number from get_analytics_setup (may be left out when the camera has " +
            "one line); counts_in = 'inward' (the way the line's arrow points; default) or 'outward'.")]
        JsonElement lines,
        [Description("Only count these classes of object, e.g. ['person'] or ['car','truck','bus']. Omit to count " +
            "everything the cameras detect.")]
        string[]? classes = null,
        [Description("The most allowed inside; omit or 0 for no limit.")]
        int? capacity = null,
        [Description("Local time of day the count goes back to nothing, HH:mm. Default 00:00.")]
        string? reset = null,
        [Description("true = check it and return what would be made, WITHOUT making it.")]
        bool preview = false,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return AnalyticsNotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        // Commands are looked up by name in the server's capabilities. A missing one means this
        // server cannot do it, so the fixed NoAnalyticsAdd text is returned instead of a call.
        var capabilities = await service.GetCapabilitiesAsync(ct);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, service.ServerId);
        var readCmd = capabilities.Value.FindCommand("analyticscounters");
        var addCmd = capabilities.Value.FindCommand("analyticscounteradd");
        if (readCmd is null || addCmd is null)
            return ToolResults.Error(NoAnalyticsAdd);

        // Lines are resolved before anything is read, so a bad camera name fails without reading
        // counters.
        var (wanted, linesError) = await CounterLinesAsync(service, lines, "lines", ct);
        if (linesError is not null) return linesError;

        var have = await service.CallApiAsync(readCmd, ct: ct);
        if (!have.IsOk) return ToolResults.Failure(have, service.ServerId);
        // A reply can arrive but still carry an error. ErrorOf pulls it out and Problem words it
        // for the user; this pair follows every Analytics call in the class.
        var error = AnalyticsShaping.ErrorOf(have.Value);
        if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));

        // Gives either a body or a problem; a null body means the problem text is the answer.
        var (body, problem) = AnalyticsShaping.NewCounter(have.Value, name, wanted, classes, capacity, reset);
        if (body is null) return ToolResults.Error(problem!);

        // The preview describes the body as it would be sent, against the same snapshot.
        if (preview)
            return ToolResults.Json(new
            {
                server = service.ServerId,
                created = false,
                preview = "Nothing was created. Read it back to the user, then call again without preview.",
                counter = AnalyticsShaping.CounterInWords(have.Value, body),
            });

        // The body goes to the add command as JSON text through the lines argument.
        var made = await service.CallApiAsync(addCmd, lines: body.ToJsonString(), ct: ct);
        if (!made.IsOk) return ToolResults.Failure(made, service.ServerId);
        var refused = AnalyticsShaping.ErrorOf(made.Value);
        if (refused is not null) return ToolResults.Error(AnalyticsShaping.Problem(refused));

        // The counter in the server's reply is preferred over the body sent when the reply carries
        // one.
        return ToolResults.Json(new
        {
            server = service.ServerId,
            created = true,
            counter = AnalyticsShaping.CounterInWords(have.Value, made.Value?["counter"] as JsonObject ?? body),
            note = "It starts at zero and counts from now. Tell the user which way counts as coming in on " +
                   "each line, and that it is under Analytics > Counters in the web UI, where it can be " +
                   "changed or deleted. Its count is in get_analytics_live.",
        });
    }

    /// <summary>
    /// Needs three commands: counters read, alerts read and alert add. The device is optional but
    /// must be a camera. The counters snapshot and the existing alerts both go to NewAlert, which
    /// returns the body, a description in words ('about') and any problem. A preview skips only the
    /// add call; the rest of the answer is built the same way from the body.
    /// </summary>
    [McpServerTool(Name = "create_analytics_alert", Title = "Create Analytics alert",
        ReadOnly = false, Idempotent = false, Destructive = false, OpenWorld = false)]
    [Description(
        "Add an alert to Agent's Analytics: a rule over what Analytics counts, which the server runs by " +
        "itself. Types: zonecount - the number of objects in a zone at or above (or at or below) value " +
        "('more than 10 people in the lobby', 'nobody at the desk' = at_most 0); queue - the number " +
        "waiting in a zone (in it for 5 seconds or more, so passers-by do not count) at or above value " +
        "('the queue is 6 or longer'); dwell - one object in a zone for longer than value SECONDS " +
        "('someone loitering by the gate for 2 minutes' = 120; 'a car in the loading bay over 10 minutes' " +
        "= 600); line - a counting line crossed, direction inward (the way its arrow points), outward or " +
        "any ('someone went the wrong way down the one-way'); tailgating - a line crossed close behind " +
        "another object ('two people through the door on one swipe'); occupancy - an occupancy counter at " +
        "or above (or below) value ('the shop is full' = its capacity); speed - a speed measurement timed " +
        "something at or above value, in the unit the server shows speeds in. " +
        "Call get_analytics_setup first: it lists the cameras with their zones and lines, the counters, the " +
        "speed measurements, the classes and the speed unit. Zones and lines must already be drawn - you " +
        "cannot draw one; a camera with no zones drawn is watched as a whole view (leave zone out). " +
        "zonecount, queue and occupancy are about a number that goes up and down: the alert is raised once " +
        "when it has held for hold_seconds, and not again until it has stopped being true. dwell, line, " +
        "tailgating and speed are raised each time, but no more often than cooldown_seconds. " +
        "By default it notifies in the Agent web UI and is logged (get_analytics_alerts); add email_to " +
        "and/or url for more - emails count against the server's alert email allowance, so on a busy line " +
        "set a longer cooldown and say so. from/to limit it to some hours of the day ('after closing' = " +
        "from 18:00 to 08:00). This is for counts, queues, time in a zone, line crossings and speeds. For " +
        "'tell me when a red car arrives' or anything a detector or a vision AI decides, use create_rule " +
        "instead. Use preview=true to check and read it back first. Configure tool: only call when the " +
        "user asked for the alert.")]
    public async Task<CallToolResult> CreateAnalyticsAlert(
        [Description("What the alert is called; it begins every notification, e.g. 'Queue too long'. " +
            "Must not be the name of an existing Analytics alert.")]
        string name,
        [Description("zonecount, queue, dwell, line, tailgating, occupancy or speed.")]
        string type,
        [Description("The camera, for zonecount / queue / dwell / line / tailgating: id ('2:1') or name. " +
            "Not used for occupancy or speed.")]
        string? device = null,
        [Description("For zonecount / queue / dwell: the zone's name or number from get_analytics_setup. " +
            "Leave out when the camera has one zone, or none drawn (its whole view).")]
        string? zone = null,
        [Description("For line / tailgating: the line's name or number from get_analytics_setup. Leave " +
            "out when the camera has one line.")]
        string? line = null,
        [Description("For occupancy: the occupancy counter's name. For speed: the speed measurement's " +
            "name. Leave out when there is only one.")]
        string? counter = null,
        [Description("For line: 'inward' (the way the line's arrow points), 'outward' or 'any' (default).")]
        string? direction = null,
        [Description("'at_least' (default) or 'at_most' - at_most only for zonecount, queue, occupancy and speed.")]
        string? when = null,
        [Description("The number compared with: a count (zonecount, queue, occupancy), SECONDS in the " +
            "zone (dwell), or a speed in the server's unit (speed). Not used for line or tailgating.")]
        double? value = null,
        [Description("zonecount / queue / occupancy: how many seconds it must stay true before the alert " +
            "is raised. Default 3. Raise it ('for a minute' = 60) so a moment's crowding does not alert.")]
        int? hold_seconds = null,
        [Description("dwell / line / tailgating / speed: the least seconds between two alerts. Default 60.")]
        int? cooldown_seconds = null,
        [Description("Start of the hours it is in force, local HH:mm. Give both from and to, or neither " +
            "for all day.")]
        string? from = null,
        [Description("End of the hours it is in force, local HH:mm. Before 'from' = overnight.")]
        string? to = null,
        [Description("Only these classes of object, e.g. ['person']. Omit for every class. Not for " +
            "occupancy (the counter decides).")]
        string[]? classes = null,
        [Description("Notify in the Agent web UI. Default true.")]
        bool notify = true,
        [Description("Also email this address (several separated by ;). Ask the user for it; do not guess.")]
        string? email_to = null,
        [Description("Also call this http(s) URL. It may contain {name} (the alert), {value} (the number " +
            "that raised it), {source} (the camera and zone, line or counter) and {text} (the whole message).")]
        string? url = null,
        [Description("true = check it and return what would be made, WITHOUT making it.")]
        bool preview = false,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return AnalyticsNotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        var capabilities = await service.GetCapabilitiesAsync(ct);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, service.ServerId);
        var readCmd = capabilities.Value.FindCommand("analyticscounters");
        var alertsCmd = capabilities.Value.FindCommand("analyticsalerts");
        var addCmd = capabilities.Value.FindCommand("analyticsalertadd");
        if (readCmd is null || alertsCmd is null || addCmd is null)
            return ToolResults.Error(NoAnalyticsAdd);

        // cameraId and cameraName stay null when no device is given, as for occupancy and speed
        // alerts.
        int? cameraId = null;
        string? cameraName = null;
        if (!string.IsNullOrWhiteSpace(device))
        {
            var resolvedDevice = await service.ResolveDeviceAsync(device!, ct);
            if (!resolvedDevice.IsOk) return ToolResults.Failure(resolvedDevice, service.ServerId);
            // Microphones and other devices that are not cameras are refused here, before any
            // Analytics data is read.
            if (resolvedDevice.Value.Ot != ObjectTypes.Camera)
                return ToolResults.Error($"'{device}' is not a camera: Analytics counts on cameras.");
            cameraId = resolvedDevice.Value.Oid;
            cameraName = resolvedDevice.Value.Name;
        }

        var have = await service.CallApiAsync(readCmd, ct: ct);
        if (!have.IsOk) return ToolResults.Failure(have, service.ServerId);
        var error = AnalyticsShaping.ErrorOf(have.Value);
        if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));

        // Existing alerts are read as well as counters, so NewAlert can check the new alert
        // against those already set up.
        var alerts = await service.CallApiAsync(alertsCmd, ct: ct);
        if (!alerts.IsOk) return ToolResults.Failure(alerts, service.ServerId);
        error = AnalyticsShaping.ErrorOf(alerts.Value);
        if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));

        var (body, about, problem) = AnalyticsShaping.NewAlert(have.Value, alerts.Value, name, type, cameraId, cameraName,
            zone, line, counter, direction, when, value, hold_seconds, cooldown_seconds, from, to, classes,
            new AnalyticsShaping.AlertActions(notify, email_to, url));
        // A null body means the problem text is the answer and nothing is sent.
        if (body is null) return ToolResults.Error(problem!);

        // made starts as the body, so the preview path has something to describe. After a real add
        // it becomes the alert the server returned, when the reply carries one.
        var made = body;
        if (!preview)
        {
            var sent = await service.CallApiAsync(addCmd, lines: body.ToJsonString(), ct: ct);
            if (!sent.IsOk) return ToolResults.Failure(sent, service.ServerId);
            var refused = AnalyticsShaping.ErrorOf(sent.Value);
            if (refused is not null) return ToolResults.Error(AnalyticsShaping.Problem(refused));
            made = sent.Value?["alert"] as JsonObject ?? body;
        }

        // The single alert is wrapped as {alerts:[...]} and shaped the same way as an alert list,
        // then the first entry of its rules is taken. It is cloned so the node can be placed in
        // the result object.
        var rule = AnalyticsShaping.Alerts(new JsonObject { ["alerts"] = new JsonArray(made.DeepClone()) }, 0, _ => "")["rules"]?[0]?.DeepClone();

        var alertType = made["type"]?.ToString();
        // zonecount, queue and occupancy are states, raised once per spell after hold seconds;
        // every other type is an event limited by cooldown. The repeats text reads hold or
        // cooldown from made, so it shows the stored values after a real add and the requested
        // ones on a preview.
        var raisedOnce = alertType is "zonecount" or "queue" or "occupancy";

        // Built as a JsonObject so that preview and note are added only when they apply.
        var result = new JsonObject
        {
            ["server"] = service.ServerId,
            ["created"] = !preview,
        };
        if (preview)
            result["preview"] = "Nothing was created. Read it back to the user, then call again without preview.";
        result["about"] = about;
        result["alert"] = rule;
        result["repeats"] = raisedOnce
            ? $"Raised once when it has been true for {made["hold"]} seconds, and not again until it has stopped being true."
            : $"Raised each time it happens, at most once every {made["cooldown"]} seconds.";
        // The note about where the alert lives is only given once something was actually created.
        if (!preview)
            result["note"] = "Tell the user what it watches and what it does. It is under Analytics > Alerts in the web " +
                "UI, where it can be tried out, changed, switched off or deleted; what it raises is in " +
                "get_analytics_alerts.";
        return ToolResults.Json(result);
    }

    /// <summary>
    /// The camera is required and must be a camera. NewSpeed picks the two lines from the counters
    /// snapshot and checks the distance against them. The answer reports the speed unit taken from
    /// the same snapshot.
    /// </summary>
    [McpServerTool(Name = "create_analytics_speed_measurement", Title = "Create speed measurement",
        ReadOnly = false, Idempotent = false, Destructive = false, OpenWorld = false)]
    [Description(
        "Add a speed measurement to Agent's Analytics: two counting lines on ONE camera, a known distance " +
        "apart on the ground. Every object that crosses both is timed, and its speed is that distance over " +
        "the time taken - so it needs no calibration, only an honest distance. " +
        "Call get_analytics_setup first for the camera's lines. Both lines must already be drawn across the " +
        "route (Analytics > Cameras in the web UI); you cannot draw one. distance_metres is how far apart the " +
        "lines are along the road or path, measured on the ground: ASK the user for it - never estimate it " +
        "from a picture, every speed is wrong by the same proportion as the distance. Convert feet (x 0.3048) " +
        "or yards (x 0.9144) yourself. Lines further apart give steadier speeds; lines a metre or two apart on " +
        "fast traffic give rough ones - say so. Speeds are estimates from video: good for 'typical' and 'far " +
        "too fast', not for enforcement. " +
        "What it times is in get_analytics_speeds, in the unit the server shows speeds in; follow with " +
        "create_analytics_alert (type speed) for 'tell me when something goes over 30'. Use preview=true to " +
        "check and read it back first. Configure tool: only call when the user asked for it.")]
    public async Task<CallToolResult> CreateAnalyticsSpeedMeasurement(
        [Description("What the measurement is called, e.g. 'Driveway'. Must not be the name of an existing " +
            "speed measurement.")]
        string name,
        [Description("The camera both lines are on: id ('2:1') or name.")]
        string device,
        [Description("How far apart the two lines are on the ground, in metres (0.1 to 10000). Measured by the " +
            "user, not guessed.")]
        double distance_metres,
        [Description("One line's name or number from get_analytics_setup. May be left out, with second_line, " +
            "when the camera has exactly two lines.")]
        string? first_line = null,
        [Description("The other line's name or number.")]
        string? second_line = null,
        [Description("true = check it and return what would be made, WITHOUT making it.")]
        bool preview = false,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return AnalyticsNotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        var capabilities = await service.GetCapabilitiesAsync(ct);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, service.ServerId);
        var readCmd = capabilities.Value.FindCommand("analyticscounters");
        var addCmd = capabilities.Value.FindCommand("analyticsspeedadd");
        if (readCmd is null || addCmd is null)
            return ToolResults.Error(NoAnalyticsAdd);

        if (string.IsNullOrWhiteSpace(device))
            return ToolResults.Error("device is required: the camera both lines are on.");
        var d = await service.ResolveDeviceAsync(device, ct);
        if (!d.IsOk) return ToolResults.Failure(d, service.ServerId);
        // Lines are drawn on cameras only, so any other device type is refused before the counters
        // are read.
        if (d.Value.Ot != ObjectTypes.Camera)
            return ToolResults.Error($"'{device}' is not a camera: counting lines are on cameras.");

        var have = await service.CallApiAsync(readCmd, ct: ct);
        if (!have.IsOk) return ToolResults.Failure(have, service.ServerId);
        var error = AnalyticsShaping.ErrorOf(have.Value);
        if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));

        // NewSpeed gets both the camera's oid and its resolved name, along with the line names and
        // the distance as given.
        var (body, problem) = AnalyticsShaping.NewSpeed(have.Value, name, d.Value.Oid, d.Value.Name, first_line, second_line, distance_metres);
        if (body is null) return ToolResults.Error(problem!);

        var made = body;
        if (!preview)
        {
            var sent = await service.CallApiAsync(addCmd, lines: body.ToJsonString(), ct: ct);
            if (!sent.IsOk) return ToolResults.Failure(sent, service.ServerId);
            var refused = AnalyticsShaping.ErrorOf(sent.Value);
            if (refused is not null) return ToolResults.Error(AnalyticsShaping.Problem(refused));
            // The server returns the stored measurement under 'trap'; the body is used when the
            // reply has none.
            made = sent.Value?["trap"] as JsonObject ?? body;
        }

        var result = new JsonObject
        {
            ["server"] = service.ServerId,
            ["created"] = !preview,
        };
        if (preview)
            result["preview"] = "Nothing was created. Read it back to the user, then call again without preview.";
        result["speed_measurement"] = AnalyticsShaping.SpeedInWords(have.Value, made);
        // Only 'mph' is reported as mph; any other or missing speedunit is reported as km/h.
        result["unit"] = have.Value?["speedunit"]?.ToString() == "mph" ? "mph" : "km/h";
        if (!preview)
            result["note"] = "It times objects from now. Tell the user the two lines and the distance it uses, and that it " +
                "is under Analytics > Counters in the web UI, where it can be changed or deleted. What it " +
                "times is in get_analytics_speeds.";
        return ToolResults.Json(result);
    }

    /// <summary>
    /// Both line lists are resolved before the counters are read, and an omitted list gives an
    /// empty one. CounterChange works out the change against the current counter called name. The
    /// answer lists which keys the change carried, and the counter as now stored when the server
    /// returns it.
    /// </summary>
    [McpServerTool(Name = "update_analytics_counter", Title = "Change occupancy counter",
        ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description(
        "Change an occupancy counter in Agent's Analytics, by its name from get_analytics_setup: rename it, " +
        "add or remove counting lines, turn a line round, or change its classes, capacity or daily reset " +
        "time. Give only what is to be different - everything else stays as it is, and the counter keeps its " +
        "running count. 'The door line is the wrong way round' = add_lines with that line and the other " +
        "counts_in: a line the counter already has is given the direction you say. 'The side door counts " +
        "too' = add_lines with the new line. 'Stop counting the fire exit' = remove_lines. Call " +
        "get_analytics_setup first to see its lines as they are. A counter cannot be left with no lines - " +
        "delete it instead (delete_analytics_counter). To correct the count itself use control_api " +
        "analyticscounterset. For a speed measurement use update_analytics_speed_measurement. Configure " +
        "tool: only call when the user asked for the change, and tell them what the counter is now.")]
    public async Task<CallToolResult> UpdateAnalyticsCounter(
        [Description("The counter's name, from get_analytics_setup.")]
        string name,
        [Description("A new name for it. Omit to keep the name.")]
        string? new_name = null,
        [Description("Lines to add, or to turn round, as a JSON array: " +
            "[{\"camera\":\"Front door\",\"line\":\"Entrance\",\"counts_in\":\"inward\"}] - as in " +
            "create_analytics_counter. Omit for none.")]
        JsonElement? add_lines = null,
        [Description("Lines to stop counting, as a JSON array: [{\"camera\":\"Back door\",\"line\":\"Exit\"}]. " +
            "Omit for none.")]
        JsonElement? remove_lines = null,
        [Description("The classes of object to count from now on, e.g. ['person']; an empty array = " +
            "everything. Omit to leave as it is.")]
        string[]? classes = null,
        [Description("The most allowed inside; 0 = no limit. Omit to leave as it is.")]
        int? capacity = null,
        [Description("Local time of day the count goes back to nothing, HH:mm. Omit to leave as it is.")]
        string? reset = null,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return AnalyticsNotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        var capabilities = await service.GetCapabilitiesAsync(ct);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, service.ServerId);
        var readCmd = capabilities.Value.FindCommand("analyticscounters");
        var updateCmd = capabilities.Value.FindCommand("analyticscounterupdate");
        if (readCmd is null || updateCmd is null)
            return ToolResults.Error(NoAnalyticsUpdate);

        // add_lines and remove_lines reuse the create parser; the argument name is passed so an
        // error names the right one.
        var (adding, addError) = await CounterLinesAsync(service, add_lines, "add_lines", ct);
        if (addError is not null) return addError;
        var (removing, removeError) = await CounterLinesAsync(service, remove_lines, "remove_lines", ct);
        if (removeError is not null) return removeError;

        var have = await service.CallApiAsync(readCmd, ct: ct);
        if (!have.IsOk) return ToolResults.Failure(have, service.ServerId);
        {
            // The braces scope error, so each later check can declare its own.
            var error = AnalyticsShaping.ErrorOf(have.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        var (body, problem) = AnalyticsShaping.CounterChange(have.Value, name, new_name, adding, removing,
            classes, capacity, reset);
        if (body is null) return ToolResults.Error(problem!);

        // Only the change body is sent, so anything not in it stays as stored, including the
        // running count.
        var changed = await service.CallApiAsync(updateCmd, lines: body.ToJsonString(), ct: ct);
        if (!changed.IsOk) return ToolResults.Failure(changed, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(changed.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        // changed lists the keys sent, not their values; for example a body with id, name and
        // labels gives ['name', 'classes'].
        var result = new JsonObject
        {
            ["server"] = service.ServerId,
            ["updated"] = true,
            ["changed"] = Changed(body),
        };
        // The counter is described only when the server returns it; otherwise the answer carries
        // just the changed keys.
        if (changed.Value?["counter"] is JsonObject now)
            result["counter"] = AnalyticsShaping.CounterInWords(have.Value, now);
        result["note"] = "Its running count was kept. Tell the user what the counter is now.";
        return ToolResults.Json(result);
    }

    /// <summary>Lines given as a JSON argument, each resolved to its camera. An empty list and no error
    /// when none were given: they are optional.</summary>
    private async Task<(List<AnalyticsShaping.CounterLine>, CallToolResult?)> CounterLinesAsync(
        AgentService service, JsonElement? lines, string argument, CancellationToken ct)
    {
        // The list is returned alongside any error, and callers check the error first and ignore
        // the list then. Lines are resolved one at a time, and the first bad one ends the loop.
        var wanted = new List<AnalyticsShaping.CounterLine>();
        // null, an omitted (Undefined) argument and JSON null all mean no lines and no error.
        if (lines is null || lines.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return (wanted, null);
        if (lines.Value.ValueKind != JsonValueKind.Array)
            return (wanted, ToolResults.Error($"{argument} must be a JSON array of {{camera, line, counts_in}}."));

        foreach (var item in lines.Value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                return (wanted, ToolResults.Error($"{argument} must be a JSON array of {{camera, line, counts_in}}."));

            var camera = Text(item, "camera");
            // counts_in is matched ignoring case: '', 'inward' and 'in' count as inward, 'outward'
            // and 'out' as outward.
            var way = Text(item, "counts_in").ToLowerInvariant();
            if (camera.Length == 0)
                return (wanted, ToolResults.Error("Each line needs its camera: an id ('2:1') or a name from get_analytics_setup."));
            if (way is not ("" or "inward" or "in" or "outward" or "out"))
                return (wanted, ToolResults.Error("counts_in must be 'inward' (the way the line's arrow points) or 'outward'."));

            var device = await service.ResolveDeviceAsync(camera, ct);
            if (!device.IsOk) return (wanted, ToolResults.Failure(device, service.ServerId));
            if (device.Value.Ot != ObjectTypes.Camera)
                return (wanted, ToolResults.Error($"'{camera}' is not a camera: counting lines are on cameras."));

            // The line name may be empty; the shaping code gets it as given. Worked:
            // {camera:'Front door', counts_in:'OUT'} gives way 'out', so the inward flag is false;
            // without counts_in, way is '' and the flag is true.
            wanted.Add(new AnalyticsShaping.CounterLine(device.Value.Oid, device.Value.Name,
                Text(item, "line"), way is not ("outward" or "out")));
        }
        return (wanted, null);
    }

    /// <summary>A property of a JSON argument as text: strings trimmed, numbers as written, anything
    /// else empty.</summary>
    private static string Text(JsonElement o, string name)
    {
        // Numbers keep their raw text, so a line given as 2 becomes '2' and 2.50 stays '2.50'.
        // Booleans, objects, arrays and null give ''.
        if (!o.TryGetProperty(name, out var value)) return "";
        return value.ValueKind switch
        {
            JsonValueKind.String => (value.GetString() ?? "").Trim(),
            JsonValueKind.Number => value.GetRawText(),
            _ => "",
        };
    }

    /// <summary>What a change amounted to: only the keys the change carried, under the
    /// names the tool used, ids out.</summary>
    private static JsonArray Changed(JsonObject body)
    {
        // labels is reported as classes and in as direction, matching the tools' argument names;
        // the id key is left out.
        JsonNode? Rename(KeyValuePair<string, JsonNode?> kv) =>
            kv.Key is "labels" ? "classes" : kv.Key is "in" ? "direction" : kv.Key;

        return new JsonArray(body.Where(kv => kv.Key != "id").Select(Rename).ToArray());
    }

    /// <summary>
    /// The alerts command is optional here: without it, or when reading alerts fails, the deletion
    /// still goes ahead and no watching alerts are listed. Alerts that watch the id are found
    /// before the delete, while it still exists, and reported afterwards.
    /// </summary>
    [McpServerTool(Name = "delete_analytics_counter", Title = "Delete occupancy counter or speed measurement",
        ReadOnly = false, Idempotent = true, Destructive = true, OpenWorld = false)]
    [Description(
        "Delete an occupancy counter, or a speed measurement, from Agent's Analytics, by its name from " +
        "get_analytics_setup. It stops counting (or timing) at once and its running count is gone; what it " +
        "recorded so far stays in the history, and the counting lines it used are not touched. It cannot be " +
        "undone - make it again with create_analytics_counter or create_analytics_speed_measurement, " +
        "starting from nothing. " +
        "Analytics alerts that watch it are NOT deleted and can never be raised again: the result lists them " +
        "- offer to delete those too (delete_analytics_alert). Configure tool: only call when the user " +
        "asked for that one to be deleted, and name it back to them.")]
    public async Task<CallToolResult> DeleteAnalyticsCounter(
        [Description("The occupancy counter's or speed measurement's name, from get_analytics_setup.")]
        string name,
        [Description("Only needed when a counter and a speed measurement share the name: 'counter' or 'speed'.")]
        string? kind = null,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return AnalyticsNotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        var capabilities = await service.GetCapabilitiesAsync(ct);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, service.ServerId);
        var readCmd = capabilities.Value.FindCommand("analyticscounters");
        var alertsCmd = capabilities.Value.FindCommand("analyticsalerts");
        var deleteCmd = capabilities.Value.FindCommand("analyticscounterdelete");
        if (readCmd is null || deleteCmd is null)
            return ToolResults.Error(NoAnalyticsDelete);

        var have = await service.CallApiAsync(readCmd, ct: ct);
        if (!have.IsOk) return ToolResults.Failure(have, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(have.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        // FindCounter returns the id, which kind it found ('speed', or else a counter), the stored
        // name, and a problem text whenever the id is null.
        var (id, which, stored, problem) = AnalyticsShaping.FindCounter(have.Value, name, kind);
        if (id is null) return ToolResults.Error(problem!);

        // A null alertsCmd skips the read entirely, and a failed read is ignored, so both give an
        // empty list.
        var alerts = alertsCmd is null ? null : await service.CallApiAsync(alertsCmd, ct: ct);
        var watching = alerts is { } && alerts.IsOk
            ? AnalyticsShaping.AlertsAbout(alerts.Value, id)
            : new List<string>();

        // The id goes as a query parameter rather than a body.
        var deleted = await service.CallApiAsync(deleteCmd,
            query: new Dictionary<string, string> { ["id"] = id }, ct: ct);
        if (!deleted.IsOk) return ToolResults.Failure(deleted, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(deleted.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        // name is the stored name found by FindCounter, not the argument as typed.
        var result = new JsonObject
        {
            ["server"] = service.ServerId,
            ["deleted"] = true,
            ["what"] = which == "speed" ? "speed measurement" : "occupancy counter",
            ["name"] = stored,
        };
        // The list of orphaned alerts and the note are added only when at least one alert watched
        // the deleted item.
        if (watching.Count > 0)
        {
            result["alerts_left_watching_nothing"] = new JsonArray(watching.Select(w => (JsonNode?)w).ToArray());
            result["note"] = "Those Analytics alerts watched it and can no longer be raised. Tell the user, and offer to delete them with delete_analytics_alert.";
        }
        return ToolResults.Json(result);
    }

    /// <summary>
    /// Uses the same analyticscounterupdate command as counters. SpeedChange builds a body for the
    /// named measurement from the snapshot, and the note about old speeds is added only when the
    /// body carries a distance.
    /// </summary>
    [McpServerTool(Name = "update_analytics_speed_measurement", Title = "Change speed measurement",
        ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description(
        "Change a speed measurement in Agent's Analytics, by its name from get_analytics_setup: rename it, " +
        "or correct the distance between its two lines (in metres, measured on the ground - ask the user, " +
        "never estimate). Speeds already recorded are not recalculated: say so when the distance changes. " +
        "To time between different lines, delete it and make it again. Configure tool: only call when the " +
        "user asked for the change.")]
    public async Task<CallToolResult> UpdateAnalyticsSpeedMeasurement(
        [Description("The speed measurement's name, from get_analytics_setup.")]
        string name,
        [Description("A new name for it. Omit to keep the name.")]
        string? new_name = null,
        [Description("How far apart the two lines are on the ground, in metres (0.1 to 10000). Omit to " +
            "leave as it is.")]
        double? distance_metres = null,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return AnalyticsNotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        var capabilities = await service.GetCapabilitiesAsync(ct);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, service.ServerId);
        var readCmd = capabilities.Value.FindCommand("analyticscounters");
        var updateCmd = capabilities.Value.FindCommand("analyticscounterupdate");
        if (readCmd is null || updateCmd is null)
            return ToolResults.Error(NoAnalyticsUpdate);

        var have = await service.CallApiAsync(readCmd, ct: ct);
        if (!have.IsOk) return ToolResults.Failure(have, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(have.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        // Gives either a body or a problem; only new_name and distance_metres can change.
        var (body, problem) = AnalyticsShaping.SpeedChange(have.Value, name, new_name, distance_metres);
        if (body is null) return ToolResults.Error(problem!);

        var changed = await service.CallApiAsync(updateCmd, lines: body.ToJsonString(), ct: ct);
        if (!changed.IsOk) return ToolResults.Failure(changed, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(changed.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        var result = new JsonObject { ["server"] = service.ServerId, ["updated"] = true, ["changed"] = Changed(body) };
        // The measurement is described from the server's 'trap' reply only when the reply carries
        // one.
        if (changed.Value?["trap"] is JsonObject now)
            result["speed_measurement"] = AnalyticsShaping.SpeedInWords(have.Value, now);
        if (body["distance"] is not null)
            result["note"] = "Speeds timed from now use the new distance; those already recorded are as they were measured. Tell the user.";
        return ToolResults.Json(result);
    }

    /// <summary>
    /// Reads both counters and alerts, because AlertChange needs the alert as stored and what it
    /// watches. The three action changes travel together as one AlertActionChange. about and alert
    /// are added only when the server returns the stored alert.
    /// </summary>
    [McpServerTool(Name = "update_analytics_alert", Title = "Change Analytics alert",
        ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description(
        "Change one of Agent's Analytics alerts, by its name from get_analytics_alerts: rename it, switch it " +
        "off or on (enabled), change its limit (when, value), how long the condition must hold or the least " +
        "time between alerts, the hours it is in force, the classes it is about, a line alert's direction, or " +
        "what it does (notify, email_to, url). Give only what is to be different - everything else stays as " +
        "it is. 'Stop the queue alert for now' = enabled=false (it stays set up; enabled=true brings it back). " +
        "'Make it 8 instead of 5' = value=8. 'Only after closing' = from='18:00', to='08:00'; from='' and " +
        "to='' = all day again. 'Send it to my wife instead' = email_to with her address (it replaces the " +
        "address; '' stops emailing); url likewise. What it watches - its type, camera, zone, line or counter - " +
        "cannot be changed: delete it and make a new one (delete_analytics_alert, create_analytics_alert). An " +
        "alert cannot be left doing nothing. Configure tool: only call when the user asked for the change, " +
        "and tell them what the alert is now.")]
    public async Task<CallToolResult> UpdateAnalyticsAlert(
        [Description("The alert's name, from get_analytics_alerts.")]
        string name,
        [Description("A new name for it. Omit to keep the name.")]
        string? new_name = null,
        [Description("false switches the alert off without deleting it; true switches it back on. Omit to " +
            "leave as it is.")]
        bool? enabled = null,
        [Description("'at_least' or 'at_most' (zonecount, queue, occupancy and speed alerts). Omit to leave as it is.")]
        string? when = null,
        [Description("The number compared with: a count, SECONDS in the zone (dwell), or a speed in the " +
            "server's unit. Omit to leave as it is.")]
        double? value = null,
        [Description("zonecount / queue / occupancy: seconds it must stay true before the alert is raised. " +
            "Omit to leave as it is.")]
        int? hold_seconds = null,
        [Description("dwell / line / tailgating / speed: the least seconds between two alerts. Omit to leave " +
            "as it is.")]
        int? cooldown_seconds = null,
        [Description("Start of the hours it is in force, local HH:mm. Give from and to together; both '' = " +
            "all day. Omit both to leave as they are.")]
        string? from = null,
        [Description("End of the hours it is in force, local HH:mm. Before 'from' = overnight.")]
        string? to = null,
        [Description("Only these classes of object from now on, e.g. ['person']; an empty array = every " +
            "class. Omit to leave as it is. Not for an occupancy alert.")]
        string[]? classes = null,
        [Description("A line alert's direction: 'inward' (the way the line's arrow points), 'outward' or " +
            "'any'. Omit to leave as it is.")]
        string? direction = null,
        [Description("Whether it notifies in the Agent web UI. Omit to leave as it is.")]
        bool? notify = null,
        [Description("The address it emails from now on (several separated by ;) - this replaces the address " +
            "it has; '' stops emailing. Omit to leave as it is. Ask the user for it; do not guess.")]
        string? email_to = null,
        [Description("The http(s) URL it calls from now on ({name}, {value}, {source}, {text} are filled in); " +
            "'' stops calling one. Omit to leave as it is.")]
        string? url = null,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return AnalyticsNotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        var capabilities = await service.GetCapabilitiesAsync(ct);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, service.ServerId);
        var readCmd = capabilities.Value.FindCommand("analyticscounters");
        var alertsCmd = capabilities.Value.FindCommand("analyticsalerts");
        var updateCmd = capabilities.Value.FindCommand("analyticsalertupdate");
        if (readCmd is null || alertsCmd is null || updateCmd is null)
            return ToolResults.Error(NoAnalyticsUpdate);

        var have = await service.CallApiAsync(readCmd, ct: ct);
        if (!have.IsOk) return ToolResults.Failure(have, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(have.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        var alerts = await service.CallApiAsync(alertsCmd, ct: ct);
        if (!alerts.IsOk) return ToolResults.Failure(alerts, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(alerts.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        // Every argument left null is passed on as null, so AlertChange can keep the stored value
        // for it.
        var (body, problem) = AnalyticsShaping.AlertChange(have.Value, alerts.Value, name, new_name, enabled, direction, when, value,
            hold_seconds, cooldown_seconds, from, to, classes, new AnalyticsShaping.AlertActionChange(notify, email_to, url));
        if (body is null) return ToolResults.Error(problem!);

        var changed = await service.CallApiAsync(updateCmd, lines: body.ToJsonString(), ct: ct);
        if (!changed.IsOk) return ToolResults.Failure(changed, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(changed.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        var result = new JsonObject
        {
            ["server"] = service.ServerId,
            ["updated"] = true,
            ["changed"] = Changed(body),
        };
        if (changed.Value?["alert"] is JsonObject now)
        {
            result["about"] = AnalyticsShaping.AlertAbout(have.Value, now);
            // The same wrap-and-shape step as in create_analytics_alert, turning the stored alert
            // into the rule form used in alert lists.
            result["alert"] = AnalyticsShaping.Alerts(new JsonObject { ["alerts"] = new JsonArray(now.DeepClone()) }, 0, _ => "")["rules"]?[0]?.DeepClone();
        }
        result["note"] = "Tell the user what the alert is now.";
        return ToolResults.Json(result);
    }

    /// <summary>
    /// Only the alerts list is needed. FindAlert turns the name into an id and the stored name, and
    /// the id goes as a query parameter to the delete command.
    /// </summary>
    [McpServerTool(Name = "delete_analytics_alert", Title = "Delete Analytics alert",
        ReadOnly = false, Idempotent = true, Destructive = true, OpenWorld = false)]
    [Description(
        "Delete one of Agent's Analytics alerts (the counting rules listed by get_analytics_alerts), by its " +
        "name. It is no longer raised; what it raised so far stays in the log. It cannot be undone - make it " +
        "again with create_analytics_alert. To stop one for a while instead, the user can switch it off under " +
        "Analytics > Alerts in the web UI. Not for the rules made with create_rule: those are delete_rule. " +
        "Configure tool: only call when the user asked for that alert to be deleted, and name it back to them.")]
    public async Task<CallToolResult> DeleteAnalyticsAlert(
        [Description("The alert's name, from get_analytics_alerts.")]
        string name,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ConfigureAllowed) return AnalyticsNotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        var capabilities = await service.GetCapabilitiesAsync(ct);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, service.ServerId);
        var alertsCmd = capabilities.Value.FindCommand("analyticsalerts");
        var deleteCmd = capabilities.Value.FindCommand("analyticsalertdelete");
        if (alertsCmd is null || deleteCmd is null)
            return ToolResults.Error(NoAnalyticsDelete);

        var have = await service.CallApiAsync(alertsCmd, ct: ct);
        if (!have.IsOk) return ToolResults.Failure(have, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(have.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        var (id, stored, problem) = AnalyticsShaping.FindAlert(have.Value, name);
        if (id is null) return ToolResults.Error(problem!);

        var deleted = await service.CallApiAsync(deleteCmd,
            query: new Dictionary<string, string> { ["id"] = id }, ct: ct);
        if (!deleted.IsOk) return ToolResults.Failure(deleted, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(deleted.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        return ToolResults.Json(new { server = service.ServerId, deleted = true, what = "Analytics alert", name = stored });
    }

    /// <summary>
    /// The arguments are checked first, with no server call. Then the sales sets are read to find
    /// the one named. A name that matches no set starts a new one, which needs a currency when
    /// other sets already exist. The step (day or hour) comes from the existing set or from by, and
    /// decides whether the date must carry an hour. One row is sent, and with neither amount nor
    /// transactions it counts as a delete.
    /// </summary>
    [McpServerTool(Name = "record_analytics_sales", Title = "Record sales figures",
        ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description(
        "Record a day's (or an hour's) sales in Agent's Analytics, for the conversion figures " +
        "(get_analytics_conversion and the Conversion report): the amount taken and/or how many sales " +
        "(transactions) that was. 'We took £2,400 from 96 sales yesterday.' It replaces whatever was " +
        "recorded for that day or hour; giving neither figure deletes it. The figures go in a named set " +
        "('Shop takings') in one currency: one that doesn't exist is made, kept by the day unless by = " +
        "'hour'. Use the date the user means, in the camera server's local time, and say back what was " +
        "recorded. Configure tool: only call when the user gives figures to record.")]
    public async Task<CallToolResult> RecordAnalyticsSales(
        [Description("The sales figures' name, e.g. 'Shop takings'. Omit when there is only one set.")]
        string? sales = null,
        [Description("The day, YYYY-MM-DD - or for figures kept by the hour, the hour: YYYY-MM-DD HH:00.")]
        string? date = null,
        [Description("The amount taken, as a number (no currency sign).")]
        double? amount = null,
        [Description("How many sales (transactions, receipts) that was.")]
        int? transactions = null,
        [Description("Only when the set is new: its currency as it is written, e.g. '£', '$', '€', 'kr'.")]
        string? currency = null,
        [Description("Only when the set is new: 'day' (default) or 'hour'.")]
        string? by = null,
        [Description("Server id from list_servers. Omit when there is only one server.")]
        string? server = null,
        CancellationToken ct = default)
    {
        // This tool has its own permission message instead of AnalyticsNotAllowed.
        if (!_provider.ConfigureAllowed)
            return ToolResults.Error("This connection was not authorized to record sales figures. They need the 'agentdvr:configure' scope; reconnect and grant it to use them.");

        var moment = (date ?? "").Trim();
        // Accepted: a day, optionally followed by T or a space and a one- or two-digit hour, with
        // optional minutes. The hour is not range-checked here. A blank or null date fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(moment, @"^\d{4}-\d{2}-\d{2}([T ]\d{1,2}(:\d{2})?)?$"))
            return ToolResults.Error("date must be YYYY-MM-DD (or YYYY-MM-DD HH:00 for figures kept by the hour).");
        // NaN is refused, and so is anything beyond 1e12 either way, infinities included; a null
        // amount passes.
        if (amount is { } taken && (double.IsNaN(taken) || Math.Abs(taken) > 1e12))
            return ToolResults.Error("amount is not a usable number.");
        // A null transactions passes, and zero is allowed.
        if (transactions is < 0)
            return ToolResults.Error("transactions can't be below nothing.");

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");
        var service = resolved.Value;

        var capabilities = await service.GetCapabilitiesAsync(ct);
        if (!capabilities.IsOk) return ToolResults.Failure(capabilities, service.ServerId);
        // Sales use their own read and add commands; a server without them gets a plain refusal
        // rather than the Analytics wording.
        var readCmd = capabilities.Value.FindCommand("analyticssales");
        var addCmd = capabilities.Value.FindCommand("analyticssalesadd");
        if (readCmd is null || addCmd is null)
            return ToolResults.Error("This server keeps no sales figures: it needs a later version of Agent DVR.");

        // asked is '' when no name was given; FindSales gets that and the sales snapshot, and
        // choose carries the text used when no set is matched.
        var asked = (sales ?? "").Trim();
        var have = await service.CallApiAsync(readCmd, ct: ct);
        if (!have.IsOk) return ToolResults.Failure(have, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(have.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }
        var (target, choose) = AnalyticsShaping.FindSales(have.Value, asked);
        // No match and no name: the assistant is asked to pick a set or name a new one.
        if (target is null && asked.Length == 0)
            return ToolResults.Error(choose + " Or give a name to start a new set.");

        // No match with a name means a new set. If other sets exist it must have a currency. If
        // the reply lists no sets, or has no sets array, the new set may start without one.
        if (target is null && have.Value?["sets"] is JsonArray existing && existing.Count > 0
            && string.IsNullOrWhiteSpace(currency))
            return ToolResults.Error(choose + " To start a new set called '" + asked + "', give its currency too.");

        // An existing set keeps its own step, or 'day' when the reply has none, and by is ignored.
        // A new set is kept by the hour only when by is 'hour', in any case.
        var step = target is not null ? target["step"]?.ToString() ?? "day"
            : (by ?? "").Trim().ToLowerInvariant() == "hour" ? "hour" : "day";
        // A bare day is ten characters, so a length of 10 or less means no hour. Worked:
        // 'YYYY-MM-DD 9' is twelve characters and passes, while a ten-character day alone on an
        // hourly set is refused.
        if (step == "hour" && moment.Length <= 10)
            return ToolResults.Error("'" + (target?["name"]?.ToString() ?? asked) + "' is kept by the hour: give the hour too (YYYY-MM-DD HH:00).");

        // Only the figures given go in the row; a row with just a date is the delete case handled
        // below.
        var row = new JsonObject { ["date"] = moment };
        if (amount is { } a) row["amount"] = a;
        if (transactions is { } t) row["transactions"] = t;
        var request = new JsonObject
        {
            ["set"] = target?["id"]?.ToString() ?? asked,
            ["step"] = step,
            ["unit"] = (currency ?? "").Trim(),
            ["rows"] = new JsonArray(row),
        };
        var wrote = await service.CallApiAsync(addCmd, lines: request.ToJsonString(), ct: ct);
        if (!wrote.IsOk) return ToolResults.Failure(wrote, service.ServerId);
        {
            var error = AnalyticsShaping.ErrorOf(wrote.Value);
            if (error is not null) return ToolResults.Error(AnalyticsShaping.Problem(error));
        }

        // A delete does not check saved. A write whose reply reports nothing saved, or no saved
        // count at all, is returned as an error pointing at the date.
        var deleted = amount is null && transactions is null;
        if (!deleted)
        {
            var saved = wrote.Value?["saved"]?.GetValue<int>() ?? 0;
            if (saved == 0) return ToolResults.Error("The server did not take that figure: check the date.");
        }
        // new_set is true when no existing set matched. The note differs: a new set needs a
        // Conversion report or lines before it gives conversion figures, while an existing one
        // says the figure replaced that day or hour.
        return ToolResults.Json(new JsonObject
        {
            ["server"] = service.ServerId,
            ["sales_figures"] = target?["name"]?.ToString() ?? asked,
            ["new_set"] = target is null,
            ["date"] = moment,
            ["recorded"] = !deleted,
            ["deleted"] = deleted,
            ["amount"] = amount,
            ["transactions"] = transactions,
            ["note"] = target is null
                ? "A new set of sales figures was made. For conversion figures it needs a Conversion report on a dashboard (Analytics in the web UI) naming the entrance lines - or give lines to get_analytics_conversion."
                : "It replaced anything recorded for that " + (step == "hour" ? "hour." : "day."),
        });
    }
}
