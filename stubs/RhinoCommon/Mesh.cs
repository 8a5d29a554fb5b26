// Stands in for Rhino's API (RhinoCommon): Mesh and its lists, with the real work the plug-in
// relies on (append, duplicate, transform, normals, quads to triangles, closed test, bounds).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry
{
  public struct MeshFace
  {
    public int A, B, C, D;
    public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public bool IsTriangle => C == D;
    internal int[] Corners => IsTriangle ? new[] { A, B, C } : new[] { A, B, C, D };
  }

  static class Planar
  {
    /// <summary>The six sides of a box, each counter-clockwise about its outward side.</summary>
    internal static Point3d[][] BoxSides(BoundingBox box)
    {
      var a = box.Min; var b = box.Max;
      Point3d P(int i) => new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z);
      int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                        new[] { 1, 3, 7, 5 }, new[] { 3, 2, 6, 7 }, new[] { 2, 0, 4, 6 } };
      return Array.ConvertAll(quads, q => Array.ConvertAll(q, P));
    }

    /// <summary>Newell's normal of a polygon: its direction follows the winding, its length twice the area.</summary>
    internal static Vector3d Normal(IReadOnlyList<Point3d> polygon)
    {
      var n = Vector3d.Zero;
      for (int i = 0; i < polygon.Count; i++)
      {
        var p = polygon[i]; var q = polygon[(i + 1) % polygon.Count];
        n += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
      }
      return n;
    }
  }

  public class Mesh : GeometryBase
  {
    public Mesh()
    {
      Vertices = new MeshVertexList(this);
      Faces = new MeshFaceList(this);
      Normals = new MeshVertexNormalList(this);
      TextureCoordinates = new MeshTextureCoordinateList(this);
    }

    internal readonly List<Point3f> V = new List<Point3f>();
    internal readonly List<MeshFace> F = new List<MeshFace>();
    internal readonly List<Vector3f> N = new List<Vector3f>();
    internal readonly List<Point2f> T = new List<Point2f>();

    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }
    public MeshTextureCoordinateList TextureCoordinates { get; }

    /// <summary>A box of six quads with their own corners, so each face keeps a flat normal.</summary>
    public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount)
    {
      // The x, y and z counts are ignored in this stub, so each side stays a single quad. Rhino's
      // CreateFromBox divides each side into that many faces along each axis.
      var m = new Mesh();
      foreach (var side in Planar.BoxSides(box))
      {
        int s = m.Vertices.Count;
        foreach (var p in side) m.Vertices.Add(p);
        m.TextureCoordinates.Add(0, 0); m.TextureCoordinates.Add(1, 0);
        m.TextureCoordinates.Add(1, 1); m.TextureCoordinates.Add(0, 1);
        m.Faces.AddFace(s, s + 1, s + 2, s + 3);
      }
      m.Normals.ComputeNormals();
      return m;
    }

    /// <summary>One mesh per face: the face's polygon, a quad as it is, any other as a fan.</summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
      var meshes = new List<Mesh>();
      foreach (var poly in brep.Polygons)
      {
        var m = new Mesh();
        foreach (var p in poly) m.Vertices.Add(p);
        if (poly.Count == 4) m.Faces.AddFace(0, 1, 2, 3);
        else for (int i = 1; i + 1 < poly.Count; i++) m.Faces.AddFace(0, i, i + 1);
        m.Normals.ComputeNormals();
        meshes.Add(m);
      }
      return meshes.ToArray();
    }

    /// <summary>The SubD's control net; there is no subdivision engine.</summary>
    public static Mesh CreateFromSubD(SubD subd, int displayDensity)
    {
      var m = subd.Net.DuplicateMesh();
      m.Normals.ComputeNormals();
      return m;
    }

    public Mesh DuplicateMesh() => (Mesh)DuplicateShallow();

    internal override object DuplicateShallow()
    {
      var m = new Mesh();
      m.Append(this);
      return m;
    }

    public void Append(Mesh other)
    {
      if (other == null) return;
      int offset = V.Count;
      // Normals and texture coordinates stay only while every part has one per vertex.
      bool keepN = N.Count == V.Count && other.N.Count == other.V.Count;
      bool keepT = T.Count == V.Count && other.T.Count == other.V.Count;
      V.AddRange(other.V);
      if (keepN) N.AddRange(other.N); else N.Clear();
      if (keepT) T.AddRange(other.T); else T.Clear();
      foreach (var f in other.F)
        F.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
    }

    public void Append(IEnumerable<Mesh> meshes)
    {
      foreach (var m in meshes) Append(m);
    }

    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < V.Count; i++)
      {
        var p = xform * new Point3d(V[i].X, V[i].Y, V[i].Z);
        V[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
      }
      if (N.Count > 0)
      {
        // Normals follow the inverse transpose, then are unitized again.
        if (!xform.TryGetInverse(out var inv)) inv = Geometry.Transform.Identity;
        for (int i = 0; i < N.Count; i++)
        {
          var n = N[i];
          var t = new Vector3d(
            inv[0, 0] * n.X + inv[1, 0] * n.Y + inv[2, 0] * n.Z,
            inv[0, 1] * n.X + inv[1, 1] * n.Y + inv[2, 1] * n.Z,
            inv[0, 2] * n.X + inv[1, 2] * n.Y + inv[2, 2] * n.Z);
          t.Unitize();
          N[i] = new Vector3f((float)t.X, (float)t.Y, (float)t.Z);
        }
      }
      return true;
    }

    /// <summary>Closed when every edge, keyed by vertex positions, is shared by exactly two faces.</summary>
    public bool IsClosed
    {
      get
      {
        if (F.Count == 0) return false;
        var edges = new Dictionary<(Point3f, Point3f), int>();
        foreach (var f in F)
        {
          var idx = f.Corners;
          for (int i = 0; i < idx.Length; i++)
          {
            var p = V[idx[i]]; var q = V[idx[(i + 1) % idx.Length]];
            var key = Less(p, q) ? (p, q) : (q, p);
            edges[key] = edges.TryGetValue(key, out var n) ? n + 1 : 1;
          }
        }
        foreach (var n in edges.Values) if (n != 2) return false;
        return true;
      }
    }

    static bool Less(Point3f a, Point3f b) =>
      a.X != b.X ? a.X < b.X : a.Y != b.Y ? a.Y < b.Y : a.Z < b.Z;

    public BoundingBox GetBoundingBox(bool accurate)
    {
      var pts = new List<Point3d>(V.Count);
      foreach (var v in V) pts.Add(new Point3d(v.X, v.Y, v.Z));
      return new BoundingBox(pts);
    }
  }

  public class MeshVertexList
  {
    readonly Mesh _m;
    internal MeshVertexList(Mesh m) { _m = m; }
    public int Count => _m.V.Count;
    public Point3f this[int index] { get => _m.V[index]; set => _m.V[index] = value; }
    public int Add(double x, double y, double z) { _m.V.Add(new Point3f((float)x, (float)y, (float)z)); return _m.V.Count - 1; }
    public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
  }

  public class MeshFaceList
  {
    readonly Mesh _m;
    internal MeshFaceList(Mesh m) { _m = m; }
    public int Count => _m.F.Count;
    public MeshFace this[int index] => _m.F[index];
    public int AddFace(int vertex1, int vertex2, int vertex3) { _m.F.Add(new MeshFace(vertex1, vertex2, vertex3)); return _m.F.Count - 1; }
    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) { _m.F.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4)); return _m.F.Count - 1; }
    public int TriangleCount => _m.F.FindAll(f => f.IsTriangle).Count;
    public int QuadCount => _m.F.Count - TriangleCount;

    public bool ConvertQuadsToTriangles()
    {
      var faces = new List<MeshFace>(_m.F.Count);
      foreach (var f in _m.F)
      {
        if (f.IsTriangle) { faces.Add(f); continue; }
        faces.Add(new MeshFace(f.A, f.B, f.C));
        faces.Add(new MeshFace(f.A, f.C, f.D));
      }
      bool changed = faces.Count != _m.F.Count;
      _m.F.Clear();
      _m.F.AddRange(faces);
      return changed;
    }
  }

  public class MeshVertexNormalList
  {
    readonly Mesh _m;
    internal MeshVertexNormalList(Mesh m) { _m = m; }
    public int Count => _m.N.Count;
    public Vector3f this[int index] => _m.N[index];

    /// <summary>Area-weighted face normals summed at each vertex.</summary>
    public bool ComputeNormals()
    {
      var sums = new Vector3d[_m.V.Count];
      foreach (var f in _m.F)
      {
        var corners = f.Corners;
        var n = Planar.Normal(Array.ConvertAll(corners, c => new Point3d(_m.V[c].X, _m.V[c].Y, _m.V[c].Z)));
        foreach (var c in corners) sums[c] += n;
      }
      _m.N.Clear();
      foreach (var s in sums)
      {
        var u = s;
        if (!u.Unitize()) u = Vector3d.ZAxis;
        _m.N.Add(new Vector3f((float)u.X, (float)u.Y, (float)u.Z));
      }
      return _m.V.Count > 0;
    }

    public bool UnitizeNormals()
    {
      for (int i = 0; i < _m.N.Count; i++)
      {
        var v = new Vector3d(_m.N[i].X, _m.N[i].Y, _m.N[i].Z);
        if (v.Unitize()) _m.N[i] = new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
      }
      return true;
    }
  }

  public class MeshTextureCoordinateList
  {
    readonly Mesh _m;
    internal MeshTextureCoordinateList(Mesh m) { _m = m; }
    public int Count => _m.T.Count;
    public Point2f this[int index] => _m.T[index];
    public int Add(double s, double t) { _m.T.Add(new Point2f((float)s, (float)t)); return _m.T.Count - 1; }
  }
}
