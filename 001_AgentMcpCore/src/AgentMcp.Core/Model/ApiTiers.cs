namespace AgentMcp.Core.Model;

/// <summary>
/// What a command is allowed to change. A Client API token carries one of these as
/// its scope.
/// </summary>
public static class ApiTiers
{
    /// <summary>Observe only: reads, grabs — anything side-effect free.</summary>
    public const string Read = "read";

    /// <summary>Commands that act on the Agent.</summary>
    public const string Control = "control";

    /// <summary>May change the Agent's own configuration.</summary>
    public const string Configure = "configure";
}
