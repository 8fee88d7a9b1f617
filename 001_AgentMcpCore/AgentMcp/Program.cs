/*
 * Builds a host that serves an MCP server over stdio and runs it until it stops. Client options
 * are bound once from AGENTDVR_-prefixed environment variables and shared as a singleton with the
 * client and agent services. The server instructions join two guidance texts with a note on the
 * local time zone. The read, control and rule tools and the prompts are then registered.
 */
using AgentMcp.Core.Client;
using AgentMcp.Core.Prompts;
using AgentMcp.Core.Services;
using AgentMcp.Core.Tools;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// The MCP server over stdio: stdout carries the protocol, so every log line goes to stderr.
var builder = Host.CreateApplicationBuilder(args);
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);

// AGENTDVR_BASEURL, AGENTDVR_USERNAME, AGENTDVR_PASSWORD, AGENTDVR_PUBLICBASEURL, AGENTDVR_TIMEOUTSECONDS, AGENTDVR_LASTSEENFILEPATH
var options = new AgentClientOptions();
// The prefix is stripped before binding, and keys match property names without regard to case.
new ConfigurationBuilder().AddEnvironmentVariables("AGENTDVR_").Build().Bind(options);

var zone = TimeZoneInfo.Local;
builder.Services
    .AddSingleton(options)
    .AddSingleton<IAgentClient, LocalHttpAgentClient>()
    .AddSingleton<AgentService>()
    .AddSingleton<IAgentServiceProvider, SingleAgentServiceProvider>()
    .AddMcpServer(o => o.ServerInstructions = AgentPrompts.RulesGuidance + "\n\n" + AgentPrompts.AnalyticsGuidance
        + $"\n\nTimes are given in the local time zone, {zone.Id} (UTC{DateTimeOffset.Now:zzz}).")
    .WithStdioServerTransport()
    .WithTools<ReadTools>()
    .WithTools<ControlTools>()
    .WithTools<RuleTools>()
    .WithPrompts<AgentPrompts>();

await builder.Build().RunAsync();
