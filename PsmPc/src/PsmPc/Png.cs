/*
 * Encodes an RGBA byte array as an 8-bit RGBA PNG. Each row gets filter byte 0 and fully opaque
 * alpha, and rows are optionally flipped. The rows are zlib-compressed into one IDAT chunk between
 * IHDR and IEND. Each chunk carries a CRC-32 computed from a 256-entry table built once when the
 * type loads.
 */
using System.IO.Compression;

namespace PsmPc;

/// <summary>Just enough PNG to dump the render target for verification. Not a general encoder.</summary>
internal static class Png
{
    private static readonly uint[] crcTable = MakeCrcTable();

    private static uint[] MakeCrcTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    private static uint Crc(byte[] data, int start, int len)
    {
        uint c = 0xFFFFFFFF;
        for (int i = start; i < start + len; i++) c = crcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }

    public static byte[] Encode(byte[] rgba, int w, int h, bool flipY)
    {
        // Each row is w*4 pixel bytes plus one leading filter byte, so w=2 and h=3 gives 9*3 = 27
        // bytes.
        var raw = new byte[(w * 4 + 1) * h];
        for (int y = 0; y < h; y++)
        {
            // With flipY, source rows are read bottom-up, matching glReadPixels, which returns the
            // bottom row first.
            int sy = flipY ? h - 1 - y : y;
            raw[y * (w * 4 + 1)] = 0;
            Array.Copy(rgba, sy * w * 4, raw, y * (w * 4 + 1) + 1, w * 4);
            for (int x = 0; x < w; x++) raw[y * (w * 4 + 1) + 1 + x * 4 + 3] = 255;
        }
        byte[] z;
        using (var ms = new MemoryStream())
        {
            using (var zs = new ZLibStream(ms, CompressionLevel.Fastest, leaveOpen: true)) zs.Write(raw, 0, raw.Length);
            z = ms.ToArray();
        }

        using var o = new MemoryStream();
        o.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        WriteBE(ihdr, 0, (uint)w);
        WriteBE(ihdr, 4, (uint)h);
        // Bit depth 8 and colour type 6 (RGBA); bytes 10 to 12 stay 0 for compression, filter and
        // interlace.
        ihdr[8] = 8; ihdr[9] = 6;
        Chunk(o, "IHDR", ihdr);
        Chunk(o, "IDAT", z);
        Chunk(o, "IEND", []);
        return o.ToArray();
    }

    private static void WriteBE(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var lenb = new byte[data.Length + 8];
        WriteBE(lenb, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) lenb[4 + i] = (byte)type[i];
        Array.Copy(data, 0, lenb, 8, data.Length);
        s.Write(lenb, 0, lenb.Length);
        var crc = new byte[4];
        // The CRC covers the type and data but not the length field, so it starts at offset 4.
        WriteBE(crc, 0, Crc(lenb, 4, data.Length + 4));
        s.Write(crc, 0, 4);
    }
}
