using AgentMcp.Core.Client;

namespace AgentMcp.Core.Services;

/// <summary>Resolves agents for consumer clients. The single-agent provider serves one (one
/// client, <c>server</c> selector ignored; <c>list_servers</c> returns one entry).</summary>
public interface IAgentServiceProvider
{
    bool ControlAllowed { get; }

    /// <summary>
    /// Configuring is allowed exactly when control is, unless an implementation overrides this.
    /// </summary>
    bool ConfigureAllowed => ControlAllowed;

    /// <summary>Capability order: discover instances, select one, call agent with that server + API path.</summary>
    Task<IReadOnlyList<ServerSummary>> ListServersAsync(CancellationToken ct);

    Task<AgentResult<AgentService>> GetAsync(string server, CancellationToken ct);
}

/// <summary>Wraps one <see cref="AgentService"/> as the (only) registered server.</summary>
public sealed class SingleAgentServiceProvider(AgentService service, bool controlAllowed = true) : IAgentServiceProvider
{
    public bool ControlAllowed { get; } = controlAllowed;

    public async Task<IReadOnlyList<ServerSummary>> ListServersAsync(CancellationToken ct)
    {
        var identityResult = await service.GetServerAsync(ct).ConfigureAwait(false);
        // When the identity fetch fails, list_servers still returns exactly one entry, marked
        // offline, with a null version and the service's last-seen time.
        if (!identityResult.IsOk)
            return [new ServerSummary(service.ServerId, service.ServerId, null, Online: false, LastSeen: service.LastSeen)];

        var capsResult = await service.GetCapabilitiesAsync(ct).ConfigureAwait(false);
        var id = identityResult.Value;
        // A failed capabilities fetch leaves the server online with null Features. Otherwise the
        // features are sorted.
        var caps = capsResult.IsOk ? capsResult.Value : null;
        return
        [
            new ServerSummary(id.Id, id.Name, id.Version, Online: true, LastSeen: DateTimeOffset.UtcNow,
                Armed: id.Armed, Devices: id.Devices, DevicesEnabled: id.Active,
                Features: caps?.Features.OrderBy(f => f).ToArray()),
        ];
    }

    public Task<AgentResult<AgentService>> GetAsync(string server, CancellationToken ct)
    {
        // A blank selector picks the only agent, and a matching id is compared ignoring case. Any
        // other name is an error, not a fallback.
        if (string.IsNullOrWhiteSpace(server) || server.Equals(service.ServerId, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(AgentResult<AgentService>.Ok(service));
        return Task.FromResult(AgentResult<AgentService>.Error($"Unknown server '{server}'. Available: {service.ServerId}. Call list_servers."));
    }
}
