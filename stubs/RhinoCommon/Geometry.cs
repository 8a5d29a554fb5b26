// Stands in for Rhino's API (RhinoCommon): the geometry values that the plug-in reads.
// Plain data with the real arithmetic that the callers rely on; not Rhino's own code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Rhino.Geometry
{
  public struct Point3d
  {
    public double X, Y, Z;
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Point3d Origin => new Point3d(0, 0, 0);
    public void Transform(Transform xf) => this = xf * this;
    public double DistanceTo(Point3d other) => (this - other).Length;
    public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public override string ToString() => $"{X},{Y},{Z}";
  }

  public struct Point3f
  {
    public float X, Y, Z;
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
  }

  public struct Point2f
  {
    public float X, Y;
    public Point2f(float x, float y) { X = x; Y = y; }
  }

  public struct Point2d
  {
    public double X, Y;
    public Point2d(double x, double y) { X = x; Y = y; }
  }

  public struct Vector3f
  {
    public float X, Y, Z;
    public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
  }

  public struct Vector3d
  {
    public double X, Y, Z;
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Vector3d Zero => new Vector3d(0, 0, 0);
    public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
    public void Reverse() { X = -X; Y = -Y; Z = -Z; }
    public bool Unitize()
    {
      double l = Length;
      if (!(l > 0) || !IsValid) return false;
      X /= l; Y /= l; Z /= l;
      return true;
    }
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
      new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
  }

  public static class RhinoMath
  {
    public const double UnsetValue = -1.23432101234321e+308;
    public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
  }

  public struct Interval
  {
    public double T0, T1;
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double Mid => (T0 + T1) * 0.5;
    public double ParameterAt(double normalizedParameter) => T0 + (T1 - T0) * normalizedParameter;
  }

  public struct Line
  {
    public Point3d From, To;
    public Line(Point3d from, Point3d to) { From = from; To = to; }
  }

  public struct Plane
  {
    public Point3d Origin;
    public Vector3d XAxis, YAxis, ZAxis;
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
      Origin = origin;
      XAxis = xDirection; XAxis.Unitize();
      ZAxis = Vector3d.CrossProduct(xDirection, yDirection); ZAxis.Unitize();
      YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
    }
    public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
  }

  public struct BoundingBox
  {
    public Point3d Min, Max;
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(IEnumerable<Point3d> points)
    {
      Min = new Point3d(double.MaxValue, double.MaxValue, double.MaxValue);
      Max = new Point3d(double.MinValue, double.MinValue, double.MinValue);
      foreach (var p in points)
      {
        Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
        Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
      }
    }
    public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
  }

  /// <summary>A 4x4 matrix indexed [row, col], acting on column vectors.</summary>
  public struct Transform
  {
    [InlineArray(16)]
    struct Cells { double _e; }
    Cells _m;

    public double this[int row, int col]
    {
      get => _m[row * 4 + col];
      set => _m[row * 4 + col] = value;
    }

    public static Transform Identity
    {
      get
      {
        var t = new Transform();
        t[0, 0] = t[1, 1] = t[2, 2] = t[3, 3] = 1;
        return t;
      }
    }

    public static Transform Translation(double dx, double dy, double dz)
    {
      var t = Identity;
      t[0, 3] = dx; t[1, 3] = dy; t[2, 3] = dz;
      return t;
    }

    public bool IsIdentity
    {
      get
      {
        for (int r = 0; r < 4; r++)
          for (int c = 0; c < 4; c++)
            if (this[r, c] != (r == c ? 1.0 : 0.0)) return false;
        return true;
      }
    }

    public static Transform operator *(Transform a, Transform b)
    {
      var t = new Transform();
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
        {
          double sum = 0;
          for (int k = 0; k < 4; k++) sum += a[r, k] * b[k, c];
          t[r, c] = sum;
        }
      return t;
    }

    public static Point3d operator *(Transform m, Point3d p)
    {
      double x = m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3];
      double y = m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3];
      double z = m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3];
      double w = m[3, 0] * p.X + m[3, 1] * p.Y + m[3, 2] * p.Z + m[3, 3];
      if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
      return new Point3d(x, y, z);
    }

    /// <summary>Gauss-Jordan elimination with partial pivoting.</summary>
    public bool TryGetInverse(out Transform inverseTransform)
    {
      var a = this;
      var inv = Identity;
      for (int col = 0; col < 4; col++)
      {
        int pivot = col;
        for (int r = col + 1; r < 4; r++)
          if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
        if (Math.Abs(a[pivot, col]) < 1e-300) { inverseTransform = Identity; return false; }
        for (int c = 0; c < 4; c++)
        {
          (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
          (inv[col, c], inv[pivot, c]) = (inv[pivot, c], inv[col, c]);
        }
        double d = a[col, col];
        for (int c = 0; c < 4; c++) { a[col, c] /= d; inv[col, c] /= d; }
        for (int r = 0; r < 4; r++)
        {
          if (r == col) continue;
          double f = a[r, col];
          if (f == 0) continue;
          for (int c = 0; c < 4; c++) { a[r, c] -= f * a[col, c]; inv[r, c] -= f * inv[col, c]; }
        }
      }
      inverseTransform = inv;
      return true;
    }
  }

  public class Polyline : List<Point3d>
  {
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
    public bool Transform(Transform xform)
    {
      for (int i = 0; i < Count; i++) this[i] = xform * this[i];
      return true;
    }
  }

  /// <summary>Base of every geometry object.</summary>
  public abstract class GeometryBase : IDisposable
  {
    /// <summary>
    /// Any geometry type that does not override this returns false and stays where it is in this
    /// stub, unlike Rhino, whose GeometryBase.Transform moves every kind of geometry.
    /// </summary>
    public virtual bool Transform(Transform xform) => false;
    public GeometryBase Duplicate() => (GeometryBase)DuplicateShallow();
    /// <summary>Copy that owns its own data, so that changing it leaves the original alone.</summary>
    internal virtual object DuplicateShallow() => MemberwiseClone();
    /// <summary>
    /// Dispose does nothing in this stub, whereas Rhino's releases the native geometry the object
    /// wraps; here there is nothing to release.
    /// </summary>
    public void Dispose() { }
  }

  /// <summary>The stand-in's curves are all polylines: Domain runs over the vertex indices.</summary>
  public abstract class Curve : GeometryBase
  {
    internal Polyline Points = new Polyline();
    public Interval Domain => new Interval(0, Math.Max(1, Points.Count - 1));
    public Point3d PointAtStart => Points[0];
    public Point3d PointAtEnd => Points[Points.Count - 1];

    public Point3d PointAt(double t)
    {
      if (Points.Count == 1) return Points[0];
      int i = Math.Clamp((int)Math.Floor(t), 0, Points.Count - 2);
      double f = t - i;
      var a = Points[i]; var b = Points[i + 1];
      return new Point3d(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Z + (b.Z - a.Z) * f);
    }

    /// <summary>The curve's polyline as a PolylineCurve; its vertices already follow it exactly.</summary>
    public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians,
      double maxChordLengthRatio, double maxAspectRatio, double tolerance, double minEdgeLength,
      double maxEdgeLength, bool keepStartPoint)
    {
      // All the arguments are ignored in this stub: the vertices come back as they are, and a
      // curve of fewer than two points gives null. Rhino's ToPolyline instead divides the curve by
      // the given segment counts, angle, chord, aspect and edge-length limits.
      return Points.Count < 2 ? null : new PolylineCurve(Points);
    }

    public override bool Transform(Transform xform) => Points.Transform(xform);
    internal override object DuplicateShallow()
    {
      var c = (Curve)MemberwiseClone();
      c.Points = new Polyline(Points);
      return c;
    }
  }

  public class PolylineCurve : Curve
  {
    public PolylineCurve(IEnumerable<Point3d> points) { Points = new Polyline(points); }
    public Polyline ToPolyline() => new Polyline(Points);
  }

  public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }

  public class MeshingParameters
  {
    /// <summary>Density asked for; the stand-in meshes planar polygons, so it only tells them apart.</summary>
    internal string Name;
    MeshingParameters(string name) { Name = name; }
    public static MeshingParameters Default => new MeshingParameters("Default");
    public static MeshingParameters FastRenderMesh => new MeshingParameters("FastRenderMesh");
    public static MeshingParameters QualityRenderMesh => new MeshingParameters("QualityRenderMesh");
  }

  public class TextDot : GeometryBase
  {
    public TextDot(string text, Point3d location) { Text = text; Point = location; }
    public string Text { get; set; }
    public Point3d Point { get; set; }
    public override bool Transform(Transform xform) { Point = xform * Point; return true; }
  }
}
