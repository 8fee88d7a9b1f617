// Stand-in for SIPSorcery.Net's SDP handling (not served): reads the media sections of a remote offer,
// which is all the peer connection needs to match formats and write its answer.

namespace SIPSorcery.Net
{
    internal class SdpFormat
    {
        public int Id;
        public string Name;
        public int ClockRate;
        public int Channels = 1;
        public string Fmtp;
    }

    internal class SdpMedia
    {
        public string Kind;
        public int Port;
        public string Protocol;
        public string FormatList;
        public string Mid;
        public List<SdpFormat> Formats = new();
        /// <summary>Header extension ids by URI.</summary>
        public Dictionary<string, int> Extensions = new();
        /// <summary>The offered formats this side accepts, in the offer's order.</summary>
        public List<SdpFormat> Accepted = new();

        /// <summary>The media sections of an offer, or null when it cannot be parsed.</summary>
        public static List<SdpMedia> Parse(string sdp)
        {
            string[] lines = sdp.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || lines[0] != "v=0")
                return null;

            var media = new List<SdpMedia>();
            foreach (string line in lines)
            {
                if (line.Length < 2 || line[1] != '=')
                    return null;
                string value = line.Substring(2);
                if (line[0] == 'm')
                {
                    // m=<kind> <port> <proto> <fmt> ...
                    string[] f = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length < 4 || !int.TryParse(f[1], out int port))
                        return null;
                    var m = new SdpMedia { Kind = f[0], Port = port, Protocol = f[2], FormatList = string.Join(" ", f[3..]), Mid = media.Count.ToString() };
                    foreach (string id in f[3..])
                    {
                        if (int.TryParse(id, out int pt))
                        {
                            // Static payload types need no rtpmap (RFC 3551).
                            bool known = Enum.IsDefined(typeof(SIPSorceryMedia.Abstractions.SDPWellKnownMediaFormatsEnum), pt);
                            // Every format starts with an 8000 clock until an rtpmap line sets it,
                            // even static payload types that RFC 3551 clocks differently, such as
                            // the video ones at 90000.
                            m.Formats.Add(new SdpFormat { Id = pt, Name = known ? ((SIPSorceryMedia.Abstractions.SDPWellKnownMediaFormatsEnum)pt).ToString() : null, ClockRate = 8000 });
                        }
                    }
                    media.Add(m);
                }
                else if (line[0] == 'a' && media.Count > 0)
                {
                    SdpMedia m = media[^1];
                    int colon = value.IndexOf(':');
                    string name = colon < 0 ? value : value.Substring(0, colon);
                    string[] args = colon < 0 ? [] : value.Substring(colon + 1).Split(' ', 2);
                    SdpFormat format = args.Length > 0 && int.TryParse(args[0], out int id) ? m.Formats.Find(x => x.Id == id) : null;
                    // Only these four attributes are read. SIPSorcery's own SDP parsing also reads
                    // ICE credentials, fingerprint, setup and direction attributes, which this
                    // stub ignores.
                    switch (name)
                    {
                        case "mid" when args.Length > 0:
                            m.Mid = args[0];
                            break;
                        case "rtpmap" when format != null:
                            // a=rtpmap:<pt> <name>/<clock>[/<channels>]
                            string[] map = args.Length > 1 ? args[1].Split('/') : [];
                            if (map.Length < 2 || !int.TryParse(map[1], out format.ClockRate))
                                return null;
                            format.Name = map[0];
                            format.Channels = map.Length > 2 && int.TryParse(map[2], out int channels) ? channels : 1;
                            break;
                        case "fmtp" when format != null && args.Length > 1:
                            format.Fmtp = args[1];
                            break;
                        case "extmap" when args.Length > 1:
                            // a=extmap:<id>[/<direction>] <uri>
                            if (int.TryParse(args[0].Split('/')[0], out int extId))
                                m.Extensions[args[1].Split(' ')[0]] = extId;
                            break;
                    }
                }
            }
            return media.Count > 0 ? media : null;
        }
    }
}
