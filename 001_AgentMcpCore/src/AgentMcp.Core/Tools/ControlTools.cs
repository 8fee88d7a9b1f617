/*
 * Every tool here first checks the provider's control permission, then resolves a server through
 * the provider, and only then acts. A failed resolution or call becomes a failure result that
 * names the server, or the word "server" when none was given. Arm and Disarm call the resolved
 * service directly and return a small JSON summary of the state it reports back. ControlApi hands
 * everything after the permission check to ApiCalls.RunAsync with the control tier. As a result,
 * only commands that the server's own catalogue marks as control-tier can run through it.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using AgentMcp.Core.Model;
using AgentMcp.Core.Services;

namespace AgentMcp.Core.Tools;

/// <summary>
/// MCP tools that change server state. Every one of them refuses when the connection was
/// authorized with only the read scope, even if the model asks for them.
///
/// They never reconfigure the server. Detection thresholds, which objects are tracked, per-device
/// enablement, recording storage and rule definitions are set in Agent DVR's own web interface.
/// What they do is flip what the server is already configured to do, through its own
/// documented commands.
/// </summary>
[McpServerToolType]
public sealed class ControlTools
{
    /// <summary>
    /// Injected once and shared by every tool call on this instance; it decides both the permission
    /// and which server a call reaches.
    /// </summary>
    private readonly IAgentServiceProvider _provider;

    public ControlTools(IAgentServiceProvider provider) => _provider = provider;

    [McpServerTool(Name = "arm", Title = "Arm server", ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Arm the server so alerts fire, optionally switching to a named profile " +
                 "(e.g. 'Away', 'Night'). Profiles change per-device recording and detection settings; " +
                 "the change is applied on the Agent's next timer tick. Returns the resulting state. " +
                 "Control tool: only call when the user asked to arm.")]
    public async Task<CallToolResult> Arm(
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Optional profile name or id to apply while arming. Omit to keep the current profile.")] string? profile = null,
        CancellationToken ct = default)
    {
        // The permission check comes before resolving the server, so a read-only connection never
        // contacts the Agent at all.
        if (!_provider.ControlAllowed) return NotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        // Without an explicit server id, the error is labelled with the generic word "server".
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");

        // The profile string is forwarded unchanged; a null or blank value means the current
        // profile is kept.
        var result = await resolved.Value!.ArmAsync(profile, ct);
        if (!result.IsOk) return ToolResults.Failure(result, resolved.Value.ServerId);

        var info = result.Value!;
        // The reported profile echoes the caller's argument, with blank mapped to null, rather
        // than a value read back from the server.
        return ToolResults.Json(new
        {
            server = info.Id,
            armed = info.Armed,
            profile = string.IsNullOrWhiteSpace(profile) ? null : profile,
            devicesEnabled = info.Active,
            recording = info.Recording
        });
    }

    [McpServerTool(Name = "disarm", Title = "Disarm server", ReadOnly = false, Idempotent = true, Destructive = false, OpenWorld = false)]
    [Description("Disarm the server: alerts stop firing until it is armed again. Detection and " +
                 "recording settings are unchanged unless a disarm profile is configured on the Agent. " +
                 "Returns the resulting state. Control tool: only call when the user asked to disarm.")]
    public async Task<CallToolResult> Disarm(
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        CancellationToken ct = default)
    {
        if (!_provider.ControlAllowed) return NotAllowed();

        var resolved = await _provider.GetAsync(server, ct);
        if (!resolved.IsOk) return ToolResults.Failure(resolved, server ?? "server");

        var result = await resolved.Value!.DisarmAsync(ct);
        if (!result.IsOk) return ToolResults.Failure(result, resolved.Value.ServerId);

        var info = result.Value!;
        // Same summary shape as Arm, minus the profile field.
        return ToolResults.Json(new { server = info.Id, armed = info.Armed, devicesEnabled = info.Active, recording = info.Recording });
    }

    [McpServerTool(Name = "control_api", Title = "Run control API command", ReadOnly = false, Idempotent = false, Destructive = false, OpenWorld = false)]
    [Description("Run one state-changing command of the Agent DVR local API " +
                 "(https://www.selvirel.com/docs/agent/api) on the user's own server, restricted to " +
                 "the control-tier commands listed by list_api_commands (enable/disable a device, recording " +
                 "mode, alerts on/off, PTZ preset, profiles, groups...), and return the Agent's raw JSON. The " +
                 "catalogue never includes deleting, reconfiguring or restarting. Control tool: only call " +
                 "when the user asked for the change; use arm/disarm for the global arm state.")]
    public Task<CallToolResult> ControlApi(
        [Description("Command name exactly as listed by list_api_commands, e.g. 'switchoff'.")] string cmd,
        [Description("Server id from list_servers. Omit when there is only one server.")] string? server = null,
        [Description("Device id ('2:1') or name for commands whose args start with 'ot,oid'.")] string? device = null,
        [Description("Extra query parameters as a JSON object, e.g. {\"preset\": \"Gate\"} or {\"timeout\": 30}.")] JsonElement? args = null,
        [Description("JSON body text for commands whose args are 'body:{...}'.")] string? body = null,
        CancellationToken ct = default)
    {
        // The method is not async, so the refusal is wrapped in a completed task; its wording
        // names control_api rather than arming.
        if (!_provider.ControlAllowed)
            return Task.FromResult(ToolResults.Error(
                "This connection was authorized for read-only access. control_api needs the 'agentdvr:control' " +
                "scope; reconnect and grant control access to use it."));

        // Passing the control tier makes RunAsync refuse read commands and configure-tier
        // commands, redirecting them to query_api or the dedicated rule and analytics tools.
        return ApiCalls.RunAsync(_provider, ApiTiers.Control, server, cmd, device, args, body, ct);
    }

    /// <summary>
    /// Shared by Arm and Disarm only, which is why the message speaks of arming and disarming.
    /// </summary>
    private static CallToolResult NotAllowed() => ToolResults.Error(
        "This connection was authorized for read-only access. Arming and disarming need the" +
        " 'agentdvr:control' scope; reconnect and grant control access to use them.");
}
