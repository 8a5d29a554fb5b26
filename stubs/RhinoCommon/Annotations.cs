// Stands in for Rhino's API (RhinoCommon): text and dimension annotations, as plain data.
using System;
using System.Text.RegularExpressions;

namespace Rhino.Geometry
{
  public abstract class AnnotationBase : GeometryBase
  {
    string _rich = "";
    public Plane Plane { get; set; } = Plane.WorldXY;
    public double TextHeight { get; set; } = 1.0;
    public Guid DimensionStyleId { get; set; }
    public string PlainText { get; set; } = "";

    /// <summary>Setting rich text also sets the plain text: the RTF with its control words dropped.</summary>
    public string RichText
    {
      get => _rich;
      set
      {
        _rich = value ?? "";
        PlainText = Regex.Replace(Regex.Replace(_rich, @"\\[a-z]+-?\d* ?", ""), "[{}]", "").Trim();
      }
    }

    public override bool Transform(Transform xform)
    {
      var p = Plane;
      var o = xform * p.Origin;
      var x = (xform * (p.Origin + p.XAxis)) - o;
      var y = (xform * (p.Origin + p.YAxis)) - o;
      Plane = new Plane(o, x, y);
      return true;
    }
  }

  public class TextEntity : AnnotationBase { }

  public abstract class Dimension : AnnotationBase { }

  /// <summary>A distance between two points in the dimension's plane, drawn at a dimension line.</summary>
  public class LinearDimension : Dimension
  {
    readonly Point2d _ext1, _ext2, _dimLine;

    public LinearDimension(Plane dimensionPlane, Point2d extensionLine1End, Point2d extensionLine2End, Point2d pointOnDimensionLine)
    {
      Plane = dimensionPlane;
      _ext1 = extensionLine1End; _ext2 = extensionLine2End; _dimLine = pointOnDimensionLine;
      PlainText = Math.Abs(_ext2.X - _ext1.X).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The points in 3-D: the departure (the plane's origin), the arrow points on the dimension
    /// line above each extension line end, the extension line ends and the dimension line point.
    /// </summary>
    public bool Get3dPoints(out Point3d departure, out Point3d arrowhead1End, out Point3d arrowhead2End,
      out Point3d extensionLine1End, out Point3d extensionLine2End, out Point3d dimlinepoint)
    {
      departure = Plane.Origin;
      extensionLine1End = Plane.PointAt(_ext1.X, _ext1.Y);
      extensionLine2End = Plane.PointAt(_ext2.X, _ext2.Y);
      arrowhead1End = Plane.PointAt(_ext1.X, _dimLine.Y);
      arrowhead2End = Plane.PointAt(_ext2.X, _dimLine.Y);
      dimlinepoint = Plane.PointAt(_dimLine.X, _dimLine.Y);
      return true;
    }
  }

  /// <summary>A radius, kept as its text only.</summary>
  public class RadialDimension : Dimension { }
}
