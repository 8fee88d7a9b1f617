using AgentMcp.Core.Client;
using AgentMcp.Core.Services;
using AgentServer;
using Microsoft.Extensions.Logging.Abstractions;

namespace AgentMcp.Tests;

/// <summary>
/// AgentService over RelayAgentClient, with the locator handed in by the caller and the stand-in
/// as the comms node holding the Agent's connection (relay-wide authentication on).
/// </summary>
public sealed class RelayTests : IDisposable
{
    private const string ServerId = "srv-1";
    private const string Secret = "relay-secret";
    /// <summary>
    /// A fixed instant, so LastSeen can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Seen = new(2026, 12, 9, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The node requires the relay secret on every request.
    /// </summary>
    private readonly AgentServerHost _node = AgentServerHost.Start(McpServer.FreePort(), relaySecret: Secret);
    private readonly HttpClient _http = new();
    /// <summary>
    /// Caps each test at 30 s, so a relay call that hangs fails the test.
    /// </summary>
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>
    /// Live is the node's current connection with no last-seen time. Stale names a connection the
    /// node does not hold, last seen at Seen.
    /// </summary>
    private RelayServerEndpoint Live => new(_node.BaseUrl, _node.ConnectionId, null);
    private RelayServerEndpoint Stale => new(_node.BaseUrl, "conn-stale", Seen);

    /// <summary>
    /// The secret defaults to the node's. Passing null sends none.
    /// </summary>
    private AgentService Service(IRelayServerLocator locator, string? secret = Secret) =>
        new(new RelayAgentClient(ServerId, locator, _http,
                new RelayClientOptions { RelaySecret = secret, TimeoutMs = 3000 }, NullLogger.Instance),
            NullLogger<AgentService>.Instance);

    [Fact]
    public async Task ServiceWorksThroughTheRelay()
    {
        var svc = Service(new Locator(Live));

        var devices = await svc.GetDevicesAsync(_ct);
        Assert.True(devices.IsOk, devices.Message);
        // Devices come back in the Agent's own order.
        Assert.Equal(["2:1", "2:2", "2:3", "2:4", "1:1"], devices.Value!.Select(d => d.Id));

        var to = DateTimeOffset.UtcNow;
        var alerts = await svc.GetAlertsAsync(to.AddDays(-1), to, null, null, 20, _ct);
        Assert.True(alerts.IsOk, alerts.Message);
        Assert.NotEmpty(alerts.Value!);
        Assert.All(alerts.Value!, a => Assert.InRange(a.TimeUtc, to.AddDays(-1), to));

        var jpeg = await svc.GetSnapshotAsync(devices.Value!.Single(d => d.Id == "2:2"), 640, _ct);
        Assert.True(jpeg.IsOk, jpeg.Message);
        Assert.Equal([0xFF, 0xD8], jpeg.Value![..2]);

        // A named profile travels as an argument of the command (armprofile&ind=2).
        var armed = await svc.ArmAsync("Night", _ct);
        Assert.True(armed.IsOk, armed.Message);
        Assert.Equal((ServerId, true), (armed.Value!.Id, armed.Value.Armed));
        var disarmed = await svc.DisarmAsync(_ct);
        Assert.True(disarmed.IsOk, disarmed.Message);
        Assert.False(disarmed.Value!.Armed);
        // Set by the successful calls above.
        Assert.NotNull(svc.LastSeen);

        // A command the Agent does not know is its answer, not a lost connection.
        var unknown = await svc.CallApiAsync(new AgentMcp.Core.Model.ApiCommandInfo("frobnicate", "read", "", ""), ct: _ct);
        // NotSupported rather than Offline.
        Assert.Equal(AgentStatus.NotSupported, unknown.Status);
    }

    [Fact]
    public async Task StaleConnectionIsLocatedAgainOnce()
    {
        // The server reconnected: the first answer is its old connection, the second its live one.
        var moved = new Locator(Stale, Live);
        // The client looks the server up again once after the stale connection fails.
        var devices = await Service(moved).GetDevicesAsync(_ct);
        Assert.True(devices.IsOk, devices.Message);
        Assert.Equal(2, moved.Calls);

        // Still only the stale connection on the second look: offline as of the relay's last sight of it.
        var stuck = new Locator(Stale);
        var offline = await Service(stuck).GetDevicesAsync(_ct);
        Assert.Equal(AgentStatus.Offline, offline.Status);
        Assert.Equal(Seen, offline.LastSeen);
        // Two look-ups and no more: the second failure ends as Offline, with the endpoint's
        // last-seen time.
        Assert.Equal(2, stuck.Calls);
    }

    [Fact]
    public async Task UnknownServerIsOfflineWithTheRelaysLastSeen()
    {
        // With no answers the locator returns null, and LastSeen comes from LastSeenAsync instead.
        var r = await Service(new Locator { LastSeen = Seen }).GetDevicesAsync(_ct);
        Assert.Equal(AgentStatus.Offline, r.Status);
        Assert.Equal(Seen, r.LastSeen);
    }

    [Fact]
    public async Task WrongRelaySecretIsAnError()
    {
        // A wrong secret and a missing one both end as Error, not Offline.
        foreach (var secret in new[] { "wrong", null })
        {
            var r = await Service(new Locator(Live), secret).GetServerAsync(_ct);
            Assert.Equal(AgentStatus.Error, r.Status);
            Assert.Contains("relay secret", r.Message);
        }
    }

    public void Dispose()
    {
        _http.Dispose();
        _node.Dispose();
    }

    /// <summary>The caller's locator: knows <see cref="ServerId"/> only, answering each look-up with the next
    /// endpoint given (the last one repeats), or null when given none.</summary>
    private sealed class Locator(params RelayServerEndpoint[] answers) : IRelayServerLocator
    {
        private int _calls;
        public int Calls => _calls;
        public DateTimeOffset? LastSeen { get; init; }

        public Task<RelayServerEndpoint?> LocateAsync(string serverId, CancellationToken ct)
        {
            // Interlocked keeps the count right if look-ups overlap. i is the zero-based index of
            // this call.
            var i = Interlocked.Increment(ref _calls) - 1;
            // Any other server id, or no answers at all, gives null.
            return Task.FromResult(serverId != ServerId || answers.Length == 0 ? null : answers[Math.Min(i, answers.Length - 1)]);
        }

        public Task<DateTimeOffset?> LastSeenAsync(string serverId, CancellationToken ct) =>
            Task.FromResult(serverId == ServerId ? LastSeen : null);
    }
}
