namespace AgentMcp.Core.Model;

/// <summary>
/// What the connected server said about itself when we signed in: its version, platform and the set of
/// features it supports. This is the single place the rest of the code asks "can this server do X".
///
/// Servers that report none of this are marked Legacy; LegacyBaseline() yields a fixed feature set for them,
/// and Api is empty.
///
/// Version strings are kept verbatim rather than parsed. Display only.
/// </summary>
public sealed class AgentCapabilities
{
    /// <summary>
    /// Feature names are matched ignoring case, so "FilesWindow" and "filesWindow" both count as
    /// FeatureFilesWindow.
    /// </summary>
    public const string FeatureRecordingFrames = "recordingframes";
    public const string FeatureFilesWindow = "filesWindow";
    public const string FeatureStreamFile = "streamfile";
    public const string FeatureProfiles = "profiles";
    public const string FeatureAlertsJson = "alertsJson";
    public const string FeatureApiCatalog = "apiCatalog";
    public const string FeatureSheets = "sheets";
    public const string FeatureActivitySummary = "activitySummary";
    public const string FeatureTimelineSheet = "timelineSheet";
    public const string FeatureRules = "rules";
    public const string FeatureRulesQuiet = "rulesQuiet";

    private readonly HashSet<string> _features;
    private readonly Dictionary<string, ApiCommandInfo> _api;

    public AgentCapabilities(bool legacy, string version, string platform, IEnumerable<string> features, int filesWindowMax, IEnumerable<ApiCommandInfo>? api = null)
    {
        Legacy = legacy;
        Version = version;
        Platform = platform;
        // Duplicate feature names collapse into one entry.
        _features = new HashSet<string>(features, StringComparer.OrdinalIgnoreCase);
        FilesWindowMax = filesWindowMax;
        _api = new Dictionary<string, ApiCommandInfo>(StringComparer.OrdinalIgnoreCase);
        // A null list gives an empty catalogue. When two entries share a Cmd (ignoring case), the
        // later one replaces the earlier.
        foreach (var c in api ?? Array.Empty<ApiCommandInfo>())
            _api[c.Cmd] = c;
    }

    public bool Legacy { get; }
    public string Version { get; }
    public string Platform { get; }
    public int FilesWindowMax { get; }
    public IReadOnlyCollection<string> Features => _features;
    public IReadOnlyCollection<ApiCommandInfo> Api => _api.Values;

    /// <summary>True when the server sent a list of the commands it understands.</summary>
    public bool HasApiCatalog => _api.Count > 0;

    public bool Supports(string feature) => _features.Contains(feature);

    /// <summary>
    /// A null command is looked up as "". Surrounding spaces are trimmed, so " x " finds "x".
    /// Unknown commands give null.
    /// </summary>
    public ApiCommandInfo? FindCommand(string cmd) => _api.TryGetValue((cmd ?? "").Trim(), out var c) ? c : null;

    /// <summary>
    /// Legacy servers get four features and a files window of 500. With no command list,
    /// HasApiCatalog is false.
    /// </summary>
    public static AgentCapabilities LegacyBaseline(string version, string platform)
        => new(true, version, platform, new[] { FeatureFilesWindow, FeatureStreamFile, FeatureProfiles, FeatureAlertsJson }, 500);
}
