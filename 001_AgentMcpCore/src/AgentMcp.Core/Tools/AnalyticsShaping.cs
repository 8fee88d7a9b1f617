/*
 * Turns the server's Analytics JSON replies into compact objects an agent can read, and checks and
 * builds the JSON bodies that create or change occupancy counters, speed measurements and alerts.
 * All reading goes through the tolerant helpers Arr, Str, Num, Value and Flag, so a missing or
 * mistyped field becomes an empty array, an empty string, zero or false instead of an exception.
 * Two replies recur. The sources reply lists cameras, lines and zones by kind and cameraIdent, and
 * the report methods key on that. The counters reply holds cameras, lines, counters, traps and
 * classes, keyed by a "camera" ident, and the setup and builder methods key on that. Each create
 * or change builder returns either a re-parsed object or a problem string.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentMcp.Core.Tools;

/// <summary>
/// The server's Analytics replies shaped into what an agent reads: lines, zones,
/// occupancy counters, speed measurements, alerts and sales conversion per camera, in
/// names a person recognises. It also checks and builds the definitions an agent creates
/// or changes.
/// </summary>
internal static class AnalyticsShaping
{
    /// <summary>
    /// The error the server returned, if it returned one: the <c>error</c> field, or the
    /// <c>actionResult: error</c> shape with its <c>message</c>. Null when the reply is not
    /// an error.
    /// </summary>
    public static string? ErrorOf(JsonNode? reply)
    {
        // Anything that is not an object, such as null, an array or a bare value, is treated as
        // "no error".
        if (reply is not JsonObject o)
        {
            return null;
        }
        // The plain error field takes priority. The actionResult shape is only consulted when that
        // field is empty. For example, {"actionResult":"error"} with no message yields the word
        // "error".
        var error = Str(o, "error");
        if (error.Length == 0 && Str(o, "actionResult") == "error")
        {
            error = Str(o, "message").Length > 0 ? Str(o, "message") : "error";
        }
        // An empty error string counts as success, so a reply carrying "error": "" is not an
        // error.
        return error.Length == 0 ? null : error;
    }

    /// <summary>
    /// The source ids of the camera's lines and zones (all cameras when none is given). The
    /// camera's own source is left out.
    /// </summary>
    public static List<int> LineAndZoneIds(JsonNode? sources, int? cameraOid)
    {
        // Cameras narrows to the one camera when cameraOid is given. The idents of the cameras it
        // keeps are then used to filter the sources by cameraIdent.
        var idents = Cameras(sources, cameraOid).Select(c => Str(c, "cameraIdent")).ToHashSet();
        // A source whose id is missing, zero or negative reads as a non-positive number and is
        // dropped by the id > 0 filter.
        return Sources(sources)
            .Where(s => Str(s, "kind") != "camera" && idents.Contains(Str(s, "cameraIdent")))
            .Select(s => (int)Num(s, "id"))
            .Where(id => id > 0)
            .ToList();
    }

    /// <summary>
    /// The report's series folded per camera: per line the inward, outward and total
    /// crossings and those following closely, per zone the visits, the average time in the
    /// zone, the most at once and the most waiting at once, with the counts per bucket when
    /// <paramref name="buckets"/> is set. Bucket starts are local time at the reply's
    /// <c>tz</c> offset.
    /// </summary>
    public static JsonObject Counts(
        JsonNode? sources, JsonNode? totals, JsonNode? live, JsonNode? counters, int? cameraOid,
        bool buckets, bool toNow = true)
    {
        if (!toNow)
        {
            live = null; // a range that ends in the past shows no present attendance
        }
        // There are three maps keyed by (source id, metric). The first is the sum over all points,
        // the second the largest single point, and the third the per-time totals, which are only
        // filled when buckets is set.
        var sum = new Dictionary<(int Source, string Metric), double>();
        var max = new Dictionary<(int Source, string Metric), double>();
        var byMetric = new Dictionary<(int Source, string Metric), SortedDictionary<long, double>>();
        foreach (var node in Arr(totals?["series"]))
        {
            if (node is not JsonObject series)
            {
                continue;
            }
            // The source id is read as an int, so a series without one lands under source 0 and
            // matches no real line or zone.
            var key = ((int)Num(series, "source"), Str(series, "metric"));
            foreach (var point in Arr(series["points"]))
            {
                // Each point is a [time, count] pair, and non-arrays or shorter arrays are
                // skipped. The time is Unix milliseconds, as Local shows.
                if (point is not JsonArray p || p.Count < 2)
                {
                    continue;
                }
                var t = (long)Value(p[0]);
                var count = Value(p[1]);
                // For example, the points [[t1,3],[t2,5]] of one series give sum 8 and max 5.
                sum[key] = sum.GetValueOrDefault(key) + count;
                // Max starts from 0 through GetValueOrDefault, so the recorded maximum is never
                // below zero.
                max[key] = Math.Max(max.GetValueOrDefault(key), count);
                if (buckets)
                {
                    // The bucket map for a key is created on its first point. SortedDictionary
                    // keeps the bucket times ascending for the output, and two points with the
                    // same time add together.
                    if (!byMetric.TryGetValue(key, out var byTime))
                    {
                        byMetric[key] = byTime = new SortedDictionary<long, double>();
                    }
                    byTime[t] = byTime.GetValueOrDefault(t) + count;
                }
            }
        }
        // The tz offset is in minutes and is clamped to -900..900. A reply without tz gives a zero
        // offset, so bucket starts then print in UTC. For example, tz 120 prints starts with a
        // +02:00 suffix.
        var tz = TimeSpan.FromMinutes(Math.Clamp(Num(totals, "tz"), -900, 900));

        // People present now are looked up once per call. The result is empty when there is no
        // live reply or when toNow cleared it above.
        var nowInZone = InZoneNow(live);
        var cameras = new JsonArray();
        // Cameras come from the sources reply, ordered by name case-insensitively, and are
        // narrowed to one camera when cameraOid is given.
        foreach (var camera in Cameras(sources, cameraOid))
        {
            var ident = Str(camera, "cameraIdent");
            var lines = new JsonArray();
            // The camera's lines are matched by cameraIdent and listed in line-number order.
            foreach (var s in Sources(sources)
                         .Where(s => Str(s, "kind") == "line" && Str(s, "cameraIdent") == ident)
                         .OrderBy(s => Num(s, "number")))
            {
                // The lineright series is reported as inward, lineleft as outward and
                // linetailgating as following closely.
                var fwd = Sum(s, "lineright");
                var bwd = Sum(s, "lineleft");
                var close = Sum(s, "linetailgating");
                // A line is listed when its source is current or when it has any crossings in the
                // range. A line that is no longer current and has no crossings is left out.
                if (Flag(s, "current") || fwd + bwd != 0)
                {
                    var line = new JsonObject
                    {
                        ["name"] = LineName(s),
                        ["inward"] = Math.Round(fwd),
                        ["outward"] = Math.Round(bwd),
                        ["total"] = Math.Round(fwd + bwd),
                    };
                    // The following_closely field only appears when there was at least one such
                    // crossing.
                    if (close > 0)
                    {
                        line["following_closely"] = Math.Round(close);
                    }
                    if (buckets)
                    {
                        // TryGetValue leaves the variable null when that direction has no series,
                        // and the null-conditional reads below turn that into zero.
                        byMetric.TryGetValue(((int)Num(s, "id"), "lineright"), out var inward);
                        byMetric.TryGetValue(((int)Num(s, "id"), "lineleft"), out var outward);
                        // The bucket starts are the union of both directions' times. A bucket with
                        // crossings one way only still appears, with 0 for the other way. The
                        // SortedSet also keeps them ascending.
                        var began = new SortedSet<long>((inward?.Keys ?? (IEnumerable<long>)Array.Empty<long>()).Concat(outward?.Keys ?? (IEnumerable<long>)Array.Empty<long>()));
                        var entries = new JsonArray();
                        foreach (var time in began)
                        {
                            entries.Add(new JsonObject
                            {
                                ["start"] = Local(time),
                                ["inward"] = Math.Round(inward?.GetValueOrDefault(time) ?? 0),
                                ["outward"] = Math.Round(outward?.GetValueOrDefault(time) ?? 0),
                            });
                        }
                        // A line with no points at all gets no buckets key rather than an empty
                        // array.
                        if (entries.Count > 0)
                        {
                            line["buckets"] = entries;
                        }
                    }
                    lines.Add(line);
                }
            }

            var zones = new JsonArray();
            foreach (var s in Sources(sources)
                         .Where(s => Str(s, "kind") == "zone" && Str(s, "cameraIdent") == ident)
                         .OrderBy(s => Num(s, "number")))
            {
                // Entries and seconds are summed over the range. The most-at-once and most-waiting
                // figures take the largest single point instead of a sum.
                var entries = Sum(s, "zoneentries");
                var seconds = Sum(s, "zoneseconds");
                var over = Max(s, "zonemaxcount");
                var queued = Max(s, "zonequeue");
                var current = Flag(s, "current");
                // This uses the same rule as for lines: a zone is listed when it is current or has
                // had entries.
                if (current || entries != 0)
                {
                    var zoneLine = new JsonObject
                    {
                        ["name"] = ZoneName(s),
                        ["visits"] = Math.Round(entries),
                    };
                    // People still in the zone are only subtracted for a current zone. They are
                    // looked up by (cameraIdent, zone number). For example, 10 entries with 2
                    // still inside gives 8 finished visits, and 400 zone seconds then give an
                    // average of 50.0.
                    var stillInZone = current && nowInZone.TryGetValue((ident, (int)Num(s, "number")), out var now) ? now : 0;
                    // Math.Max keeps the count at zero or above when more people are present now
                    // than entries were counted.
                    var dwelt = Math.Max(0, entries - stillInZone);
                    // The average is only written when both the visit count and the seconds are
                    // positive, which also avoids dividing by zero.
                    if (dwelt > 0 && seconds > 0)
                    {
                        zoneLine["average_seconds_in_zone"] = Math.Round(seconds / dwelt, 1);
                    }
                    if (over > 0)
                    {
                        zoneLine["most_at_once"] = Math.Round(over);
                    }
                    if (queued > 0)
                    {
                        zoneLine["most_waiting_at_once"] = Math.Round(queued);
                    }
                    // The in_zone_now field only appears with live data and a current zone. It
                    // reads 0 when the live reply has no count for that zone.
                    if (current && live is not null)
                    {
                        zoneLine["in_zone_now"] = stillInZone;
                    }
                    // Zone buckets are built from the zoneentries series only, so they carry
                    // visits and not seconds or peaks.
                    if (buckets && byMetric.TryGetValue(((int)Num(s, "id"), "zoneentries"), out var history))
                    {
                        var visitBuckets = new JsonArray();
                        foreach (var bucket in history)
                        {
                            visitBuckets.Add(new JsonObject
                            {
                                ["start"] = Local(bucket.Key),
                                ["visits"] = Math.Round(bucket.Value),
                            });
                        }
                        zoneLine["buckets"] = visitBuckets;
                    }
                    zones.Add(zoneLine);
                }
            }

            // A camera with neither a listed line nor a listed zone is left out of the result.
            if (lines.Count != 0 || zones.Count != 0)
            {
                var entry = new JsonObject
                {
                    ["name"] = Str(camera, "camera"),
                };
                // The device field is only written for a positive oid.
                if (Num(camera, "oid") > 0)
                {
                    entry["device"] = "2:" + (int)Num(camera, "oid");
                }
                if (lines.Count > 0)
                {
                    entry["lines"] = lines;
                }
                if (zones.Count > 0)
                {
                    entry["zones"] = zones;
                }
                cameras.Add(entry);
            }
        }

        var result = new JsonObject { ["cameras"] = cameras };
        // The property pattern attaches occupancy counters only when the list is non-empty, so the
        // key is absent otherwise.
        if (OccupancyCounters(live, counters) is { Count: > 0 } occupancy)
        {
            result["occupancy_counters"] = occupancy;
        }
        return result;

        // Local closes over tz and prints a bucket start to the minute, with the offset as a
        // suffix. Seconds are dropped.
        string Local(long ms) =>
            DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(tz).ToString("yyyy-MM-dd'T'HH:mmzzz", System.Globalization.CultureInfo.InvariantCulture);

        // Sum returns 0 for a source with no series for that metric. Max does the same just below.
        double Sum(JsonObject source, string metric) => sum.GetValueOrDefault(((int)Num(source, "id"), metric));

        double Max(JsonObject source, string metric) => max.GetValueOrDefault(((int)Num(source, "id"), metric));
    }

    /// <summary>
    /// The present attendance per camera: whether it runs, how many are in view, and per
    /// zone the count with its per-class breakdown, plus the occupancy counters.
    /// </summary>
    public static JsonObject Live(JsonNode? sources, JsonNode? live, JsonNode? counters, int? cameraOid)
    {
        var cameras = new JsonArray();
        // Cameras come from the live reply rather than from sources, so a camera the live reply
        // does not report does not appear here.
        foreach (var node in Arr(live?["cameras"]))
        {
            if (node is not JsonObject current)
            {
                continue;
            }
            var oid = (int)Num(current, "oid");
            // When cameraOid is given, every other camera is skipped.
            if (cameraOid.HasValue && cameraOid.Value != oid)
            {
                continue;
            }
            var ident = Str(current, "cameraIdent");
            // The sources are listed once per camera and then used for the camera name and the
            // zone names.
            var allSources = Sources(sources).ToList();
            // The camera name comes from the kind "camera" source with the same ident. Str on a
            // null match gives "", which becomes a null name below.
            var camName = Str(allSources.FirstOrDefault(s => Str(s, "kind") == "camera" && Str(s, "cameraIdent") == ident), "camera");

            var entry = new JsonObject
            {
                ["name"] = camName.Length > 0 ? camName : null,
                ["device"] = "2:" + oid,
                ["running"] = Flag(current, "running"),
                ["in_view_now"] = (int)Num(current, "total"),
            };
            var zones = new JsonArray();
            foreach (var zoneNode in Arr(current["zones"]))
            {
                if (zoneNode is not JsonObject zone)
                {
                    continue;
                }
                var number = (int)Num(zone, "zone");
                // Only a current zone source with the same camera and number lends its name.
                // Otherwise the fallback mirrors ZoneName: "Zone n" for a positive number, and
                // "Whole frame" otherwise.
                var zoneSource = allSources.FirstOrDefault(s => Str(s, "kind") == "zone" && Str(s, "cameraIdent") == ident && (int)Num(s, "number") == number && Flag(s, "current"));
                var zoneEntry = new JsonObject
                {
                    ["name"] = zoneSource is not null ? ZoneName(zoneSource) : number > 0 ? "Zone " + number : "Whole frame",
                    ["count"] = (int)Num(zone, "count"),
                };
                if (zone["labels"] is JsonObject labels && labels.Count > 0)
                {
                    // DeepClone is needed because a JsonNode can have only one parent. The labels
                    // object already belongs to the live reply, so adding it to zoneEntry as it is
                    // would throw.
                    zoneEntry["by_class"] = labels.DeepClone();
                }
                zones.Add(zoneEntry);
            }
            if (zones.Count > 0)
            {
                entry["zones"] = zones;
            }
            cameras.Add(entry);
        }

        var result = new JsonObject { ["cameras"] = cameras };
        if (OccupancyCounters(live, counters) is { Count: > 0 } occupancy)
        {
            result["occupancy_counters"] = occupancy;
        }
        return result;
    }

    /// <summary>
    /// The occupancy counters the live reply reports that have a definition: each with its
    /// name, its count now, the ins and outs since its last reset and, where it has one,
    /// its capacity.
    /// </summary>
    private static JsonArray OccupancyCounters(JsonNode? live, JsonNode? counters)
    {
        var list = new JsonArray();
        // Each live counter is matched against the definitions by id. A live counter without a
        // definition is dropped, and each matching definition adds one entry.
        foreach (var node in Arr(live?["counters"]))
        {
            if (node is not JsonObject current)
            {
                continue;
            }
            var id = Str(current, "id");
            foreach (var definitionNode in Arr(counters?["counters"]))
            {
                if (definitionNode is not JsonObject definition || Str(definition, "id") != id)
                {
                    continue;
                }
                var entry = new JsonObject
                {
                    ["name"] = Str(definition, "name"),
                    ["count_now"] = (int)Num(current, "count"),
                    ["in_since_reset"] = (long)Num(current, "in"),
                    ["out_since_reset"] = (long)Num(current, "out"),
                };
                // Capacity only appears when the definition gives a positive value. Zero means no
                // capacity.
                if (Num(definition, "capacity") > 0)
                {
                    entry["capacity"] = (int)Num(definition, "capacity");
                }
                list.Add(entry);
            }
        }
        return list;
    }

    /// <summary>The people in view now per camera and zone.</summary>
    private static Dictionary<(string Camera, int Zone), int> InZoneNow(JsonNode? live)
    {
        var map = new Dictionary<(string, int), int>();
        foreach (var node in Arr(live?["cameras"]))
        {
            if (node is not JsonObject camera)
            {
                continue;
            }
            foreach (var zoneNode in Arr(camera["zones"]))
            {
                if (zoneNode is JsonObject zone)
                {
                    // The key is (cameraIdent, zone number). A repeated zone number on one camera
                    // keeps the count read last.
                    map[(Str(camera, "cameraIdent"), (int)Num(zone, "zone"))] = (int)Num(zone, "count");
                }
            }
        }
        return map;
    }

    /// <summary>
    /// The alert rules as they are configured, one line each: what it watches, its limit,
    /// the classes and hours it is limited to, and what it does - plus the alert log, up to
    /// <paramref name="limit"/> entries, each entry's time read through <paramref name="time"/>.
    /// </summary>
    public static JsonObject Alerts(JsonNode? reply, int limit, Func<long, string> time)
    {
        var rules = new JsonArray();
        // Non-object entries in the alerts array are skipped by OfType.
        foreach (var alert in Arr(reply?["alerts"]).OfType<JsonObject>())
        {
            var type = Str(alert, "type");
            // A type not in the list is shown as its raw text. For a line alert, a missing or
            // unrecognised direction reads as "either way".
            string watches = type switch
            {
                "zonecount" => "objects in a zone",
                "queue" => "objects waiting in a zone",
                "dwell" => "one object staying in a zone",
                "line" => Str(alert, "direction") switch
                {
                    "in" => "a line crossed inward",
                    "out" => "a line crossed outward",
                    _ => "a line crossed either way",
                },
                "tailgating" => "a line crossed close behind another object",
                "occupancy" => "an occupancy counter",
                "speed" => "a speed measurement",
                _ => type,
            };
            var entry = new JsonObject
            {
                ["name"] = Str(alert, "name"),
                ["enabled"] = Flag(alert, "enabled"),
                ["watches"] = watches,
            };
            // Crossing alerts get no limit because they fire on the crossing itself. For the
            // others, a dwell alert with value 30 shows "longer than 30 seconds", and a zonecount
            // alert with when "atmost" and value 5 shows "at or below 5". Any other when value
            // reads as "at or above".
            if (type is not ("line" or "tailgating"))
            {
                var unit = type == "dwell" ? " seconds" : "";
                entry["limit"] = (type == "dwell" ? "longer than " : Str(alert, "when") == "atmost" ? "at or below " : "at or above ")
                    + Num(alert, "value").ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + unit;
            }
            // The classes come from the labels array. Non-strings and empty strings are dropped,
            // and no classes means no classes field.
            var classes = Texts(alert["labels"]);
            if (classes.Count > 0)
            {
                entry["classes"] = string.Join(", ", classes);
            }
            // The hours field only appears when both from and to are set.
            if (Str(alert, "from").Length > 0 && Str(alert, "to").Length > 0)
            {
                entry["hours"] = Str(alert, "from") + " to " + Str(alert, "to");
            }
            // Actions are mapped to words and de-duplicated, so two email actions show once. An
            // alert with no actions gets an empty "does".
            entry["does"] = string.Join(", ", Arr(alert["actions"])
                .OfType<JsonObject>()
                .Select(a => Str(a, "type") switch
                {
                    "notify" => "notification",
                    "email" => "email",
                    "url" => "calls a URL",
                    _ => Str(a, "type"),
                })
                .Distinct());
            rules.Add(entry);
        }

        // Log entries are taken in reply order, up to limit. A limit of zero or below gives an
        // empty log.
        var log = new JsonArray();
        foreach (var item in Arr(reply?["log"]).OfType<JsonObject>())
        {
            if (log.Count >= limit)
            {
                break;
            }
            // A missing or zero time gives an empty time string, and the time function is not
            // called for it.
            var stamp = (long)Num(item, "time");
            log.Add(new JsonObject
            {
                ["time"] = stamp > 0 ? time(stamp) : "",
                ["rule"] = Str(item, "name"),
                ["text"] = Str(item, "text"),
            });
        }

        var result = new JsonObject { ["rules"] = rules, ["alerts"] = log };
        // A missing rules list takes priority for the note. The empty-log note is only given when
        // rules exist.
        if (rules.Count == 0)
        {
            result["note"] = "No Analytics alerts are set up. They are made under Analytics > Alerts in the web UI.";
        }
        else if (log.Count == 0)
        {
            result["note"] = "No alert has been raised yet (the server keeps the last 200).";
        }
        return result;
    }

    /// <summary>The source ids of the camera's zones (all cameras when none is given).</summary>
    public static List<int> ZoneIds(JsonNode? sources, int? cameraOid)
    {
        // This is the same selection as LineAndZoneIds, restricted to zones.
        var idents = Cameras(sources, cameraOid).Select(c => Str(c, "cameraIdent")).ToHashSet();
        return Sources(sources)
            .Where(s => Str(s, "kind") == "zone" && idents.Contains(Str(s, "cameraIdent")))
            .Select(s => (int)Num(s, "id"))
            .Where(id => id > 0)
            .ToList();
    }

    /// <summary>
    /// The dwell reply folded: per camera per zone the count of finished visits,
    /// their average and median time in seconds, and how many visits were of each length -
    /// bucket <c>i</c> holds the visits between <c>edges[i - 1]</c> and <c>edges[i]</c>
    /// seconds (bucket 0 under the first edge), the last bucket everything at or over the
    /// last edge.
    /// </summary>
    public static JsonObject TimeInZone(JsonNode? sources, JsonNode? dwell, int? cameraOid)
    {
        // Bucket edges in seconds. Zero, negative and non-numeric edges are dropped, because Value
        // turns non-numbers into 0.
        var edges = Arr(dwell?["edges"]).Select(Value).Where(e => e > 0).ToList();
        var data = new Dictionary<int, JsonObject>();
        // The dwell records are indexed by source id. If two records share a source, the later one
        // wins.
        foreach (var node in Arr(dwell?["zones"]).OfType<JsonObject>())
        {
            data[(int)Num(node, "source")] = node;
        }

        var cameras = new JsonArray();
        foreach (var camera in Cameras(sources, cameraOid))
        {
            var ident = Str(camera, "cameraIdent");
            var zones = new JsonArray();
            foreach (var source in Sources(sources)
                         .Where(s => Str(s, "kind") == "zone" && Str(s, "cameraIdent") == ident)
                         .OrderBy(s => Num(s, "number")))
            {
                // When there is no record, Num(null, ...) reads 0, so the zone shows 0 finished
                // visits.
                data.TryGetValue((int)Num(source, "id"), out var record);
                var visits = Num(record, "visits");
                // Zones with no visits that are no longer current are skipped. A current zone with
                // no visits still appears with 0.
                if (visits == 0 && !Flag(source, "current"))
                {
                    continue;
                }
                var zoneLine = new JsonObject
                {
                    ["name"] = ZoneName(source),
                    ["finished_visits"] = Math.Round(visits),
                };
                if (visits > 0)
                {
                    zoneLine["average_seconds"] = Math.Round(Num(record, "average"), 1);
                    zoneLine["median_seconds"] = Math.Round(Num(record, "median"), 1);
                    // There is one count per bucket, in the same order as the edges, with one more
                    // bucket than there are edges.
                    var counts = Arr(record?["counts"]).Select(Value).ToList();
                    var byLength = new JsonObject();
                    // The loop stops after index edges.Count, so counts beyond that are ignored,
                    // and nothing is labelled when there are no edges. For example, edges [30, 60,
                    // 300] give "under 30s", "30s to 1 min", "1 min to 5 min" and "5 min or more".
                    for (var i = 0; i < counts.Count && edges.Count > 0 && i <= edges.Count; i++)
                    {
                        // Empty buckets are left out of visits_by_length.
                        if (counts[i] <= 0)
                        {
                            continue;
                        }
                        var label = i == 0
                            ? "under " + Span(edges[0])
                            : i < edges.Count
                                ? Span(edges[i - 1]) + " to " + Span(edges[i])
                                : Span(edges[^1]) + " or more";
                        byLength[label] = Math.Round(counts[i]);
                    }
                    // visits_by_length is omitted entirely when every bucket was empty.
                    if (byLength.Count > 0)
                    {
                        zoneLine["visits_by_length"] = byLength;
                    }
                }
                zones.Add(zoneLine);
            }
            if (zones.Count != 0)
            {
                var entry = new JsonObject { ["name"] = Str(camera, "camera") };
                if (Num(camera, "oid") > 0)
                {
                    entry["device"] = "2:" + (int)Num(camera, "oid");
                }
                entry["zones"] = zones;
                cameras.Add(entry);
            }
        }
        return new JsonObject { ["cameras"] = cameras };
    }

    /// <summary>
    /// Whole minutes of 60 seconds or more print as minutes, and anything else as seconds with at
    /// most one decimal. For example, 120 gives "2 min", 90 gives "90s" and 45 gives "45s".
    /// </summary>
    private static string Span(double seconds) =>
        seconds >= 60 && seconds % 60 == 0
            ? (seconds / 60).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " min"
            : seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// The speed measurements: per measurement the passings timed between its two lines,
    /// their average, median, 85th percentile, fastest and slowest, the same per direction,
    /// and the five fastest passings, in the server's speed unit.
    /// </summary>
    public static JsonObject Speeds(
        JsonNode? counters, IReadOnlyDictionary<string, JsonNode?> rows, Func<long, string> time)
    {
        // R rounds every reported speed to one decimal.
        double R(double v) => Math.Round(v, 1);
        // Only the exact text "mph" selects miles per hour. Any other unit, or none, reports km/h.
        var mph = Str(counters, "speedunit") == "mph";
        var factor = mph ? 2.2369363 : 3.6; // metres per second to the server's own unit

        var traps = new JsonArray();
        foreach (var trap in Arr(counters?["traps"]).OfType<JsonObject>())
        {
            // rows is keyed by trap id. A trap with no rows entry is skipped and does not appear
            // in the measurements.
            if (!rows.TryGetValue(Str(trap, "id"), out var reply))
            {
                continue;
            }
            var camera = Str(trap, "camera");
            // The two line keys are resolved on the trap's camera. A line that no longer exists
            // reads "a line that has gone".
            var first = LineLabel(counters, camera, Str(trap, "first"));
            var second = LineLabel(counters, camera, Str(trap, "second"));
            var passings = new List<(long Time, double Speed, bool Forward)>();
            // Each row is [time, speed in metres per second, direction]. Rows shorter than three
            // or with a non-positive speed are skipped, and any non-zero direction counts as
            // first-to-second.
            foreach (var item in Arr(reply?["rows"]).OfType<JsonArray>())
            {
                if (item.Count < 3 || Value(item[1]) <= 0)
                {
                    continue;
                }
                // The speed is converted as it is stored. For example, 10 m/s becomes 36 km/h, or
                // about 22.4 mph.
                passings.Add(((long)Value(item[0]), Value(item[1]) * factor, Value(item[2]) != 0));
            }

            var measurement = new JsonObject
            {
                ["name"] = Str(trap, "name"),
                ["camera"] = CameraLabel(counters, camera),
                ["between"] = first + " and " + second,
                ["distance_metres"] = Num(trap, "distance"),
                ["timed"] = passings.Count,
            };
            if (passings.Count > 0)
            {
                // The speeds are sorted ascending, which Percentile requires and which makes
                // values[^1] the fastest and values[0] the slowest.
                var values = passings.Select(p => p.Speed).OrderBy(v => v).ToList();
                measurement["average"] = R(values.Average());
                measurement["median"] = R(Percentile(values, 50));
                measurement["percentile_85"] = R(Percentile(values, 85));
                measurement["fastest"] = R(values[^1]);
                measurement["slowest"] = R(values[0]);
                var directions = new JsonArray();
                // The first-to-second direction is listed first. A direction with no passings is
                // left out.
                foreach (var forward in new[] { true, false })
                {
                    var directionSpeeds = passings.Where(p => p.Forward == forward).Select(p => p.Speed).ToList();
                    if (directionSpeeds.Count == 0)
                    {
                        continue;
                    }
                    directions.Add(new JsonObject
                    {
                        ["direction"] = forward ? first + " to " + second : second + " to " + first,
                        ["timed"] = directionSpeeds.Count,
                        ["average"] = R(directionSpeeds.Average()),
                        ["fastest"] = R(directionSpeeds.Max()),
                    });
                }
                measurement["by_direction"] = directions;
                var fastestFew = new JsonArray();
                // OrderByDescending is a stable sort, so passings with equal speeds keep their row
                // order before Take(5).
                foreach (var passing in passings.OrderByDescending(p => p.Speed).Take(5))
                {
                    fastestFew.Add(new JsonObject
                    {
                        ["time"] = time(passing.Time),
                        ["speed"] = R(passing.Speed),
                        ["direction"] = passing.Forward ? first + " to " + second : second + " to " + first,
                    });
                }
                measurement["fastest_few"] = fastestFew;
            }
            traps.Add(measurement);
        }
        return new JsonObject { ["unit"] = mph ? "mph" : "km/h", ["measurements"] = traps };
    }

    /// <summary>The value at the given percentile of an ascending, non-empty list.</summary>
    private static double Percentile(List<double> sorted, int percent) =>
        sorted[Math.Clamp((int)Math.Ceiling(percent / 100d * sorted.Count) - 1, 0, sorted.Count - 1)];

    /// <summary>
    /// What is set up for <c>get_analytics_setup</c>: per camera its lines and zones by
    /// number and name (with a note where no zones are drawn), the occupancy counters and
    /// speed measurements in words, the object classes and the speed unit.
    /// </summary>
    public static JsonObject Setup(JsonNode? counters)
    {
        var cameras = new JsonArray();
        // Cameras come from the counters reply, ordered by their display label case-insensitively.
        foreach (var camera in Arr(counters?["cameras"]).OfType<JsonObject>()
                     .OrderBy(c => CameraLabel(counters, Str(c, "camera")), StringComparer.CurrentCultureIgnoreCase))
        {
            var ident = Str(camera, "camera");
            var entry = new JsonObject { ["name"] = CameraLabel(counters, ident) };
            if (Num(camera, "oid") > 0)
            {
                entry["device"] = "2:" + (int)Num(camera, "oid");
            }
            var lines = new JsonArray();
            // Lines come from the reply's top-level lines list filtered by camera ident. Zones
            // come from the camera's own zones array.
            foreach (var line in LinesOf(counters, ident))
            {
                lines.Add(new JsonObject { ["number"] = (int)Num(line, "number"), ["name"] = LineName(line) });
            }
            var zones = new JsonArray();
            foreach (var definition in Arr(camera["zones"]).OfType<JsonObject>())
            {
                zones.Add(new JsonObject { ["number"] = (int)Num(definition, "number"), ["name"] = ZoneName(definition) });
            }
            entry["lines"] = lines;
            entry["zones"] = zones;
            // The note matches NewAlert, which falls back to watching the whole view when a camera
            // has no zones.
            if (zones.Count == 0)
            {
                entry["zones_note"] = "No zones drawn: a zone alert here watches the whole view.";
            }
            cameras.Add(entry);
        }

        var occupancy = new JsonArray();
        foreach (var node in Arr(counters?["counters"]).OfType<JsonObject>())
        {
            // Every counter and every trap in the reply is described, whichever camera it belongs
            // to.
            occupancy.Add(CounterInWords(counters, node));
        }
        var speeds = new JsonArray();
        foreach (var node in Arr(counters?["traps"]).OfType<JsonObject>())
        {
            speeds.Add(SpeedInWords(counters, node));
        }
        var classes = new JsonArray();
        foreach (var className in Texts(counters?["classes"]))
        {
            classes.Add(className);
        }
        return new JsonObject
        {
            ["cameras"] = cameras,
            ["occupancy_counters"] = occupancy,
            ["speed_measurements"] = speeds,
            ["classes"] = classes,
            ["speed_unit"] = Str(counters, "speedunit") == "mph" ? "mph" : "km/h",
        };
    }

    /// <summary>
    /// One occupancy counter in words: each line with its camera and which way counts as
    /// coming in, when it resets (00:00 when not set), its capacity if any, and what it
    /// counts, every class or the named ones.
    /// </summary>
    public static JsonObject CounterInWords(JsonNode? counters, JsonObject counter)
    {
        var lines = new JsonArray();
        foreach (var line in Arr(counter["lines"]).OfType<JsonObject>())
        {
            // Each line reads "camera - line (...)". An "in" value of "left" means outward counts
            // as coming in, and any other value means inward does. This matches NewCounter storing
            // an inward choice as "right".
            lines.Add(CameraLabel(counters, Str(line, "camera")) + " - " + LineLabel(counters, Str(line, "camera"), Str(line, "line"))
                + (Str(line, "in") == "left" ? " (outward counts as coming in)" : " (inward counts as coming in)"));
        }
        var words = new JsonObject
        {
            ["name"] = Str(counter, "name"),
            ["lines"] = lines,
            ["resets_at"] = Str(counter, "reset").Length > 0 ? Str(counter, "reset") : "00:00",
        };
        if (Num(counter, "capacity") > 0)
        {
            words["capacity"] = (int)Num(counter, "capacity");
        }
        var classes = Texts(counter["labels"]);
        // An empty labels list is reported as counting every class.
        words["counts"] = classes.Count > 0 ? string.Join(", ", classes) : "every class";
        return words;
    }

    /// <summary>
    /// A new occupancy counter built from the lines an agent names, or the problem that
    /// stops it: the name must be new, every line must exist on an Analytics camera and be
    /// named once, classes must be ones the server counts, the reset a time of day and the
    /// capacity 0 to 1000000.
    /// </summary>
    public static (JsonObject? Counter, string? Problem) NewCounter(
        JsonNode? counters, string name, IReadOnlyList<CounterLine> lines, IReadOnlyList<string>? classes, int? capacity, string? reset)
    {
        // A null name becomes empty. The 100-character limit applies after trimming.
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.Length > 100)
        {
            return (null, "name is required: what the counter is called, up to 100 characters.");
        }
        // Names clash regardless of case in the current culture. Only counters are checked, so a
        // speed measurement may share the name, and FindCounter's kind settles that.
        if (Arr(counters?["counters"]).OfType<JsonObject>().Any(c => string.Equals(Str(c, "name"), name, StringComparison.CurrentCultureIgnoreCase)))
        {
            return (null, "There is already an occupancy counter called '" + name + "'. Choose another name, or leave that one as it is.");
        }
        if (lines.Count == 0)
        {
            return (null, "lines is required: at least one counting line, each {camera, line, counts_in}.");
        }
        var linesOut = new JsonArray();
        var taken = new HashSet<string>();
        foreach (var asked in lines)
        {
            // The camera is found by oid in the counters reply. asked.Camera is only used in the
            // messages.
            var camera = CameraByOid(counters, asked.Oid);
            if (camera is null)
            {
                return (null, "'" + asked.Camera + "' has no Analytics to count with: switch Analytics on for it and draw a counting line (Analytics > Cameras in the web UI).");
            }
            var ident = Str(camera, "camera");
            // The line is picked by name or number among the camera's lines. When exactly one line
            // exists and none is named, that one is used.
            var pick = Pick(LinesOf(counters, ident).ToList(), asked.Line, "line", LineName, asked.Camera, out var problem);
            if (pick is null)
            {
                return (null, problem);
            }
            // The key is the camera ident and the line key, joined by a newline. The same line
            // named twice is rejected even when the two directions differ.
            if (!taken.Add(ident + "\n" + Str(pick, "line")))
            {
                return (null, LineName(pick) + " on " + asked.Camera + " is listed twice.");
            }
            // An inward choice is stored as "right". That is the side Counts reads as inward
            // through lineright.
            linesOut.Add(new JsonObject { ["camera"] = Str(camera, "camera"), ["line"] = Str(pick, "line"), ["in"] = asked.Inward ? "right" : "left" });
        }
        // An empty or null class list gives an empty labels array, which CounterInWords reads as
        // every class.
        var (chosen, labelProblem) = Classes(counters, classes);
        if (labelProblem is not null)
        {
            return (null, labelProblem);
        }
        var at = (reset ?? "").Trim();
        // An empty reset is allowed and is stored as 00:00. Otherwise it must be exactly HH:mm.
        if (at.Length > 0 && !IsHours(at))
        {
            return (null, "reset must be a local time of day as HH:mm, e.g. 05:00.");
        }
        // A null capacity passes this check and is stored as 0.
        if (capacity is < 0 or > 1000000)
        {
            return (null, "capacity must be 0 (none) to 1000000.");
        }
        // The message texts start empty and the rules list starts empty.
        var made = new JsonObject
        {
            ["name"] = name,
            ["labels"] = chosen,
            ["lines"] = linesOut,
            ["reset"] = at.Length > 0 ? at : "00:00",
            ["capacity"] = capacity ?? 0,
            ["opentext"] = "",
            ["fulltext"] = "",
            ["rules"] = new JsonArray(),
        };
        return (AsParsed(made), null);
    }

    /// <summary>
    /// Round-trip a built JSON value through the node parser.
    /// </summary>
    private static JsonObject AsParsed(JsonObject made) =>
        (JsonObject)JsonNode.Parse(made.ToJsonString())!;

    /// <summary>
    /// One speed measurement in words: its camera, the two lines it is timed between and
    /// their distance apart in metres.
    /// </summary>
    public static JsonObject SpeedInWords(JsonNode? counters, JsonObject trap)
    {
        // The camera and lines are described with the same label helpers Speeds uses, so a removed
        // line reads "a line that has gone".
        var camera = Str(trap, "camera");
        return new JsonObject
        {
            ["name"] = Str(trap, "name"),
            ["camera"] = CameraLabel(counters, camera),
            ["between"] = LineLabel(counters, camera, Str(trap, "first")) + " and " + LineLabel(counters, camera, Str(trap, "second")),
            ["distance_metres"] = Num(trap, "distance"),
        };
    }

    /// <summary>
    /// A new speed measurement: two different lines on one Analytics camera and how far
    /// apart they are on the ground in metres (0.1 to 10000). When the camera has exactly
    /// two lines and none are named, those two are used.
    /// </summary>
    public static (JsonObject? Trap, string? Problem) NewSpeed(
        JsonNode? counters, string name, int oid, string camera, string first, string second, double distanceMetres)
    {
        // A null name becomes empty, and the 100-character limit applies after trimming.
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.Length > 100)
        {
            return (null, "name is required: what the speed measurement is called, up to 100 characters.");
        }
        // Names are checked against speed measurements only, regardless of case.
        if (Arr(counters?["traps"]).OfType<JsonObject>().Any(t => string.Equals(Str(t, "name"), name, StringComparison.CurrentCultureIgnoreCase)))
        {
            return (null, "There is already a speed measurement called '" + name + "'. Choose another name.");
        }
        var target = CameraByOid(counters, oid);
        if (target is null)
        {
            return (null, "'" + camera + "' has no Analytics to measure with: switch Analytics on for it and draw two counting lines (Analytics > Cameras in the web UI).");
        }
        var ident = Str(target, "camera");
        var cameraLines = LinesOf(counters, ident).ToList();
        // Two lines are the minimum for a speed measurement. The message says whether the camera
        // has none or only one.
        if (cameraLines.Count < 2)
        {
            return (null, camera + " has " + (cameraLines.Count == 0 ? "no counting lines" : "one counting line")
                + " drawn: a speed measurement needs two, across the route a known distance apart (Analytics > Cameras in the web UI).");
        }
        // When the camera has exactly two lines and neither is named, their numbers are filled in
        // as text, so Pick matches them by number.
        if (cameraLines.Count == 2 && string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(second))
        {
            first = ((int)Num(cameraLines[0], "number")).ToString(System.Globalization.CultureInfo.InvariantCulture);
            second = ((int)Num(cameraLines[1], "number")).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // With more than two lines, or with only one of the two named, both must be given. The
        // message lists the line names.
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return (null, $"Say which two lines on {camera}, as first_line and second_line: {string.Join(", ", cameraLines.Select(l => "'" + LineName(l) + "'"))}.");
        }
        // Both picks use the same rules, and out problem is reused for the second one.
        var a = Pick(cameraLines, first, "line", LineName, camera, out var problem);
        if (a is null)
        {
            return (null, problem);
        }
        var b = Pick(cameraLines, second, "line", LineName, camera, out problem);
        if (b is null)
        {
            return (null, problem);
        }
        if (Str(a, "line") == Str(b, "line"))
        {
            return (null, "first_line and second_line are the same line: a speed is timed between two different lines.");
        }
        // The NaN check is needed because every comparison with NaN is false. Infinity fails the
        // upper bound.
        if (double.IsNaN(distanceMetres) || distanceMetres < 0.1 || distanceMetres > 10000)
        {
            return (null, "distance_metres is required: how far apart the two lines are on the ground, in metres (0.1 to 10000). It must be measured, not guessed from the picture - ask the user.");
        }
        var made = new JsonObject
        {
            ["name"] = name,
            ["camera"] = Str(target, "camera"),
            ["first"] = Str(a, "line"),
            ["second"] = Str(b, "line"),
            ["distance"] = Math.Round(distanceMetres, 2),
        };
        return (AsParsed(made), null);
    }

    /// <summary>
    /// The occupancy counter or speed measurement an agent names, matched on its name
    /// regardless of case, narrowed by <c>kind</c> when given.
    /// </summary>
    public static (string? Id, string? Kind, string? DisplayName, string? Problem) FindCounter(JsonNode? counters, string name, string? kind)
    {
        name = (name ?? "").Trim();
        // kind is lower-cased and trimmed. Empty means search both counters and speed
        // measurements.
        kind = (kind ?? "").Trim().ToLowerInvariant();
        if (kind is not ("" or "counter" or "speed"))
        {
            return Fail("kind must be 'counter' (an occupancy counter) or 'speed' (a speed measurement).");
        }
        if (name.Length == 0)
        {
            return Fail("name is required: the counter's or speed measurement's name from get_analytics_setup.");
        }
        // Matches are tagged with their kind so that a name clash between kinds can be told apart
        // from a duplicate within one kind.
        var matches = new List<(JsonObject Item, string Kind)>();
        if (kind != "speed")
        {
            matches.AddRange(Arr(counters?["counters"]).OfType<JsonObject>()
                .Where(c => string.Equals(Str(c, "name"), name, StringComparison.CurrentCultureIgnoreCase)).Select(c => (c, "counter")));
        }
        if (kind != "counter")
        {
            matches.AddRange(Arr(counters?["traps"]).OfType<JsonObject>()
                .Where(c => string.Equals(Str(c, "name"), name, StringComparison.CurrentCultureIgnoreCase)).Select(c => (c, "speed")));
        }
        if (matches.Count == 0)
        {
            // When nothing matches, every name of the searched kinds is listed, with speed
            // measurements marked "(speed)".
            var named = new List<string>();
            if (kind != "speed")
            {
                named.AddRange(Arr(counters?["counters"]).OfType<JsonObject>().Select(c => "'" + Str(c, "name") + "'"));
            }
            if (kind != "counter")
            {
                named.AddRange(Arr(counters?["traps"]).OfType<JsonObject>().Select(c => "'" + Str(c, "name") + "' (speed)"));
            }
            return Fail(named.Count == 0
                ? "There is nothing of that kind on this server to delete."
                : $"Nothing is called '{name}'. There are: {string.Join(", ", named)}.");
        }
        // A name found in both lists asks for kind. A name found twice within one kind cannot be
        // resolved here.
        if (matches.Count > 1)
        {
            return Fail(matches.Select(f => f.Kind).Distinct().Count() > 1
                ? "'" + name + "' is the name of both an occupancy counter and a speed measurement: say which with kind ('counter' or 'speed')."
                : "More than one is called '" + name + "': rename one in the web UI (Analytics > Counters) or delete it there.");
        }
        return (Str(matches[0].Item, "id"), matches[0].Kind, Str(matches[0].Item, "name"), null);

        (string? Id, string? Kind, string? DisplayName, string? Problem) Fail(string error) => (null, null, null, error);
    }

    /// <summary>The alert an agent names, matched on its name regardless of case, or the problem when there is not exactly one.</summary>
    public static (string? Id, string? DisplayName, string? Problem) FindAlert(JsonNode? alerts, string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0)
        {
            return (null, null, "name is required: the alert's name from get_analytics_alerts.");
        }
        // Alerts are matched on name regardless of case in the current culture.
        var matches = Arr(alerts?["alerts"]).OfType<JsonObject>().Where(a => string.Equals(Str(a, "name"), name, StringComparison.CurrentCultureIgnoreCase)).ToList();
        if (matches.Count == 0)
        {
            // When nothing matches, all alert names are listed, or the message says there are
            // none.
            var all = Arr(alerts?["alerts"]).OfType<JsonObject>().ToList();
            return (null, null, all.Count == 0
                ? "There are no Analytics alerts on this server to delete."
                : $"No Analytics alert is called '{name}'. There are: {string.Join(", ", all.Select(a => "'" + Str(a, "name") + "'"))}.");
        }
        if (matches.Count > 1)
        {
            return (null, null, "More than one Analytics alert is called '" + name + "': rename one in the web UI (Analytics > Alerts) or delete it there.");
        }
        return (Str(matches[0], "id"), Str(matches[0], "name"), null);
    }

    /// <summary>The names of the occupancy and speed alerts that watch this counter.</summary>
    public static List<string> AlertsAbout(JsonNode? alerts, string counterId) =>
        Arr(alerts?["alerts"]).OfType<JsonObject>()
            .Where(a => Str(a, "type") is "occupancy" or "speed" && Str(a, "counter") == counterId)
            .Select(a => Str(a, "name")).ToList();

    /// <summary>
    /// A change to an occupancy counter: the counter's id and only what is given - a new
    /// name, lines removed and added (an added line already on the counter gets its new
    /// direction), classes, capacity and reset time.
    /// </summary>
    public static (JsonObject? Reply, string? Problem) CounterChange(
        JsonNode? counters, string name, string? newName, IReadOnlyList<CounterLine>? add, IReadOnlyList<CounterLine>? remove,
        IReadOnlyList<string>? classes, int? capacity, string? reset)
    {
        // The lookup is limited to occupancy counters, so a speed measurement of the same name is
        // not found here.
        var (id, _, _, problem) = FindCounter(counters, name, "counter");
        if (id is null)
        {
            return (null, problem);
        }
        // First finds the counter, because FindCounter took this id from the same list.
        var existing = Arr(counters?["counters"]).OfType<JsonObject>().First(c => Str(c, "id") == id);
        // change starts with only the id. Every accepted option adds a key, and a count of 1 at
        // the end means nothing was given.
        var change = new JsonObject { ["id"] = id };

        var renamed = (newName ?? "").Trim();
        // The exact current name is not a change, but a case-only change is. The clash check skips
        // this counter's own id, so "Door" can become "door".
        if (renamed.Length > 0 && renamed != Str(existing, "name"))
        {
            if (renamed.Length > 100)
            {
                return (null, "new_name can be up to 100 characters.");
            }
            if (Arr(counters?["counters"]).OfType<JsonObject>().Any(c => Str(c, "id") != id && string.Equals(Str(c, "name"), renamed, StringComparison.CurrentCultureIgnoreCase)))
            {
                return (null, "There is already an occupancy counter called '" + renamed + "'.");
            }
            change["name"] = renamed;
        }

        if (add?.Count > 0 || remove?.Count > 0)
        {
            // Current lines become (camera, line, left) tuples, with left true when the stored
            // "in" is "left".
            var keep = Arr(existing["lines"]).OfType<JsonObject>().Select(l => (Camera: Str(l, "camera"), Line: Str(l, "line"), Left: Str(l, "in") == "left")).ToList();
            // Removals are applied before additions, whatever order they were given in. Removing
            // and adding the same line therefore leaves it with the added direction.
            foreach (var (line, adding) in (remove ?? []).Select(x => (x, false)).Concat((add ?? []).Select(x => (x, true))))
            {
                var target = CameraByOid(counters, line.Oid);
                if (target is null)
                {
                    return (null, "'" + line.Camera + "' has no Analytics to count with: switch Analytics on for it and draw a counting line (Analytics > Cameras in the web UI).");
                }
                var ident = Str(target, "camera");
                var pick = Pick(LinesOf(counters, ident).ToList(), line.Line, "line", LineName, line.Camera, out problem);
                if (pick is null)
                {
                    return (null, problem);
                }
                // Existing lines are matched on camera ident and line key.
                var kept = keep.FindIndex(p => p.Camera == ident && p.Line == Str(pick, "line"));
                if (!adding)
                {
                    // A line not on the counter cannot be removed, and the whole change fails at
                    // that point.
                    if (kept < 0)
                    {
                        return (null, LineName(pick) + " on " + line.Camera + " is not one of this counter's lines.");
                    }
                    keep.RemoveAt(kept);
                }
                else if (kept >= 0)
                {
                    // Adding a line the counter already has replaces only its direction. Inward is
                    // stored as not left, that is "right".
                    keep[kept] = (ident, Str(pick, "line"), !line.Inward);
                }
                else
                {
                    keep.Add((ident, Str(pick, "line"), !line.Inward));
                }
            }
            // A counter must keep at least one line and no more than 64.
            if (keep.Count == 0)
            {
                return (null, "That would leave the counter with no lines. To get rid of it use delete_analytics_counter.");
            }
            if (keep.Count > 64)
            {
                return (null, "A counter can have up to 64 lines.");
            }
            var arr = new JsonArray();
            foreach (var (ident, line, left) in keep)
            {
                arr.Add(new JsonObject { ["camera"] = ident, ["line"] = line, ["in"] = left ? "left" : "right" });
            }
            change["lines"] = arr;
        }

        // A null class list leaves the labels as they are. An empty list sets an empty labels
        // array, meaning every class.
        if (classes is not null)
        {
            var (chosen, classProblem) = Classes(counters, classes);
            if (classProblem is not null)
            {
                return (null, classProblem);
            }
            change["labels"] = chosen;
        }
        if (capacity is not null)
        {
            if (capacity is < 0 or > 1000000)
            {
                return (null, "capacity must be 0 (none) to 1000000.");
            }
            change["capacity"] = capacity.Value;
        }
        // An empty reset fails IsHours, so the reset time can be changed but not cleared.
        if (reset is not null)
        {
            if (!IsHours(reset.Trim()))
            {
                return (null, "reset must be a local time of day as HH:mm, e.g. 05:00.");
            }
            change["reset"] = reset.Trim();
        }
        return change.Count == 1
            ? (null, "Nothing to change: give at least one thing to be different.")
            : (AsParsed(change), null);
    }

    /// <summary>
    /// A change to a speed measurement: its id with a new name, a new distance in metres
    /// (0.1 to 10000), or both. Its lines cannot be changed here.
    /// </summary>
    public static (JsonObject? Reply, string? Problem) SpeedChange(
        JsonNode? counters, string name, string? newName, double? distanceMetres)
    {
        // The lookup is limited to speed measurements, so a counter of the same name is not found
        // here.
        var (id, _, _, problem) = FindCounter(counters, name, "speed");
        if (id is null)
        {
            return (null, problem);
        }
        // First finds the measurement, because FindCounter took this id from the same traps list.
        var existing = Arr(counters?["traps"]).OfType<JsonObject>().First(t => Str(t, "id") == id);
        var change = new JsonObject { ["id"] = id };
        var renamed = (newName ?? "").Trim();
        // This is the same rename rule as for counters: an exact match is ignored, and the clash
        // check excludes this measurement.
        if (renamed.Length > 0 && renamed != Str(existing, "name"))
        {
            if (renamed.Length > 100)
            {
                return (null, "new_name can be up to 100 characters.");
            }
            if (Arr(counters?["traps"]).OfType<JsonObject>().Any(t => Str(t, "id") != id && string.Equals(Str(t, "name"), renamed, StringComparison.CurrentCultureIgnoreCase)))
            {
                return (null, "There is already a speed measurement called '" + renamed + "'.");
            }
            change["name"] = renamed;
        }
        if (distanceMetres is not null)
        {
            // The NaN check is needed because comparisons with NaN are false. The same bounds
            // apply as in NewSpeed.
            if (double.IsNaN(distanceMetres.Value) || distanceMetres < 0.1 || distanceMetres > 10000)
            {
                return (null, "distance_metres is how far apart the two lines are on the ground, in metres (0.1 to 10000).");
            }
            change["distance"] = Math.Round(distanceMetres.Value, 2);
        }
        return change.Count == 1
            ? (null, "Nothing to change: give new_name or distance_metres. To use different lines, delete it and make it again.")
            : (AsParsed(change), null);
    }

    /// <summary>
    /// A change to an alert: its id and only what is given. What it watches stays as it is.
    /// </summary>
    public static (JsonObject? Reply, string? Problem) AlertChange(
        JsonNode? counters, JsonNode? alerts, string name, string? newName, bool? enabled, string? direction, string? when, double? value, int? hold,
        int? cooldown, string? from, string? to, IReadOnlyList<string>? classes, AlertActionChange actions)
    {
        // The alert must match exactly one name. Otherwise FindAlert's problem is passed on.
        var (id, _, problem) = FindAlert(alerts, name);
        if (id is null)
        {
            return (null, problem);
        }
        var existing = Arr(alerts?["alerts"]).OfType<JsonObject>().First(a => Str(a, "id") == id);
        var type = Str(existing, "type");
        // Line and tailgating alerts fire on the crossing and have no value.
        var crossing = type is "line" or "tailgating";
        var change = new JsonObject { ["id"] = id };
        var renamed = (newName ?? "").Trim();
        if (renamed.Length > 0 && renamed != Str(existing, "name"))
        {
            if (renamed.Length > 100)
            {
                return (null, "new_name can be up to 100 characters.");
            }
            if (Arr(alerts?["alerts"]).OfType<JsonObject>().Any(a => Str(a, "id") != id && string.Equals(Str(a, "name"), renamed, StringComparison.CurrentCultureIgnoreCase)))
            {
                return (null, "There is already an Analytics alert called '" + renamed + "'.");
            }
            change["name"] = renamed;
        }
        if (enabled is not null)
        {
            // enabled is written whenever it is given, even when it equals the current setting.
            change["enabled"] = enabled.Value;
        }
        if (direction is not null)
        {
            if (type != "line")
            {
                return (null, "direction is only for a line alert; this one is a " + type + " alert.");
            }
            // The words are normalised to the stored forms in, out and any.
            var d = direction.Trim().ToLowerInvariant() switch
            {
                "inward" or "in" => "in",
                "outward" or "out" => "out",
                "any" or "either" => "any",
                _ => null,
            };
            if (d is null)
            {
                return (null, "direction must be inward (the way the line's arrow points), outward or any.");
            }
            change["direction"] = d;
        }
        if (when is not null)
        {
            // Underscores and spaces are removed before matching, so "at_least", "at least" and
            // "At Least" all become "atleast".
            var w = when.Trim().ToLowerInvariant().Replace("_", "").Replace(" ", "");
            if (w is not ("atleast" or "atmost"))
            {
                return (null, "when must be at_least or at_most.");
            }
            // when only has meaning for the count-like types zonecount, queue, occupancy and
            // speed.
            if (type is not ("zonecount" or "queue" or "occupancy" or "speed"))
            {
                return (null, "when means nothing for a " + type + " alert.");
            }
            change["when"] = w;
        }
        if (value is not null)
        {
            if (crossing)
            {
                return (null, "A " + type + " alert has no value: it is raised by the crossing itself.");
            }
            // A dwell value must be at least 1 second, and other values at least 0. All values are
            // capped at 1000000.
            if (double.IsNaN(value.Value) || value < (type == "dwell" ? 1 : 0) || value > 1000000)
            {
                return (null, type == "dwell" ? "value is the number of seconds in the zone (1 or more)." : "value must be 0 to 1000000.");
            }
            // A speed limit keeps one decimal place, and every other value is rounded to a whole
            // number.
            change["value"] = type == "speed" ? Math.Round(value.Value, 1) : Math.Round(value.Value);
        }
        if (hold is not null)
        {
            if (hold is < 0 or > 3600)
            {
                return (null, "hold_seconds must be 0 to 3600.");
            }
            change["hold"] = hold.Value;
        }
        if (cooldown is not null)
        {
            if (cooldown is < 0 or > 86400)
            {
                return (null, "cooldown_seconds must be 0 to 86400.");
            }
            change["cooldown"] = cooldown.Value;
        }
        // Giving both from and to as empty clears the hours to all day. Otherwise both must be
        // HH:mm and different. Giving only one fails, because the other reads "" and fails
        // IsHours. For example, 22:00 to 06:00 passes.
        if (from is not null || to is not null)
        {
            var f = (from ?? "").Trim();
            var t = (to ?? "").Trim();
            if (!(from is not null && to is not null && f.Length == 0 && t.Length == 0))
            {
                if (!IsHours(f) || !IsHours(t) || f == t)
                {
                    return (null, "from and to are the hours the alert is in force: give both as local HH:mm and not the same (22:00 to 06:00 runs overnight), or both empty for all day.");
                }
            }
            change["from"] = f;
            change["to"] = t;
        }
        if (classes is not null)
        {
            // An empty list may be set on an occupancy alert, but any class is rejected.
            if (type == "occupancy" && classes.Count > 0)
            {
                return (null, "classes cannot be set on an occupancy alert: the counter decides what it counts.");
            }
            var (chosen, classProblem) = Classes(counters, classes);
            if (classProblem is not null)
            {
                return (null, classProblem);
            }
            change["labels"] = chosen;
        }
        if (actions.Notify is not null || actions.EmailTo is not null || actions.Url is not null)
        {
            // The actions are sent whole: what is not given keeps the alert's current notify,
            // email and URL actions.
            var kept = Arr(existing["actions"]).OfType<JsonObject>().ToList();
            // Each action not given falls back to the alert's current one. Notify stays on if any
            // notify action exists, and the email and URL come from the first action of that type.
            var notify = actions.Notify ?? kept.Any(a => Str(a, "type") == "notify");
            var email = (actions.EmailTo ?? Str(kept.FirstOrDefault(a => Str(a, "type") == "email"), "to")).Trim();
            var url = (actions.Url ?? Str(kept.FirstOrDefault(a => Str(a, "type") == "url"), "url")).Trim();
            var arr = new JsonArray();
            if (notify)
            {
                arr.Add(new JsonObject { ["type"] = "notify" });
            }
            // An empty email or URL drops that action instead of being checked.
            if (email.Length > 0)
            {
                if (!email.Contains('@') || email.Length > 500)
                {
                    return (null, "email_to must be an email address (several separated by ;), or empty to stop emailing.");
                }
                arr.Add(new JsonObject { ["type"] = "email", ["to"] = email });
            }
            if (url.Length > 0)
            {
                // Braces are removed only for the check, so text in braces does not stop the URL
                // from parsing. The stored URL keeps them.
                if (url.Length > 2000 || !Uri.TryCreate(url.Replace("{", "").Replace("}", ""), UriKind.Absolute, out var parsed) || parsed.Scheme is not ("http" or "https"))
                {
                    return (null, "url must be an http or https address, or empty to stop calling it.");
                }
                arr.Add(new JsonObject { ["type"] = "url", ["url"] = url });
            }
            // The rebuilt list must keep at least one action.
            if (arr.Count == 0)
            {
                return (null, "That would leave the alert doing nothing. To stop it for a while set enabled=false; to get rid of it use delete_analytics_alert.");
            }
            change["actions"] = arr;
        }
        return change.Count == 1
            ? (null, "Nothing to change: give at least one thing to be different.")
            : (AsParsed(change), null);
    }

    /// <summary>
    /// What an alert watches, in words a person would recognise: the counter's name, or the
    /// camera with its line, zone or whole view.
    /// </summary>
    public static string AlertAbout(JsonNode? counters, JsonObject alert)
    {
        var type = Str(alert, "type");
        var camera = Str(alert, "camera");
        var source = Str(alert, "source");
        // The counter id is looked up among counters for an occupancy alert and among traps for a
        // speed alert.
        if (type is "occupancy" or "speed")
        {
            var name = Str(Arr(counters?[type == "occupancy" ? "counters" : "traps"]).OfType<JsonObject>().FirstOrDefault(c => Str(c, "id") == Str(alert, "counter")), "name");
            return name.Length > 0 ? name : (type == "occupancy" ? "an occupancy counter that has gone" : "a speed measurement that has gone");
        }
        if (type is "line" or "tailgating")
        {
            return CameraLabel(counters, camera) + " - " + LineLabel(counters, camera, source);
        }
        if (source == "all")
        {
            return CameraLabel(counters, camera) + " - whole view";
        }
        // A source like "z3" gives zone 3. Any other text leaves number at 0, because TryParse
        // sets 0 when it fails.
        int.TryParse(source.StartsWith('z') ? source[1..] : "", System.Globalization.CultureInfo.InvariantCulture, out var number);
        var zones = Arr(Arr(counters?["cameras"]).OfType<JsonObject>().FirstOrDefault(c => Str(c, "camera") == camera)?["zones"]).OfType<JsonObject>();
        var zone = zones.FirstOrDefault(z => (int)Num(z, "number") == number);
        // A zone number no longer drawn is named as such. Number 0 reads as a zone that has gone.
        return CameraLabel(counters, camera) + " - " + (zone is not null ? ZoneName(zone) : number > 0 ? "Zone " + number + " (no longer drawn)" : "a zone that has gone");
    }

    /// <summary>
    /// A new alert built from what an agent names, with what it watches in words, or the
    /// problem that stops it.
    /// </summary>
    public static (JsonObject? Reply, string? Narration, string? Problem) NewAlert(
        JsonNode? counters, JsonNode? alerts, string name, string type, int? oid, string? camera, string? zone, string? line, string? counter,
        string? direction, string? when, double? value, int? hold, int? cooldown, string? from, string? to,
        IReadOnlyList<string>? classes, AlertActions actions)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.Length > 100)
        {
            return Miss("name is required: what the alert is called, up to 100 characters.");
        }
        if (Arr(alerts?["alerts"]).OfType<JsonObject>().Any(a => string.Equals(Str(a, "name"), name, StringComparison.CurrentCultureIgnoreCase)))
        {
            return Miss("There is already an Analytics alert called '" + name + "'. Choose another name.");
        }
        // type is lower-cased and trimmed, then checked against AlertTypes, whose order is used in
        // the message.
        type = (type ?? "").Trim().ToLowerInvariant();
        if (Array.IndexOf(AlertTypes, type) < 0)
        {
            return Miss("type must be one of: " + string.Join(", ", AlertTypes) + ".");
        }
        // Every field starts empty and is filled for the alert's type below.
        var made = new JsonObject
        {
            ["name"] = name,
            ["enabled"] = true,
            ["type"] = type,
            ["camera"] = "",
            ["source"] = "",
            ["counter"] = "",
            ["direction"] = "",
        };

        var crossing = type is "line" or "tailgating";
        var narration = "";
        (JsonObject? Reply, string? Narration, string? Problem) Miss(string error) => (null, null, error);
        if (type is "occupancy" or "speed")
        {
            var kind = type == "occupancy" ? "counters" : "traps";
            var counterWord = type == "occupancy" ? "occupancy counter" : "speed measurement";
            var found = Arr(counters?[kind]).OfType<JsonObject>().ToList();
            var wanted = (counter ?? "").Trim();
            // When no counter is named and exactly one exists, it is used. Otherwise the counter
            // is matched by name regardless of case.
            var picked = wanted.Length == 0 && found.Count == 1 ? found[0] : found.FirstOrDefault(c => string.Equals(Str(c, "name"), wanted, StringComparison.CurrentCultureIgnoreCase));
            if (picked is null)
            {
                return Miss(found.Count == 0
                    ? "There is no " + counterWord + " on this server yet." + (type == "occupancy" ? " Make one with create_analytics_counter first." : " Make one with create_analytics_speed_measurement first.")
                    : "counter must name the " + counterWord + ": " + string.Join(", ", found.Select(c => "'" + Str(c, "name") + "'")) + ".");
            }
            made["counter"] = Str(picked, "id");
            narration = Str(picked, "name");
        }
        else
        {
            // Every camera-based type needs the device's oid. The camera text is only used in
            // messages.
            if (oid is null)
            {
                return Miss($"device is required for a {type} alert: the camera whose {(crossing ? "line" : "zone")} it watches.");
            }
            var target = CameraByOid(counters, oid.Value);
            if (target is null)
            {
                return Miss("'" + camera + "' has no Analytics to watch: switch Analytics on for it first (Analytics > Cameras in the web UI).");
            }
            var ident = Str(target, "camera");
            made["camera"] = ident;
            if (crossing)
            {
                var lines = LinesOf(counters, ident).ToList();
                // This is the same line choice as for counters: by name or number, or the only
                // line when none is named.
                var pick = Pick(lines, line, "line", LineName, camera ?? "", out var problem);
                if (pick is null)
                {
                    return Miss(problem!);
                }
                made["source"] = Str(pick, "line");
                narration = CameraLabel(counters, ident) + " - " + LineName(pick);
            }
            else
            {
                var zones = Arr(target["zones"]).OfType<JsonObject>().ToList();
                if (zones.Count == 0)
                {
                    // With no zones drawn the alert watches the whole view.
                    if (!string.IsNullOrWhiteSpace(zone) && !zone.Trim().Equals("all", StringComparison.OrdinalIgnoreCase) && !zone.Trim().Equals("whole view", StringComparison.OrdinalIgnoreCase))
                    {
                        return Miss(camera + " has no zones drawn, so there is no zone '" + zone.Trim() + "': leave zone out to watch its whole view, or draw the zone first (Analytics > Cameras in the web UI).");
                    }
                    made["source"] = "all";
                    narration = CameraLabel(counters, ident) + " - whole view";
                }
                else
                {
                    var pick = Pick(zones, zone, "zone", ZoneName, camera ?? "", out var problem);
                    if (pick is null)
                    {
                        return Miss(problem!);
                    }
                    // The zone is stored as "z" plus its number, the form AlertAbout reads back.
                    made["source"] = "z" + (int)Num(pick, "number");
                    narration = CameraLabel(counters, ident) + " - " + ZoneName(pick);
                }
            }
        }

        if (type == "line")
        {
            // A missing or empty direction means any.
            var way = (direction ?? "any").Trim().ToLowerInvariant() switch
            {
                "in" or "inward" => "in",
                "out" or "outward" => "out",
                "" or "any" or "either" => "any",
                _ => null,
            };
            if (way is null)
            {
                return Miss("direction must be inward (the way the line's arrow points), outward or any.");
            }
            made["direction"] = way;
        }
        // when defaults to at_least and is stored for every type, but at_most is refused for the
        // types it means nothing to.
        var whenWord = (when ?? "at_least").Trim().ToLowerInvariant().Replace("_", "").Replace(" ", "");
        if (whenWord is not ("atleast" or "atmost"))
        {
            return Miss("when must be at_least or at_most.");
        }
        if (whenWord == "atmost" && type is not ("zonecount" or "queue" or "occupancy" or "speed"))
        {
            return Miss("when=at_most means nothing for a " + type + " alert: leave it out.");
        }
        made["when"] = whenWord;
        if (crossing)
        {
            // Crossing alerts store value 0, since the crossing itself raises them.
            made["value"] = 0;
        }
        else
        {
            // A value is required for every other type. A dwell value must be at least 1 second,
            // and all values must be at most 1000000.
            if (value is null || double.IsNaN(value.Value) || value < (type == "dwell" ? 1 : 0) || value > 1000000)
            {
                return Miss(type switch
                {
                    "dwell" => "value is required: the number of seconds in the zone after which the alert is raised (1 or more).",
                    "speed" => "value is required: the speed, in the unit the server shows speeds in (" + (Str(counters, "speedunit") == "mph" ? "mph" : "km/h") + ").",
                    _ => "value is required: the count the alert is raised at.",
                });
            }
            made["value"] = type == "speed" ? Math.Round(value.Value, 1) : Math.Round(value.Value);
        }
        if (hold is < 0 or > 3600)
        {
            return Miss("hold_seconds must be 0 to 3600.");
        }
        if (cooldown is < 0 or > 86400)
        {
            return Miss("cooldown_seconds must be 0 to 86400.");
        }
        // When hold or cooldown is not given, they default to 3 and 60 seconds.
        made["hold"] = hold ?? 3;
        made["cooldown"] = cooldown ?? 60;
        var f = (from ?? "").Trim();
        var t = (to ?? "").Trim();
        // Both from and to empty means all day. If either is given, both must be HH:mm and
        // different.
        if ((f.Length > 0 || t.Length > 0) && (!IsHours(f) || !IsHours(t) || f == t))
        {
            return Miss("from and to are the hours the alert is in force, both as local HH:mm and not the same (22:00 to 06:00 runs overnight). Leave both out for all day.");
        }
        made["from"] = f;
        made["to"] = t;
        // An occupancy alert passes a null class list, so it gets empty labels. Classes given for
        // it are refused just below.
        var (chosen, labelProblem) = Classes(counters, type == "occupancy" ? null : classes);
        if (labelProblem is not null)
        {
            return Miss(labelProblem);
        }
        if (type == "occupancy" && classes is { Count: > 0 })
        {
            return Miss("classes cannot be set on an occupancy alert: the counter decides what it counts.");
        }
        made["labels"] = chosen;

        var arr = new JsonArray();
        if (actions.Notify)
        {
            arr.Add(new JsonObject { ["type"] = "notify" });
        }
        // An empty email or URL simply adds no action of that kind.
        var email = (actions.EmailTo ?? "").Trim();
        var url = (actions.Url ?? "").Trim();
        if (email.Length > 0)
        {
            if (!email.Contains('@') || email.Length > 500)
            {
                return Miss("email_to must be an email address (several separated by ;).");
            }
            arr.Add(new JsonObject { ["type"] = "email", ["to"] = email });
        }
        if (url.Length > 0)
        {
            if (url.Length > 2000 || !Uri.TryCreate(url.Replace("{", "").Replace("}", ""), UriKind.Absolute, out var parsed) || parsed.Scheme is not ("http" or "https"))
            {
                return Miss("url must be an http or https address.");
            }
            arr.Add(new JsonObject { ["type"] = "url", ["url"] = url });
        }
        // The alert must have at least one action.
        if (arr.Count == 0)
        {
            return Miss("Nothing to do: leave notify on, or give email_to or url.");
        }
        made["actions"] = arr;

        return (AsParsed(made), narration, null);
    }

    /// <summary>
    /// The sales figures an agent names, matched on name regardless of case or on id, or
    /// the only figures on the server when none are named.
    /// </summary>
    public static (JsonObject? Set, string? Problem) FindSales(JsonNode? list, string name)
    {
        var sets = Arr(list?["sets"]).OfType<JsonObject>().ToList();
        var wanted = (name ?? "").Trim();
        // The list of names is built first so that both problem messages can offer it.
        var named = string.Join(", ", sets.Select(s => "'" + Str(s, "name") + "'"));
        if (sets.Count == 0)
        {
            return (null, "No sales figures are kept on this server. They are added under Analytics > Sales in the web UI (typed in, or imported from a till system's CSV or JSON), or with record_analytics_sales.");
        }
        if (wanted.Length == 0)
        {
            return sets.Count == 1 ? (sets[0], null) : (null, "Say which sales figures: " + named + ".");
        }
        // A name matches regardless of case. An id must match exactly.
        var found = sets.FirstOrDefault(s => string.Equals(Str(s, "name"), wanted, StringComparison.CurrentCultureIgnoreCase) || Str(s, "id") == wanted);
        return found is not null ? (found, null) : (null, $"There are no sales figures called '{wanted}'. There are: {named}.");
    }

    /// <summary>
    /// The counting lines whose crossings count as visitors for a conversion, as source
    /// ids and names, and who is counted. The lines come from <paramref name="lines"/>
    /// (comma-separated, each "camera - line" or a line name), else from the first
    /// Conversion report on a dashboard that uses these sales figures; otherwise a problem
    /// naming the lines to choose from.
    /// </summary>
    public static (List<int> LineIds, List<string> LineNames, string? Who, string? Problem) ConversionLines(JsonNode? sources, JsonNode? dashboards, string setId, string? lines, string? who)
    {
        // Every line is searchable, including lines no longer current. Only the list offered in
        // messages is limited to current lines.
        var all = Sources(sources).Where(s => Str(s, "kind") == "line").ToList();
        var person = who is null ? "" : who.Trim().ToLowerInvariant();
        // These words, like an empty who, count everyone and are stored as "".
        if (person is "all" or "everything" or "*")
        {
            person = "";
        }
        var ids = new List<int>();
        var names = new List<string>();
        var asked = (lines ?? "").Trim();
        // Choices are shown as "camera - line", the form matched first below.
        var choose = string.Join(", ", all.Where(l => Flag(l, "current")).Select(l => "'" + LineKey(l) + "'"));
        if (asked.Length > 0)
        {
            foreach (var part in asked.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The "camera - line" form is tried first and then the bare line name. Either way,
                // exactly one line must match.
                var matches = all.Where(l => string.Equals(LineKey(l), part, StringComparison.CurrentCultureIgnoreCase)).ToList();
                if (matches.Count == 0)
                {
                    matches = all.Where(l => string.Equals(LineName(l), part, StringComparison.CurrentCultureIgnoreCase)).ToList();
                }
                if (matches.Count != 1)
                {
                    // The lines gathered so far are returned together with the problem.
                    return (ids, names, person, matches.Count != 0
                        ? $"More than one line is called '{part}': say which camera's ({string.Join(", ", matches.Select(l => "'" + LineKey(l) + "'"))})."
                        : $"There is no counting line '{part}'. There are: {(choose.Length > 0 ? choose : "none - they are drawn under Analytics > Cameras in the web UI")}.");
                }
                // A line named twice is only added once.
                if (!ids.Contains((int)Num(matches[0], "id")))
                {
                    ids.Add((int)Num(matches[0], "id"));
                    names.Add(LineKey(matches[0]));
                }
            }
            // A caller that gives lines but not who gets "person".
            return (ids, names, who is null ? "person" : person, null);
        }
        // Otherwise the lines of the first Conversion report that uses these sales figures.
        var report = Arr(dashboards?["dashboards"]).OfType<JsonObject>().SelectMany(d => Arr(d["reports"]).OfType<JsonObject>())
            .FirstOrDefault(r => Str(r, "type") == "conversion" && Str(r, "sales") == setId);
        if (report is null)
        {
            return (ids, names, person, "Say which counting lines are the way in (lines): " + (choose.Length > 0 ? choose : "there are none - they are drawn under Analytics > Cameras in the web UI") + ". No Conversion report on a dashboard uses these sales figures to take them from.");
        }
        foreach (var reference in Texts(report["sources"]))
        {
            // Each reference is "cameraIdent|line key". A reference with no bar, or with the bar
            // first, is skipped.
            var bar = reference.IndexOf('|');
            if (bar <= 0)
            {
                continue;
            }
            // A reference whose camera or line no longer exists finds no line and is skipped, as
            // are repeats.
            var line = all.FirstOrDefault(l => Str(l, "cameraIdent") == reference[..bar] && Str(l, "key") == reference[(bar + 1)..]);
            if (line is not null && !ids.Contains((int)Num(line, "id")))
            {
                ids.Add((int)Num(line, "id"));
                names.Add(LineKey(line));
            }
        }
        if (ids.Count == 0)
        {
            return (ids, names, person, "The Conversion report for these sales figures has no counting lines that still exist. Say which lines are the way in (lines): " + choose + ".");
        }
        // When who is not given, the report's own who value is used.
        return (ids, names, who is null ? Str(report, "who") : person, null);

        static string LineKey(JsonObject l) => Str(l, "camera") + " - " + LineName(l);
    }

    /// <summary>
    /// The conversion reply in words: the visitors counted, the sales amount, the
    /// transactions, the sales per visitor and the conversion rate, each left null where the
    /// figures do not give it, then the same per hour or per day.
    /// </summary>
    public static JsonObject Conversion(JsonNode? reply, Func<long, string> time)
    {
        var o = reply as JsonObject;
        var amount = Optional(o?["amount"]);
        var txns = Optional(o?["transactions"]);
        var perVisitor = Optional(o?["perVisitor"]);
        var rate = Optional(o?["rate"]);
        var result = new JsonObject
        {
            ["sales_figures"] = Str(o, "name"),
            ["currency"] = Str(o, "unit"),
            ["visitors"] = Point(Optional(o?["visitors"]) ?? 0, 0),
            ["sales_amount"] = Point(amount, 2),
            ["transactions"] = Point(txns, 0),
            ["sales_per_visitor"] = Point(perVisitor, 2),
            ["conversion_rate_percent"] = Point(rate is null ? null : rate * 100, 1),
        };
        var points = new JsonArray();
        foreach (var node in Arr(o?["points"]))
        {
            // Each point is [time, visitors, amount, transactions]. Shorter points are skipped.
            if (node is not JsonArray p || p.Count < 4)
            {
                continue;
            }
            var visitors = Value(p[1]);
            var transactions = Optional(p[3]);
            points.Add(new JsonObject
            {
                ["from"] = time((long)Value(p[0])),
                ["visitors"] = Math.Round(visitors),
                ["sales_amount"] = Point(Optional(p[2]), 2),
                ["transactions"] = Point(transactions, 0),
                ["conversion_rate_percent"] = transactions.HasValue && visitors > 0 ? (JsonNode)Math.Round(transactions.Value / visitors * 100, 1) : null,
            });
        }
        // Any step other than "hour" is labelled by_day.
        result[Str(o, "step") == "hour" ? "by_hour" : "by_day"] = points;
        return result;

        // Non-numeric values and NaN become null, so the figure is shown as null rather than 0.
        static double? Optional(JsonNode? node) =>
            node is JsonValue v && v.TryGetValue<double>(out var d) && !double.IsNaN(d) ? d : null;

        static JsonNode? Point(double? v, int digits) =>
            v.HasValue ? JsonValue.Create(Math.Round(v.Value, digits)) : null;
    }

    /// <summary>
    /// The server's error codes in words an agent and a person can act on.
    /// </summary>
    public static string Problem(string error) => error.ToLowerInvariant() switch
    {
        "unknown sales" => "Those sales figures are no longer on the server.",
        "subscriptionrequired" => "Analytics needs a Standard or Professional subscription on this Agent DVR server.",
        "adminonly" => "Analytics is for admin users only, and this connection is not one.",
        "invalid" => "The server would not store that: something in it is not usable.",
        "invalid lines" => "The server would not store that: one of the lines is not usable.",
        "unknown counter" => "That occupancy counter or speed measurement is no longer on the server.",
        "unknown alert" => "That alert is no longer on the server.",
        "toomany" => "The server already holds as many of those as it keeps (50 counters, 50 speed measurements, 100 alerts): one has to be deleted first.",
        "conflict" => "Someone else saved a change at the same moment. Try once more.",
        "notsaved" or "toolarge" => "The server could not save it (" + error + ").",
        _ => "The server could not read its Analytics: " + error,
    };

    /// <summary>
    /// The first camera with that oid is returned. A camera without an oid reads as 0.
    /// </summary>
    private static JsonObject? CameraByOid(JsonNode? counters, int oid) =>
        Arr(counters?["cameras"]).OfType<JsonObject>().FirstOrDefault(c => (int)Num(c, "oid") == oid);

    private static IEnumerable<JsonObject> LinesOf(JsonNode? counters, string ident) =>
        Arr(counters?["lines"]).OfType<JsonObject>().Where(l => Str(l, "camera") == ident)
            .OrderBy(l => Num(l, "number"));

    /// <summary>
    /// When the camera entry has no name, the name on its first line is tried, then the text "a
    /// camera that has gone".
    /// </summary>
    private static string CameraLabel(JsonNode? counters, string ident)
    {
        var named = Str(Arr(counters?["cameras"]).OfType<JsonObject>().FirstOrDefault(c => Str(c, "camera") == ident), "cameraName");
        if (named.Length == 0)
        {
            named = Str(LinesOf(counters, ident).FirstOrDefault(), "cameraName");
        }
        return named.Length > 0 ? named : "a camera that has gone";
    }

    private static string LineLabel(JsonNode? counters, string ident, string key)
    {
        // The line is matched on camera ident and line key.
        var line = LinesOf(counters, ident).FirstOrDefault(l => Str(l, "line") == key);
        return line is null ? "a line that has gone" : LineName(line);
    }

    /// <summary>
    /// Pick one line or zone out of what there is, by its name regardless of case or by its
    /// number (with or without the kind in front). With no reference the only one is taken;
    /// otherwise null with the problem.
    /// </summary>
    private static JsonObject? Pick(List<JsonObject> among, string? reference, string kind, Func<JsonObject, string> nameOf, string camera, out string? problem)
    {
        problem = null;
        var wanted = (reference ?? "").Trim();
        // The names on offer are joined in list order for both messages below.
        var available = string.Join(", ", among.Select(x => "'" + nameOf(x) + "'"));
        if (among.Count == 0)
        {
            problem = camera + " has no " + kind + "s drawn: they are drawn under Analytics > Cameras in the web UI.";
            return null;
        }
        // With no reference, the only candidate is taken. With several, the message asks which
        // one.
        if (wanted.Length == 0)
        {
            if (among.Count == 1)
            {
                return among[0];
            }
            problem = $"Say which {kind} on {camera}: {available}.";
            return null;
        }
        // Name matches are tried before numbers, so a line named "2" is found before line number
        // 2.
        var byName = among.FirstOrDefault(x => string.Equals(nameOf(x), wanted, StringComparison.CurrentCultureIgnoreCase));
        if (byName is not null)
        {
            return byName;
        }
        if (int.TryParse(wanted.StartsWith(kind, StringComparison.OrdinalIgnoreCase) ? wanted[kind.Length..].Trim() : wanted, System.Globalization.CultureInfo.InvariantCulture, out var number))
        {
            var byNumber = among.FirstOrDefault(x => (int)Num(x, "number") == number);
            if (byNumber is not null)
            {
                return byNumber;
            }
        }
        problem = $"{camera} has no {kind} '{wanted}'. It has: {available}.";
        return null;
    }

    /// <summary>
    /// Class names are trimmed and lower-cased. Blanks and repeats are skipped.
    /// </summary>
    private static (JsonArray Chosen, string? Problem) Classes(JsonNode? counters, IReadOnlyList<string>? classes)
    {
        var chosen = new JsonArray();
        var kinds = Texts(counters?["classes"]);
        var seen = new HashSet<string>();
        foreach (var asked in classes ?? Array.Empty<string>())
        {
            var kind = (asked ?? "").Trim().ToLowerInvariant();
            if (kind.Length == 0 || !seen.Add(kind))
            {
                continue;
            }
            // When the server lists no classes, any class is accepted.
            if (kinds.Count > 0 && !kinds.Contains(kind))
            {
                // The first unknown class stops the check and is reported along with the classes
                // the server counts.
                return (chosen, $"'{kind}' is not a class this server counts. It counts: {string.Join(", ", kinds)}.");
            }
            chosen.Add(kind);
        }
        return (chosen, null);
    }

    /// <summary>
    /// Exactly five characters in hh:mm form with hours 00 to 23. "5:00" is refused for its length,
    /// and "24:00" for its hours.
    /// </summary>
    private static bool IsHours(string text) =>
        text.Length == 5 && TimeSpan.TryParseExact(text, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture, out var t) && t.TotalHours < 24;

    /// <summary>
    /// Only non-empty strings are kept, so numbers or nulls in the array are dropped.
    /// </summary>
    private static List<string> Texts(JsonNode? node) => Arr(node).Select(l => l is JsonValue v && v.TryGetValue<string>(out var t) ? t ?? "" : "").Where(t => t.Length > 0).ToList();

    /// <summary>
    /// Anything that is not an array reads as the shared empty None array.
    /// </summary>
    private static JsonArray Arr(JsonNode? node) => node as JsonArray ?? None;

    private static IEnumerable<JsonObject> Sources(JsonNode? sources) =>
        Arr(sources?["sources"]).OfType<JsonObject>();

    /// <summary>
    /// cameraOid narrows to one camera, and the cameras are ordered by name regardless of case.
    /// </summary>
    private static IEnumerable<JsonObject> Cameras(JsonNode? sources, int? cameraOid) =>
        Sources(sources)
            .Where(s => Str(s, "kind") == "camera" && (!cameraOid.HasValue || (int)Num(s, "oid") == cameraOid.Value))
            .OrderBy(s => Str(s, "camera"), StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// An unnamed line is called "Line" plus its number.
    /// </summary>
    private static string LineName(JsonObject line) =>
        Str(line, "name").Length > 0
            ? Str(line, "name")
            : "Line " + ((int)Num(line, "number")).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// An unnamed zone is called "Zone" plus its number, or "Whole frame" when the number is 0 or
    /// missing.
    /// </summary>
    private static string ZoneName(JsonObject zone) =>
        Str(zone, "name").Length > 0
            ? Str(zone, "name")
            : Num(zone, "number") > 0
                ? "Zone " + ((int)Num(zone, "number")).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "Whole frame";

    private static string Str(JsonNode? node, string name)
    {
        try
        {
            // TryGetValue<string> fails for numbers and booleans, so those read as "", and any
            // exception also reads as "".
            return node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A missing node or field reads as 0 through Value.
    /// </summary>
    private static double Num(JsonNode? node, string name) =>
        node is JsonObject o ? Value(o[name]) : 0;

    private static double Value(JsonNode? node)
    {
        try
        {
            // NaN, infinity, non-numbers and any exception all become 0, so callers can add and
            // compare without checks.
            return node is JsonValue v && v.TryGetValue<double>(out var d) && !double.IsNaN(d) && !double.IsInfinity(d) ? d : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static bool Flag(JsonNode? node, string name)
    {
        try
        {
            // Only a JSON true counts. The string "true", a number or a missing field all read
            // false.
            return node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// These types are accepted by NewAlert, listed in this order in its message.
    /// </summary>
    private static readonly string[] AlertTypes = ["zonecount", "queue", "dwell", "line", "tailgating", "occupancy", "speed"];

    /// <summary>
    /// One line of an occupancy counter: the camera's device id and name, the line, and
    /// whether inward crossings count as coming in.
    /// </summary>
    public sealed record CounterLine(int Oid, string Camera, string Line, bool Inward);

    /// <summary>
    /// A change to what an alert does: each part left null stays as it is.
    /// </summary>
    public sealed record AlertActionChange(bool? Notify, string? EmailTo, string? Url);

    /// <summary>What a new alert does when it is raised.</summary>
    public sealed record AlertActions(bool Notify, string? EmailTo, string? Url);

    /// <summary>
    /// This shared empty array is what Arr returns for every missing array, and the code here only
    /// reads from it.
    /// </summary>
    private static readonly JsonArray None = new();
}
