/*
 * Checks the tools that change the Agent's state, arming with and without a profile and switching
 * devices off and on through control_api, on a fixture server of their own. State is read back
 * through list_servers for the armed flag and through query_api's getsystemstats for profile and
 * devices online. Body parses the JSON that follows the one-line header the API tools put first.
 */
using System.Text.Json;

namespace AgentMcp.Tests;

/// <summary>The tools that change the Agent's state, on a server of their own so the read tests see the seed.
/// Each test leaves the devices online and the server disarmed, as it found them.</summary>
public class ControlToolTests(McpServer server) : IClassFixture<McpServer>
{
    [Fact(Timeout = 60_000)]
    public async Task ArmWithAndWithoutAProfileThenDisarm()
    {
        // Starts from disarmed, so the armed checks below show the change.
        Assert.False(await Armed());

        var armed = await server.Json("arm");
        Assert.True(armed.GetProperty("armed").GetBoolean());
        // With no profile the reply leaves out the profile field, while the Agent reports Home.
        Assert.False(armed.TryGetProperty("profile", out _));
        Assert.True(await Armed());
        Assert.Equal("Home", (await Stats()).GetProperty("profile").GetString());

        var disarmed = await server.Json("disarm");
        Assert.False(disarmed.GetProperty("armed").GetBoolean());
        Assert.False(await Armed());

        // 'night' in lower case must pick the Agent's Night; the reply echoes the text as given.
        var night = await server.Json("arm", new { profile = "night" });
        Assert.True(night.GetProperty("armed").GetBoolean());
        Assert.Equal("night", night.GetProperty("profile").GetString());
        Assert.Equal("Night", (await Stats()).GetProperty("profile").GetString());

        // An unknown profile fails with the Agent's list of index=name pairs.
        var (text, isError) = await server.Call("arm", new { profile = "Holiday" });
        Assert.True(isError);
        Assert.Equal("Agent error: No profile matches 'Holiday'. Available: 0=Home, 1=Away, 2=Night", text);

        await server.Json("disarm");
        Assert.False(await Armed());
    }

    [Fact(Timeout = 60_000)]
    public async Task ControlApiRunsControlCommandsOnly()
    {
        var off = await ControlApi(new { cmd = "switchoff", device = "Driveway" });
        var driveway = Assert.Single(off.GetProperty("devices").EnumerateArray());
        Assert.Equal(("Driveway", false), (driveway.GetProperty("name").GetString(), driveway.GetProperty("online").GetBoolean()));
        // Online count drops to 3 with Driveway off; it is back to 4 after the switch-on below.
        Assert.Equal(3, (await Stats()).GetProperty("online").GetInt32());

        // Extra args pass through: a location instead of a device.
        var on = await ControlApi(new { cmd = "switchon", args = new { location = "Front" } });
        // Location Front matches these three devices, Driveway among them, so it comes back on.
        Assert.Equal(["Front Door", "Driveway", "Porch Mic"], on.GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("name").GetString()));
        Assert.Equal(4, (await Stats()).GetProperty("online").GetInt32());

        // With no device, group or location, control_api refuses and says what to pass.
        Assert.Equal((true, "'switchoff' needs a target: pass 'device' (id like '2:1' or a name from list_devices), or a 'group'/'location' arg for the commands that accept one."),
            Flip(await server.Call("control_api", new { cmd = "switchoff" })));
        // Read commands are refused and sent to query_api.
        Assert.Equal((true, "'getsystemstats' is a read command: call it with query_api."),
            Flip(await server.Call("control_api", new { cmd = "getsystemstats" })));
    }

    /// <summary>
    /// The armed flag of the first server listed.
    /// </summary>
    private async Task<bool> Armed() =>
        (await server.Json("list_servers")).GetProperty("servers")[0].GetProperty("armed").GetBoolean();

    /// <summary>The Agent's own figures (profile, devices online), read through query_api.</summary>
    private async Task<JsonElement> Stats() => Body(await server.Call("query_api", new { cmd = "getsystemstats" }));

    private async Task<JsonElement> ControlApi(object args) => Body(await server.Call("control_api", args));

    /// <summary>The Agent's reply under the one-line header the API tools put first.</summary>
    private static JsonElement Body((string Text, bool IsError) r)
    {
        Assert.False(r.IsError, r.Text);
        // Splits at the first newline only, so the JSON body keeps its own newlines; a reply with
        // no newline makes this throw.
        return JsonDocument.Parse(r.Text.Split('\n', 2)[1]).RootElement;
    }

    /// <summary>
    /// Swaps the pair so expected tuples read error flag first.
    /// </summary>
    private static (bool, string) Flip((string Text, bool IsError) r) => (r.IsError, r.Text);
}
