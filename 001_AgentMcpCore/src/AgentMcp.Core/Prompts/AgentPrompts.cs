/*
 * Builds the text of MCP prompts: each prompt method turns optional user arguments into one user
 * message that lists tool calls in a set order and says how to report the result. Hours and server
 * arguments go through the shared helpers Hours and Server, so a bad hours value falls back to a
 * per-prompt default and a server hint is added only when a server was given. Catalog and Expand
 * offer the same seven prompts by name outside the attribute path. Two guidance constants carry
 * longer standing instructions about rules and Analytics counting.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace AgentMcp.Core.Prompts;

/// <summary>
/// Canned questions the user can pick from in the assistant ("morning_briefing" in their list),
/// which would otherwise have to retype a careful sequence of tool calls. Each one expands into a
/// user message that names the tools to run, in the order that works on this server.
///
/// Why prompts rather than more tools: a tool is chosen by the model every time it is needed; a
/// prompt is something the user asks for, so a good catalogue makes the assistant better at things
/// the tools alone leave to chance ("what did the cameras see last night", "did anyone come to the
/// door today").
/// </summary>
[McpServerPromptType]
public sealed class AgentPrompts
{
    /// <summary>
    /// Format string used by Server(): {0} receives the trimmed server argument, and the leading
    /// space lets the sentence be appended straight after a prompt's last sentence.
    /// </summary>
    private const string ServerHint = " If list_servers shows more than one server, pass 'server' on every call; use the one named {0} if that matches, otherwise ask which.";

    /// <summary>
    /// The private constructor means the class is never instantiated, so every prompt is a static
    /// method and no state is kept between calls.
    /// </summary>
    private AgentPrompts()
    {
    }

    /// <summary>
    /// Both arguments arrive as strings: Hours turns hours into a number, and a null or blank
    /// server adds no hint.
    /// </summary>
    [McpServerPrompt(Name = "morning_briefing"), Description(
        "Summary of what the cameras saw over a period (default: since last evening): activity, alerts, notable people/vehicles/animals, camera health.")]
    public static string MorningBriefing(
        [Description("How many hours back to cover. Default 12.")] string? hours = null,
        [Description("Server id or name when there is more than one.")] string? server = null)
    {
        // Falls back to 12 when hours is missing, non-numeric or outside 1..744, while "6" gives a
        // six-hour window in every step.
        var n = Hours(hours, 12);
        // The step order keeps the number of calls down: the summary picks the busy cameras,
        // alerts cover the same window, frames are fetched only for the one or two busiest cameras
        // and important tiles, and list_devices comes last as a health check.
        return $"Give me a briefing of what my cameras saw in the last {n} hours.\n"
            + $"Do it like this:\n"
            + $"1. get_activity_summary for the last {n} hours to see which cameras were busy and when.\n"
            + $"2. get_alerts for the same window to see what actually triggered alerts and any AI labels.\n"
            + $"3. For the one or two busiest cameras, get_events_overview for their busiest hours and look at the frames; call get_event_frames only for tiles that look important (people, vehicles, animals, anything unusual).\n"
            + $"4. list_devices to check nothing is offline or in error.\n"
            + $"Then write a short briefing: a two-line summary, then bullet points by camera with times (local), what or who was seen, and anything that needs my attention. Say clearly if it was a quiet night. Do not list every recording." + Server(server);
    }

    /// <summary>
    /// Unlike morning_briefing, camera is required here, and Expand returns null rather than
    /// calling this method when camera is blank.
    /// </summary>
    [McpServerPrompt(Name = "door_report"), Description(
        "Who came to a door or entrance camera in a period, with times and what each visitor did (delivery, knock, left something).")]
    public static string DoorReport(
        [Description("Camera name or id, e.g. 'Front Door' or '2:1'.")] string camera,
        [Description("How many hours back to cover. Default 24.")] string? hours = null,
        [Description("Server id or name when there is more than one.")] string? server = null)
    {
        // The default window is 24 hours, so hours "abc" or "0" both give 24.
        var n = Hours(hours, 24);
        // The camera text is quoted as given in each step. The message tells the model to page
        // past 16 tiles, look at every tile, and fetch full event frames only for people, vehicles
        // or deliveries. It asks for event ids so each visit can be opened.
        return $"Tell me who came to the '{camera}' camera in the last {n} hours.\n"
            + $"1. get_events_overview for '{camera}' over that window (page through if there are more than 16) and look at every tile.\n"
            + $"2. For each tile that shows a person, vehicle or something being delivered or taken, call get_event_frames to see the whole event.\n"
            + $"3. Ignore tiles that are just light changes, animals or nothing happening unless they look suspicious.\n"
            + $"Report each visit as a bullet: time (local), who or what (courier, neighbour, unknown person, car...), what they did (delivered a parcel, knocked and left, took something) and the event id so I can watch it. End with a one-line verdict: any deliveries, any concerns." + Server(server);
    }

    /// <summary>
    /// Takes the same required camera and 24-hour default as door_report, but its steps start with
    /// get_activity_summary to find the busy times.
    /// </summary>
    [McpServerPrompt(Name = "wildlife_report"), Description(
        "What animals or birds a camera caught in a period, identified as precisely as the frames allow.")]
    public static string WildlifeReport(
        [Description("Camera name or id, e.g. 'Bird Feeder' or '2:3'.")] string camera,
        [Description("How many hours back to cover. Default 24.")] string? hours = null,
        [Description("Server id or name when there is more than one.")] string? server = null)
    {
        // Uses the same 1..744 range and 24-hour fallback as door_report.
        var n = Hours(hours, 24);
        // The message asks for a confidence level and its basis for each identification, and tells
        // the model to say when frames are too small or dark instead of guessing.
        return $"What animals and birds did the '{camera}' camera catch in the last {n} hours?\n"
            + $"1. get_activity_summary for '{camera}' to see when it was busiest.\n"
            + $"2. get_events_overview for '{camera}' over the window (page through everything) and look closely at each tile.\n"
            + $"3. Call get_event_frames on the events where an animal is visible so you can identify it properly from several frames.\n"
            + $"For each species: your best identification (say how confident you are and what you based it on), how many separate visits, when (local time), and which event id shows it best. Note anything unusual, such as a predator or a first-time visitor. If the frames are too small or dark to identify a species, say so rather than guessing." + Server(server);
    }

    /// <summary>
    /// Takes no hours argument, so its activity step always asks for a fixed 24-hour window.
    /// </summary>
    [McpServerPrompt(Name = "camera_health"), Description(
        "Check every server and camera: offline, disabled, errors, recording and arming state, anything needing attention.")]
    public static string CameraHealth(
        [Description("Server id or name when there is more than one. Omit to check all.")] string? server = null)
    {
        // This prompt does not use Server(): with no server the steps cover every server, and a
        // given server appends " Check the server named X." with the text left untrimmed.
        return "Check the health of my camera system.\n"
            + "1. list_servers: note any server that is offline, not armed, or on an old version.\n"
            + "2. list_devices on each server: for every device note whether it is disabled, offline, connecting, in error, and whether alerts and the detector are on.\n"
            + "3. get_activity_summary for the last 24 hours: a camera that is 'online' but recorded nothing while its neighbours were busy may be pointing at nothing or stuck; flag it.\n"
            + "4. If anything looks wrong on a camera, get_snapshot it to see what it is showing right now.\n"
            + "Report a one-line overall status first, then only the devices that need attention with what is wrong and a suggested fix. If everything is fine, say so in one sentence." + (string.IsNullOrWhiteSpace(server) ? "" : " Check the server named " + server + ".");
    }

    /// <summary>
    /// The date is free text: it is only trimmed and inserted, never parsed or checked.
    /// </summary>
    [McpServerPrompt(Name = "day_in_review"), Description(
        "Show a camera across a whole day as a timeline of frames and describe how the scene changed.")]
    public static string DayInReview(
        [Description("Camera name or id.")] string camera,
        [Description("The day to show, e.g. 2026-09-08. Default: today so far.")] string? date = null,
        [Description("Server id or name when there is more than one.")] string? server = null)
    {
        // A blank or missing date means the current day up to now, shown as "today so far".
        var day = string.IsNullOrWhiteSpace(date) ? "today so far" : date.Trim();
        // For a given date D the window reads "from D 00:00 to D 23:59"; without a date it reads
        // "from midnight until now", so get_timeline is asked for a single day either way.
        var window = string.IsNullOrWhiteSpace(date) ? "from midnight until now" : $"from {day} 00:00 to {day} 23:59";
        // Fixes the timeline at 12 tiles. If most tiles show no recording, the message tells the
        // model to explain motion-only recording and offer get_events_overview instead.
        return $"Show me the '{camera}' camera across {day}.\n"
            + $"1. get_timeline for '{camera}' {window} with 12 tiles.\n"
            + $"2. Describe how the scene changed through the day: light and weather, vehicles arriving or leaving, people, anything that moved or appeared, anything missing at the end that was there at the start.\n"
            + $"3. If a tile shows something worth a closer look, call get_events_overview for that hour and, if needed, get_event_frames on the event.\n"
            + $"Keep it to a short narrative with times. If most tiles say 'no recording', explain that this camera only records on motion and offer get_events_overview instead." + Server(server);
    }

    /// <summary>
    /// Camera is optional here, so Expand calls this method even when camera is blank.
    /// </summary>
    [McpServerPrompt(Name = "counting_report"), Description(
        "People and vehicle counts over a period, from Analytics: how many came in and went out at each counting line, when it was busiest, how long they stayed in each zone, how many are there now.")]
    public static string CountingReport(
        [Description("How many hours back to cover. Default 24.")] string? hours = null,
        [Description("Camera name or id, to report on one camera. Omit for every camera with Analytics.")] string? camera = null,
        [Description("Server id or name when there is more than one.")] string? server = null)
    {
        // The default is 24 hours; hours above 744 also fall back to 24, not to 744.
        var n = Hours(hours, 24);
        // Empty when camera is blank, otherwise " for 'Name'" with the name trimmed, so all three
        // tool steps read correctly with or without a camera.
        var about = string.IsNullOrWhiteSpace(camera) ? "" : " for '" + camera.Trim() + "'";
        // Buckets by day above 72 hours and by hour up to 72: "72" gives hour buckets, "168" gives
        // day buckets.
        var bucket = n > 72 ? "day" : "hour";
        // Asks for counts over the whole window, then the same window by bucket, then live
        // occupancy. The message forbids adding cameras together unless they watch different
        // doors, and forbids estimating counts from recordings when Analytics is missing.
        return $"Give me a counting report for the last {n} hours.\n"
            + $"1. get_analytics_counts{about} over that window: each counting line's inward, outward and total crossings, and each zone's visits, average time and the most in it at once.\n"
            + $"2. get_analytics_counts{about} again with bucket '{bucket}' to see when it was busiest.\n"
            + $"3. get_analytics_live{about} for how many are there right now.\n"
            + "Report a two-line summary first, then per camera: each line by name with in and out, the busiest time, and each zone with visits and how long people stayed. Give the occupancy counters' counts if there are any. Each camera counts on its own, so do not add two cameras together unless they plainly watch different doors. If the server has no Analytics or nothing is drawn, say so and that it is set up under Analytics > Cameras in the web UI; do not estimate counts from recordings instead." + Server(server);
    }

    /// <summary>
    /// Pairs each name Expand accepts with a short description, and a new array is built on every
    /// read. These descriptions are separate text from the Description attributes, so both need
    /// editing when a prompt changes.
    /// </summary>
    public static (string Name, string Description)[] Catalog => new[]
    {
        ("morning_briefing", "What the cameras saw over a period (default 12 h): activity, alerts, notable visitors, camera health. Args: hours."),
        ("door_report", "Who came to a door camera, with times, what they did and a clip per visit. Args: camera (required), hours."),
        ("wildlife_report", "Which animals and birds a camera caught, identified as closely as the footage allows. Args: camera (required), hours."),
        ("camera_health", "Every server and camera checked for offline, errors and cameras gone quiet."),
        ("day_in_review", "A camera across a whole day as a timeline, with a narrative of how the scene changed. Args: camera (required), date."),
        ("counting_report", "People and vehicle counts from Analytics: in and out at each counting line, the busiest time, time spent in each zone, how many are there now. Args: hours, camera."),
        ("set_up_a_rule", "Set up a rule from a sentence ('tell me if...', 'when... do...', 'every night at...'): check what is possible, preview, then create. Args: camera."),
    };

    /// <summary>
    /// Matches the name after trimming and lowercasing, so " Door_Report " works. A null or unknown
    /// name, or a blank camera for a prompt that needs one, returns null. set_up_a_rule gets no
    /// wording here, so its message tells the model to use what the user already said.
    /// </summary>
    public static string? Expand(string name, string? camera, string? hours, string? date, string? server) => (name ?? "").Trim().ToLowerInvariant() switch
    {
        "morning_briefing" => MorningBriefing(hours, server),
        "door_report" => string.IsNullOrWhiteSpace(camera) ? null : DoorReport(camera, hours, server),
        "wildlife_report" => string.IsNullOrWhiteSpace(camera) ? null : WildlifeReport(camera, hours, server),
        "camera_health" => CameraHealth(server),
        "day_in_review" => string.IsNullOrWhiteSpace(camera) ? null : DayInReview(camera, date, server),
        "counting_report" => CountingReport(hours, camera, server),
        "set_up_a_rule" => SetUpARule(null, camera, server),
        _ => null,
    };

    /// <summary>
    /// Every argument is optional, and the steps make the user see a preview before anything is
    /// created.
    /// </summary>
    [McpServerPrompt(Name = "set_up_a_rule"), Description(
        "Set up a rule from a sentence: 'tell me if a red car turns up today', 'if someone is at the gate tonight play a dog barking', 'arm the system at 10pm every night'. Checks what the server can do, shows what the rule will do, then creates it.")]
    public static string SetUpARule(
        [Description("What you want, in your own words.")] string? what = null,
        [Description("Camera name or id, if it is about one camera.")] string? camera = null,
        [Description("Server id or name when there is more than one.")] string? server = null)
    {
        // Given wording is trimmed and quoted inside the message. With no wording, the model is
        // told to reuse what the user said earlier or to ask.
        var about = string.IsNullOrWhiteSpace(what) ? "Use what I have already told you I want; if I have not said, ask me what I want to be told about, or what should happen and when." : "I want this: \"" + what.Trim() + "\".";
        // Adds the camera sentence, with the name trimmed, only when a camera was given.
        var onCamera = string.IsNullOrWhiteSpace(camera) ? "" : " It is about the '" + camera.Trim() + "' camera.";
        // The order matters. describe_rule_options first shows what is possible, and create_rule
        // with preview=true shows the effects and warnings. The real create comes only after the
        // user's yes, and list_rules then confirms the rule.
        return "Set up a rule on my camera server.\n"
            + about + onCamera + "\n"
            + "1. describe_rule_options (for the devices involved) to see what they can detect, what the rule could do, and which groups, locations and AI provider exist.\n"
            + "2. create_rule with preview=true. If it is refused, tell me in plain words what is in the way and offer to fix what you can (control_api: switch a detector or schedule on, add an object to a camera's list, put cameras in a group), then preview again.\n"
            + "3. Tell me in two or three sentences what the rule will do: what triggers it, when it is active, once or every time and how often it can repeat, what happens, and whether it spends AI calls. Mention any warning the preview gave.\n"
            + "4. When I say yes, create it, then list_rules to confirm it is active (or waiting for its window) and tell me how to pause or remove it.\n"
            + "Do not create anything before I have seen the preview." + Server(server);
    }

    /// <summary>
    /// Accepts only whole numbers from 1 to 744 after trimming; null, blank, "2.5", "-3", "0" and
    /// "745" all give the fallback.
    /// </summary>
    private static int Hours(string? text, int fallback) => int.TryParse((text ?? "").Trim(), out var n) && n > 0 && n <= 744 ? n : fallback;

    /// <summary>
    /// Returns "" for null or blank, otherwise the ServerHint sentence with the trimmed name, so "
    /// Home " becomes "...use the one named Home if that matches...".
    /// </summary>
    private static string Server(string? server) => string.IsNullOrWhiteSpace(server) ? "" : string.Format(ServerHint, server.Trim());

    /// <summary>
    /// Standing instructions on rules. They point the model to quiet rules for things that should
    /// not happen, instead of its own later check. They limit rule offers to once per conversation,
    /// with creation only on request.
    /// </summary>
    public const string RulesGuidance = "Rules: create_rule turns a sentence into a standing rule that runs on the server with no assistant connected. It can trigger on anything a camera detects, optionally confirmed by a vision AI question for details a detector cannot see ('a RED car'), or look at a set time ('if the bins are not out on Sunday at 6pm'), or on something NOT happening ('let me know if there is no movement on the kitchen camera in the next 2 minutes', 'by 9am', 'for an hour during the day'); cover one camera, a group, a location or the system itself ('arm at 10pm every night'); and notify, speak or play a sound through the camera, record, move a PTZ camera, call a URL or apply a profile. For 'tell me if X does not happen', create a quiet rule (create_rule quiet_minutes, or at_time + quiet_since) and say what it will do - do not schedule a later check of your own and do not ask the user to switch alerts or recording on: the server watches the detector itself, which needs neither, and you would be reading logs that may be empty. Call describe_rule_options first to see what this server can do; list_rules, pause_rule and delete_rule manage rules; the set_up_a_rule prompt walks through it. When the user asks about something they would plainly want to know next time too ('did anyone come to the door?', 'has the parcel arrived?'), answer the question first, then offer once to set up a rule for it. Do not offer again in the same conversation, and never create a rule the user has not asked for.";

    /// <summary>
    /// Standing instructions on counting. They keep Analytics counts apart from
    /// get_activity_summary's recording counts, and Analytics alerts apart from get_alerts. They
    /// say lines and zones are drawn only in the web UI, so a missing one is reported rather than
    /// approximated.
    /// </summary>
    public const string AnalyticsGuidance = "Counting: for 'how many people came in', 'how many cars today', 'how long is the queue' or 'how many are inside', use get_analytics_counts (counting lines and zones over a period) and get_analytics_live (who is in view now) - they read Agent's Analytics, which counts people and vehicles. get_activity_summary counts recordings and alerts, not people: do not answer a counting question from it when Analytics is set up. Analytics has alerts of its own (too many in a zone, a queue too long, a line crossed the wrong way...): get_analytics_alerts lists those rules and what they have raised - get_alerts is the cameras' alerts. 'How long do people wait / stay' is get_analytics_time_in_zone; 'how fast do cars go' is get_analytics_speeds. To set counting up for the user - 'keep a count of how many are in the shop', 'tell me when the queue is over 5', 'alert me if someone is by the gate for two minutes' - call get_analytics_setup for the lines and zones there are, then create_analytics_counter, create_analytics_speed_measurement ('how fast do cars go down the drive' - ask for the distance between the two lines, never guess it) or create_analytics_alert; update_analytics_counter, update_analytics_speed_measurement and update_analytics_alert change one by name ('make the queue alert 8 instead of 5', 'switch it off for now' = enabled false, 'the door line counts the wrong way'), and delete_analytics_counter and delete_analytics_alert remove one - only when the user asks. The lines and zones themselves are drawn by the user in the web UI (Analytics > Cameras): say so when one is missing rather than approximating with create_rule. Sales: 'what was our conversion rate on Saturday', 'how much did each visitor spend' is get_analytics_conversion (visitors over the entrance lines set against the sales figures kept on the server); 'we took £2,400 from 96 sales yesterday' is record_analytics_sales. ";
}
