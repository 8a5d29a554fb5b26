/*
 * Exports the active Rhino document to byRhinoView, either as a raw .rhv buffer or wrapped in an
 * HTML package, depending on which file type the user picked. WriteFile loads the stored export
 * options and overrides them with this call's choices. When input is allowed it shows the options
 * dialog, then collects the scene into a GLB builder and wraps the GLB bytes into an .rhv buffer.
 * It writes that buffer directly or through the HTML package writer. On success, Report prints a
 * size summary and warnings to the command line. On cancel or failure, a partly written file is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace ByRhinoView.Export;

/// <summary>
/// byRhinoView file export: writes the active document either as a
/// <c>.rhv</c> session or as a self-contained HTML package.
/// </summary>
public class ByRhinoViewExportPlugIn : FileExportPlugIn
{
    /// <summary>
    /// These indices must match the order of the AddFileTypes calls, since WriteFile receives the
    /// chosen position in that list as its index.
    /// </summary>
    private const int TYPE_RHV = 0;
    private const int TYPE_HTML = 1;

    /// <summary>The loaded instance.</summary>
    public static ByRhinoViewExportPlugIn Instance { get; private set; }

    public ByRhinoViewExportPlugIn()
    {
        // The static accessor only becomes non-null once the plug-in has been constructed.
        Instance = this;
    }

    /// <summary>
    /// Formats the assembly version with three components, e.g. 1.4.2. It falls back to "0.0.0"
    /// when the assembly has no version.
    /// </summary>
    private static string PluginVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The registration order fixes the index values: .rhv is 0 and .html is 1.
    /// </summary>
    protected override FileTypeList AddFileTypes(FileWriteOptions options)
    {
        var list = new FileTypeList();
        list.AddFileType("byRhinoView session (*.rhv)", "rhv");
        list.AddFileType("byRhinoView HTML package (*.html)", "html");
        return list;
    }

    protected override WriteFileResult WriteFile(string filename, int index, RhinoDoc doc,
        FileWriteOptions options)
    {
        if (doc is null) return WriteFileResult.Failure;

        // Stored settings give the defaults, but selection scope and container type always come
        // from this export call.
        var opts = ExportOptions.Load(Settings);
        opts.SelectedOnly = options.WriteSelectedObjectsOnly;
        opts.HtmlPackage = index == TYPE_HTML;

        // A missing viewer shell is logged. An unattended export stops with Failure here, but an
        // interactive one still proceeds to the dialog.
        if (opts.HtmlPackage && HtmlPackageWriter.FindShell() is null)
        {
            RhinoApp.WriteLine("[byRhinoView] viewer-shell.html not found next to the plugin.");
            if (options.SuppressDialogBoxes || options.SuppressAllInput)
                return WriteFileResult.Failure;
        }

        // The dialog appears only when both dialogs and input are allowed. Settings are saved only
        // after the user confirms, so Cancel leaves the stored options untouched.
        if (!options.SuppressDialogBoxes && !options.SuppressAllInput)
        {
            if (!opts.ShowDialog()) return WriteFileResult.Cancel;
            opts.Save(Settings);
            if (opts.HtmlPackage)
                ShellUpdater.CheckAndOfferUpdate(opts, Settings);
        }

        // Timing starts after the dialog, so the reported duration covers only collection,
        // building and writing.
        var stopwatch = Stopwatch.StartNew();
        // Set once the file itself is written; a file already at the path is kept until then.
        bool writing = false;
        try
        {
            RhinoApp.SetCommandPrompt("Exporting byRhinoView session… (Esc to cancel)");

            var glb = new GlbBuilder(opts.Quantize);
            var scene = new SceneCollector(doc, glb, opts);
            // The progress fraction is scaled to a whole percentage, e.g. 0.42 shows as "(42%)".
            scene.Collect((message, fraction) =>
            {
                RhinoApp.SetCommandPrompt($"{message}  ({fraction * 100:0}%)");
            });

            var glbBytes = glb.Build($"byRhinoView Rhino export {PluginVersion}");
            var rhv = RhvWriter.BuildBuffer(glbBytes, scene, doc, PluginVersion, opts);

            // Only from here on can a failure leave a damaged file at the path. Any earlier
            // exception returns without deleting anything.
            writing = true;
            if (opts.HtmlPackage)
            {
                RhinoApp.SetCommandPrompt(!string.IsNullOrEmpty(opts.Password)
                    ? "Encrypting and building HTML package…"
                    : "Building HTML package…");
                // The title is the file name without folder or extension, e.g. "house" for an
                // output path ending in house.html.
                var title = Path.GetFileNameWithoutExtension(filename);
                HtmlPackageWriter.Write(filename, rhv, title, opts);
            }
            else
            {
                File.WriteAllBytes(filename, rhv);
            }

            Report(filename, scene, glb, glbBytes.Length, stopwatch.Elapsed, opts);
            return WriteFileResult.Success;
        }
        catch (OperationCanceledException)
        {
            RhinoApp.WriteLine("[byRhinoView] Export cancelled.");
            // Cancellation is reported as Cancel rather than Failure. The cleanup matches the
            // generic error path.
            if (writing) TryDeletePartial(filename);
            return WriteFileResult.Cancel;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[byRhinoView] Export failed: " + ex.Message);
            // A null stack trace prints as an empty line rather than throwing inside the handler.
            RhinoApp.WriteLine(ex.StackTrace ?? string.Empty);
            if (writing) TryDeletePartial(filename);
            return WriteFileResult.Failure;
        }
        finally
        {
            // Runs on every path, including success, cancel and failure, so the progress text
            // never stays on the prompt.
            RhinoApp.SetCommandPrompt(string.Empty);
        }
    }

    /// <summary>
    /// Writes a headline with file size, container type and elapsed time. Indented detail lines
    /// follow, then Note lines only for counters above zero. Material channel dumps appear only in
    /// verbose mode.
    /// </summary>
    private static void Report(string filename, SceneCollector scene, GlbBuilder glb,
        int glbBytes, TimeSpan elapsed, ExportOptions opts)
    {
        long fileBytes = 0;
        try
        {
            fileBytes = new FileInfo(filename).Length;
        }
        catch
        {
            // Reported size is cosmetic.
        }

        // The label shows the HTML package as "encrypted" only when a non-empty password was set.
        var container = opts.HtmlPackage
            ? !string.IsNullOrEmpty(opts.Password) ? "encrypted HTML package" : "HTML package"
            : ".rhv";

        RhinoApp.WriteLine(
            $"[byRhinoView] {Path.GetFileName(filename)} — {Mb(fileBytes)} {container} in {elapsed.TotalSeconds:0.0}s");
        Detail($"{scene.MeshedObjectCount:N0} objects, {scene.CurveCount:N0} curves, " +
               $"{scene.ParsedLayers.Count:N0} layers, {scene.ParsedAnnotations.Count:N0} annotations");
        Detail($"GLB {Mb(glbBytes)}: {glb.MeshCount:N0} meshes, {glb.NodeCount:N0} nodes" +
               (opts.Quantize ? ", quantized" : string.Empty));

        if (scene.EdgeObjectCount > 0)
        {
            // The 100L multiplier keeps the product in 64-bit range before dividing, and the
            // result truncates. For example, 949 of 1000 triangles gives 94, which adds the
            // suffix. 950 of 1000 gives 95, which does not.
            var coverage = scene.TrianglesTotal > 0
                ? (int)(100L * scene.TrianglesWithEdges / scene.TrianglesTotal)
                : 0;
            Detail($"edges: {scene.EdgeObjectCount:N0} objects, {scene.EdgePointCount:N0} points, " +
                   $"{coverage}% of triangles covered" +
                   (coverage >= 95 ? string.Empty
                       : " — the viewer extracts the rest on load"));
        }

        var pieces = new List<string>();
        if (glb.TextureCount > 0)
            pieces.Add($"{glb.TextureCount:N0} embedded ({Mb(glb.EmbeddedImageBytes)})");
        // The average relief is the relief total divided by the converted map count, shown as a
        // percentage. For example, a total of 1.5 over 2 maps prints "75%". The count check above
        // keeps the divisor non-zero.
        if (scene.HeightMapsConverted > 0)
            pieces.Add($"{scene.HeightMapsConverted:N0} height map(s) baked to normals, " +
                       $"relief on {100.0 * scene.HeightMapReliefTotal / scene.HeightMapsConverted:0.#}%");
        if (scene.PackedTexturesBuilt > 0)
            pieces.Add($"{scene.PackedTexturesBuilt:N0} roughness/metallic packed");
        if (pieces.Count > 0)
            Detail("textures: " + string.Join(", ", pieces));

        if (scene.ModifiedObjectCount > 0)
        {
            Detail($"{scene.ModifiedObjectCount:N0} object(s) meshed through their mesh modifiers " +
                   "(edge softening, shut lining, thickening, curve piping, displacement)");
            foreach (var line in scene.ModifierDetails)
                RhinoApp.WriteLine("[byRhinoView]     " + line);
        }
        if (scene.MergedFaceMeshCount > 0)
            Detail($"merged {scene.MergedFaceMeshCount:N0} per-face mesh(es) into their parents");
        if (scene.ObjectsWithoutMaterial > 0)
            Note($"{scene.ObjectsWithoutMaterial:N0} object(s) had no material and fell back to their " +
                 "display colour, so those read as layer colours rather than the Rendered viewport.");
        if (scene.FlatReflectionMaterialCount > 0)
            Note($"{scene.FlatReflectionMaterialCount:N0} material(s) reflect with \"Fresnel reflections\" " +
                 "off, which the viewer can only draw as metal — the reflection takes the material's " +
                 "colour instead of staying neutral. Turn Fresnel on to match Rhino.");
        if (scene.ModifiersTimedOut > 0)
            Note($"{scene.ModifiersTimedOut:N0} mesh modifier(s) were still computing after 20s and were " +
                 "exported unmodified — open the object in a Rendered viewport once to let Rhino finish, " +
                 "then export again.");
        if (scene.HeightMapsSkipped > 0)
            Note($"{scene.HeightMapsSkipped:N0} height map(s) could not be read back, so those surfaces " +
                 "export smooth.");
        if (scene.PackedTextureSlotsSkipped > 0)
            Note($"{scene.PackedTextureSlotsSkipped:N0} roughness/metallic map(s) could not be read back, " +
                 "so their slider values were used instead.");
        if (scene.TexturesFailed > 0)
            Note($"{scene.TexturesFailed:N0} texture(s) could not be read and were skipped.");
        if (scene.EdgeObjectsSkipped > 0)
            Note($"{scene.EdgeObjectsSkipped:N0} object(s) had too many edge points and were left for the viewer.");
        if (scene.SkippedObjectCount > 0)
            Note($"{scene.SkippedObjectCount:N0} object(s) had no exportable geometry and were skipped.");
        if (scene.UnsupportedAnnotationCount > 0)
            Note($"{scene.UnsupportedAnnotationCount:N0} angular/radial dimension(s) exported as text only.");

        // Verbose only.
        if (Diagnostics.Verbose && scene.MaterialChannels.Count > 0)
        {
            RhinoApp.WriteLine("[byRhinoView] material channels as Rhino reports them:");
            foreach (var line in scene.MaterialChannels)
                RhinoApp.WriteLine("[byRhinoView]     " + line);
        }
    }

    /// <summary>
    /// Detail lines are indented under the headline, while Note lines carry a "Note:" marker so
    /// warnings stand out.
    /// </summary>
    private static void Detail(string text) => RhinoApp.WriteLine("[byRhinoView]   " + text);

    private static void Note(string text) => RhinoApp.WriteLine("[byRhinoView] Note: " + text);

    /// <summary>
    /// Divides by 2^20, so 3145728 bytes prints as "3.0 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1048576.0:0.0} MB";

    /// <summary>
    /// A best-effort removal: it checks for the file first and swallows any exception from the
    /// delete.
    /// </summary>
    private static void TryDeletePartial(string filename)
    {
        try
        {
            if (File.Exists(filename)) File.Delete(filename);
        }
        catch
        {
            // Leaving a stray partial file behind is not worth a second error.
        }
    }
}
