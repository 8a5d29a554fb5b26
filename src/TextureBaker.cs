using System;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Runtime.InteropWrappers;

namespace ByRhinoView.Export
{
    /// <summary>
    /// Turns Rhino's evaluable textures into PNG maps the viewer understands.
    ///
    /// A Rhino texture node only answers "what is the colour at uv?", so the same thing
    /// covers a bitmap or a procedural texture. The work has to happen on the exporting
    /// machine: the runtime viewer cannot evaluate Rhino textures at all.
    /// </summary>
    static class TextureBaker
    {
        /// <summary>Largest side of a baked map, in texels.</summary>
        const int MaxSize = 1024;

        // -------------------------------------------------------------- reading back

        sealed class Sampled
        {
            /// <summary>
            /// Width and Height are the sampled grid. Rgb holds Width*Height*3 floats, row by row
            /// from y = 0.
            /// </summary>
            public int Width, Height;
            public float[] Rgb; // RGB, 3 per texel, uv-ordered

            public float Luminance(int x, int y)
            {
                // Rec. 709 luma weights applied to the float RGB values, with no gamma step.
                var p = (y * Width + x) * 3;
                return 0.2126f * Rgb[p] + 0.7152f * Rgb[p + 1] + 0.0722f * Rgb[p + 2];
            }
        }

        /// <summary>
        /// Fast path: WriteToFloatArray2 fills RGBA floats for the whole grid and only
        /// R, G, B are kept. A short buffer or a failing call yields null, and the caller
        /// then bakes per texel.
        /// </summary>
        static Sampled ReadBulk(TextureEvaluator evaluator, int width, int height)
        {
            try
            {
                using StdVectorFloat raw = evaluator.WriteToFloatArray2(width, height);
                // Any failure here returns null, which makes the caller fall back to per-texel
                // reading.
                if (raw == null || raw.Count <= 0) return null;

                long pixels = (long)width * height;
                // The buffer must hold 4 floats per texel. For example, 1024x1024 needs 4,194,304
                // floats; anything shorter goes to the slow path.
                if (raw.Count >= pixels * 4)
                {
                    var all = raw.ToArray();
                    if (all == null || all.Length < pixels * 4) return null;

                    var outPixels = new Sampled
                    {
                        Width = width,
                        Height = height,
                        Rgb = new float[checked(width * height * 3)],
                    };
                    for (int i = 0, o = 0; i < width * height; i++, o += 4)
                    {
                        outPixels.Rgb[i * 3] = all[o];
                        outPixels.Rgb[i * 3 + 1] = all[o + 1];
                        outPixels.Rgb[i * 3 + 2] = all[o + 2];
                    }
                    return outPixels;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Correct for any evaluator; one call per texel on this thread.</summary>
        static Sampled ReadPointwise(TextureEvaluator evaluator, int width, int height)
        {
            var outPixels = new Sampled
            {
                Width = width,
                Height = height,
                Rgb = new float[checked(width * height * 3)],
            };

            // vs and vt span one texel, giving the evaluator its filter footprint.
            var vs = new Vector3d(1.0 / width, 0, 0);
            var vt = new Vector3d(0, 1.0 / height, 0);
            bool sawColor = false;

            for (int y = 0; y < height; y++)
            {
                // Texel centres, with v flipped so row 0 is the top of the image.
                double v = 1.0 - (y + 0.5) / height;
                int row = y * width * 3;

                for (int x = 0; x < width; x++)
                {
                    double u = (x + 0.5) / width;
                    Color4f c = Color4f.Black;
                    // A texel the evaluator cannot answer stays black.
                    if (evaluator.GetColor(new Point3d(u, v, 0.0), vs, vt, ref c)) sawColor = true;

                    outPixels.Rgb[row + x * 3] = c.R;
                    outPixels.Rgb[row + x * 3 + 1] = c.G;
                    outPixels.Rgb[row + x * 3 + 2] = c.B;
                }
            }

            // If not one texel answered, the result is null rather than an all-black map.
            return sawColor ? outPixels : null;
        }

        static Sampled Sample(RenderTexture texture)
        {
            if (texture == null) return null;

            TextureEvaluator evaluator = null;
            try
            {
                int w = 0, h = 0;
                try { texture.PixelSize(out w, out h, out _); } catch { }
                // A texture with no pixel size is sampled on a MaxSize grid, 1024x1024.
                if (w <= 0 || h <= 0) { w = MaxSize; h = MaxSize; } // procedural: sample on a fine grid
                if (w > MaxSize || h > MaxSize)
                {
                    // Scales the longer side down to MaxSize and keeps the aspect ratio. For
                    // example, 4096x2048 becomes 1024x512.
                    double r = (double)MaxSize / Math.Max(w, h);
                    w = Math.Max(1, (int)(w * r));
                    h = Math.Max(1, (int)(h * r));
                }

                bool imageBased = true;
                // If the query throws, the texture is treated as image-based.
                try { imageBased = texture.IsImageBased(); } catch { }

                // Image textures are evaluated without their local mapping; the map is
                // baked in its own uv space.
                evaluator = texture.CreateEvaluator(imageBased
                    ? RenderTexture.TextureEvaluatorFlags.DisableLocalMapping
                    : RenderTexture.TextureEvaluatorFlags.Normal);
                if (evaluator == null) return null;

                // Bulk reading is tried first; per-texel reading is used only when bulk returns
                // null.
                return ReadBulk(evaluator, w, h) ?? ReadPointwise(evaluator, w, h);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[byRhinoView] texture bake failed: " + ex.Message);
                return null;
            }
            finally
            {
                // The evaluator is disposed on every path, including the early null return and any
                // exception.
                evaluator?.Dispose();
            }
        }

        /// <summary>Maps a signed component in [-1, 1] to a byte.</summary>
        static byte Encode(double component)
        {
            // Maps -1 to 0, 0 to 128 and 1 to 255.
            return Quantize(component * 0.5 + 0.5);
        }

        static byte Quantize(double v)
        {
            if (v <= 0) return 0;
            if (v >= 1) return 255;
            // Rounds to the nearest byte. For example, 0.5 becomes 128.
            return (byte)(v * 255.0 + 0.5);
        }

        // -------------------------------------------------------------- written maps

        /// <summary>
        /// Bakes a height texture into a normal map PNG.
        ///
        /// <paramref name="coverage"/> is the relief coverage of the map, returned so the
        /// caller can drop a map that carries no relief.
        /// </summary>
        public static byte[] HeightToNormal(RenderTexture texture, double strength, out double coverage)
        {
            coverage = 0;
            var src = Sample(texture);
            if (src == null) return null;

            var lum = new float[src.Width * src.Height];
            for (int y = 0; y < src.Height; y++)
                for (int x = 0; x < src.Width; x++)
                    lum[y * src.Width + x] = src.Luminance(x, y);

            // The height is the luminance of each texel, so a coloured map is read through its
            // grey value.
            var rgb = HeightField.ToNormalRgb(lum, src.Width, src.Height, strength);
            if (rgb == null) return null;
            // Coverage is measured on the finished normal RGB, before PNG encoding.
            coverage = HeightField.ReliefCoverage(rgb);
            return PngImage.Encode(rgb, src.Width, src.Height);
        }

        static byte Nearest(Sampled image, int x, int y, int w, int h, double fallback)
        {
            if (image == null) return Quantize(fallback);
            // Integer nearest-neighbour scaling. For example, with a 512-wide source in a
            // 1024-wide target, x = 1023 reads from 511.
            int sx = image.Width == w ? x : Math.Min(image.Width - 1, x * image.Width / w);
            int sy = image.Height == h ? y : Math.Min(image.Height - 1, y * image.Height / h);
            return Quantize(image.Luminance(sx, sy));
        }

        /// <summary>
        /// One texture for roughness (green) and metallic (blue), at the larger of the two
        /// sizes, sampling each with nearest-neighbour. A missing map uses its constant.
        /// </summary>
        public static byte[] PackMetallicRoughness(RenderTexture roughness, double roughnessConstant,
                                                    RenderTexture metallic, double metallicConstant)
        {
            var r = roughness != null ? Sample(roughness) : null;
            var m = metallic != null ? Sample(metallic) : null;
            // With neither map sampled, nothing is written, and constants alone never produce a
            // texture.
            if (r == null && m == null) return null;

            // An absent map counts as 1x1, so the output takes the other map's size.
            int w = Math.Max(r?.Width ?? 1, m?.Width ?? 1);
            int h = Math.Max(r?.Height ?? 1, m?.Height ?? 1);
            var rgb = new byte[w * h * 3];

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int p = (y * w + x) * 3;
                    rgb[p] = 255; // glTF occlusion: 1
                    rgb[p + 1] = Nearest(r, x, y, w, h, roughnessConstant);
                    rgb[p + 2] = Nearest(m, x, y, w, h, metallicConstant);
                }
            }
            return PngImage.Encode(rgb, w, h);
        }
    }
}
