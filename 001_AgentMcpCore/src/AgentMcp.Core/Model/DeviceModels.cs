using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace AgentMcp.Core.Model;

/// <summary>A device (monitor or camera) as returned by the agent, reshaped for an
/// agent's consumption. Flat "Ot:Oid" id because that's the handle every tool takes.</summary>
public sealed record DeviceInfo(
    int Ot, int Oid, string Name,
    bool Enabled, bool Connected, bool Connecting,
    bool Recording, bool Alerted, bool Detected,
    bool DetectorActive, bool AlertsActive,
    int Width, int Height, string SourceType,
    string Error, string Location, IReadOnlyList<string> Groups)
{
    public string Id => $"{Ot}:{Oid}";
    public string Kind => ObjectTypes.Name(Ot);
    /// <summary>
    /// Checked in order, so a disabled device reads "disabled" whatever its connection flags, and
    /// one both connecting and connected reads "connecting".
    /// </summary>
    public string Status => !Enabled ? "disabled" : Connecting ? "connecting" : Connected ? "online" : "offline";
}

public sealed record ProfileInfo(int Id, string Name, bool Active);

/// <summary>An alert (an event: motion, detection, connect/disconnect, etc.).</summary>
public sealed record AlertInfo(
    int Id, int Ot, int Oid, DateTimeOffset TimeUtc,
    string Reason, string Message, string Description,
    IReadOnlyList<string> Tags, IReadOnlyList<string> AiLabels,
    bool HasAi, bool Read)
{
    /// <summary>
    /// Same "Ot:Oid" format as DeviceInfo.Id, so an alert can be matched to its device by string
    /// equality.
    /// </summary>
    public string DeviceId => $"{Ot}:{Oid}";
}
