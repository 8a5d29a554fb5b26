using System;
using System.Globalization;
using System.IO.Compression;

namespace ByRhinoView.Export
{
  // A floating-point RGB image, read from and written to Radiance .hdr (RGBE).
  internal sealed class RadianceImage
  {
    public int Width { get; private set; }
    public int Height { get; private set; }
    public float[] Rgb { get; private set; } // interleaved rgb, row by row, left to right

    private RadianceImage(int width, int height, float[] rgb)
    {
      Width = width; Height = height; Rgb = rgb;
    }

    public static RadianceImage Create(int width, int height)
    {
      // width*height*3 is computed in int; Decode caps the pixel count at 200 million before
      // calling this.
      return new RadianceImage(width, height, new float[width * height * 3]);
    }

    // True when no channel of any pixel is above zero; stops at the first lit one.
    public bool IsBlank()
    {
      for (int i = 0; i < Rgb.Length; i++)
        if (Rgb[i] > 0f) return false;
      return true;
    }

    // Radiance .hdr: "#?" header lines up to a blank line, then "-Y H +X W",
    // then flat or RLE RGBE scanlines. Returns null on anything unreadable.
    public static RadianceImage Decode(byte[] bytes)
    {
      try
      {
        if (bytes == null || bytes.Length < 8) return null;
        // Magic: '#' '?'.
        if (bytes[0] != 0x23 || bytes[1] != 0x3F) return null;

        int pos = 0;
        string resolution = null;
        bool afterBlank = false;
        // The line after the first blank line is the resolution line; the
        // pixel stream starts right behind it.
        while (pos < bytes.Length)
        {
          string line = ReadLine(bytes, ref pos);
          if (line == null) return null;
          if (!afterBlank)
          {
            if (line.Length == 0) afterBlank = true;
          }
          else
          {
            resolution = line;
            break;
          }
        }
        if (resolution == null) return null;

        string[] dims = resolution.Split(new[] { ' ' },
          StringSplitOptions.RemoveEmptyEntries);
        // Only the standard top-down, left-to-right orientation is accepted.
        if (dims.Length != 4 || dims[0] != "-Y" || dims[2] != "+X") return null;
        if (!int.TryParse(dims[1], NumberStyles.Integer,
              CultureInfo.InvariantCulture, out int rows) ||
            !int.TryParse(dims[3], NumberStyles.Integer,
              CultureInfo.InvariantCulture, out int cols)) return null;
        // Pixel cap of 200 million keeps width*height*3 floats within an int-indexed array.
        if (cols <= 0 || rows <= 0 ||
            (long)cols * rows > 200_000_000L) return null;

        var image = Create(cols, rows);
        // One scanline buffer is reused for every row; ReadScanline clears it first.
        var scan = new byte[cols * 4];
        for (int y = 0; y < rows; y++)
        {
          if (!ReadScanline(bytes, ref pos, scan, cols)) return null;

          int rowStart = y * cols * 3;
          for (int x = 0; x < cols; x++)
          {
            int exp = scan[x * 4 + 3];
            // Exponent byte 0 means black regardless of the mantissas.
            if (exp == 0) continue; // true black, already zero
            // ldexp(channel, exp-(128+8)) collapsed into one multiply.
            double scale = Math.ScaleB(1.0, exp - 128 - 8);
            image.Rgb[rowStart + x * 3]     = (float)(scan[x * 4]     * scale);
            image.Rgb[rowStart + x * 3 + 1] = (float)(scan[x * 4 + 1] * scale);
            image.Rgb[rowStart + x * 3 + 2] = (float)(scan[x * 4 + 2] * scale);
          }
        }
        return image;
      }
      catch
      {
        return null;
      }
    }

    // .hdr/.rgbe is ASCII header lines; any line past 4 KB is not a header.
    private static string ReadLine(byte[] bytes, ref int pos)
    {
      var line = new System.Text.StringBuilder();
      while (pos < bytes.Length)
      {
        byte b = bytes[pos++];
        if (b == 0x0A) return line.ToString();
        // Carriage returns are dropped so CRLF headers read like LF headers.
        if (b != 0x0D) line.Append((char)b);
        // Line length is capped at 4096 characters; longer returns null and Decode fails.
        if (line.Length > 4096) return null;
      }
      return null;
    }

    // 0x02 0x02 <w hi> <w lo> marks an RLE scanline; widths of 8..32767 only.
    // Anything else is a raw scanline: w*4 bytes, no wrapper record.
    private static bool ReadScanline(byte[] bytes, ref int pos, byte[] scan, int width)
    {
      Array.Clear(scan, 0, scan.Length);
      // Width is compared against the two-byte width in the record; a mismatch falls back to a raw
      // scanline.
      if (width >= 8 && width <= 32767 && pos + 4 <= bytes.Length &&
          bytes[pos] == 0x02 && bytes[pos + 1] == 0x02 &&
          ((bytes[pos + 2] << 8) | bytes[pos + 3]) == width)
      {
        pos += 4;
        // RLE data is stored channel by channel: all R, then G, B, E, each covering the full
        // width.
        for (int channel = 0; channel < 4; channel++)
        {
          int x = 0;
          while (x < width)
          {
            if (pos >= bytes.Length) return false;
            int count = bytes[pos++];
            if (count > 128) // run: one value repeated
            {
              count -= 128;
              // A run may not extend past the scanline width; that counts as corrupt data.
              if (pos >= bytes.Length || x + count > width) return false;
              byte value = bytes[pos++];
              for (int i = 0; i < count; i++) scan[(x++) * 4 + channel] = value;
            }
            else // literal run
            {
              // A literal count of 0 would loop forever without advancing x, so it is rejected.
              if (count == 0 || pos + count > bytes.Length || x + count > width) return false;
              for (int i = 0; i < count; i++) scan[(x++) * 4 + channel] = bytes[pos++];
            }
          }
        }
        return true;
      }
      // Raw scanline: exactly width*4 bytes must remain or decoding fails.
      if (pos + width * 4 > bytes.Length) return false;
      Buffer.BlockCopy(bytes, pos, scan, 0, width * 4);
      pos += width * 4;
      return true;
    }

    // Box-filtered resample. Returns this image when the size is unchanged or invalid.
    public RadianceImage ResizedTo(int width, int height)
    {
      if (width <= 0 || height <= 0) return this;
      if (width == Width && height == Height) return this;

      var resized = Create(width, height);
      // Scale factors are source pixels per target pixel; above 1 downsamples, below 1 upsamples.
      double xScale = (double)Width / width, yScale = (double)Height / height;

      for (int dy = 0; dy < height; dy++)
      {
        // Source rows covered by this target row, at least one.
        int y0 = (int)(dy * yScale);
        // When upsampling a target cell can cover under one source pixel, so at least one is
        // taken; e.g. scale 0.5, dy 3 gives y0 1, y1 2.
        int y1 = Math.Max(y0 + 1, (int)Math.Ceiling((dy + 1) * yScale));
        if (y1 > Height) y1 = Height;

        for (int dx = 0; dx < width; dx++)
        {
          int x0 = (int)(dx * xScale);
          int x1 = Math.Max(x0 + 1, (int)Math.Ceiling((dx + 1) * xScale));
          if (x1 > Width) x1 = Width;

          // Box-filter average of HDR pixels, still in the same exposure scale.
          double sumR = 0, sumG = 0, sumB = 0;
          int count = 0;
          for (int y = y0; y < y1; y++)
          {
            int row = y * Width * 3;
            for (int x = x0; x < x1; x++)
            {
              sumR += Rgb[row + x * 3]; sumG += Rgb[row + x * 3 + 1]; sumB += Rgb[row + x * 3 + 2];
              count++;
            }
          }
          // count is always at least 1 after the Max above; the check only guards the division.
          if (count > 0)
          {
            int o = (dy * width + dx) * 3;
            resized.Rgb[o] = (float)(sumR / count);
            resized.Rgb[o + 1] = (float)(sumG / count);
            resized.Rgb[o + 2] = (float)(sumB / count);
          }
        }
      }
      return resized;
    }

    // Radiance header followed by flat (uncompressed) RGBE scanlines.
    public byte[] Encode()
    {
      var header = System.Text.Encoding.ASCII.GetBytes(
        "#?RADIANCE\nFORMAT=32-bit_rle_rgbe\nSOFTWARE=byRhinoView\n\n-Y " +
        Height + " +X " + Width + "\n");

      var scanlines = new byte[Width * Height * 4];
      // Scanlines are written flat, never RLE, even though the header names the RLE format.
      for (int p = 0; p < Width * Height; p++)
        WriteRgbe(Rgb[p * 3], Rgb[p * 3 + 1], Rgb[p * 3 + 2], scanlines, p * 4);

      var output = new byte[header.Length + scanlines.Length];
      Buffer.BlockCopy(header, 0, output, 0, header.Length);
      Buffer.BlockCopy(scanlines, 0, output, header.Length, scanlines.Length);
      return output;
    }

    // Ward's shared-exponent encoding: one byte exponent for all three channels.
    public static void WriteRgbe(float r, float g, float b, byte[] target, int offset)
    {
      r = Sane(r); g = Sane(g); b = Sane(b);
      float max = Math.Max(r, Math.Max(g, b));
      // Values below 1e-32 are stored as black (all zero), the form Decode skips.
      if (max < (float)1e-32) { target[offset] = target[offset + 1] = target[offset + 2] = target[offset + 3] = 0; return; }

      // ILogB(max)+1 puts max in [2^(e-1), 2^e); e.g. max 1.0 gives e 1 and mantissa 128.
      int exponent = Math.ILogB(max) + 1;
      if (exponent < -127) { target[offset] = target[offset + 1] = target[offset + 2] = target[offset + 3] = 0; return; }
      if (exponent > 127) exponent = 127;

      // 256/2^e maps [2^(e-1), 2^e) onto [128, 256).
      double scale = Math.ScaleB(256.0, -exponent);
      // Rounding up to 256 would overflow a byte, so the exponent moves up one and the mantissa
      // halves.
      if (max * scale >= 255.5 && exponent < 127) { exponent++; scale = Math.ScaleB(256.0, -exponent); }

      target[offset]     = Channel(r * scale);
      target[offset + 1] = Channel(g * scale);
      target[offset + 2] = Channel(b * scale);
      // Exponent is stored with a bias of 128; Decode subtracts it again.
      target[offset + 3] = (byte)(exponent + 128);
    }

    /// <summary>
    /// NaN and negative channels encode as 0, since RGBE carries no sign.
    /// </summary>
    private static float Sane(float v) { return float.IsNaN(v) || v < 0 ? 0 : v; }
    /// <summary>
    /// Values at 254.5 or above saturate to 255 instead of wrapping.
    /// </summary>
    private static byte Channel(double v) { return v >= 254.5 ? (byte)255 : (byte)(v + 0.5); }
  }
}
