/*
 * Turns the document's background or skylight environment into Radiance (.hdr) bytes and a
 * viewer-space rotation, returned as a Result. Resolve picks the environment, rejects projections
 * the viewer cannot show, finds the image file, then calls Produce. Produce tries these routes in
 * order: the .hdr itself, Rhino's SaveAsImage with the texture's projection temporarily switched,
 * a fresh bitmap texture, the raw .hdr at full size, and finally per-pixel evaluation. Rotation is
 * read lazily from named parameters and the texture's own rotation, then mapped into viewer
 * degrees. Most Rhino calls are wrapped so failures fall back or yield an empty Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace ByRhinoView.Export;

// Produces the HDR background embedded in the export, together with the rotation
// the viewer should apply to it.
internal sealed class EnvironmentExporter
{
    /// <summary>
    /// ToViewer computes viewer = sign × Rhino degrees + offset, so with these values Rhino 0°
    /// becomes viewer 180° and Rhino 90° becomes 270°.
    /// </summary>
    private const double ROTATION_SIGN = 1.0;
    private const double ROTATION_OFFSET = 180.0;

    /// <summary>
    /// default(Result) means nothing is embedded. Every early exit and every caught failure in
    /// Resolve returns it.
    /// </summary>
    internal struct Result
    {
        /// <summary>
        /// Set to "hdr" only when the visible background supplied the environment; left null when
        /// only the skylight environment was exported.
        /// </summary>
        public string BgType;
        public byte[] HdrBytes;
        public string HdrName;
        // Where the background's 0° bearing is, in this viewer's own terms.
        public double RotationDegrees;
        /// <summary>
        /// Needed beside RotationDegrees because 0 is itself a valid rotation; false leaves the
        /// rotation unset.
        /// </summary>
        public bool HasRotation;
        public bool HasHdr => HdrBytes != null && HdrBytes.Length != 0;
    }

    /// <summary>
    /// Returns an empty Result when the document or options are null, environments are not
    /// requested, no environment or texture exists, the projection is rejected, or Produce yields
    /// no bytes. Any exception is logged and also gives an empty Result.
    /// </summary>
    public static Result Resolve(RhinoDoc doc, ExportOptions opts)
    {
        var result = default(Result);
        if (doc == null || opts == null || !opts.IncludeEnvironment)
            return result;

        // A visible environment background wins over the skylight environment.
        RenderEnvironment bg = null;
        RenderEnvironment light = null;
        try
        {
            var rs = doc.RenderSettings;
            // The background environment is read only when the background style shows one; the
            // skylight environment is read regardless, as the fallback.
            if (rs.BackgroundStyle == BackgroundStyle.Environment)
                bg = rs.RenderEnvironment(RenderSettings.EnvironmentUsage.Background,
                                          RenderSettings.EnvironmentPurpose.Standard);
            light = rs.RenderEnvironment(RenderSettings.EnvironmentUsage.Skylighting,
                                         RenderSettings.EnvironmentPurpose.ForRendering);
        }
        catch
        {
            // Fall through with whatever we have.
        }

        // With both present the background environment is used, and BgType then marks it as
        // visible.
        var env = bg ?? light;
        if (env == null)
            return result;

        try
        {
            // The simulation supplies the projection and background-image file names used below;
            // it is disposed when Resolve returns.
            using var sim = env.SimulateEnvironment(true);

            var texture = FindTexture(env);
            if (texture == null)
                return result;

            // Refuse anything that isn't a 2:1 equirectangular map.
            if (!ProjectionIsEquirectangular(sim, texture))
                return result;

            // Null for a procedural texture or an image that cannot be located; Produce and
            // OutputName both accept null.
            var sourcePath = SourcePath(doc, sim, texture);

            // route only names the branch that produced the bytes and is printed only when
            // verbose.
            var hdrBytes = Produce(doc, env, texture, sourcePath, opts, out var route);
            if (hdrBytes == null || hdrBytes.Length == 0)
                return result;

            result.HdrBytes = hdrBytes;
            result.HdrName = OutputName(sourcePath);

            if (bg != null)
                result.BgType = "hdr";

            // Rotation is read for lighting-only environments too.
            var rot = RotationDegrees(env, texture);
            // NaN can only come from a parameter that itself read as NaN; the rotation is then
            // reported unset.
            if (!double.IsNaN(rot))
            {
                result.RotationDegrees = rot;
                result.HasRotation = true;
            }

            // Shows the viewer angle and, through ToViewerInverse, the Rhino angle it came from:
            // viewer 270° prints as from Rhino's 90°.
            RhinoApp.WriteLine(
                $"[byRhinoView] Environment \"{result.HdrName}\" embedded " +
                $"({hdrBytes.Length / 1024.0 / 1024.0:0.0} MB, rotation " +
                (result.HasRotation ? $"{rot:0.#}° from Rhino's {ToViewerInverse(rot):0.#}°" : "unset") +
                ")" + (bg == null ? " for lighting only." : "."));

            if (Diagnostics.Verbose)
                RhinoApp.WriteLine($"[byRhinoView]   source: {sourcePath ?? "(none)"}");
            if (Diagnostics.Verbose)
                RhinoApp.WriteLine($"[byRhinoView]   route:  {route}");

            return result;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[byRhinoView] environment export failed: " + ex.Message);
            return default(Result);
        }
    }

    // ------------------------------------------------------------------ textures

    private static RenderTexture FindTexture(RenderEnvironment env)
    {
        try
        {
            // The texture is looked up in the environment's texture child slot. A child that is
            // not a RenderTexture, or a failed lookup, gives null, and Resolve then gives up.
            return env.FindChild(env.TextureChildSlotName) as RenderTexture;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when the environment uses the spherical (equirectangular) projection, or an
    /// automatic one whose image is roughly 2:1 or has no readable size.
    /// </summary>
    private static bool ProjectionIsEquirectangular(SimulatedEnvironment sim, RenderTexture texture)
    {
        // Defaulting to Automatic sends an unreadable projection to the aspect test instead of
        // rejecting it.
        var projection = SimulatedEnvironment.BackgroundProjections.Automatic;
        try { projection = sim.BackgroundProjection; }
        catch { /* treat as unknown */ }

        if (projection == SimulatedEnvironment.BackgroundProjections.Spherical)
            return true;
        if (projection != SimulatedEnvironment.BackgroundProjections.Automatic)
        {
            RhinoApp.WriteLine(
                $"[byRhinoView] environment uses {projection} projection, which the viewer cannot " +
                "show — exporting the background colour instead.");
            return false;
        }

        // Automatic — go by the image's aspect.
        var w = 0;
        var h = 0;
        try { texture.PixelSize(out w, out h, out _); }
        catch { /* procedural */ }
        // With no readable pixel size there is no aspect to judge, so the map is accepted.
        if (w <= 0 || h <= 0)
            return true;

        // The 1.8–2.2 window accepts near-2:1 images. 4096x2048 gives 2.00 and passes; 4000x2300
        // gives about 1.74 and is rejected with a note.
        var aspect = (double)w / h;
        if (aspect >= 1.8 && aspect <= 2.2)
            return true;

        RhinoApp.WriteLine(
            $"[byRhinoView] environment image is {w}x{h} ({aspect:0.00}:1), not the 2:1 of an " +
            "equirectangular map — exporting the background colour instead.");
        return false;
    }

    /// <summary>
    /// Candidate names are the texture's file name, then the simulated background image's file name
    /// and original file name. Each is tried as given, then through Rhino's file search with the
    /// full name and then the bare file name. Returns the first existing file, or null.
    /// </summary>
    private static string SourcePath(RhinoDoc doc, SimulatedEnvironment sim, RenderTexture texture)
    {
        SimulatedTexture bgImg = null;
        try { bgImg = sim.BackgroundImage; }
        catch { /* none */ }

        // SafeGet turns a throwing getter into null, so that candidate is simply skipped.
        var names = new[]
        {
            SafeGet(() => texture.Filename),
            SafeGet(() => bgImg?.Filename),
            SafeGet(() => bgImg?.OriginalFilename),
        };

        foreach (var name in names)
        {
            if (string.IsNullOrEmpty(name))
                continue;

            if (File.Exists(name))
                return name;

            // Searching by bare file name lets Rhino find a file whose recorded folder no longer
            // holds it.
            foreach (var candidate in new[] { name, Path.GetFileName(name) })
            {
                if (string.IsNullOrEmpty(candidate))
                    continue;
                string resolved = null;
                try { resolved = Rhino.Render.Utilities.FindFile(doc, candidate, true); }
                catch { /* leave null */ }
                if (!string.IsNullOrEmpty(resolved) && File.Exists(resolved))
                    return resolved;
            }
        }

        return null;
    }

    private static string SafeGet(Func<string> get)
    {
        try { return get(); }
        catch { return null; }
    }

    // ------------------------------------------------------------------ produce

    private static byte[] Produce(RhinoDoc doc, RenderEnvironment env, RenderTexture texture,
                                  string sourcePath, ExportOptions opts,
                                  out string route)
    {
        // Each successful branch overwrites route. The final route is set before Evaluate, so it
        // stands even if Evaluate returns null.
        route = "unknown";

        // Original keeps the native size; any other EnvironmentSize is used as a pixel width, as
        // TargetWidth shows.
        var original = opts.EnvironmentSize == EnvironmentSize.Original;

        // A Radiance source file is passed through untouched when asked, otherwise
        // decoded and resized.
        var isHdrFile = (Path.GetExtension(sourcePath ?? "") ?? "").ToLowerInvariant() == ".hdr" &&
                        !string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath);
        // This branch is taken only for an existing file whose extension is .hdr, compared
        // case-insensitively. If reading or decoding fails, control falls through to the later
        // routes with isHdrFile still true.
        if (isHdrFile)
        {
            byte[] raw = null;
            try { raw = File.ReadAllBytes(sourcePath); }
            catch { /* leave null */ }
            if (raw != null)
            {
                if (original)
                {
                    route = "source file, unchanged";
                    return raw;
                }
                // Resizing needs decoded pixels; a null decode moves on to Rhino's own save.
                var decoded = RadianceImage.Decode(raw);
                if (decoded != null)
                {
                    route = $"decoded {decoded.Width}x{decoded.Height} .hdr";
                    // Original has already returned above, so this is the EnvironmentSize width
                    // and half that height.
                    return decoded.ResizedTo(TargetWidth(opts, decoded.Width),
                                             TargetHeight(opts, decoded.Width, decoded.Height)).Encode();
                }
            }
        }

        // PixelSize throws for a procedural texture. The zeros left behind make Original fall back
        // to 2048x1024.
        int nativeWidth = 0, nativeHeight = 0;
        try { texture.PixelSize(out nativeWidth, out nativeHeight, out _); }
        catch { /* procedural */ }

        var width = TargetWidth(opts, nativeWidth);
        var height = TargetHeight(opts, nativeWidth, nativeHeight);

        // Second route. It returns null on any failure, including an all-blank image, which moves
        // on to reading the file.
        var nativeBytes = SaveAsEquirectangular(env, texture, width, height);
        if (nativeBytes != null)
        {
            route = "saved by Rhino as equirectangular";
            return nativeBytes;
        }

        // Third route, possible only with a source path. The image comes back at native or sampled
        // size and is resized here to width x height.
        var fromFile = ReadSourceFile(doc, sourcePath, width);
        if (fromFile != null)
        {
            route = $"read {fromFile.Width}x{fromFile.Height} through a fresh bitmap texture";
            return fromFile.ResizedTo(width, height).Encode();
        }

        // Fourth route, reached only for .hdr sources after the earlier routes failed. The file is
        // embedded at full size whatever size was requested.
        if (isHdrFile)
        {
            RhinoApp.WriteLine("[byRhinoView] could not resize the environment; embedding the original file at full size.");
            try
            {
                route = "source file, unchanged (resize failed)";
                return File.ReadAllBytes(sourcePath);
            }
            catch
            {
                // fall through to evaluation
            }
        }

        // A procedural environment has no image, so it has to be evaluated.
        RhinoApp.WriteLine(string.IsNullOrEmpty(sourcePath)
            ? "[byRhinoView] the environment is procedural, so it was rendered through its own " +
              "projection — the background may look distorted."
            : "[byRhinoView] could not read the environment image, so it was rendered through " +
              "its own projection — the background may look distorted.");
        route = "evaluated through the environment's own projection";
        // Last route. A null from Evaluate makes Resolve return an empty Result.
        return Evaluate(texture, width, height);
    }

    /// <summary>
    /// The enum's numeric value is the width in pixels. For Original it is the native width, or
    /// 2048 when unknown.
    /// </summary>
    private static int TargetWidth(ExportOptions opts, int nativeWidth)
    {
        if (opts.EnvironmentSize != EnvironmentSize.Original)
            return (int)opts.EnvironmentSize;
        return nativeWidth <= 0 ? 2048 : nativeWidth;
    }

    /// <summary>
    /// A fixed size always gives half the width, keeping 2:1. For Original it is the native height,
    /// or half of TargetWidth when unknown.
    /// </summary>
    private static int TargetHeight(ExportOptions opts, int nativeWidth, int nativeHeight)
    {
        if (opts.EnvironmentSize != EnvironmentSize.Original)
            return (int)opts.EnvironmentSize / 2;
        return nativeHeight > 0 ? nativeHeight : TargetWidth(opts, nativeWidth) / 2;
    }

    /// <summary>
    /// Asks Rhino itself to write the environment texture as a Radiance image, with its
    /// projection parameter temporarily switched and restored afterwards.
    /// </summary>
    private static byte[] SaveAsEquirectangular(RenderEnvironment env, RenderTexture texture,
                                                int width, int height)
    {
        if (texture == null)
            return null;

        // A fresh GUID name for each call; finally deletes the file whatever the outcome.
        var temp = Path.Combine(Path.GetTempPath(),
                                "byrhinoview-env-" + Guid.NewGuid().ToString("N") + ".hdr");
        // restoreKey and restoreValue record which projection parameter answered and its original
        // value. owner is non-null only while a change is open and the parameter must be restored.
        string restoreKey = null;
        object restoreValue = null;
        RenderContent owner = null;
        try
        {
            string projection = null;
            try
            {
                // The value written is the string form of the Planar projection. If it cannot be
                // obtained, no parameter is changed.
                projection = SimulatedEnvironment.StringFromProjection(
                    SimulatedEnvironment.BackgroundProjections.Planar);
            }
            catch { /* leave null */ }

            // Use whichever slot the texture actually answers to, and keep the one that did.
            string[] candidates = { "projection", "original-projection", "input-projection", "projection-in" };
            // The first name whose GetParameter gives non-null wins; later names are not read.
            foreach (var candidate in candidates)
            {
                var value = SafeParameter(texture, candidate);
                if (value != null)
                {
                    restoreKey = candidate;
                    restoreValue = value;
                    break;
                }
            }

            // If the texture already holds the Planar value (compared case-insensitively), nothing
            // is changed or restored.
            var alreadySet = restoreValue != null &&
                             projection != null &&
                             string.Equals(restoreValue.ToString(), projection,
                                           StringComparison.OrdinalIgnoreCase);

            if (restoreKey != null && !string.IsNullOrEmpty(projection) && !alreadySet)
            {
                try
                {
                    // The change is bracketed on the environment when there is one, otherwise on
                    // the texture, using the Ignore context.
                    owner = env ?? (RenderContent)texture;
                    owner.BeginChange(RenderContent.ChangeContexts.Ignore);
                    // If SetParameter refuses, the bracket is closed at once and owner cleared, so
                    // finally neither restores nor closes it again.
                    if (!texture.SetParameter(restoreKey, projection))
                    {
                        owner.EndChange();
                        owner = null;
                    }
                }
                catch
                {
                    // With owner cleared after an exception, finally neither restores the
                    // parameter nor calls EndChange.
                    owner = null;
                }
            }

            if (Diagnostics.Verbose)
                RhinoApp.WriteLine($"[byRhinoView]   texture {restoreKey ?? "projection"}: " +
                    $"{Describe(restoreValue)} -> " +
                    $"{Describe(restoreKey == null ? null : SafeParameter(texture, restoreKey))}");
            // When no projection parameter answered, the texture's parameters are dumped (verbose
            // only) to show what it does carry.
            if (restoreKey == null)
                DescribeContent(texture, "texture params");

            RhinoApp.SetCommandPrompt($"Saving environment… ({width}x{height})");
            // A false return, missing output, undecodable file or all-blank image returns null,
            // sending Produce to its next route. Success returns the bytes exactly as Rhino wrote
            // them.
            if (!texture.SaveAsImage(temp, width, height, 32))
                return null;
            if (!File.Exists(temp))
                return null;

            var bytes = File.ReadAllBytes(temp);
            var decoded = RadianceImage.Decode(bytes);
            if (decoded == null)
            {
                RhinoApp.WriteLine("[byRhinoView] Rhino did not write a readable Radiance file for the environment.");
                return null;
            }
            if (decoded.IsBlank())
            {
                RhinoApp.WriteLine("[byRhinoView] the saved environment image came back empty.");
                return null;
            }
            return bytes;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[byRhinoView] environment save failed: " + ex.Message);
            return null;
        }
        finally
        {
            // The parameter is restored before EndChange, so it returns to its original value
            // inside the same change bracket.
            if (owner != null)
            {
                try { texture.SetParameter(restoreKey, restoreValue); }
                catch { /* best effort */ }
                try { owner.EndChange(); }
                catch { /* best effort */ }

                if (Diagnostics.Verbose)
                    RhinoApp.WriteLine($"[byRhinoView]   texture {restoreKey} restored to " +
                        Describe(SafeParameter(texture, restoreKey)));
            }

            try { if (File.Exists(temp)) File.Delete(temp); }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Dumps every parameter the RenderContent's own Xml carries, so an unreadable
    /// projection can be diagnosed from the console.
    /// </summary>
    private static void DescribeContent(RenderContent content, string label)
    {
        // Only elements shaped <name type="...">text</name> are matched. The first occurrence of
        // each name is kept, values over 40 characters are cut with an ellipsis, and the list
        // prints only when verbose.
        try
        {
            var xml = content?.Xml;
            if (string.IsNullOrEmpty(xml))
                return;

            var seen = new HashSet<string>();
            var sb = new System.Text.StringBuilder();
            foreach (Match m in Regex.Matches(xml, @"<([\w-]+)\s+type=""([^""]*)""\s*>([^<]*)</\1>"))
            {
                var name = m.Groups[1].Value;
                if (!seen.Add(name))
                    continue;
                var value = m.Groups[3].Value.Trim();
                if (value.Length > 40) value = value.Substring(0, 40) + "…";
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(name).Append('=').Append(value);
            }
            if (Diagnostics.Verbose)
                RhinoApp.WriteLine($"[byRhinoView]   {label}: {sb}");
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Renders any value for the log, formatting convertible values invariantly.
    /// </summary>
    private static string Describe(object value)
    {
        // Numbers are IConvertible, so a double prints with a dot decimal separator whatever the
        // current culture.
        if (value == null) return "(null)";
        if (value is IConvertible conv)
        {
            try { return conv.ToString(CultureInfo.InvariantCulture); }
            catch { /* fall through to ToString */ }
        }
        return value.ToString();
    }

    /// <summary>
    /// An exception reads as null, the same as an absent parameter.
    /// </summary>
    private static object SafeParameter(RenderContent content, string name)
    {
        try { return content.GetParameter(name); }
        catch { return null; }
    }

    /// <summary>
    /// Gives the mode's name, or "(unreadable)" if the call throws.
    /// </summary>
    private static string SafeProjectionMode(RenderTexture texture)
    {
        try
        {
            var mode = texture.GetProjectionMode();
            return mode.ToString();
        }
        catch
        {
            return "(unreadable)";
        }
    }

    /// <summary>
    /// Gives the mode's name, or "(unreadable)" if the call throws.
    /// </summary>
    private static string SafeEnvMappingMode(RenderTexture texture)
    {
        try
        {
            var mode = texture.GetEnvironmentMappingMode();
            return mode.ToString();
        }
        catch
        {
            return "(unreadable)";
        }
    }

    /// <summary>
    /// Reads the source file through a fresh bitmap texture: at its own size when the
    /// evaluator can hand the pixels over directly, otherwise by sampling it.
    /// </summary>
    private static RadianceImage ReadSourceFile(RhinoDoc doc, string sourcePath, int targetWidth)
    {
        // Needs an existing file. The bitmap texture and evaluator made here are disposed in
        // finally on every path.
        if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            return null;

        RenderTexture texture = null;
        TextureEvaluator evaluator = null;
        try
        {
            var sim = new SimulatedTexture(doc) { Filename = sourcePath };
            texture = RenderTexture.NewBitmapTexture(sim, doc);
            if (texture == null)
                return null;

            int width = 0, height = 0;
            try { texture.PixelSize(out width, out height, out _); }
            catch { /* size unknown */ }

            evaluator = texture.CreateEvaluator(
                RenderTexture.TextureEvaluatorFlags.DisableLocalMapping);
            if (evaluator == null)
                return null;

            // First tries one float read at full native size; a null or all-blank result falls
            // back to sampling.
            if (width > 0 && height > 0)
            {
                var full = ReadFloatArray(evaluator, width, height);
                if (full != null && !full.IsBlank())
                    return full;
            }

            // Sampling is capped at the target width and is always 2:1. An 8192-wide file with
            // target 2048 is sampled at 2048x1024; an unknown size uses the target width.
            var wanted = width > 0 ? Math.Min(width, targetWidth) : targetWidth;

            RhinoApp.SetCommandPrompt($"Reading environment… ({wanted}x{wanted / 2})");
            var sampled = Sample(evaluator, wanted, wanted / 2);
            if (sampled == null || sampled.IsBlank())
                return null;

            return sampled;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[byRhinoView] environment file read failed: " + ex.Message);
            return null;
        }
        finally
        {
            evaluator?.Dispose();
            texture?.Dispose();
        }
    }

    private static RadianceImage ReadFloatArray(TextureEvaluator evaluator, int width, int height)
    {
        try
        {
            // The evaluator returns four floats per pixel. The count is computed in long, so large
            // maps do not overflow int in this check.
            var needed = (long)width * height * 4;

            using var floats = evaluator.WriteToFloatArray2(width, height);
            if (floats == null || floats.Count < needed)
                return null;

            var data = floats.ToArray();
            if (data == null || data.Length < needed)
                return null;

            var image = RadianceImage.Create(width, height);
            // Alpha, every fourth float, is dropped; RadianceImage stores three floats per pixel.
            for (var i = 0; i < width * height; i++)
            {
                image.Rgb[i * 3] = data[i * 4];
                image.Rgb[i * 3 + 1] = data[i * 4 + 1];
                image.Rgb[i * 3 + 2] = data[i * 4 + 2];
            }
            return image;
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------------ evaluate

    /// <summary>
    /// Samples the evaluator over the unit square, v running from top to bottom.
    /// </summary>
    private static RadianceImage Sample(TextureEvaluator evaluator, int width, int height)
    {
        // Pixels are sampled at their centres. For height 1024, row 0 has v ≈ 0.9995 and row 1023
        // has v ≈ 0.0005, so row 0 is the image's top.
        var image = RadianceImage.Create(width, height);
        var zero = Vector3d.Zero;

        for (var y = 0; y < height; y++)
        {
            var v = 1.0 - (y + 0.5) / height;
            var rowOffset = y * width * 3;

            for (var x = 0; x < width; x++)
            {
                var u = (x + 0.5) / width;

                var color = Color4f.Black;
                // A failed lookup leaves that pixel black instead of aborting.
                if (!evaluator.GetColor(new Point3d(u, v, 0.0), zero, zero, ref color))
                    color = Color4f.Black;

                image.Rgb[rowOffset + x * 3] = color.R;
                image.Rgb[rowOffset + x * 3 + 1] = color.G;
                image.Rgb[rowOffset + x * 3 + 2] = color.B;
            }

            // Progress is shown on rows 0, 128, 256 and so on.
            if ((y & 127) == 0)
                RhinoApp.SetCommandPrompt($"Reading environment… ({100.0 * y / height:0}%)");
        }

        return image;
    }

    /// <summary>
    /// Uses the same centre sampling as Sample, with projection changes also disabled, so the
    /// texture is read through its own projection. Returns encoded bytes, or null if anything
    /// throws.
    /// </summary>
    private static byte[] Evaluate(RenderTexture texture, int width, int height)
    {
        TextureEvaluator evaluator = null;
        try
        {
            evaluator = texture.CreateEvaluator(
                RenderTexture.TextureEvaluatorFlags.DisableLocalMapping |
                RenderTexture.TextureEvaluatorFlags.DisableProjectionChange);
            if (evaluator == null)
                return null;

            var image = RadianceImage.Create(width, height);
            var zero = Vector3d.Zero;

            for (var y = 0; y < height; y++)
            {
                var v = 1.0 - (y + 0.5) / height;
                var rowOffset = y * width * 3;
                for (var x = 0; x < width; x++)
                {
                    var u = (x + 0.5) / width;

                    var color = Color4f.Black;
                    if (!evaluator.GetColor(new Point3d(u, v, 0.0), zero, zero, ref color))
                        color = Color4f.Black;

                    image.Rgb[rowOffset + x * 3] = color.R;
                    image.Rgb[rowOffset + x * 3 + 1] = color.G;
                    image.Rgb[rowOffset + x * 3 + 2] = color.B;
                }

                if ((y & 127) == 0)
                    RhinoApp.SetCommandPrompt($"Rendering environment… ({100.0 * y / height:0}%)");
            }

            return image.Encode();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[byRhinoView] environment evaluation failed: " + ex.Message);
            return null;
        }
        finally
        {
            evaluator?.Dispose();
        }
    }

    // ------------------------------------------------------------------ rotation

    /// <summary>
    /// The first non-zero rotation found, in the viewer's degrees.
    /// </summary>
    private static double RotationDegrees(RenderEnvironment env, RenderTexture texture)
    {
        // Stops at the first non-zero candidate and converts it. A radian value of 1.5708 becomes
        // 90°, then viewer 270°. All-zero or absent candidates give ToViewer(0) = 180°, but only
        // an empty sequence prints the warning.
        var seen = false;
        foreach (var r in RotationCandidates(env, texture))
        {
            seen = true;
            if (r == 0.0)
                continue;
            return ToViewer(r);
        }
        // Nothing could be read at all: say so, and list what the environment carries.
        if (!seen)
            DescribeRotationSources(env);
        return ToViewer(0.0);
    }

    /// <summary>
    /// Every source a rotation can sit on: named parameters on the environment and the
    /// texture first, then the texture's own rotation.
    /// </summary>
    private static IEnumerable<double> RotationCandidates(RenderEnvironment env, RenderTexture texture)
    {
        // For each name the environment is asked before the texture, and every name comes before
        // GetRotation. The sequence is lazy, so later sources are read only when earlier ones were
        // zero.
        string[] names = { "rotation", "azimuth", "background-rotation", "environment-rotation" };
        foreach (var name in names)
        {
            foreach (RenderContent node in new RenderContent[] { env, texture })
            {
                if (node != null && TryParameter(node, name, out var value))
                    yield return AsDegrees(value);
            }
        }

        var rot = Vector3d.Zero;
        var rotated = true;
        // If GetRotation throws, no rotation components are yielded.
        try { rot = texture.GetRotation(); }
        catch { rotated = false; }
        if (rotated)
        {
            // Z is tried before Y and X, matching the order used for vector parameters. The
            // texture's own rotation is already in degrees.
            yield return rot.Z;
            yield return rot.Y;
            yield return rot.X;
        }
    }

    /// <summary>
    /// With the limit ±2π ≈ 6.283, 1.5708 becomes 90° and 45 stays 45°, but 5 is read as radians,
    /// about 286.5°.
    /// </summary>
    private static double AsDegrees(double raw)
    {
        // A value within ±2π is taken as radians; anything larger is already degrees.
        return Math.Abs(raw) <= 2 * Math.PI ? raw * 180.0 / Math.PI : raw;
    }

    /// <summary>
    /// Gives false only when the parameter is absent, the read throws, or the value converts to
    /// NaN; value is 0 whenever it returns false.
    /// </summary>
    private static bool TryParameter(RenderContent content, string name, out double value)
    {
        value = 0.0;
        try
        {
            var raw = content.GetParameter(name);
            if (raw == null)
                return false;

            // Vectors and points: the first non-zero of Z, Y, X.
            if (raw is Vector3d v)
            {
                value = v.Z != 0 ? v.Z : (v.Y != 0 ? v.Y : v.X);
                return true;
            }
            if (raw is Point3d p)
            {
                value = p.Z != 0 ? p.Z : (p.Y != 0 ? p.Y : p.X);
                return true;
            }
            // A comma-separated list is read from the last member backwards, stopping at
            // the first non-zero.
            if (raw is string s)
            {
                // "10,0,0" is read 0, 0, then 10, giving 10. A list with no non-zero member still
                // returns true, with value 0, which RotationDegrees skips.
                var strParts = s.Split(',');
                for (var i = strParts.Length - 1; i >= 0; i--)
                {
                    if (double.TryParse(strParts[i].Trim(), NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out var val))
                    {
                        value = val;
                        if (val != 0.0)
                            return true;
                    }
                }
                return true;
            }
            value = Convert.ToDouble(raw);
            return !double.IsNaN(value);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rhino's degrees into the viewer's, normalised to [0, 360).
    /// </summary>
    private static double ToViewer(double rhinoDegrees)
    {
        // % keeps the dividend's sign, so a negative result needs +360. Rhino -270° gives -90,
        // then 270°; Rhino 200° gives 380 % 360 = 20°.
        var viewer = (ROTATION_SIGN * rhinoDegrees + ROTATION_OFFSET) % 360.0;
        if (viewer < 0) viewer += 360.0;
        return viewer;
    }

    private static double ToViewerInverse(double viewerDegrees)
    {
        // Maps back for the log: viewer 20° gives -160, normalised to Rhino 200°.
        var rhino = (viewerDegrees - ROTATION_OFFSET) / ROTATION_SIGN % 360.0;
        if (rhino < 0) rhino += 360.0;
        return rhino;
    }

    /// <summary>
    /// The fall-back case: no rotation could be read, so warn and, when verbose, list the
    /// environment's rotation-like and non-zero numeric parameters.
    /// </summary>
    private static void DescribeRotationSources(RenderEnvironment env)
    {
        try
        {
            var xml = env.Xml;
            if (string.IsNullOrEmpty(xml))
                return;

            var keys = new System.Text.StringBuilder();
            // Only elements with numeric-looking text are matched. Names containing rot, azim or
            // angle are listed even at zero; others only when their first comma-separated value is
            // non-zero.
            foreach (Match m in Regex.Matches(xml, @"<([\w-]+)\s+type=""[^""]*""\s*>\s*([-\d.,eE]+)\s*</\1>"))
            {
                var name = m.Groups[1].Value;
                if (Regex.IsMatch(name, "rot|azim|angle", RegexOptions.IgnoreCase) ||
                    (double.TryParse(m.Groups[2].Value.Split(',')[0], NumberStyles.Float,
                                     CultureInfo.InvariantCulture, out var d) && d != 0.0))
                {
                    if (keys.Length > 0) keys.Append(", ");
                    keys.Append(name).Append('=').Append(m.Groups[2].Value);
                }
            }
            // The warning prints whenever Xml is non-empty; the parameter list prints only when
            // verbose.
            RhinoApp.WriteLine("[byRhinoView] Note: the environment's rotation could not be read, so the HDR may be turned differently than in Rhino.");
            if (Diagnostics.Verbose)
                RhinoApp.WriteLine($"[byRhinoView]     non-zero parameters: {(keys.Length > 0 ? keys.ToString() : "(none)")}");
        }
        catch
        {
            // best effort
        }
    }

    // ------------------------------------------------------------------ naming

    private static string OutputName(string sourcePath)
    {
        // A null or empty path gives no base name, so the output is environment.hdr. Otherwise
        // studio.exr, for example, becomes studio.hdr.
        string baseName = null;
        try { baseName = Path.GetFileNameWithoutExtension(sourcePath); }
        catch { /* ignore */ }
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "environment";
        return baseName + ".hdr";
    }
}
