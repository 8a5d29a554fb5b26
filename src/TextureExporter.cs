using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Render;

namespace ByRhinoView.Export
{
    /// <summary>
    /// Resolves Rhino textures to the image files the viewer can draw.
    ///
    /// The file is located on this machine; a PNG or JPEG within the size limit is handed
    /// over untouched, anything else is re-encoded and downscaled if it is too large.
    /// </summary>
    sealed class TextureExporter
    {
        readonly RhinoDoc _doc;
        readonly int _maxDimension;
        // Keyed on the resolved path. Failed encodes are cached too, so a broken file is
        // not read again for every reference to it.
        readonly Dictionary<string, Encoded> _cache = new Dictionary<string, Encoded>();

        public int ConvertedCount { get; private set; }
        public int FailedCount { get; private set; }

        public TextureExporter(RhinoDoc doc, int maxDimension)
        {
            _doc = doc;
            // Limits below 64 are raised to 64. For example, 0 becomes 64.
            _maxDimension = Math.Max(64, maxDimension);
        }

        public Encoded Resolve(Texture texture)
        {
            // The default Encoded has null Bytes, so Ok is false.
            if (texture == null) return default;

            var path = ResolvePath(texture);
            if (string.IsNullOrEmpty(path))
            {
                // Counted per reference: every object pointing at a missing file adds one.
                FailedCount++;
                return default;
            }

            // A cached failure is returned without adding to FailedCount, so each broken file is
            // counted once.
            if (_cache.TryGetValue(path, out var cached))
                return cached;

            var encoded = Encode(path);
            _cache[path] = encoded;
            if (encoded.Ok) ConvertedCount++;
            else FailedCount++;
            return encoded;
        }

        /// <summary>
        /// The stored full path is only the first of several hints: next the relative
        /// path against the document's folder, then Rhino's own file search for the
        /// path and for its bare file name. Null when nothing is found.
        /// </summary>
        string ResolvePath(Texture texture)
        {
            try
            {
                var fileReference = texture.FileReference;
                var full = fileReference?.FullPath;

                // The stored full path is tried first, and only if the file exists there.
                if (!string.IsNullOrEmpty(full) && File.Exists(full)) return full;

                var relative = fileReference?.RelativePath;
                if (!string.IsNullOrEmpty(relative))
                {
                    // A relative reference is resolved against the document's own folder.
                    var docDir = Path.GetDirectoryName(_doc.Path ?? "");
                    if (!string.IsNullOrEmpty(docDir))
                    {
                        var byPath = Path.GetFullPath(Path.Combine(docDir, relative));
                        if (File.Exists(byPath)) return byPath;
                    }
                }

                foreach (var candidate in new[] { full, relative })
                {
                    if (string.IsNullOrEmpty(candidate)) continue;

                    string found = null;
                    try { found = Rhino.Render.Utilities.FindFile(_doc, candidate, true); }
                    catch { }
                    if (!string.IsNullOrEmpty(found) && File.Exists(found)) return found;

                    var name = Path.GetFileName(candidate);
                    // Searches by bare name only when the candidate actually contains a folder
                    // part.
                    if (!string.IsNullOrEmpty(name) && name != candidate)
                    {
                        try { found = Rhino.Render.Utilities.FindFile(_doc, name, true); }
                        catch { }
                        if (!string.IsNullOrEmpty(found) && File.Exists(found)) return found;
                    }
                }

                // Used only for the log message; "(no file name)" appears when neither hint names
                // a file.
                var missing = Path.GetFileName(!string.IsNullOrEmpty(full) ? full : relative ?? "");
                RhinoApp.WriteLine("[byRhinoView] texture not found, exporting untextured: " +
                                   (!string.IsNullOrEmpty(missing) ? missing : "(no file name)"));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[byRhinoView] texture path resolve failed: " + ex.Message);
            }

            return null;
        }

        Encoded Encode(string path)
        {
            try
            {
                var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();

                // Already a web image and already small: keep the original bytes.
                if ((ext == ".png" || ext == ".jpg" || ext == ".jpeg") &&
                    new FileInfo(path).Length > 0 && !NeedsDownscale(path))
                {
                    return new Encoded { Bytes = File.ReadAllBytes(path), MimeType = ext == ".png" ? "image/png" : "image/jpeg" };
                }

                // Everything else is decoded here, including PNG or JPEG files that exceed the
                // size limit.
                using (var image = new Eto.Drawing.Bitmap(path))
                {
                    var target = image;
                    Eto.Drawing.Bitmap resized = null;
                    try
                    {
                        int w = image.Width, h = image.Height;
                        if (w > _maxDimension || h > _maxDimension)
                        {
                            double scale = (double)_maxDimension / Math.Max(w, h);
                            // Scales the longer side to _maxDimension. For example, 5000x2500 with
                            // a limit of 2048 gives 2048x1024.
                            int nw = Math.Max(1, (int)Math.Round(w * scale));
                            int nh = Math.Max(1, (int)Math.Round(h * scale));
                            resized = new Eto.Drawing.Bitmap(image, nw, nh, Eto.Drawing.ImageInterpolation.High);
                            target = resized;
                        }

                        // Keep alpha only where the source format can have it; otherwise a JPEG is smaller
                        bool hasAlpha = ext == ".png" || ext == ".tif" || ext == ".tiff" || ext == ".tga";
                        using (var ms = new MemoryStream())
                        {
                            target.Save(ms, hasAlpha ? Eto.Drawing.ImageFormat.Png : Eto.Drawing.ImageFormat.Jpeg);
                            return new Encoded { Bytes = ms.ToArray(), MimeType = hasAlpha ? "image/png" : "image/jpeg" };
                        }
                    }
                    finally { resized?.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[byRhinoView] texture encode failed for " + Path.GetFileName(path) + ": " + ex.Message);
                return default;
            }
        }

        bool NeedsDownscale(string path)
        {
            try
            {
                using (var image = new Eto.Drawing.Bitmap(path))
                    return image.Width > _maxDimension || image.Height > _maxDimension;
            }
            catch { return false; }
        }

        internal struct Encoded
        {
            public byte[] Bytes;
            public string MimeType;
            /// <summary>
            /// An empty array counts as a failure, just like null.
            /// </summary>
            public bool Ok { get { return Bytes != null && Bytes.Length > 0; } }
        }
    }
}
