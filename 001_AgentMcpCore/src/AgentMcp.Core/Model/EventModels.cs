/*
 * Immutable records carry recorded events, pages of event listings, and JPEG frames from a
 * recording, either one image per frame or a single image with each frame's offset and motion
 * value.
 */
namespace AgentMcp.Core.Model;

public sealed record EventInfo(
    int Ot, int Oid, string Filename, DateTimeOffset StartUtc, double DurationSeconds,
    bool Alert, bool AiAlert, bool Timelapse, bool Archived, bool Locked,
    IReadOnlyList<string> Tags, int MaxAlarm, long SizeBytes)
{
    /// <summary>
    /// The ID is recomputed on every read from Ot, Oid and Filename.
    /// </summary>
    public string Id => EventIdCodec.Encode(Ot, Oid, Filename);
    /// <summary>
    /// Adds the duration in seconds to the start, so 90 seconds gives an end 1.5 minutes later.
    /// </summary>
    public DateTimeOffset EndUtc => StartUtc.AddSeconds(DurationSeconds);

    /// <summary>
    /// The first matching rule wins, so an alert marked as a timelapse reports "alert". A tag of
    /// "Trigger" gives "manual" because the tag check ignores case.
    /// </summary>
    public string Type => Alert || AiAlert ? "alert"
        : Timelapse ? "timelapse"
        : Tags.Any(t => t.Equals("manual", StringComparison.OrdinalIgnoreCase)
                     || t.Equals("trigger", StringComparison.OrdinalIgnoreCase)) ? "manual"
        : "recording";
}

public sealed record EventPage(int Total, int Offset, IReadOnlyList<EventInfo> Items);

public sealed record RecordingFrame(double OffsetSeconds, int Motion, byte[] Jpeg);

public sealed record RecordingFrames(
    string Filename, double DurationSeconds, string Selection, IReadOnlyList<RecordingFrame> Frames);

public sealed record RecordingSheet(
    string Filename, double DurationSeconds, string Selection,
    IReadOnlyList<(double OffsetSeconds, int Motion)> Frames, byte[] Jpeg);
