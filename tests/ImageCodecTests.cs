/*
 * Checks the Radiance HDR codec, including a hand-built run-length scanline. It also checks how
 * HeightField turns a height grid into normal-map RGB bytes and rejects sizes larger than its
 * input.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class ImageCodecTests
    {
        [Fact]
        public void RadianceImagesRoundTripAndReadRunLengthScanlines()
        {
            var image = RadianceImage.Create(3, 2);
            var values = new[] { 0f, 0.5f, 1f, 2f, 100f, 0.25f, 3f, 0f, 0f, 1f, 1f, 1f, 0.125f, 8f, 64f, 0f, 0f, 0f };
            values.CopyTo(image.Rgb, 0);
            var back = RadianceImage.Decode(image.Encode());
            Assert.Equal(new[] { 3, 2 }, new[] { back.Width, back.Height });
            for (int i = 0; i < values.Length; i++)
                Assert.InRange(back.Rgb[i], values[i] - values.Max(v => v) / 128, values[i] + values.Max(v => v) / 128);

            // An RLE scanline, 8 wide: red and blue as runs, green as literals, exponent 129.
            var rle = Encoding.ASCII.GetBytes("#?RADIANCE\n\n-Y 1 +X 8\n")
                .Concat(new byte[] { 2, 2, 0, 8, 128 + 8, 128, 8, 0, 16, 32, 48, 64, 80, 96, 112, 128 + 8, 64, 128 + 8, 129 }).ToArray();
            // The header gives one row 8 wide, and 2 2 0 8 opens an 8-wide RLE scanline. 136 128
            // is a run of eight 128s for red, 8 brings eight green literals, then 136 64 is blue
            // and 136 129 the exponents. Exponent 129 scales by 2^-7, so red is 1, green's last
            // pixel is 112/128 and blue is 0.5.
            var line = RadianceImage.Decode(rle);
            Assert.Equal(1.0f, line.Rgb[0]);
            Assert.Equal(112 / 128f, line.Rgb[7 * 3 + 1]);
            Assert.Equal(0.5f, line.Rgb[5 * 3 + 2]);
            // Dropping the last exponent byte leaves the scanline short, and Decode returns null.
            Assert.Null(RadianceImage.Decode(rle.Take(rle.Length - 1).ToArray()));
        }

        [Fact]
        public void ARampTiltsTheNormalsAgainstItsRise()
        {
            var ramp = new float[16 * 4];
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 16; x++) ramp[y * 16 + x] = x / 16f;

            // The last argument is the strength.
            var rgb = HeightField.ToNormalRgb(ramp, 16, 4, 16);

            // Inside the ramp the slope is 1/16 a pixel: strength 16 gives a 45° tilt to -X.
            int p = (1 * 16 + 5) * 3;
            // A normal of (-1, 0, 1)/√2 mapped through (n + 1) / 2 × 255 gives 37, 128 and 218.
            Assert.Equal(new byte[] { 37, 128, 218 }, rgb.Skip(p).Take(3));
            // At the wrapped seam the difference runs the other way.
            Assert.True(rgb[(1 * 16) * 3] > 128);
            Assert.Equal(1.0, HeightField.ReliefCoverage(rgb));
            // A height of 5 asks for 80 values from an array of 64, which gives null.
            Assert.Null(HeightField.ToNormalRgb(ramp, 16, 5, 1));
        }
    }
}
