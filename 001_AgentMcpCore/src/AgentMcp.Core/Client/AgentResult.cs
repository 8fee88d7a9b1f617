namespace AgentMcp.Core.Client;

/// <summary>
/// Outcome of talking to an Agent server.
///
/// <para>Kept separate from the return value rather than throwing, because
/// "I can't reach the camera box right now" is a normal answer to hand back to
/// a user, not an exceptional situation.</para>
/// </summary>
public sealed class AgentResult<T>
{
    /// <summary>
    /// The constructor is private so the factories keep the rules: Value is default on every non-Ok
    /// status, and LastSeen is set only by Offline (and carried by Cast).
    /// </summary>
    private AgentResult(AgentStatus status, T? value, string? message, DateTimeOffset? lastSeen)
    {
        Status   = status;
        Value    = value;
        Message  = message;
        LastSeen = lastSeen;
    }

    public AgentStatus Status { get; }
    public T?          Value  { get; }

    /// <summary>Human-readable detail for the non-Ok cases.</summary>
    public string? Message { get; }

    /// <summary>Last time a request to this Agent succeeded, across restarts.</summary>
    public DateTimeOffset? LastSeen { get; }

    public bool IsOk => Status == AgentStatus.Ok;

    /// <summary>
    /// Ok(null) is allowed for a reference T, because IsOk depends only on Status.
    /// </summary>
    public static AgentResult<T> Ok(T value) => new(AgentStatus.Ok, value, null, null);

    public static AgentResult<T> Offline(DateTimeOffset? lastSeen, string? detail = null)
        => new(AgentStatus.Offline, default, detail, lastSeen);

    public static AgentResult<T> NotSupported(string message) => new(AgentStatus.NotSupported, default, message, null);
    public static AgentResult<T> Error(string message)        => new(AgentStatus.Error,        default, message, null);

    /// <summary>
    /// Re-type a failed result without losing its status.
    ///
    /// <c>Value</c> is always null on a failure and carries no information
    /// about <c>T</c>, so this is a re-statement rather than a conversion.
    /// </summary>
    public AgentResult<TOther> Cast<TOther>()
    {
        if (IsOk)
        {
            // Re-typing an Ok result would have to drop its Value, so it is refused.
            throw new InvalidOperationException("Cast is only valid on a failed result.");
        }
        return new AgentResult<TOther>(Status, default, Message, LastSeen);
    }

    /// <summary>Short, user-facing sentence describing this result.</summary>
    public string Describe(string serverName)
    {
        // Arms match in order, so the LastSeen-is-null Offline arm must stay above the general
        // one. Otherwise LastSeen!.Value would throw.
        return Status switch
        {
            AgentStatus.Offline when LastSeen is null
                => $"Server '{serverName}' is offline and has not been seen since this MCP server started.",
            AgentStatus.Offline
                => $"Server '{serverName}' is offline, last seen {LastSeen!.Value.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}.",
            AgentStatus.NotSupported => "Not available on this Agent version: " + Message,
            AgentStatus.Error        => "Agent error: " + Message,
            _                        => "OK",
        };
    }
}
