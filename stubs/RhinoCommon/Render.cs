// Stands in for Rhino's API (RhinoCommon): render settings, the sun, render content and custom
// render meshes. There is no renderer: what only a renderer could answer gives Rhino's plain
// "nothing there".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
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

    public BackgroundStyle BackgroundStyle { get; set; }
    public Color BackgroundColorTop { get; set; } = Color.White;
    public Color BackgroundColorBottom { get; set; } = Color.Gray;
    public GroundPlane GroundPlane { get; } = new GroundPlane();

    public RenderEnvironment RenderEnvironment(EnvironmentUsage usage, EnvironmentPurpose purpose) => null;
  }

  public static class Utilities
  {
    /// <summary>Finds a file by its name as given.</summary>
    public static string FindFile(RhinoDoc doc, string fullPathToFile, bool unmodified) =>
      System.IO.File.Exists(fullPathToFile) ? System.IO.Path.GetFullPath(fullPathToFile) : null;
  }

  public abstract class RenderContent : IDisposable
  {
    public enum ChangeContexts { UI = 0, Drop = 1, Program = 2, Ignore = 3 }
    public virtual string Xml => "";
    public virtual object GetParameter(string parameterName) => null;
    public virtual bool SetParameter(string parameterName, object value) => false;
    public void BeginChange(ChangeContexts changeContext) { }
    public bool EndChange() => true;
    public RenderContent FindChild(string childSlotName) => null;
    public void Dispose() { }
  }

  public class RenderMaterial : RenderContent
  {
    public enum StandardChildSlots { None = 0, Diffuse = 1, Transparency = 2, Bump = 3, Environment = 4, PbrMetallic = 5, PbrRoughness = 6 }
    public Material ToMaterial(RenderTexture.TextureGeneration tg) => null;
    public RenderTexture GetTextureFromUsage(StandardChildSlots slot) => null;
    public double GetTextureAmountFromUsage(StandardChildSlots slot) => 0;
  }

  public class RenderTexture : RenderContent
  {
    public enum TextureGeneration { Allow = 0, Disallow = 1, Skip = 2 }

    [Flags]
    public enum TextureEvaluatorFlags { Normal = 0, DisableFiltering = 1, DisableLocalMapping = 2, DisableAdjustment = 4, DisableProjectionChange = 8 }

    public enum TextureProjectionMode { None = 0, Planar = 1 }
    public enum TextureEnvironmentMappingMode { Automatic = 0 }

    public string Filename => null;
    public string TypeName => "";
    public bool IsNormalMap() => false;
    public bool IsImageBased() => false;
    public void PixelSize(out int width, out int height, out int depth) { width = height = depth = 0; }
    public TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags) => null;
    public Vector3d GetRotation() => Vector3d.Zero;
    public TextureProjectionMode GetProjectionMode() => TextureProjectionMode.None;
    public TextureEnvironmentMappingMode GetEnvironmentMappingMode() => TextureEnvironmentMappingMode.Automatic;
    /// <summary>No renderer: nothing is saved.</summary>
    public bool SaveAsImage(string fullPath, int width, int height, int depth) => false;
    public static RenderTexture NewBitmapTexture(SimulatedTexture texture, RhinoDoc doc) => null;
  }

  public class TextureEvaluator : IDisposable
  {
    public virtual bool GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy, ref Color4f color) => false;
    public virtual StdVectorFloat WriteToFloatArray2(int width, int height) => null;
    public void Dispose() { }
  }

  public class RenderEnvironment : RenderContent
  {
    public string TextureChildSlotName => "texture";
    public SimulatedEnvironment SimulateEnvironment(bool isForDataOnly) => null;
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
