namespace AgentMcp.Core.Model;

/// <summary>One server the agent is connected to (several when the system has more than one): what it is called, its version, whether it is armed, and how busy it is.</summary>
public sealed record ServerInfo(
    string Id,
    string Name,
    string? Version,
    string UniqueId,
    bool Armed,
    int Devices,
    int Active,
    int Recording,
    bool RemoteAccess);
