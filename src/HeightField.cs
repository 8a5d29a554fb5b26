using System;
using Rhino.DocObjects;
using Rhino.Render;

namespace ByRhinoView.Export
{
  // Height map (grayscale relief) → tangent-space normal map, 8-bit RGB.
  internal static class HeightField
  {
    // Radii of the derivative filter, smallest first. A radius is tried only
    // while the image is large enough for it; the first result with enough
    // relief (see ReliefCoverage) wins, otherwise the last one tried is kept.
    private static readonly int[] Radii = { 1, 2, 4, 8, 16, 32, 64 };
    /// <summary>
    /// Threshold for ReliefCoverage: at least 10% of pixels must tilt visibly before a radius is
    /// accepted.
    /// </summary>
    private const double WantedCoverage = 0.10;

    public static byte[] ToNormalRgb(float[] heights, int width, int height, double strength)
    {
      if (heights == null || width <= 0 || height <= 0) return null;
      // Input shorter than width*height samples is rejected rather than read out of range.
      if (heights.Length < width * height) return null;

      byte[] best = null;
      foreach (int radius in Radii)
      {
        // Radius 1 always runs; larger radii stop once the diameter reaches the shorter side, e.g.
        // a 30-pixel side allows radius 8 (16 < 30) but not 16 (32 >= 30).
        if (radius > 1 && radius * 2 >= Math.Min(width, height)) break;
        best = Derive(heights, width, height, strength, radius);
        if (ReliefCoverage(best) >= WantedCoverage) break;
      }
      return best;
    }

    private static byte[] Derive(float[] heights, int width, int height, double strength, int radius)
    {
      var rgb = new byte[width * height * 3];
      for (int y = 0; y < height; y++)
      {
        int yUp = Wrap(y - radius, height), yDown = Wrap(y + radius, height);
        for (int x = 0; x < width; x++)
        {
          int xLeft = Wrap(x - radius, width), xRight = Wrap(x + radius, width);

          // Central difference, wrapped, so the seam of a tiling texture does
          // not read as a crack in the lit surface.
          double dHdX = (heights[y * width + xRight] - heights[y * width + xLeft]) * 0.5;
          double dHdY = (heights[yDown * width + x] - heights[yUp * width + x]) * 0.5;

          // X is negated so rising height to the right tilts the normal left; nz = 1 keeps the
          // vector pointing out of the surface before scaling.
          double nx = -dHdX * strength, ny = dHdY * strength, nz = 1.0;
          double mag = Math.Sqrt(nx * nx + ny * ny + nz * nz);
          // With nz fixed at 1 the magnitude is at least 1, so this only catches NaN-free
          // degenerate cases and keeps the division defined.
          if (mag <= 0.0) { nx = 0; ny = 0; nz = 1; mag = 1; }

          int o = (y * width + x) * 3;
          rgb[o] = Encode(nx / mag);
          rgb[o + 1] = Encode(ny / mag);
          rgb[o + 2] = Encode(nz / mag);
        }
      }
      return rgb;
    }

    // Share of pixels whose normal leans away from flat (128,128) by more than
    // a small dead zone.
    public static double ReliefCoverage(byte[] normalRgb)
    {
      if (normalRgb == null || normalRgb.Length < 3) return 0.0;
      int pixels = normalRgb.Length / 3, hit = 0;
      for (int i = 0; i < pixels; i++)
        if (Math.Abs(normalRgb[i * 3] - 128) + Math.Abs(normalRgb[i * 3 + 1] - 128) > 20) hit++;
      return (double)hit / pixels;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend; adding size maps e.g. -1 in a width of 10 to 9, the
    /// opposite edge.
    /// </summary>
    private static int Wrap(int i, int size) { int m = i % size; return m < 0 ? m + size : m; }

    // Unit component (-1..1) → 0..255 with 0.5 meaning a flat surface.
    private static byte Encode(double component)
    {
      double v = component * 0.5 + 0.5;
      if (v <= 0) return 0;
      if (v >= 1) return 255;
      // Rounds to nearest: a flat component 0 gives 0.5*255+0.5 = 128.
      return (byte)(v * 255 + 0.5);
    }
  }
}
