/*
 * Converts System.Drawing colours into linear RGB factors, integer RGBA objects or lowercase hex
 * strings. SrgbToLinear expects a byte from 0 to 255.
 */
using System;
using System.Drawing;

namespace ByRhinoView.Export;

internal static class ColorUtil
{
    // sRGB → linear by standard formula
    public static double SrgbToLinear(byte channel)
    {
        var c = channel / 255.0;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Three linear colour channels plus alpha. Any negative alphaOverride means the colour's own
    /// alpha is used, scaled from 0–255 to 0–1.
    /// </summary>
    public static double[] ToLinearFactor(Color c, double alphaOverride = -1)
        => new[]
        {
            SrgbToLinear(c.R),
            SrgbToLinear(c.G),
            SrgbToLinear(c.B),
            alphaOverride >= 0 ? alphaOverride : c.A / 255.0,
        };

    public static object ToRgba255(Color c) => new { r = (int)c.R, g = (int)c.G, b = (int)c.B, a = (int)c.A };
    /// <summary>
    /// Alpha is dropped, and digits are lowercase.
    /// </summary>
    public static string ToHex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";
}
