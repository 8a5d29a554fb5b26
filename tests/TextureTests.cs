/*
 * Tests TextureExporter.Resolve on images written to temporary files. A PNG larger than the size
 * limit is expected to be scaled down and stay PNG, and a BMP is expected to come back as JPEG.
 * Both changes count towards ConvertedCount.
 */
using System;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class TextureTests
    {
        static string WriteImage(string extension, byte[] bytes)
        {
            var path = Host.TempFile(extension);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        static Texture TextureAt(string fullPath, string relativePath = null) =>
            new Texture { FileReference = FileReference.CreateFromFullAndRelativePaths(fullPath, relativePath) };

        /// <summary>A 24-bit BMP of one grey level.</summary>
        static byte[] Bmp(int width, int height)
        {
            // BMP rows are padded to a multiple of 4 bytes. A width of 8 gives 24 bytes, already
            // aligned; a width of 5 gives 15, which rounds up to 16.
            int row = (width * 3 + 3) & ~3;
            var b = new byte[54 + row * height];
            b[0] = (byte)'B'; b[1] = (byte)'M';
            // The file size goes at offset 2 and the pixel data offset (54) at offset 10. The
            // 40-byte info header begins at offset 14.
            BitConverter.GetBytes(b.Length).CopyTo(b, 2);
            BitConverter.GetBytes(54).CopyTo(b, 10);
            BitConverter.GetBytes(40).CopyTo(b, 14);
            BitConverter.GetBytes(width).CopyTo(b, 18);
            BitConverter.GetBytes(height).CopyTo(b, 22);
            // Offset 26 holds the plane count (1) and offset 28 the bits per pixel (24).
            b[26] = 1; b[28] = 24;
            for (int i = 54; i < b.Length; i++) b[i] = 128;
            return b;
        }

        /// <summary>
        /// PNG stores integers big-endian; the IHDR width and height sit at bytes 16 and 20.
        /// </summary>
        static int BigEndian(byte[] b, int offset) => b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3];

        [Fact]
        public void ImagesOverTheLimitAreDownsizedAndOtherFormatsBecomeJpeg()
        {
            // The size limit here is 100.
            var exporter = new TextureExporter(RhinoDoc.CreateHeadless(null), 100);

            var large = exporter.Resolve(TextureAt(WriteImage(".png", PngImage.Encode(new byte[300 * 150 * 3], 300, 150))));
            Assert.Equal("image/png", large.MimeType);
            // Scaling 300×150 so that the longer side fits 100 keeps the aspect ratio, giving
            // 100×50.
            Assert.Equal(new[] { 100, 50 }, new[] { BigEndian(large.Bytes, 16), BigEndian(large.Bytes, 20) });

            var bmp = exporter.Resolve(TextureAt(WriteImage(".bmp", Bmp(8, 4))));
            Assert.Equal("image/jpeg", bmp.MimeType);
            // 0xFF 0xD8 is the JPEG start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, bmp.Bytes[..2]);
            Assert.Equal(2, exporter.ConvertedCount);
        }
    }
}
