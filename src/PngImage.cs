/*
 * Encodes an interleaved 8-bit RGB buffer as a PNG byte array: signature, an IHDR chunk with size
 * and format, one IDAT chunk holding the zlib-wrapped rows, then an empty IEND. Rows get a zero
 * filter byte, are compressed through DeflateStream inside a hand-built zlib header and Adler-32
 * trailer, and each chunk is framed by WriteChunk with its length and CRC-32. Bad input returns
 * null, while an image too large for one buffer throws.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ByRhinoView.Export
{
  // Minimal 8-bit RGB PNG encoder: IHDR, a single IDAT, IEND.
  internal static class PngImage
  {
    private static readonly byte[] Signature =
      { 137, 80, 78, 71, 13, 10, 26, 10 };

    public static byte[] Encode(byte[] rgb, int width, int height)
    {
      if (rgb == null || width <= 0 || height <= 0) return null;
      // The product is taken as long so a large width times height cannot wrap to a small or
      // negative count and let a short buffer pass; extra trailing bytes are allowed and ignored.
      if (rgb.Length < (long)width * height * 3) return null;

      using (var png = new MemoryStream())
      {
        png.Write(Signature, 0, Signature.Length);

        var ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, width);
        WriteBigEndian(ihdr, 4, height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 2; // colour type: truecolour
        ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
        WriteChunk(png, "IHDR", ihdr);

        WriteChunk(png, "IDAT", Deflate(Filter(rgb, width, height)));
        WriteChunk(png, "IEND", new byte[0]);
        return png.ToArray();
      }
    }

    // Filter type None (0) on every row: a zero byte followed by the row's pixels.
    private static byte[] Filter(byte[] rgb, int width, int height)
    {
      int row = width * 3;
      // Each row costs one filter byte plus three per pixel, so a 1000 by 1000 image needs 1000 ×
      // 3001 = 3,001,000 bytes; totals past int.MaxValue are refused before allocating.
      if ((long)height * (row + 1) > int.MaxValue)
        throw new ArgumentOutOfRangeException(nameof(width), "image too large to encode");
      var raw = new byte[height * (row + 1)];
      for (int y = 0; y < height; y++)
      {
        raw[y * (row + 1)] = 0;
        Buffer.BlockCopy(rgb, y * row, raw, y * (row + 1) + 1, row);
      }
      return raw;
    }

    // zlib stream: 2-byte header (CM=8, CINFO=7, FLEVEL=0) + deflate data +
    // 4-byte big-endian Adler-32 of the uncompressed bytes.
    private static byte[] Deflate(byte[] raw)
    {
      using (var stream = new MemoryStream())
      {
        // 0x7801 is 30721 = 31 × 991, which satisfies zlib's rule that the two header bytes form a
        // multiple of 31.
        stream.WriteByte(0x78);
        stream.WriteByte(0x01);
        uint adler;
        // DeflateStream emits raw deflate with no zlib wrapper, so header and trailer are written
        // by hand; disposing it before the trailer flushes the final block, which would otherwise
        // land after the checksum.
        using (var deflate = new DeflateStream(stream, CompressionLevel.Optimal, leaveOpen: true))
          deflate.Write(raw, 0, raw.Length);
        adler = Adler32(raw);
        stream.WriteByte((byte)(adler >> 24));
        stream.WriteByte((byte)(adler >> 16));
        stream.WriteByte((byte)(adler >> 8));
        stream.WriteByte((byte)adler);
        return stream.ToArray();
      }
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
      var length = new byte[4];
      WriteBigEndian(length, 0, data.Length);
      output.Write(length, 0, 4);

      var body = new byte[4 + data.Length];
      for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
      Buffer.BlockCopy(data, 0, body, 4, data.Length);
      output.Write(body, 0, body.Length);

      var crc = new byte[4];
      // The CRC covers type and data but not the length field; casting the uint to int keeps its
      // bit pattern for WriteBigEndian.
      WriteBigEndian(crc, 0, (int)Crc32(body));
      output.Write(crc, 0, 4);
    }

    private static void WriteBigEndian(byte[] buffer, int offset, int value)
    {
      buffer[offset] = (byte)(value >> 24); buffer[offset + 1] = (byte)(value >> 16);
      buffer[offset + 2] = (byte)(value >> 8); buffer[offset + 3] = (byte)value;
    }

    // CRC-32 lookup table, built once.
    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
      var table = new uint[256];
      for (uint n = 0; n < 256; n++)
      {
        uint c = n;
        for (int k = 0; k < 8; k++)
          c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : c >> 1;
        table[n] = c;
      }
      return table;
    }

    private static uint Crc32(byte[] data)
    {
      uint crc = 0xFFFFFFFFU;
      foreach (var b in data)
        crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
      return crc ^ 0xFFFFFFFFU;
    }

    // Per RFC 1950: two 16-bit sums, s1 = 1 + bytes, s2 = sum of running s1, both mod 65521.
    private static uint Adler32(byte[] data)
    {
      const uint MOD = 65521;
      uint s1 = 1, s2 = 0;
      foreach (var b in data)
      {
        s1 = (s1 + b) % MOD;
        s2 = (s2 + s1) % MOD;
      }
      return (s2 << 16) | s1;
    }
  }
}
