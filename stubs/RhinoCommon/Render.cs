// Stands in for Rhino's API (RhinoCommon): render settings, the sun, render content and custom
// render meshes. There is no renderer: what only a renderer could answer gives Rhino's plain
// "nothing there".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime.InteropWrappers;

namespace Rhino.Render
{
  public class Sun
  {
    public bool Enabled { get; set; }
    public double Azimuth { get; set; }
    public double Altitude { get; set; }
    public double Intensity { get; set; } = 1.0;
  }

  public class GroundPlane
  {
    public bool Enabled { get; set; }
  }

  public class RenderSettings
  {
    public enum EnvironmentUsage { Background, Reflection, Skylighting }
    public enum EnvironmentPurpose { Standard, ForRendering }

    /// <summary>The environment the host set for each usage.</summary>
    internal readonly Dictionary<EnvironmentUsage, RenderEnvironment> Environments = new Dictionary<EnvironmentUsage, RenderEnvironment>();

    public BackgroundStyle BackgroundStyle { get; set; }
    public Color BackgroundColorTop { get; set; } = Color.White;
    public Color BackgroundColorBottom { get; set; } = Color.Gray;
    public GroundPlane GroundPlane { get; } = new GroundPlane();

    public RenderEnvironment RenderEnvironment(EnvironmentUsage usage, EnvironmentPurpose purpose) =>
      Environments.TryGetValue(usage, out var env) ? env : null;
  }

  public static class Utilities
  {
    /// <summary>
    /// A file as given when it is there, else in the document's folder: by the relative path
    /// given, then by its bare name; null when none is there.
    /// </summary>
    public static string FindFile(RhinoDoc doc, string fullPathToFile, bool unmodified)
    {
      if (string.IsNullOrEmpty(fullPathToFile)) return null;
      if (File.Exists(fullPathToFile)) return Path.GetFullPath(fullPathToFile);
      var folder = Path.GetDirectoryName(doc?.Path ?? "");
      if (string.IsNullOrEmpty(folder)) return null;
      // Both separators count, so a path stored on another system still gives its file name.
      var name = fullPathToFile.Substring(fullPathToFile.LastIndexOfAny(new[] { '/', '\\' }) + 1);
      foreach (var candidate in new[] { Path.IsPathRooted(fullPathToFile) ? null : Path.Combine(folder, fullPathToFile), Path.Combine(folder, name) })
        if (candidate != null && File.Exists(candidate)) return Path.GetFullPath(candidate);
      return null;
    }
  }

  /// <summary>Content with named parameters and child slots.</summary>
  public abstract class RenderContent : IDisposable
  {
    public enum ChangeContexts { UI = 0, Drop = 1, Program = 2, Ignore = 3 }

    readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();
    internal readonly Dictionary<string, RenderContent> Children = new Dictionary<string, RenderContent>();

    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>The parameters as XML elements: &lt;name type="..."&gt;value&lt;/name&gt;.</summary>
    public string Xml => "<parameters>" + string.Concat(_parameters.Select(p =>
      $"<{p.Key} type=\"{p.Value?.GetType().Name}\">{SecurityElement.Escape(Convert.ToString(p.Value, CultureInfo.InvariantCulture))}</{p.Key}>")) + "</parameters>";

    public object GetParameter(string parameterName) => _parameters.TryGetValue(parameterName, out var v) ? v : null;
    public bool SetParameter(string parameterName, object value) { _parameters[parameterName] = value; return true; }

    /// <summary>Changes take effect at once in the stand-in, so the bracket has nothing to hold.</summary>
    public void BeginChange(ChangeContexts changeContext) { }
    public bool EndChange() => true;

    public RenderContent FindChild(string childSlotName) => Children.TryGetValue(childSlotName, out var c) ? c : null;
    public void Dispose() { }
  }

  /// <summary>The render material of a document material; its textures are the material's.</summary>
  public class RenderMaterial : RenderContent
  {
    public enum StandardChildSlots { None = 0, Diffuse = 1, Transparency = 2, Bump = 3, Environment = 4, PbrMetallic = 5, PbrRoughness = 6 }

    readonly Material _material;
    readonly RhinoDoc _doc;
    internal RenderMaterial(Material material, RhinoDoc doc) { _material = material; _doc = doc; }

    public Material ToMaterial(RenderTexture.TextureGeneration tg)
    {
      var m = new Material(_material) { RenderMaterialInstanceId = Id };
      m.Index = _material.Index;
      return m;
    }

    /// <summary>The slot's texture as render content: its image file, found as Rhino's file search finds it.</summary>
    public RenderTexture GetTextureFromUsage(StandardChildSlots slot)
    {
      var tex = _material.GetTexture(slot switch
      {
        StandardChildSlots.Diffuse => TextureType.Bitmap,
        StandardChildSlots.Transparency => TextureType.Transparency,
        StandardChildSlots.Bump => TextureType.Bump,
        StandardChildSlots.Environment => TextureType.Emap,
        StandardChildSlots.PbrMetallic => TextureType.PBR_Metallic,
        StandardChildSlots.PbrRoughness => TextureType.PBR_Roughness,
        _ => TextureType.None,
      });
      var reference = tex?.FileReference;
      var file = Utilities.FindFile(_doc, reference?.FullPath, true) ?? Utilities.FindFile(_doc, reference?.RelativePath, true);
      return file == null ? null : new RenderTexture(file);
    }

    /// <summary>The slot's amount, in percent as Rhino shows it: the "slot-amount" parameter, 100 when unset.</summary>
    public double GetTextureAmountFromUsage(StandardChildSlots slot) =>
      GetParameter(slot.ToString().ToLowerInvariant() + "-amount") is double amount ? amount : 100.0;
  }

  /// <summary>A bitmap texture: an image file, decoded when its pixels are first asked for.</summary>
  public class RenderTexture : RenderContent
  {
    public enum TextureGeneration { Allow = 0, Disallow = 1, Skip = 2 }

    [Flags]
    public enum TextureEvaluatorFlags { Normal = 0, DisableFiltering = 1, DisableLocalMapping = 2, DisableAdjustment = 4, DisableProjectionChange = 8 }

    public enum TextureProjectionMode { None = 0, Planar = 1, Spherical = 2 }
    public enum TextureEnvironmentMappingMode { Automatic = 0, Spherical = 1 }

    readonly string _file;
    ImagePixels _pixels;

    internal RenderTexture(string file) { _file = file; }

    public string Filename => _file;
    public string TypeName => "Bitmap Texture";
    public bool IsImageBased() => true;
    internal ImagePixels Pixels => _pixels ??= ImagePixels.Read(_file);

    public void PixelSize(out int width, out int height, out int depth)
    {
      width = Pixels.Width; height = Pixels.Height; depth = 1;
    }

    /// <summary>A normal map by its pixels: on average blue near full and red and green near half.</summary>
    public bool IsNormalMap()
    {
      double r = 0, g = 0, b = 0;
      var p = Pixels.Rgba;
      for (int i = 0; i < p.Length; i += 4) { r += p[i]; g += p[i + 1]; b += p[i + 2]; }
      int n = Math.Max(1, p.Length / 4);
      return b / n > 0.75 && Math.Abs(r / n - 0.5) < 0.1 && Math.Abs(g / n - 0.5) < 0.1;
    }

    public TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags) => new TextureEvaluator(Pixels);

    /// <summary>The texture's own rotation: its "rotation" parameter, none when unset.</summary>
    public Vector3d GetRotation() => GetParameter("rotation") is Vector3d v ? v : Vector3d.Zero;
    public TextureProjectionMode GetProjectionMode() => TextureProjectionMode.Planar;
    public TextureEnvironmentMappingMode GetEnvironmentMappingMode() => TextureEnvironmentMappingMode.Automatic;

    /// <summary>No renderer: nothing is saved.</summary>
    public bool SaveAsImage(string fullPath, int width, int height, int depth) => false;

    public static RenderTexture NewBitmapTexture(SimulatedTexture texture, RhinoDoc doc) =>
      File.Exists(texture?.Filename) ? new RenderTexture(texture.Filename) : null;
  }

  /// <summary>An image's pixels as RGBA floats, top row first; 8-bit channels scaled to 0–1.</summary>
  internal sealed class ImagePixels
  {
    public int Width, Height;
    public float[] Rgba;

    public static ImagePixels Read(string file)
    {
      var bytes = File.ReadAllBytes(file);
      if (Path.GetExtension(file).Equals(".hdr", StringComparison.OrdinalIgnoreCase))
      {
        var hdr = StbImageSharp.ImageResultFloat.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        return new ImagePixels { Width = hdr.Width, Height = hdr.Height, Rgba = hdr.Data };
      }
      var ldr = StbImageSharp.ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
      return new ImagePixels { Width = ldr.Width, Height = ldr.Height, Rgba = Array.ConvertAll(ldr.Data, b => b / 255f) };
    }
  }

  /// <summary>Samples an image: u across, v up, the nearest pixel, wrapping.</summary>
  public class TextureEvaluator : IDisposable
  {
    readonly ImagePixels _image;
    internal TextureEvaluator(ImagePixels image) { _image = image; }

    public bool GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy, ref Color4f color)
    {
      int x = Wrap((int)Math.Floor(uvw.X * _image.Width), _image.Width);
      int y = Wrap((int)Math.Floor((1 - uvw.Y) * _image.Height), _image.Height);
      int i = (y * _image.Width + x) * 4;
      color = new Color4f(_image.Rgba[i], _image.Rgba[i + 1], _image.Rgba[i + 2], _image.Rgba[i + 3]);
      return true;
    }

    /// <summary>The image on a width x height grid, RGBA, top row first.</summary>
    public StdVectorFloat WriteToFloatArray2(int width, int height)
    {
      var values = new float[width * height * 4];
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
          int src = ((y * _image.Height / height) * _image.Width + x * _image.Width / width) * 4;
          Array.Copy(_image.Rgba, src, values, (y * width + x) * 4, 4);
        }
      return new StdVectorFloat(values);
    }

    static int Wrap(int i, int n) => ((i % n) + n) % n;
    public void Dispose() { }
  }

  /// <summary>An environment whose texture child is an image, shown through a projection.</summary>
  public class RenderEnvironment : RenderContent
  {
    readonly SimulatedEnvironment.BackgroundProjections _projection;

    internal RenderEnvironment(RenderTexture texture, SimulatedEnvironment.BackgroundProjections projection)
    {
      Children[TextureChildSlotName] = texture;
      _projection = projection;
    }

    public string TextureChildSlotName => "texture";

    public SimulatedEnvironment SimulateEnvironment(bool isForDataOnly) => new SimulatedEnvironment
    {
      BackgroundProjection = _projection,
      BackgroundImage = FindChild(TextureChildSlotName) is RenderTexture t ? new SimulatedTexture(null) { Filename = t.Filename } : null,
    };
  }

  public class SimulatedTexture
  {
    public SimulatedTexture(RhinoDoc doc) { }
    public string Filename { get; set; }
    public string OriginalFilename { get; set; }
  }

  public class SimulatedEnvironment : IDisposable
  {
    public enum BackgroundProjections { Planar = 0, Spherical = 1, Emap = 2, Box = 3, Automatic = 4, LightProbe = 5, CubeMap = 6 }
    public BackgroundProjections BackgroundProjection { get; set; } = BackgroundProjections.Automatic;
    public SimulatedTexture BackgroundImage { get; set; }
    public static string StringFromProjection(BackgroundProjections projection) => projection.ToString().ToLowerInvariant();
    public void Dispose() { }
  }
}

namespace Rhino.Render.CustomRenderMeshes
{
  public class RenderMeshProvider
  {
    [Flags]
    public enum Flags { None = 0, Incomplete = 1 }
  }

  public class Instance
  {
    public Mesh Mesh { get; set; }
    public Transform Transform { get; set; } = Transform.Identity;
  }

  public class RenderMeshes : IEnumerable<Instance>, IDisposable
  {
    readonly List<Instance> _instances;
    internal RenderMeshes(IEnumerable<Instance> instances) { _instances = new List<Instance>(instances); }
    public IEnumerator<Instance> GetEnumerator() => _instances.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
  }
}

namespace Rhino.Runtime.InteropWrappers
{
  public class StdVectorFloat : IDisposable
  {
    readonly float[] _values;
    public StdVectorFloat(float[] values) { _values = values ?? Array.Empty<float>(); }
    public int Count => _values.Length;
    public float[] ToArray() => (float[])_values.Clone();
    public void Dispose() { }
  }
}
