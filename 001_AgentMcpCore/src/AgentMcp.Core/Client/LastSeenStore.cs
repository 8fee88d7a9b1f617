using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AgentMcp.Core.Client;

/// <summary>
/// Remembers when this Agent last answered, across process restarts.
/// </summary>
public sealed class LastSeenStore
{
    private readonly string _path;
    private readonly ILogger _log;
    private readonly object _gate = new();
    private DateTimeOffset? _lastSeen;
    /// <summary>
    /// MinValue guarantees that the first Touch after start-up always writes the file.
    /// </summary>
    private DateTimeOffset _lastWrite = DateTimeOffset.MinValue;

    public LastSeenStore(string? path, ILogger log)
    {
        _log  = log;
        // The default is LocalApplicationData/AgentMcp/lastseen.json, per user.
        _path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentMcp", "lastseen.json")
            : path!;
        Load();
    }

    public DateTimeOffset? LastSeenUtc
    {
        get { lock (_gate) { return _lastSeen; } }
    }

    public void Touch()
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            _lastSeen = now;

            // Requests are frequent while a client is listing events; the file does not
            // need to track every one of them, only to be roughly right after a restart.
            if (now - _lastWrite < TimeSpan.FromMinutes(1))
            {
                return;
            }
            _lastWrite = now;
        }

        // Disk I/O runs outside the lock so readers of LastSeenUtc never wait on it. _lastWrite is
        // updated under the lock, so only one caller per minute reaches this point.
        Save(now);
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(_path));
            lock (_gate)
            {
                // A file holding null, or one without the property, leaves the value as never
                // seen.
                _lastSeen = state?.LastSeenUtc;
            }
        }
        catch (Exception ex)
        {
            // An unreadable or corrupt file is treated as never seen rather than failing
            // construction.
            _log.LogDebug(ex, "Could not read last-seen state from {Path}", _path);
        }
    }

    private void Save(DateTimeOffset when)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_path, JsonSerializer.Serialize(new State { LastSeenUtc = when }));
        }
        catch (Exception ex)
        {
            // Best effort - losing this file costs one more "never seen" after a restart,
            // not correctness.
            _log.LogDebug(ex, "Could not write last-seen state to {Path}", _path);
        }
    }

    private sealed class State
    {
        public DateTimeOffset? LastSeenUtc { get; set; }
    }
}
