namespace AgentMcp.Core.Model;

/// <summary>
/// One entry of the server's command list: a read or write operation the connected server understands.
/// The text is kept as the server sent it.
/// </summary>
public sealed record ApiCommandInfo(string Cmd, string Tier, string Args, string Description)
{
    /// <summary>
    /// True when this command is addressed to one device (its arguments start with "ot,oid").
    /// </summary>
    public bool TakesDevice => Args.StartsWith("ot,oid", StringComparison.Ordinal);

    /// <summary>
    /// The comparison is ordinal, so "Body:" does not count; the prefix must be exactly "body:".
    /// </summary>
    public bool TakesBody => Args.StartsWith("body:", StringComparison.Ordinal);
}
