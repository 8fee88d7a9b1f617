// ─────────────────────────────────────────────────────────────────────────────
//  IAgentClient.cs — one interface for every transport.
//
//  A client may reach the Agent through the central relay because the Agent made
//  the connection outward (RelayAgentClient). Nothing above this line should care
//  which transport it holds.
// ─────────────────────────────────────────────────────────────────────────────

using System.Text.Json.Nodes;

namespace AgentMcp.Core.Client;

/// <summary>Outcome of a Client API call, from any transport.</summary>
public enum AgentStatus
{
    /// <summary>The Agent answered.</summary>
    Ok,
    /// <summary>The Agent did not answer: unreachable, not connected, or timed out.</summary>
    Offline,
    /// <summary>The transport has no way to make this call. Distinct from Offline so
    /// callers can tell the two apart.</summary>
    NotSupported,
    /// <summary>The call failed with an error.</summary>
    Error,
}

/// <summary>
/// The one Client API, expressed without a transport.
/// </summary>
public interface IAgentClient
{
    /// <summary>The Agent this client talks to. For a relay client this is the serverId it
    /// reaches — never a connection, which the relay re-resolves on every call.</summary>
    string ServerId { get; }

    /// <summary>When the Agent last proved itself reachable, or null when this client has
    /// never heard from it.</summary>
    DateTimeOffset? LastSeenUtc { get; }

    /// <summary>Run a command the Agent understands.</summary>
    Task<AgentResult<JsonNode>> CommandAsync(string cmd,
        IReadOnlyDictionary<string, string>? args = null, CancellationToken ct = default);

    /// <summary>Run a query, optionally against an object (oid) of a given object type (ot).</summary>
    Task<AgentResult<JsonNode>> QueryAsync(string cmd, int oid = 0, int ot = 0,
        IReadOnlyDictionary<string, string>? args = null, string? body = null, CancellationToken ct = default);

    /// <summary>Fetch a JPEG produced by the Agent (a desktop grab, or a file thumbnail).</summary>
    Task<AgentResult<byte[]>> GetImageAsync(string kind,
        IReadOnlyDictionary<string, string>? args = null, CancellationToken ct = default);

    /// <summary>Public Web UI link for this Agent, or null where the transport has no
    /// meaningful link to give.</summary>
    string? BuildPublicUrl(string path, IReadOnlyDictionary<string, string>? args = null);
}

/// <summary>Which kinds of image the getimage command can return.</summary>
public static class ImageKinds
{
    /// <summary>
    /// Pass as the kind argument of GetImageAsync for a desktop grab. The reply is JPEG bytes in an
    /// AgentResult&lt;byte[]&gt; rather than a JsonNode, so images go through their own call
    /// instead of QueryAsync.
    /// </summary>
    public const string Grab = "grab";
    /// <summary>
    /// Kind for a file thumbnail, also a JPEG. Kinds are plain strings, so the GetImageAsync
    /// signature does not restrict a caller to the values listed here.
    /// </summary>
    public const string FileThumb = "filethumb";
}
