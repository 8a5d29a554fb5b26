using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace ByRhinoView.Export
{
  // Writes the byRhinoView container — glTF 2.0 + a small JSON state blob.
  //
  // On disk: gzip around
  //   "RV3D" magic + version u32 + JSON length u32 + JSON + GLB.
  // The same buffer is what gets embedded into HTML (optionally wrapped
  // in the RhvCrypto envelope).
  internal static class RhvWriter
  {
    public const uint CONTAINER_VERSION = 1;

    // Version of the viewer state written into the metadata.
    public const int SCHEMA_VERSION = 5;

    // Oldest viewer schema that can still read this output.
    public const int MIN_VIEWER_SCHEMA = 3;

    private static readonly byte[] MAGIC = new[] { (byte)'R', (byte)'V', (byte)'3', (byte)'D' };

    public static byte[] BuildBuffer(
      byte[] glb, SceneCollector scene, RhinoDoc doc,
      string pluginVersion, ExportOptions opts)
    {
      byte[] metaBytes = BuildMetadata(scene, doc, pluginVersion, opts);

      // Capacity is only a hint; the gzipped output is usually smaller than glb plus metadata.
      var buf = new MemoryStream(glb.Length + metaBytes.Length + 64);
      // The gzip writer must be disposed before ToArray so the trailer is in the buffer.
      using (var gz = new GZipStream(buf, CompressionLevel.Optimal, leaveOpen: true))
      using (var bw = new BinaryWriter(gz, Encoding.UTF8, leaveOpen: true))
      {
        // Order is fixed: magic, container version, metadata length, metadata, GLB; the GLB takes
        // the rest of the stream.
        bw.Write(MAGIC);
        bw.Write(CONTAINER_VERSION);
        bw.Write((uint)metaBytes.Length);
        bw.Write(metaBytes);
        bw.Write(glb);
      }
      return buf.ToArray();
    }

    public static void Write(
      string path, byte[] glb, SceneCollector scene, RhinoDoc doc,
      string pluginVersion, ExportOptions opts)
    {
      File.WriteAllBytes(path, BuildBuffer(glb, scene, doc, pluginVersion, opts));
    }

    // ----- metadata ------------------------------------------------------

    private static byte[] BuildMetadata(
      SceneCollector scene, RhinoDoc doc,
      string pluginVersion, ExportOptions opts)
    {
      // Translate Rhino's display mode to viewer presentation mode.
      string displayMode = DisplayModeOf(doc);

      var settings = new Dictionary<string, object>
      {
        ["modelUnit"] = scene.ModelUnit,
        ["displayMode"] = displayMode,
        ["annotationsEnabled"] = true,
        ["edgeOverlay"] = displayMode == "shaded" || displayMode == "technical" || displayMode == "wireframe",
      };

      // Resolved environment: background, lighting and an optional custom HDR.
      var env = EnvironmentExporter.Resolve(doc, opts);
      AddBackgroundSettings(settings, doc, env);
      AddLightingSettings(settings, doc);
      // The custom HDR preset is set only when HDR bytes are present, matching customHdrData
      // below.
      if (env.HasHdr)
      {
        settings["envPreset"] = "hdr-custom";
        if (env.HasRotation)
          settings["hdrRotation"] = (int)Math.Round(env.RotationDegrees);
      }

      var viewer = new Dictionary<string, object>
      {
        ["version"] = SCHEMA_VERSION,
        ["minViewerSchema"] = MIN_VIEWER_SCHEMA
      };
      viewer["producer"] = new Dictionary<string, object>
      {
        ["name"] = "byRhinoView.RhinoExport",
        ["version"] = pluginVersion,
        ["host"] = "Rhino " + RhinoApp.Version + " (" + HostPlatform() + ")"
      };
      viewer["displayMode"] = displayMode;
      viewer["settings"] = settings;
      viewer["cameraState"] = CameraState(doc);

      viewer["parsedLayers"] = scene.ParsedLayers;
      viewer["parsedAnnotations"] = scene.ParsedAnnotations;

      viewer["rhinoNamedViews"] = scene.RhinoNamedViews;
      // Viewer-side collections start empty in every export.
      viewer["namedViews"] = Array.Empty<object>();
      viewer["customMaterials"] = new Dictionary<string, object>();
      viewer["hiddenKeys"] = Array.Empty<object>();
      viewer["completedMeasurements"] = Array.Empty<object>();
      viewer["notes"] = Array.Empty<object>();

      // The HDR bytes, not the path, so the package stands on its own.
      viewer["customHdrData"] = env.HasHdr ? Convert.ToBase64String(env.HdrBytes) : null;
      viewer["customHdrName"] = env.HasHdr ? env.HdrName : null;

      var jsonOptions = new JsonSerializerOptions
      {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
      };
      return JsonSerializer.SerializeToUtf8Bytes(viewer, jsonOptions);
    }

    // Mapping from Rhino's viewport display modes to byRhinoView's four-mode set.
    // Unknown or missing modes fall back to "shaded".
    private static string DisplayModeOf(RhinoDoc doc)
    {
      string modeId = null;
      // Any failure while reading the active view is treated as no mode.
      try { modeId = doc.Views.ActiveView?.ActiveViewport?.DisplayMode?.EnglishName; }
      catch { /* fall through to default */ }

      if (string.IsNullOrEmpty(modeId)) return "shaded";

      switch (modeId.Trim().ToLowerInvariant())
      {
        case "wireframe": return "wireframe";
        case "shaded":
        case "ghosted":
        case "x-ray":
        case "xray":      return "shaded";
        case "raytraced":
        case "cycles":
        case "rendered":  return "rendered";
        case "arctic":    return "arctic";
        case "technical":
        case "artistic":
        case "pen":       return "technical";
        default:          return "shaded";
      }
    }

    // Background colours from Rhino's render settings; the resolved
    // environment's background type wins when it has one.
    private static void AddBackgroundSettings(
      Dictionary<string, object> settings, RhinoDoc doc, EnvironmentExporter.Result environment)
    {
      try
      {
        var rs = doc.RenderSettings;
        bool twoColor = rs.BackgroundStyle == BackgroundStyle.Gradient;
        settings["bgC1"] = ColorUtil.ToHex(rs.BackgroundColorTop);
        if (twoColor)
          settings["bgC2"] = ColorUtil.ToHex(rs.BackgroundColorBottom);
        // Without a resolved type, a gradient style maps to "gradient2" and all others to "solid".
        settings["bgType"] = environment.BgType ?? (twoColor ? "gradient2" : "solid");
      }
      catch { }
    }

    private static void AddLightingSettings(
      Dictionary<string, object> settings, RhinoDoc doc)
    {
      try
      {
        var sun = doc.Lights.Sun;
        if (sun != null)
        {
          settings["sunLightEnabled"] = sun.Enabled;
          settings["sunAzimuth"] = Math.Round(sun.Azimuth, 2);
          settings["sunElevation"] = Math.Round(sun.Altitude, 2);
          // Intensity 0 is not shipped; the viewer keeps its default then.
          if (sun.Intensity > 0) settings["sunIntensity"] = Math.Round(sun.Intensity * 1.8, 3);
        }
      }
      catch { }

      try
      {
        var ground = doc.RenderSettings.GroundPlane;
        if (ground != null)
          settings["groundEnabled"] = ground.Enabled;
      }
      catch { }
    }

    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

    // Camera in Rhino world coordinates; up is world Z.
    private static object CameraState(RhinoDoc doc)
    {
      try
      {
        var vp = doc.Views.ActiveView?.ActiveViewport;
        // Null camera state is written when there is no active viewport.
        if (vp == null) return null;
        Point3d cam = vp.CameraLocation;
        Point3d tgt = vp.CameraTarget;
        return new Dictionary<string, object>
        {
          ["position"] = new[] { cam.X, cam.Y, cam.Z },
          ["target"] = new[] { tgt.X, tgt.Y, tgt.Z },
          ["up"] = new[] { 0.0, 0.0, 1.0 },
          ["projection"] = vp.IsParallelProjection ? "parallel" : "perspective"
        };
      }
      catch
      {
        return null;
      }
    }

    private static string HostPlatform()
    {
      if (OperatingSystem.IsWindows()) return "win";
      if (OperatingSystem.IsMacOS()) return "mac";
      return "unknown";
    }
  }
}
