namespace RTC.Tests;

// RTCP as a remote peer sends it.
internal static class Rtcp
{
    /// <summary>
    /// Transport-wide feedback (RTPFB, FMT 15) for baseSeq onwards, referenceTime in 64 ms units:
    /// a null delta is a packet not received, a number the receive delta in 250 us units.
    /// </summary>
    public static byte[] TwccFeedback(ushort baseSeq, int referenceTime, int?[] deltas)
    {
        // The body holds the base sequence (2 bytes), the status count (2 bytes, high byte 0, so
        // at most 255), a 24-bit reference time and a feedback count of 0.
        var body = new List<byte> { (byte)(baseSeq >> 8), (byte)baseSeq, 0, (byte)deltas.Length, (byte)(referenceTime >> 16), (byte)(referenceTime >> 8), (byte)referenceTime, 0 };
        for (int i = 0; i < deltas.Length; i += 7)
        {
            // Status vector chunk of seven 2-bit symbols: 00 not received, 01 small delta, 10 large delta.
            int chunk = 0xC000;
            for (int j = 0; j < 7 && i + j < deltas.Length; j++)
                chunk |= (deltas[i + j] is int d ? d > 255 ? 2 : 1 : 0) << (12 - 2 * j);
            body.Add((byte)(chunk >> 8));
            body.Add((byte)chunk);
        }
        foreach (int d in deltas.OfType<int>())
        {
            // A large delta takes two bytes, a small one takes one byte.
            if (d > 255)
                body.Add((byte)(d >> 8));
            body.Add((byte)d);
        }
        // The packet has to end on a 32-bit boundary.
        while (body.Count % 4 != 0)
            body.Add(0);
        // The length field is the word count minus one: 3 header words + body/4 − 1.
        int words = 2 + body.Count / 4;
        // 0x8F is version 2 with FMT 15 and 205 is RTPFB, followed by sender SSRC 1 and media SSRC
        // 0.
        return [0x8F, 205, (byte)(words >> 8), (byte)words, 0, 0, 0, 1, 0, 0, 0, 0, .. body];
    }

    /// <summary>Picture loss indication (PSFB, FMT 1).</summary>
    public static byte[] Pli() => [0x81, 206, 0, 2, 0, 0, 0, 1, 0, 0, 0, 0];

    /// <summary>Full intra request (PSFB, FMT 4) with one FCI entry: media SSRC, command sequence number.</summary>
    public static byte[] Fir() => [0x84, 206, 0, 4, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0];
}
