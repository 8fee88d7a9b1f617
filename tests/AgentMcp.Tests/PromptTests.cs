using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace AgentMcp.Tests;

/// <summary>The prompts, fetched through the server program: each expands into one user message that carries
/// the caller's arguments and names the tools to run, in order.</summary>
public class PromptTests(McpServer server) : IClassFixture<McpServer>
{
    [Fact(Timeout = 60_000)]
    public async Task TheSevenPromptsAndTheirRequiredArguments()
    {
        var prompts = (await server.Client.ListPromptsAsync()).ToDictionary(p => p.Name);
        Assert.Equal(["camera_health", "counting_report", "day_in_review", "door_report", "morning_briefing", "set_up_a_rule", "wildlife_report"],
            prompts.Keys.Order());
        string[] Required(string name) => prompts[name].ProtocolPrompt.Arguments!.Where(a => a.Required == true).Select(a => a.Name).ToArray();
        Assert.All(new[] { "door_report", "wildlife_report", "day_in_review" }, p => Assert.Equal(["camera"], Required(p)));
        Assert.Empty(Required("morning_briefing"));
    }

    [Fact(Timeout = 60_000)]
    public async Task MorningBriefingCoversTheHoursAsked()
    {
        var text = await Prompt("morning_briefing", new() { ["hours"] = "6" });
        Assert.Contains("last 6 hours", text);
        InOrder(text, "get_activity_summary", "get_alerts", "get_events_overview", "get_event_frames", "list_devices");
        Assert.Contains("last 12 hours", await Prompt("morning_briefing", new()));
    }

    [Fact(Timeout = 60_000)]
    public async Task DoorReportIsAboutTheCameraNamed()
    {
        var text = await Prompt("door_report", new() { ["camera"] = "Front Door", ["hours"] = "8", ["server"] = "home" });
        Assert.Contains("'Front Door' camera in the last 8 hours", text);
        Assert.Contains("named home", text);
        InOrder(text, "get_events_overview", "get_event_frames");
    }

    [Fact(Timeout = 60_000)]
    public async Task WildlifeReportIsAboutTheCameraNamed()
    {
        var text = await Prompt("wildlife_report", new() { ["camera"] = "Back Garden" });
        Assert.Contains("'Back Garden' camera", text);
        Assert.Contains("last 24 hours", text);
        InOrder(text, "get_activity_summary", "get_events_overview", "get_event_frames");
    }

    [Fact(Timeout = 60_000)]
    public async Task CameraHealthChecksServersThenDevices()
    {
        var text = await Prompt("camera_health", new());
        InOrder(text, "list_servers", "list_devices", "get_activity_summary", "get_snapshot");
    }

    [Fact(Timeout = 60_000)]
    public async Task DayInReviewShowsTheDayAsked()
    {
        var text = await Prompt("day_in_review", new() { ["camera"] = "Driveway", ["date"] = "2026-09-08" });
        Assert.Contains("get_timeline for 'Driveway' from 2026-09-08 00:00 to 2026-09-08 23:59", text);
        InOrder(text, "get_timeline", "get_events_overview", "get_event_frames");
    }

    [Fact(Timeout = 60_000)]
    public async Task CountingReportBucketsByTheWindow()
    {
        var text = await Prompt("counting_report", new() { ["hours"] = "168", ["camera"] = "Driveway" });
        Assert.Contains("last 168 hours", text);
        Assert.Contains("get_analytics_counts for 'Driveway'", text);
        Assert.Contains("bucket 'day'", text);
        InOrder(text, "get_analytics_counts", "get_analytics_live");
    }

    [Fact(Timeout = 60_000)]
    public async Task SetUpARulePreviewsBeforeCreating()
    {
        var text = await Prompt("set_up_a_rule", new() { ["what"] = "tell me if a red car turns up", ["camera"] = "Driveway" });
        Assert.Contains("\"tell me if a red car turns up\"", text);
        Assert.Contains("'Driveway' camera", text);
        InOrder(text, "describe_rule_options", "create_rule with preview=true", "list_rules");
    }

    [Fact(Timeout = 60_000)]
    public async Task MissingRequiredArgumentIsRefused()
    {
        // The prompt declares camera as required; get_workflow's own "needs 'camera'" is in ReadToolTests.
        await Assert.ThrowsAsync<McpProtocolException>(() => server.Client.GetPromptAsync("door_report", new Dictionary<string, object?>()).AsTask());
    }

    private async Task<string> Prompt(string name, Dictionary<string, object?> args)
    {
        var result = await server.Client.GetPromptAsync(name, args);
        var message = Assert.Single(result.Messages);
        Assert.Equal(Role.User, message.Role);
        return Assert.IsType<TextContentBlock>(message.Content).Text;
    }

    private static void InOrder(string text, params string[] tools)
    {
        var at = tools.Select(t => text.IndexOf(t, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, at);
        Assert.Equal(at.Order(), at);
    }
}
