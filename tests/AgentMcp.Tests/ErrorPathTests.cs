/*
 * Tests what the tools report when the Agent is unreachable or rejects credentials. The first test
 * calls get_alerts before any Agent listens on the port, while one runs and after it stops,
 * checking the never-seen and then the last-seen offline messages. The second connects two clients
 * at once to a password-protected Agent, one with a wrong password, and checks that only that one
 * gets the login hint.
 */
using System.Globalization;
using System.Text.Json;
using AgentServer;
using ModelContextProtocol.Client;

namespace AgentMcp.Tests;

/// <summary>What every tool rests on when the Agent is not there or refuses: each test starts its own server
/// programs, with the settings a user would give them.</summary>
public class ErrorPathTests
{
    /// <summary>
    /// A 5-second timeout keeps offline calls well inside the 90-second test limit.
    /// </summary>
    private static readonly Dictionary<string, string?> ShortTimeout = new() { ["AGENTDVR_TIMEOUTSECONDS"] = "5" };

    [Fact(Timeout = 90_000)]
    public async Task AgentNotRunningNeverSeenThenLastSeen()
    {
        var port = McpServer.FreePort();
        // Nothing listens on the free port yet, so the first call finds no Agent.
        await using var client = await McpServer.Connect($"http://127.0.0.1:{port}", ShortTimeout);

        Assert.Equal((true, "Server 'local' is offline and has not been seen since this MCP server started."),
            Flip(await McpServer.Call(client, "get_alerts")));

        var agent = AgentServerHost.Start(port);
        // Taken before the successful call, so the last-seen time must fall after it, with one
        // second of slack for the whole-second format.
        var before = DateTimeOffset.Now;
        try
        {
            Assert.False((await McpServer.Call(client, "get_alerts")).IsError);
        }
        finally
        {
            // Stopped in finally so the host goes even if the call fails; afterwards the Agent is
            // offline again.
            await agent.DisposeAsync();
        }

        var (text, isError) = await McpServer.Call(client, "get_alerts");
        Assert.True(isError);
        const string prefix = "Server 'local' is offline, last seen ";
        Assert.StartsWith(prefix, text);
        // Cuts off the prefix and the trailing period and parses the rest with the exact format
        // and invariant culture.
        var seen = DateTimeOffset.ParseExact(text[prefix.Length..].TrimEnd('.'), "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        Assert.InRange(seen, before.AddSeconds(-1), DateTimeOffset.Now);

        var server = (await Json(client, "list_servers")).GetProperty("servers")[0];
        Assert.False(server.GetProperty("online").GetBoolean());
        Assert.True(server.TryGetProperty("last_seen", out _));
    }

    [Fact(Timeout = 90_000)]
    public async Task WrongCredentialsGetTheLoginHint()
    {
        await using var agent = AgentServerHost.Start(McpServer.FreePort(), "admin", "s3cret");
        // Both clients start together against one Agent, differing only in password.
        var clients = await Task.WhenAll(
            McpServer.Connect(agent.BaseUrl, new(ShortTimeout) { ["AGENTDVR_USERNAME"] = "admin", ["AGENTDVR_PASSWORD"] = "guess" }),
            McpServer.Connect(agent.BaseUrl, new(ShortTimeout) { ["AGENTDVR_USERNAME"] = "admin", ["AGENTDVR_PASSWORD"] = "s3cret" }));
        await using var wrong = clients[0];
        await using var right = clients[1];

        Assert.Equal((true, "Agent error: Agent rejected the request (HTTP 401). Configure AGENTDVR_USERNAME / AGENTDVR_PASSWORD "
                            + "with an admin user, or turn off 'API password' in Agent server settings."),
            Flip(await McpServer.Call(wrong, "list_devices")));
        // The right password lists all 5 devices.
        Assert.Equal(5, (await Json(right, "list_devices")).GetProperty("devices").GetArrayLength());
    }

    private static async Task<JsonElement> Json(McpClient client, string tool)
    {
        var (text, isError) = await McpServer.Call(client, tool);
        Assert.False(isError, text);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Swaps the pair so expected tuples read error flag first.
    /// </summary>
    private static (bool, string) Flip((string Text, bool IsError) r) => (r.IsError, r.Text);
}
