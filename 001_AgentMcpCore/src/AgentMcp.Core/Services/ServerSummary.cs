namespace AgentMcp.Core.Services;

/// <summary>One agent/server as seen by the MCP. Built from the agent itself (fetched live).</summary>
public sealed record ServerSummary(
    string Id,
    string Name,
    string Version,
    bool Online,
    DateTimeOffset? LastSeen = null,
    bool? Armed = null,
    int? Devices = null,
    int? DevicesEnabled = null,
    IReadOnlyCollection<string> Features = null!);
