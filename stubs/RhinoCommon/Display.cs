// Stands in for Rhino's API (RhinoCommon): views, viewports and display modes as plain data.
using System;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
  public struct Color4f
  {
    public float R, G, B, A;
    public Color4f(float red, float green, float blue, float alpha) { R = red; G = green; B = blue; A = alpha; }
    public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }
    public static Color4f Black => new Color4f(0, 0, 0, 1);
    public static Color4f White => new Color4f(1, 1, 1, 1);

    public Color AsSystemColor()
    {
      static int C(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255);
      return Color.FromArgb(C(A), C(R), C(G), C(B));
    }
  }

  public enum BackgroundStyle { SolidColor = 0, WallpaperImage = 1, Gradient = 2, Environment = 3 }

  public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7 }

  public class DisplayModeDescription
  {
    static readonly DisplayModeDescription[] Modes =
      new[] { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced" }
        .Select(n => new DisplayModeDescription { EnglishName = n }).ToArray();

    public string EnglishName { get; private set; }
    /// <summary>
    /// A fixed list of ten English names is searched here, so any other name gives null; Rhino
    /// searches the display modes installed in the application.
    /// </summary>
    public static DisplayModeDescription FindByName(string englishName) =>
      Modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>Display attributes of a pipeline; the stand-in draws nothing.</summary>
  public class DisplayPipelineAttributes { }

  public class RhinoView
  {
    internal RhinoView(string title, DefinedViewportProjection projection)
    {
      ActiveViewport = new RhinoViewport();
      if (projection != DefinedViewportProjection.Perspective) ActiveViewport.ChangeToParallelProjection(true);
    }
    public RhinoViewport ActiveViewport { get; }
  }

  public class RhinoViewport
  {
    public Guid Id { get; } = Guid.NewGuid();
    public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Wireframe");
    public Point3d CameraLocation { get; private set; } = new Point3d(0, -10, 10);
    public Point3d CameraTarget { get; private set; } = Point3d.Origin;
    public Vector3d CameraUp { get; set; } = Vector3d.ZAxis;
    public Vector3d CameraDirection => CameraTarget - CameraLocation;
    public bool IsParallelProjection { get; private set; }

    public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
    {
      CameraTarget = targetLocation;
      CameraLocation = cameraLocation;
    }

    /// <summary>
    /// Only the flag is set here and the frustum argument is ignored; Rhino also reshapes the
    /// viewport's frustum.
    /// </summary>
    public bool ChangeToParallelProjection(bool symmetricFrustum) { IsParallelProjection = true; return true; }
  }
}
