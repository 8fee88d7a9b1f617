using System.Text.Json;

namespace AgentMcp.Tests;

/// <summary>The rule tools through the MCP server program. The stand-in starts with one rule of its own.</summary>
public class RuleToolTests(McpServer server) : IClassFixture<McpServer>
{
    /// <summary>list_rules by ident, each without the stored actions.</summary>
    private async Task<Dictionary<string, JsonElement>> Rules()
    {
        var rules = (await server.Json("list_rules")).GetProperty("rules").EnumerateArray().ToList();
        // Listed rules never carry their stored actions.
        Assert.All(rules, r => Assert.False(r.TryGetProperty("actions", out _)));
        return rules.ToDictionary(r => r.GetProperty("ident").GetString()!);
    }

    private static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    [Fact(Timeout = 60_000)]
    public async Task RuleIsPreviewedCreatedReplacedPausedAndDeleted()
    {
        // Taken at the start, so rules left by the other test on this shared fixture do not affect
        // the final comparison.
        var before = (await Rules()).Keys.Order().ToList();
        // The cast gives replaces the type string?, so the `with` expressions below can set it to
        // an ident.
        var ask = new { instruction = "Tell me when someone is at the front door", devices = new[] { "Front Door" }, @event = "objectfound",
                        tags = new[] { "Person" }, max_runs = 1, preview = true, replaces = (string?)null };

        var preview = await server.Json("create_rule", ask);
        Assert.False(preview.GetProperty("created").GetBoolean());
        Assert.StartsWith("When person is seen on Front Door", S(preview, "summary"));
        // A preview creates nothing.
        Assert.Equal(before, (await Rules()).Keys.Order());

        var made = await server.Json("create_rule", ask with { preview = false });
        // max_runs 1 makes the rule pause itself after one notification.
        Assert.StartsWith("Notifies once, then pauses itself", S(made, "repeats"));
        var first = S(made.GetProperty("rule"), "ident");
        Assert.Contains(first, (await Rules()).Keys);

        // Replacing a rule gives it a new ident and removes the old one. max_runs 0 means no
        // limit.
        var replaced = await server.Json("create_rule", ask with { preview = false, max_runs = 0, replaces = first });
        Assert.Equal(first, S(replaced, "replaced"));
        Assert.StartsWith("Notifies every time", S(replaced, "repeats"));
        var second = S(replaced.GetProperty("rule"), "ident");
        var rules = await Rules();
        Assert.DoesNotContain(first, rules.Keys);
        Assert.EndsWith("every time.", S(rules[second], "summary"));

        // Without the paused argument, pause_rule pauses.
        Assert.True((await server.Json("pause_rule", new { ident = second })).GetProperty("paused").GetBoolean());
        Assert.False((await Rules())[second].GetProperty("active").GetBoolean());
        // paused = false resumes the rule.
        await server.Json("pause_rule", new { ident = second, paused = false });
        Assert.True((await Rules())[second].GetProperty("active").GetBoolean());

        await server.Json("delete_rule", new { ident = second });
        Assert.Equal(before, (await Rules()).Keys.Order());
    }

    [Fact(Timeout = 60_000)]
    public async Task QuietRuleAndOptions()
    {
        var quiet = await server.Json("create_rule", new
        {
            instruction = "Tell me if nothing moves at the front door for an hour during the day",
            devices = new[] { "2:1" }, @event = "detected", max_runs = 1, quiet_minutes = 60, start = "08:00", end = "21:00",
        });
        Assert.StartsWith("If there is no movement on Front Door for 60 minutes", S(quiet, "summary"));
        // With a time window, a quiet rule notifies at most once each time the window opens.
        Assert.StartsWith("Notifies once each time its time window opens", S(quiet, "repeats"));
        Assert.Contains(S(quiet.GetProperty("rule"), "ident"), (await Rules()).Keys);

        var options = await server.Json("describe_rule_options", new { devices = new[] { "Driveway" } });
        var device = Assert.Single(options.GetProperty("devices").EnumerateArray());
        Assert.Equal("2:2", S(device, "id"));
        // Presets come back in the camera's order.
        Assert.Equal(["Gate", "Garage"], device.GetProperty("ptz_presets").EnumerateArray().Select(p => p.GetString()));

        // What control_api changes, rules see: the warnings close once the user does what they say.
        var horse = new { instruction = "Tell me when a horse is at the front door or the garage", devices = new[] { "Front Door", "Garage" },
                          @event = "objectfound", tags = new[] { "horse" }, max_runs = 1, preview = true };
        // The exact order of the warnings is asserted.
        Assert.Equal(["Garage is switched off: the rule cannot fire on it until it is switched on.",
                      "Front Door does not look for 'horse' now: add it with control_api setaifind add=horse.",
                      "Object detection is off on Garage: turn it on with control_api objectdetecton.",
                      "Garage does not look for 'horse' now: add it with control_api setaifind add=horse."],
            (await server.Json("create_rule", horse)).GetProperty("warnings").EnumerateArray().Select(w => w.GetString()));
        // switchon clears the first warning and objectdetecton the third. setaifind is sent
        // without a device and clears the 'horse' warning on both cameras. These changes remain on
        // the fixture's server for the rest of this class.
        foreach (var call in new object[] { new { cmd = "switchon", device = "Garage" }, new { cmd = "objectdetecton", device = "Garage" },
                                            new { cmd = "setaifind", args = new { add = "horse" } } })
            Assert.False((await server.Call("control_api", call)).IsError);
        Assert.Empty((await server.Json("create_rule", horse)).GetProperty("warnings").EnumerateArray());
        var front = Assert.Single((await server.Json("describe_rule_options", new { devices = new[] { "Front Door" } })).GetProperty("devices").EnumerateArray());
        Assert.Contains("horse", front.GetProperty("finds").EnumerateArray().Select(f => f.GetString()));
    }
}
