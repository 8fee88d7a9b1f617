// Stand-in for the Agent server's HTTP API (a host program that can't be had here): the devices, profiles,
// alert log and recordings it keeps in memory, seeded relative to its start time so that every window
// a caller asks about ("the last 24 hours") holds something.
using System.Globalization;

namespace AgentServer;

/// <summary>A camera (ot 2) or microphone (ot 1).</summary>
internal sealed class Device(int ot, int oid, string name, int location, string groups, int width, int height)
{
    public int Ot { get; } = ot;
    public int Oid { get; } = oid;
    public string Name { get; } = name;
    public int Location { get; } = location;
    public string Groups { get; } = groups;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public bool Online { get; set; } = true;
    public bool Recording { get; set; }
    public bool Detector { get; set; } = true;
    public List<string> AiFind { get; } = [];
}

/// <summary>One AI detection on an alert.</summary>
internal sealed record Detection(string Label, bool Ignored = false, bool Vetoed = false, bool Static = false);

/// <summary>One row of the alert log.</summary>
internal sealed record Alert(int Id, int Ot, int Oid, DateTimeOffset Utc, string Reason, string Msg, string Desc,
    string Tags, bool Read, Detection[]? Ai);

/// <summary>One recording (a row of files-window).</summary>
internal sealed record Recording(int Ot, int Oid, string Fn, DateTimeOffset Start, double Duration, bool Alert, bool Ai,
    bool Timelapse, bool Archived, bool Locked, string Tags, int Motion, long Bytes, string Trigger)
{
    public long Ms => Start.ToUnixTimeMilliseconds();
    public IEnumerable<string> TagList => Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

internal static class Seed
{
    public static readonly string[] Locations = ["Front", "Back"];
    public static readonly (int Id, string Name)[] Profiles = [(0, "Home"), (1, "Away"), (2, "Night")];

    public static List<Device> Devices() =>
    [
        new(2, 1, "Front Door", 0, "doors,entrances", 1920, 1080),
        new(2, 2, "Driveway", 0, "outdoor", 2560, 1440) { Recording = true },
        new(2, 3, "Back Garden", 1, "outdoor,wildlife", 1920, 1080),
        new(2, 4, "Garage", 1, "", 1280, 720) { Online = false, Detector = false },
        new(1, 1, "Porch Mic", 0, "", 0, 0),
    ];

    /// <summary>Agent's recording name: object id, local date and time, milliseconds.</summary>
    public static string FileName(int oid, DateTimeOffset t) =>
        oid + "_" + TimeZoneInfo.ConvertTime(t, TimeZoneInfo.Local).ToString("yyyy-MM-dd_HH-mm-ss_fff", CultureInfo.InvariantCulture) + ".mp4";

    /// <summary>Two days of recordings for every camera (the Garage's stop when it was switched off, 20 h ago),
    /// and the alerts they raised, plus the microphone's sound alerts. Fixed random seed: the same every start.</summary>
    public static (List<Recording> Files, List<Alert> Alerts) History(DateTimeOffset start, IReadOnlyList<Device> devices)
    {
        var rnd = new Random(7);
        var files = new List<Recording>();
        var alerts = new List<Alert>();
        var pools = new Dictionary<int, string[]>
        {
            [1] = ["person", "person", "cat", "dog"],
            [2] = ["car", "car", "person", "truck"],
            [3] = ["fox", "cat", "bird", "person", "fox"],
            [4] = ["car", "person"],
        };

        foreach (var cam in devices.Where(d => d.Ot == 2))
        {
            var end = cam.Oid == 4 ? start.AddHours(-20) : start.AddMinutes(-5);
            for (var t = start.AddHours(-48).AddMinutes(rnd.Next(5, 40)).AddMilliseconds(rnd.Next(1000)); t < end;
                 t = t.AddMinutes(rnd.Next(30, 110)).AddSeconds(rnd.Next(60)))
            {
                var r = rnd.NextDouble();
                bool alert = r < 0.6, ai = r < 0.45;
                var label = pools[cam.Oid][rnd.Next(pools[cam.Oid].Length)];
                var tags = ai ? label : "";
                if (ai && cam.Oid == 1 && label == "person" && rnd.Next(3) == 0) tags += ",delivery";
                var duration = rnd.Next(8, 120) + rnd.Next(10) / 10.0;
                var archived = start - t > TimeSpan.FromHours(40) && rnd.Next(2) == 0;
                var trigger = ai ? "AI Detection" : alert ? "Motion Alert" : "Motion";
                files.Add(new Recording(2, cam.Oid, FileName(cam.Oid, t), t, duration, alert, ai, false, archived,
                    tags.Contains("delivery"), tags, rnd.Next(200, 6000), (long)(duration * 250_000), trigger));
                if (!alert) continue;

                Detection[]? seen = null;
                if (ai)
                {
                    var extra = cam.Oid == 2 && label != "car" && rnd.Next(2) == 0 ? new Detection("car", Static: true)   // a parked car
                              : cam.Oid == 3 && label == "fox" && rnd.Next(3) == 0 ? new Detection("dog", Vetoed: true)
                              : null;
                    seen = extra is null ? [new Detection(label)] : [new Detection(label), extra];
                }
                var at = t.AddSeconds(rnd.Next(1, 4));
                alerts.Add(new Alert(0, 2, cam.Oid, at, ai ? "AI Detection" : "Motion",
                    ai ? $"{char.ToUpperInvariant(label[0])}{label[1..]} detected at {cam.Name}" : $"Motion at {cam.Name}",
                    ai ? $"{label} ({rnd.Next(60, 99)}%) in Zone 1" : "Zone 1",
                    ai ? "motion,ai" : "motion", start - at > TimeSpan.FromHours(24), seen));
            }
        }

        // The Back Garden also keeps a timelapse every six hours.
        for (var t = start.AddHours(-47); t < start; t = t.AddHours(6))
            files.Add(new Recording(2, 3, FileName(3, t), t, 60, false, false, true, false, false, "", 0, 9_000_000, "Timelapse"));

        foreach (var mic in devices.Where(d => d.Ot == 1))
            for (var t = start.AddHours(-47).AddMinutes(rnd.Next(60)); t < start; t = t.AddMinutes(rnd.Next(180, 480)))
                alerts.Add(new Alert(0, 1, mic.Oid, t, "Sound", $"Sound detected at {mic.Name}", $"Level {rnd.Next(55, 90)} dB",
                    "sound", start - t > TimeSpan.FromHours(24), null));

        files.Sort((a, b) => a.Start.CompareTo(b.Start));
        var ordered = alerts.OrderBy(a => a.Utc).Select((a, i) => a with { Id = i + 1 }).ToList();
        return (files, ordered);
    }
}
