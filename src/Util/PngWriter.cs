/*
 * Writes an 8-bit RGB PNG with no compression: the pixel bytes go into zlib stored blocks inside a
 * single IDAT chunk, between the IHDR header and an empty IEND chunk. Each chunk carries a
 * big-endian length and a CRC-32 over its type and data. imageData is written as given, so it must
 * already be in PNG scanline form, each row a filter-type byte followed by width × 3 bytes.
 */
using System;
using System.IO;
using System.Text;

namespace Buildaria.Util;

public static class PngWriter
{
    public static void WritePng(string path, int width, int height, byte[] imageData)
    {
        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BinaryWriter writer = new BinaryWriter(fs))
        {
            writer.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }); // Signature
            // IHDR data is 13 bytes: width and height as big-endian 32-bit values, then five
            // one-byte fields.
            byte[] ihdr = new byte[13];
            WriteInt32BE(ihdr, 0, width);
            WriteInt32BE(ihdr, 4, height);
            ihdr[8] = 8;  // Bit depth
            ihdr[9] = 2;  // RGB
            ihdr[10] = 0; // Compression
            ihdr[11] = 0; // Filter
            ihdr[12] = 0; // Interlace
            WriteChunk(writer, "IHDR", ihdr);
            byte[] idatData = BuildZlib(imageData);
            WriteChunk(writer, "IDAT", idatData);
            WriteChunk(writer, "IEND", Array.Empty<byte>());
        }
    }

    /// <summary>
    /// Builds a zlib stream whose deflate data is only stored blocks, followed by the Adler-32 of
    /// the raw bytes.
    /// </summary>
    private static byte[] BuildZlib(byte[] data)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            // 0x78 selects deflate with a 32 KB window, and 0x7801 = 30721 = 31 × 991 meets zlib's
            // rule that the header pair divides by 31.
            ms.WriteByte(0x78);
            ms.WriteByte(0x01);

            int offset = 0;
            while (offset < data.Length)
            {
                // Stored-block lengths are 16-bit, so data is cut into pieces of at most 65535
                // bytes: 100000 bytes become 65535 then 34465, the second marked final.
                int blockSize = Math.Min(65535, data.Length - offset);
                bool isLast = (offset + blockSize) >= data.Length;
                // Bit 0 is the final-block flag; the zero type bits mean a stored block.
                ms.WriteByte((byte)(isLast ? 1 : 0));
                ms.WriteByte((byte)(blockSize & 0xFF));
                ms.WriteByte((byte)((blockSize >> 8) & 0xFF));
                // LEN and NLEN are little-endian, unlike the big-endian fields elsewhere, and NLEN
                // is the one's complement of LEN.
                int nlen = ~blockSize;
                ms.WriteByte((byte)(nlen & 0xFF));
                ms.WriteByte((byte)((nlen >> 8) & 0xFF));
                ms.Write(data, offset, blockSize);
                offset += blockSize;
            }

            // The zlib trailer is written big-endian.
            uint adler = Adler32(data);
            ms.WriteByte((byte)((adler >> 24) & 0xFF));
            ms.WriteByte((byte)((adler >> 16) & 0xFF));
            ms.WriteByte((byte)((adler >> 8) & 0xFF));
            ms.WriteByte((byte)(adler & 0xFF));
            return ms.ToArray();
        }
    }

    /// <summary>
    /// a is 1 plus the byte sum and b the sum of each running a, both mod 65521; the single byte 97
    /// gives a = 98, b = 98, so 0x00620062.
    /// </summary>
    private static uint Adler32(byte[] data)
    {
        const uint MOD = 65521;
        uint a = 1, b = 0;
        foreach (byte x in data)
        {
            a = (a + x) % MOD;
            b = (b + a) % MOD;
        }
        return (b << 16) | a;
    }

    /// <summary>
    /// The length counts only the data, while the CRC covers type and data but not the length.
    /// </summary>
    private static void WriteChunk(BinaryWriter writer, string type, byte[] data)
    {
        WriteInt32BE(writer, data.Length);
        byte[] typeBytes = Encoding.ASCII.GetBytes(type);
        writer.Write(typeBytes);
        writer.Write(data);
        uint crc = Crc32(typeBytes, data);
        // The cast to int keeps all 32 bits, which WriteInt32BE writes most significant byte
        // first.
        WriteInt32BE(writer, (int)crc);
    }

    private static uint Crc32(byte[] typeBytes, byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typeBytes) crc = UpdateCrc(crc, b);
        foreach (byte b in data) crc = UpdateCrc(crc, b);
        return crc ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// Standard CRC-32 step: bytes are processed least significant bit first with the reversed
    /// polynomial 0xEDB88320; Crc32 starts at all ones and inverts the result.
    /// </summary>
    private static uint UpdateCrc(uint crc, byte b)
    {
        crc ^= b;
        for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        return crc;
    }

    private static void WriteInt32BE(BinaryWriter writer, int value)
    {
        writer.Write((byte)((value >> 24) & 0xFF));
        writer.Write((byte)((value >> 16) & 0xFF));
        writer.Write((byte)((value >> 8) & 0xFF));
        writer.Write((byte)(value & 0xFF));
    }

    private static void WriteInt32BE(byte[] buffer, int offset, int value)
    {
        buffer[offset]     = (byte)((value >> 24) & 0xFF);
        buffer[offset + 1] = (byte)((value >> 16) & 0xFF);
        buffer[offset + 2] = (byte)((value >> 8) & 0xFF);
        buffer[offset + 3] = (byte)(value & 0xFF);
    }
}
