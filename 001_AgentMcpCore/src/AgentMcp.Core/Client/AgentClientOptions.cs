namespace AgentMcp.Core.Client;

/// <summary>Connection settings for one Agent instance. Sourced from configuration elsewhere.</summary>
public sealed class AgentClientOptions
{
    /// <summary>Base URL of the Agent server, e.g. <c>http://127.0.0.1:8090</c>.</summary>
    public string BaseUrl { get; set; } = "http://127.0.0.1:8090";

    /// <summary>
    /// Base URL clients can reach the Agent at. Defaults to <see cref="BaseUrl"/>.
    ///
    /// <para>The MCP server can reach Agent over the LAN while the client asking
    /// "play this clip" is on another machine entirely, so video links must be
    /// handed out against an address that machine can actually route to. A wrong
    /// link fails silently, which is worse than an empty one.</para>
    ///
    /// <para>Per-server rather than global: each remote MCP server fronts its own
    /// Agent and so has its own public address.</para>
    /// </summary>
    public string? PublicBaseUrl { get; set; }

    /// <summary>Resolved <see cref="PublicBaseUrl"/>, falling back to <see cref="BaseUrl"/>.</summary>
    public string PublicRoot => (string.IsNullOrWhiteSpace(PublicBaseUrl) ? BaseUrl : PublicBaseUrl!).TrimEnd('/');

    /// <summary>Agent "API password". Empty when <c>General.ApiPasswordDisabled</c> is on.</summary>
    public string? Username { get; set; }
    /// <summary>
    /// Only sent when Username is non-empty. A null password is then encoded as an empty string
    /// ("user:"). Setting a password without a username sends no Authorization header at all.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>Short per-request timeout. Agent on localhost should answer in single-digit ms.</summary>
    public int TimeoutSeconds { get; set; } = 8;

    /// <summary>
    /// Where last-seen-online survives restarts. Null selects a per-user app-data path.
    ///
    /// <para>This has to outlive the process: an MCP server that restarts and forgets the last
    /// time its Agent was reachable can only ever say "never seen", which is true and useless.</para>
    /// </summary>
    public string? LastSeenFilePath { get; set; }
}
