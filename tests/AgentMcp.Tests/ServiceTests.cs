/*
 * Checks AgentService's device and recording lookups end to end over real HTTP. Each test instance
 * starts its own AgentServerHost on a free port. The constructor points a LocalHttpAgentClient at
 * that host with a 5 second timeout and a last-seen file inside a per-instance temp folder. Every
 * call shares one 30 second token, so a hung request fails the test instead of blocking it.
 */
using AgentMcp.Core.Client;
using AgentMcp.Core.Services;
using AgentServer;
using Microsoft.Extensions.Logging.Abstractions;

namespace AgentMcp.Tests;

/// <summary>AgentService's own rules (device references, finding a recording by its id), over
/// LocalHttpAgentClient against the stand-in.</summary>
public sealed class ServiceTests : IDisposable
{
    private readonly AgentServerHost _agent = AgentServerHost.Start(McpServer.FreePort());
    /// <summary>
    /// The GUID in N format is 32 hex digits with no dashes, which keeps each instance's folder
    /// apart from every other.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "agentmcp-tests-" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient _http = new();
    private readonly AgentService _svc;
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    public ServiceTests()
    {
        var opts = new AgentClientOptions
        {
            BaseUrl = _agent.BaseUrl,
            TimeoutSeconds = 5,
            LastSeenFilePath = Path.Combine(_dir, "lastseen.json"),
        };
        _svc = new AgentService(new LocalHttpAgentClient(opts, NullLogger.Instance, _http), NullLogger<AgentService>.Instance);
    }

    [Fact]
    public async Task ResolveDeviceFindsOne()
    {
        async Task<string> Id(string reference)
        {
            var d = await _svc.ResolveDeviceAsync(reference, _ct);
            Assert.True(d.IsOk, reference + ": " + d.Message);
            return d.Value!.Id;
        }

        Assert.Equal("1:1", await Id("1:1"));
        Assert.Equal("2:1", await Id("1"));            // camera 2:1 and mic 1:1 share oid 1
        // Names match regardless of case: 'back garden' resolves to the device listed as Back
        // Garden.
        Assert.Equal("2:3", await Id("back garden"));
        Assert.Equal("2:2", await Id("drive"));
    }

    [Fact]
    public async Task ResolveDeviceRefusesWhatIsNotClear()
    {
        async Task<string> Refused(string reference)
        {
            var d = await _svc.ResolveDeviceAsync(reference, _ct);
            Assert.Equal(AgentStatus.Error, d.Status);
            return d.Message!;
        }

        // 'ga' is part of both Back Garden and Garage, so the refusal lists every candidate as its
        // id and name instead of picking one.
        var ambiguous = await Refused("ga");
        Assert.Contains("2:3 Back Garden", ambiguous);
        Assert.Contains("2:4 Garage", ambiguous);
        // A well-formed type:oid id that names no device gets a different message from a bare
        // number that matches no device.
        Assert.Contains("No device with id '1:2'", await Refused("1:2"));
        Assert.Contains("No device with id 9", await Refused("9"));
        Assert.Contains("No device matches 'Attic'", await Refused("Attic"));
    }

    [Fact]
    public async Task GetEventFindsARecordingByItsId()
    {
        var to = DateTimeOffset.UtcNow;
        var page = await _svc.GetEventsAsync(to.AddDays(-3), to, null, EventKind.All, 0, 500, _ct);
        Assert.True(page.IsOk, page.Message);

        // The newest and the oldest of each camera.
        var picks = page.Value!.Items.GroupBy(e => (e.Ot, e.Oid)).SelectMany(g => new[] { g.First(), g.Last() }).ToList();
        // First and Last give two entries per group even when a camera has a single recording, so
        // 8 means exactly four cameras had events in the window.
        Assert.Equal(8, picks.Count);
        foreach (var ev in picks)
        {
            var found = await _svc.GetEventAsync(ev.Id, _ct);
            Assert.True(found.IsOk, ev.Id + ": " + found.Message);
            // The event id must round-trip: the recording found has the same camera, file name and
            // start time as the one listed.
            Assert.Equal((ev.Ot, ev.Oid, ev.Filename, ev.StartUtc), (found.Value!.Ot, found.Value.Oid, found.Value.Filename, found.Value.StartUtc));
        }
    }

    [Fact]
    public async Task GetEventRefusesBadAndUnknownIds()
    {
        var bad = await _svc.GetEventAsync("front door", _ct);
        Assert.Equal(AgentStatus.Error, bad.Status);
        Assert.Contains("not a valid event id", bad.Message);

        // A real recording's name under another camera is not that camera's recording.
        var to = DateTimeOffset.UtcNow;
        var one = (await _svc.GetEventsAsync(to.AddDays(-1), to, null, EventKind.All, 0, 1, _ct)).Value!.Items.Single();
        // Moving the file name to another oid (1 becomes 2, anything else becomes 1) builds an id
        // in the same type:oid:filename form that must not resolve.
        var other = one.Oid == 1 ? 2 : 1;
        var missing = await _svc.GetEventAsync($"{one.Ot}:{other}:{one.Filename}", _ct);
        Assert.Equal(AgentStatus.Error, missing.Status);
        Assert.Contains("was not found", missing.Message);
    }

    public void Dispose()
    {
        _http.Dispose();
        _agent.Dispose();
        // A folder that was never created raises DirectoryNotFoundException, which derives from
        // IOException and so is ignored too.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
