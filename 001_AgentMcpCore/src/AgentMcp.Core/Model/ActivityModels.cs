using System.Collections.Generic;

namespace AgentMcp.Core.Model;

/// <summary>One tile of the overview sheet: the frame a trigger event
/// points at, with a caption built from whatever metadata the trigger
/// actually carried.</summary>
public sealed record OverviewTile(EventInfo Event, string Caption);

/// <summary>The assembled sheet. <paramref name="TileOk"/> parallels the
/// tiles that were asked for: a caller wants to know a tile was *missing*
/// rather than have the sheet silently lose one.</summary>
public sealed record OverviewSheet(byte[] Jpeg, IReadOnlyList<bool> TileOk, string FirstFailure);

/// <summary>How busy the surveillance estate was over a window.
///
/// Two kinds of event carry time here. A device event is a <b>recording</b>
/// — the clip it describes spans <c>[StartTs, EndTs]</c>, and those spans
/// can overlap, so counting clips by their start would
/// badly miss what was happening at any given moment. An alert is a
/// <b>moment</b> — one trigger, occupying no time at all. The same column
/// would be wrong for both.
///
/// So a recording counts in every bucket its own span touches: a bucket
/// answers <i>what was recorded at 03:00</i>, which is how a quiet hours
/// report is actually read.
///
/// <para>For a recording the vendor's trigger label ("Alert", "Person") says
/// it fired a trigger, but is the same string the device web UI writes into
/// its alert sound files — so it is not independent confirmation of anything.
/// Only the <c>Alerts</c>/<c>AlertReasons</c> totals read from the
/// vendor's alert queue, which is a separate judgement.</para></summary>
public sealed record ActivityBucket(System.DateTimeOffset Start, int Recordings, int Alerts);

/// <summary>
/// Per-camera totals. Triggers and Labels count recordings, while Alerts, AlertReasons and
/// AlertLabels come from the alert queue, so the two sets are separate judgements and need not
/// agree.
/// </summary>
public sealed record DeviceActivity(
    int Ot, int Oid, string Name,
    int Recordings, int AlertRecordings, int AiRecordings,
    /// <summary>Total footage in the window, in seconds — the quantity that
    /// tells a report how much storage a camera cost, which a bare clip count
    /// does not once clips are cut on a trigger.</summary>
    long RecordedSeconds,
    IReadOnlyDictionary<string, int> Triggers,             // every record, by trigger
    IReadOnlyDictionary<string, int> Labels,               // every record, by label
    int Alerts,
    IReadOnlyDictionary<string, int> AlertReasons,         // alert queue, by reason
    IReadOnlyDictionary<string, int> AlertLabels,
    IReadOnlyList<ActivityBucket> Buckets)
{
    /// <summary>
    /// Both parts are written as plain decimal with a colon between them, so Ot 3 and Oid 12 give
    /// "3:12".
    /// </summary>
    public string Id => $"{Ot}:{Oid}";                     // the form query_events takes
}

/// <summary>
/// Totals keep recordings and alerts apart for the same reason ActivityBucket does. Busiest carries
/// both counts for its bucket, so a caller can see which kind made it busiest.
/// </summary>
public sealed record ActivitySummary(
    System.DateTimeOffset From,
    System.DateTimeOffset To,
    string Bucket,                                         // "hour" | "day"
    IReadOnlyList<DeviceActivity> Devices,
    int TotalRecordings,
    int TotalAlerts,
    ActivityBucket Busiest);                               // most activity in any one bucket
