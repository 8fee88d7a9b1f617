// Stand-in for the Agent server's HTTP API (a host program that can't be had here): its images.
// Every frame, thumbnail and sheet is a blank placeholder: a valid baseline JPEG of the asked size, all mid grey.
namespace AgentServer;

internal static class Jpeg
{
    /// <summary>A grey greyscale JPEG of w x h. Each 8x8 block is "DC unchanged, end of block": with one-code
    /// Huffman tables that is two zero bits a block, so the scan is zero bytes.</summary>
    public static byte[] Blank(int w, int h)
    {
        w = Math.Clamp(w, 8, 4096);
        h = Math.Clamp(h, 8, 4096);
        var o = new MemoryStream();
        void B(params byte[] b) => o.Write(b);

        B(0xFF, 0xD8);                                                                  // SOI
        B(0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0); // APP0 JFIF
        B(0xFF, 0xDB, 0, 67, 0); o.Write(Enumerable.Repeat((byte)1, 64).ToArray());    // DQT 0: all ones
        B(0xFF, 0xC0, 0, 11, 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 1, 1, 0x11, 0); // SOF0, one component
        foreach (var table in new byte[] { 0x00, 0x10 })                               // DHT DC0 and AC0: one 1-bit code for symbol 0
        {
            B(0xFF, 0xC4, 0, 20, table, 1); o.Write(new byte[15]); B(0);
        }
        B(0xFF, 0xDA, 0, 8, 1, 1, 0x00, 0, 63, 0);                                      // SOS
        var bits = (w + 7) / 8 * ((h + 7) / 8) * 2;
        o.Write(new byte[bits / 8]);
        if (bits % 8 != 0) B((byte)(0xFF >> (bits % 8)));                              // pad the last byte with ones
        B(0xFF, 0xD9);                                                                  // EOI
        return o.ToArray();
    }
}
