// Stands in for Rhino's API (RhinoCommon): breps, extrusions, surfaces and SubDs. There is no
// NURBS engine: every face is a planar polygon, every edge a straight segment, and a SubD is
// its control net. Topology, trims and normals are real for those shapes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public class Brep : GeometryBase
  {
    internal List<Polyline> Polygons = new List<Polyline>();
    List<BrepFace> _faces;
    List<BrepEdge> _edges;
    List<BrepTrim> _trims;

    /// <summary>A brep of planar polygons, each given counter-clockwise about its outward side.</summary>
    internal static Brep FromPolygons(IEnumerable<IEnumerable<Point3d>> polygons)
    {
      var b = new Brep();
      foreach (var p in polygons) b.Polygons.Add(new Polyline(p));
      return b;
    }

    public static Brep CreateFromBox(BoundingBox box) => FromPolygons(Planar.BoxSides(box));

    public BrepEdgeList Edges { get { Build(); return new BrepEdgeList(_edges); } }
    public BrepTrimList Trims { get { Build(); return new BrepTrimList(_trims); } }

    /// <summary>Faces, trims and edges from the polygons: an edge per pair of corners, shared by position.</summary>
    void Build()
    {
      if (_faces != null) return;
      _faces = new List<BrepFace>(); _edges = new List<BrepEdge>(); _trims = new List<BrepTrim>();
      var byEnds = new Dictionary<(Point3d, Point3d), BrepEdge>();
      foreach (var poly in Polygons)
      {
        var face = new BrepFace(poly);
        _faces.Add(face);
        for (int i = 0; i < poly.Count; i++)
        {
          var p = poly[i]; var q = poly[(i + 1) % poly.Count];
          bool reversed = byEnds.ContainsKey((q, p));
          if (!byEnds.TryGetValue(reversed ? (q, p) : (p, q), out var edge))
          {
            edge = new BrepEdge(p, q, _trims);
            byEnds[(p, q)] = edge;
            _edges.Add(edge);
          }
          var trim = new BrepTrim(face, face.UV(p), face.UV(q), reversed);
          edge.Trims.Add(_trims.Count);
          _trims.Add(trim);
        }
      }
    }

    public override bool Transform(Transform xform)
    {
      foreach (var p in Polygons) p.Transform(xform);
      _faces = null;
      return true;
    }

    internal override object DuplicateShallow() =>
      FromPolygons(Polygons.Select(p => (IEnumerable<Point3d>)p));
  }

  public class BrepFace
  {
    readonly Plane _plane;

    internal BrepFace(Polyline polygon)
    {
      // The plane's X axis runs along the polygon's first side.
      var n = Planar.Normal(polygon);
      var x = polygon[1] - polygon[0];
      _plane = new Plane(polygon[0], x, Vector3d.CrossProduct(n, x));
    }

    public bool OrientationIsReversed => false;
    public Vector3d NormalAt(double u, double v) => _plane.ZAxis;
    internal Point3d UV(Point3d p) { var d = p - _plane.Origin; return new Point3d(d * _plane.XAxis, d * _plane.YAxis, 0); }
  }

  /// <summary>A straight edge from its start to its end; Domain runs 0 to 1.</summary>
  public class BrepEdge : Curve
  {
    internal readonly List<int> Trims = new List<int>();
    readonly List<BrepTrim> _brepTrims;
    internal BrepEdge(Point3d from, Point3d to, List<BrepTrim> brepTrims)
    {
      Points = new Polyline(new[] { from, to });
      _brepTrims = brepTrims;
    }
    public int[] TrimIndices() => Trims.ToArray();

    /// <summary>Smooth when it joins two faces whose normals lie within the angle tolerance.</summary>
    public bool IsSmoothManifoldEdge(double angleToleranceRadians)
    {
      if (Trims.Count != 2) return false;
      var a = _brepTrims[Trims[0]].Face.NormalAt(0, 0);
      var b = _brepTrims[Trims[1]].Face.NormalAt(0, 0);
      return Math.Acos(Math.Clamp(a * b, -1, 1)) <= angleToleranceRadians;
    }
  }

  public class BrepTrim
  {
    readonly bool _reversed;
    internal BrepTrim(BrepFace face, Point3d uvStart, Point3d uvEnd, bool reversed)
    {
      Face = face;
      TrimCurve = new PolylineCurve(new[] { uvStart, uvEnd });
      _reversed = reversed;
    }
    public BrepFace Face { get; }
    public Curve TrimCurve { get; }

    /// <summary>The trim runs against its edge where the face meets it from the other side.</summary>
    public bool GetTrimParameter(double edgeParameter, out double trimParameter)
    {
      trimParameter = _reversed ? 1 - edgeParameter : edgeParameter;
      return true;
    }
  }

  public class BrepEdgeList : IEnumerable<BrepEdge>
  {
    readonly List<BrepEdge> _list;
    internal BrepEdgeList(List<BrepEdge> list) { _list = list; }
    public IEnumerator<BrepEdge> GetEnumerator() => _list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class BrepTrimList
  {
    readonly List<BrepTrim> _list;
    internal BrepTrimList(List<BrepTrim> list) { _list = list; }
    public BrepTrim this[int index] => _list[index];
  }

  public abstract class Surface : GeometryBase
  {
    public abstract Brep ToBrep();
  }

  /// <summary>A rectangle in a plane.</summary>
  public class PlaneSurface : Surface
  {
    readonly Polyline _corners;
    public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
    {
      _corners = new Polyline(new[] { plane.PointAt(xExtents.T0, yExtents.T0), plane.PointAt(xExtents.T1, yExtents.T0),
                                      plane.PointAt(xExtents.T1, yExtents.T1), plane.PointAt(xExtents.T0, yExtents.T1) });
    }
    PlaneSurface(Polyline corners) { _corners = corners; }
    public override Brep ToBrep() => Brep.FromPolygons(new[] { _corners });
    public override bool Transform(Transform xform) => _corners.Transform(xform);
    internal override object DuplicateShallow() => new PlaneSurface(new Polyline(_corners));
  }

  /// <summary>A closed planar polyline swept straight along its plane's normal.</summary>
  public class Extrusion : GeometryBase
  {
    Polyline _profile;
    Vector3d _path;
    bool _capped;

    public static Extrusion Create(Curve planarCurve, double height, bool cap)
    {
      var pts = new Polyline(planarCurve.Points);
      if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
      if (pts.Count < 3) return null;
      var n = Planar.Normal(pts);
      n.Unitize();
      return new Extrusion { _profile = pts, _path = n * height, _capped = cap };
    }

    /// <summary>Sides, then the caps: the base faces away from the path, the top along it.</summary>
    public Brep ToBrep()
    {
      var prof = new Polyline(_profile);
      if (_path * Planar.Normal(prof) < 0) prof.Reverse();
      var top = new Polyline(prof.Select(p => p + _path));
      var faces = new List<IEnumerable<Point3d>>();
      for (int i = 0; i < prof.Count; i++)
      {
        int j = (i + 1) % prof.Count;
        faces.Add(new[] { prof[i], prof[j], top[j], top[i] });
      }
      if (_capped)
      {
        faces.Add(Enumerable.Reverse(prof));
        faces.Add(top);
      }
      return Brep.FromPolygons(faces);
    }

    /// <summary>No render mesh is cached on the geometry.</summary>
    public Mesh GetMesh(MeshType meshType) => null;

    public override bool Transform(Transform xform)
    {
      var o = xform * _profile[0];
      _path = (xform * (_profile[0] + _path)) - o;
      return _profile.Transform(xform);
    }

    internal override object DuplicateShallow() =>
      new Extrusion { _profile = new Polyline(_profile), _path = _path, _capped = _capped };
  }

  public enum SubDEdgeTag { Unset = 0, Smooth = 1, Crease = 2 }

  /// <summary>A SubD held as its control net.</summary>
  public class SubD : GeometryBase
  {
    internal Mesh Net;
    List<SubDEdge> _edges;

    public static SubD CreateFromMesh(Mesh mesh) => new SubD { Net = mesh.DuplicateMesh() };

    public SubDEdgeList Edges { get { Build(); return new SubDEdgeList(_edges); } }

    void Build()
    {
      if (_edges != null) return;
      _edges = new List<SubDEdge>();
      // The control net's vertices are joined where they meet, as a welded net.
      var byEnds = new Dictionary<(Point3f, Point3f), SubDEdge>();
      for (int fi = 0; fi < Net.Faces.Count; fi++)
      {
        var f = Net.Faces[fi];
        var idx = f.Corners;
        for (int i = 0; i < idx.Length; i++)
        {
          var pa = Net.Vertices[idx[i]]; var pb = Net.Vertices[idx[(i + 1) % idx.Length]];
          var key = byEnds.ContainsKey((pb, pa)) ? (pb, pa) : (pa, pb);
          if (!byEnds.TryGetValue(key, out var e))
          {
            e = new SubDEdge(new Line(new Point3d(pa.X, pa.Y, pa.Z), new Point3d(pb.X, pb.Y, pb.Z)));
            byEnds[key] = e;
            _edges.Add(e);
          }
          e.FaceCount++;
        }
      }
    }

    public override bool Transform(Transform xform) { _edges = null; return Net.Transform(xform); }
    internal override object DuplicateShallow()
    {
      Build();
      var copy = new SubD { Net = Net.DuplicateMesh() };
      copy.Build();
      for (int i = 0; i < _edges.Count; i++) copy._edges[i].Tag = _edges[i].Tag;
      return copy;
    }
  }

  public class SubDEdge
  {
    internal SubDEdge(Line line) { ControlNetLine = line; }
    public int FaceCount { get; internal set; }
    public SubDEdgeTag Tag { get; internal set; } = SubDEdgeTag.Smooth;
    public Line ControlNetLine { get; }
    public NurbsCurve ToNurbsCurve(bool clampEnds) => new NurbsCurve(ControlNetLine);
  }

  public class SubDEdgeList : IEnumerable<SubDEdge>
  {
    readonly List<SubDEdge> _list;
    internal SubDEdgeList(List<SubDEdge> list) { _list = list; }
    public SubDEdge this[int index] => _list[index];

    public int SetEdgeTags(IEnumerable<SubDEdge> edges, SubDEdgeTag edgeTag)
    {
      int n = 0;
      foreach (var e in edges) { e.Tag = edgeTag; n++; }
      return n;
    }

    public IEnumerator<SubDEdge> GetEnumerator() => _list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>The stand-in's curves are polylines; a SubD edge curve is its control-net segment.</summary>
  public class NurbsCurve : Curve
  {
    internal NurbsCurve(Line line) { Points = new Polyline(new[] { line.From, line.To }); }
  }
}
