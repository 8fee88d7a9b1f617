/*
 * Checks the refusals the rule and Analytics tools give in two cases their own tests don't reach:
 * an Agent whose capabilities report no rules feature, and a connection not allowed to configure.
 * Each test builds RuleTools in-process against a fresh local AgentServerHost, going through
 * LocalHttpAgentClient and AgentService. A test may wrap the client in WithoutRules, which
 * rewrites the capabilities reply. RulesNow reads the first rule through a fully allowed instance,
 * so the configure test can confirm that refused writes left that rule in place and active.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentMcp.Core.Client;
using AgentMcp.Core.Services;
using AgentMcp.Core.Tools;
using AgentServer;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Protocol;

namespace AgentMcp.Tests;

/// <summary>What the rule and Analytics tools rest on that their own tests don't reach - an Agent
/// without the rules feature, and a connection that may not configure. The tools are built in-process.</summary>
public sealed class AllowedTests : IDisposable
{
    /// <summary>
    /// Each test instance starts its own Agent host on a free port and Dispose stops it, so tests
    /// don't share rule state.
    /// </summary>
    private readonly AgentServerHost _agent = AgentServerHost.Start(McpServer.FreePort());
    /// <summary>
    /// One token, cancelled 30 seconds after the instance is made, bounds every tool call in a
    /// test.
    /// </summary>
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    private RuleTools Tools(bool controlAllowed, Func<IAgentClient, IAgentClient>? wrap = null)
    {
        // A fresh GUID-named temp folder per call keeps each client's last-seen file apart from
        // any other test's.
        var opts = new AgentClientOptions
        {
            BaseUrl = _agent.BaseUrl,
            TimeoutSeconds = 5,
            LastSeenFilePath = Path.Combine(Path.GetTempPath(), "agentmcp-tests-" + Guid.NewGuid().ToString("N"), "lastseen.json"),
        };
        IAgentClient client = new LocalHttpAgentClient(opts, NullLogger.Instance, null);
        // When wrap is given, the service sees only the wrapped client, so a reply rewrite applies
        // to every call the tools make.
        var service = new AgentService(wrap?.Invoke(client) ?? client, NullLogger<AgentService>.Instance);
        // controlAllowed reaches the tools through the provider and decides whether writes are let
        // through.
        return new RuleTools(new SingleAgentServiceProvider(service, controlAllowed));
    }

    /// <summary>
    /// Joins only the text blocks of a result, one per line; other content kinds are dropped.
    /// </summary>
    private static string Text(CallToolResult result) => string.Join("\n", result.Content.OfType<TextContentBlock>().Select(t => t.Text));

    /// <summary>
    /// Fails the test unless the result is an error, putting its text in the failure message, then
    /// returns that text.
    /// </summary>
    private static string Refusal(CallToolResult result)
    {
        Assert.True(result.IsError, Text(result));
        return Text(result);
    }

    /// <summary>
    /// Parses the listing as JSON and takes the first entry of its rules array; this throws if the
    /// array is empty.
    /// </summary>
    private async Task<JsonElement> RulesNow() =>
        JsonDocument.Parse(Text(await Tools(controlAllowed: true).ListRules(ct: _ct))).RootElement.GetProperty("rules")[0];

    [Fact(Timeout = 60_000)]
    public async Task AgentWithoutRulesIsToldSo()
    {
        var tools = Tools(true, c => new WithoutRules(c));
        // Reads and writes get the same refusal, although the connected version in it is newer
        // than the required one: only the feature flag was turned off.
        const string Expected = "Not available on this Agent version: rules need Agent DVR 8.0.7 or later (connected: 8.1.2)";
        Assert.Equal(Expected, Refusal(await tools.ListRules(ct: _ct)));
        Assert.Equal(Expected, Refusal(await tools.DescribeRuleOptions(ct: _ct)));
        Assert.Equal(Expected, Refusal(await tools.CreateRule("Tell me when a car comes", ["Driveway"], "objectfound", 1, tags: ["car"], ct: _ct)));
    }

    [Fact(Timeout = 60_000)]
    public async Task WritesAreRefusedWithoutConfigure()
    {
        var tools = Tools(controlAllowed: false);
        // The ident is read through an allowed instance; this one is refused writes but not reads.
        var ident = (await RulesNow()).GetProperty("ident").GetString()!;

        const string Rules = "This connection was not authorized to create rules. Rules need the 'agentdvr:configure' scope; reconnect and grant it to use them.";
        Assert.Equal(Rules, Refusal(await tools.CreateRule("Tell me when a car comes", ["Driveway"], "objectfound", 1, ct: _ct)));
        Assert.Equal(Rules, Refusal(await tools.PauseRule(ident, ct: _ct)));
        Assert.Equal(Rules, Refusal(await tools.DeleteRule(ident, ct: _ct)));
        Assert.NotEqual(true, (await tools.ListRules(ct: _ct)).IsError);    // reading is still allowed

        // A one-element array in the shape the counter tool takes: a camera name and a line name.
        var lines = JsonDocument.Parse("""[{"camera":"Front Door","line":"Entrance"}]""").RootElement;
        Assert.StartsWith("This connection was not authorized to add Analytics counters or alerts.",
            Refusal(await tools.CreateAnalyticsCounter("Shop floor", lines, ct: _ct)));
        Assert.StartsWith("This connection was not authorized to record sales figures.",
            Refusal(await tools.RecordAnalyticsSales("Shop takings", "2026-01-01", 10, ct: _ct)));

        var rule = await RulesNow();                                        // still there, not paused
        Assert.Equal(ident, rule.GetProperty("ident").GetString());
        // Active still true shows the refused PauseRule changed nothing.
        Assert.True(rule.GetProperty("active").GetBoolean());
    }

    public void Dispose() => _agent.Dispose();

    /// <summary>An Agent that does not advertise the rules feature.</summary>
    private sealed class WithoutRules(IAgentClient inner) : IAgentClient
    {
        /// <summary>
        /// Identity and last-seen time pass straight through to the wrapped client.
        /// </summary>
        public string ServerId => inner.ServerId;
        public DateTimeOffset? LastSeenUtc => inner.LastSeenUtc;

        public async Task<AgentResult<JsonNode>> CommandAsync(string cmd, IReadOnlyDictionary<string, string>? args = null, CancellationToken ct = default)
        {
            var result = await inner.CommandAsync(cmd, args, ct);
            // Only the getcapabilities reply is changed, and only when it carries a features
            // object; its rules entry is set to false on the returned node before it is handed
            // back.
            if (cmd == "getcapabilities" && result.Value?["features"] is JsonObject features)
                features["rules"] = false;
            return result;
        }

        /// <summary>
        /// Queries, images and public URLs are forwarded unchanged.
        /// </summary>
        public Task<AgentResult<JsonNode>> QueryAsync(string cmd, int oid = 0, int ot = 0, IReadOnlyDictionary<string, string>? args = null, string? body = null, CancellationToken ct = default)
            => inner.QueryAsync(cmd, oid, ot, args, body, ct);

        public Task<AgentResult<byte[]>> GetImageAsync(string kind, IReadOnlyDictionary<string, string>? args = null, CancellationToken ct = default)
            => inner.GetImageAsync(kind, args, ct);

        public string? BuildPublicUrl(string path, IReadOnlyDictionary<string, string>? args = null) => inner.BuildPublicUrl(path, args);
    }
}
