/*
 * Tests the optional edge export. With IncludeBrepEdges set, an object's node gets a "rhino-edges"
 * child holding a line primitive. Its _ANGLE attribute carries an angle per segment: 90 at box
 * corners, 0 where faces meet smoothly, and 180 on open rims and SubD creases. The tests also
 * cover the edge-point cap, edges carried into merged buckets, and a mesh modifier that never
 * completes.
 */
using System;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class TopologyEdgeTests
    {
        static void EdgesOn(PersistentSettings s) => s.SetBool("IncludeBrepEdges", true);

        static Brep Cube(double x) => Brep.CreateFromBox(new BoundingBox(new Point3d(x, 0, 0), new Point3d(x + 2, 2, 2)));

        /// <summary>The _ANGLE values of a node's "rhino-edges" child, one per segment.</summary>
        static float[] SegmentAngles(Session s, JsonElement node)
        {
            // Assumes the edge node is the first child of the object node.
            var edges = s.Nodes[node.GetProperty("children")[0].GetInt32()];
            Assert.Equal("rhino-edges", edges.GetProperty("name").GetString());
            var prim = s.Primitive(edges);
            // glTF mode 1 means LINES.
            Assert.Equal(1, prim.GetProperty("mode").GetInt32());
            var raw = s.View(prim.GetProperty("attributes").GetProperty("_ANGLE").GetInt32()).ToArray();
            // Each point has one 4-byte float and a segment has two points, so stepping 8 bytes
            // reads one value per segment.
            return Enumerable.Range(0, raw.Length / 8).Select(i => BitConverter.ToSingle(raw, i * 8)).ToArray();
        }

        /// <summary>
        /// Exports a single object named Part, with edges on unless other settings are given.
        /// </summary>
        static Session Export(GeometryBase geometry, Action<PersistentSettings> saved = null)
        {
            var doc = RhinoDoc.CreateHeadless(null);
            doc.Objects.Add(geometry, new ObjectAttributes { Name = "Part" });
            return Host.ExportSession(doc, saved ?? EdgesOn);
        }

        [Fact]
        public void ABoxBrepExportsItsMeshWithTwelveRightAngledEdges()
        {
            var s = Export(Cube(0));

            var body = s.Node("Part");
            // 12 triangles give 36 indices.
            Assert.Equal(36, s.Accessor(s.Primitive(body).GetProperty("indices").GetInt32()).GetProperty("count").GetInt32());
            Assert.Equal(Enumerable.Repeat(90f, 12), SegmentAngles(s, body).Select(a => MathF.Round(a, 3)));
            // 24 points are the 12 edges at two points each.
            Assert.Contains("edges: 1 objects, 24 points, 100% of triangles covered", s.Output);
        }

        [Fact]
        public void SmoothEdgesReadZeroAndOpenEdgesReadOneEighty()
        {
            // The profile's middle point splits one side into two coplanar faces.
            var profile = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 1, 0), new Point3d(0, 1, 0), new Point3d(0, 0, 0) });
            // The extrusion is not capped, so its top and bottom rims are open edges: five each.
            var s = Export(Extrusion.Create(profile, 1, false));
            var angles = SegmentAngles(s, s.Node("Part"));
            // 5 sides: 5 vertical edges (one of them smooth) and 10 open rim edges.
            Assert.Equal(1, angles.Count(a => a == 0f));
            Assert.Equal(10, angles.Count(a => a == 180f));
            // The four remaining vertical edges meet at right angles.
            Assert.Equal(4, angles.Count(a => Math.Abs(a - 90f) < 1e-3));
        }

        [Fact]
        public void SubDCreasesReadOneEightyAndSmoothEdgesZero()
        {
            var subd = SubD.CreateFromMesh(Host.Box());
            // Tagging one edge as a crease should make it the only 180 among the cube's 12 edges.
            subd.Edges.SetEdgeTags(new[] { subd.Edges[0] }, SubDEdgeTag.Crease);
            var s = Export(subd);
            var angles = SegmentAngles(s, s.Node("Part"));
            Assert.Equal(12, angles.Length);
            Assert.Equal(1, angles.Count(a => a == 180f));
            Assert.Equal(11, angles.Count(a => a == 0f));
        }
    
        [Fact]
        public void AnEdgeSetOverTheCapIsLeftForTheViewerAndCounted()
        {
            // 34,000 sides: 102,000 edges of 2 points each, over the 200,000-point cap.
            var points = Enumerable.Range(0, 34000).Select(i => new Point3d(Math.Cos(i * 2 * Math.PI / 34000), Math.Sin(i * 2 * Math.PI / 34000), 0)).ToList();
            // Repeating the first point closes the polyline.
            points.Add(points[0]);
            var s = Export(Extrusion.Create(new PolylineCurve(points), 1, true));

            // No children means no edge child was written for the object.
            Assert.False(s.Node("Part").TryGetProperty("children", out _));
            Assert.Contains("1 object(s) had too many edge points", s.Output);
        }

        [Fact]
        public void MergedBucketsCarryTheEdgesOfTheirObjects()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            doc.Objects.Add(Cube(0), new ObjectAttributes());
            doc.Objects.Add(Cube(5), new ObjectAttributes());
            // With no material and one layer, both cubes fall into a single merged bucket.
            var s = Host.ExportSession(doc, st => { EdgesOn(st); st.SetBool("MergeByMaterial", true); });

            // 12 edges per cube, from two cubes.
            Assert.Equal(24, SegmentAngles(s, s.Node("merged")).Length);
            // Two points a segment, as in the merged edge child.
            Assert.Contains("edges: 1 objects, 48 points", s.Output);
        }

        [Fact]
        public void AModifierThatStaysIncompleteIsExportedAfterTheWaitAndCounted()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            var id = doc.Objects.Add(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0) }), new ObjectAttributes { Name = "Pipe" });
            var pipe = doc.Objects.FindId(id);
            pipe.ModifierMeshes = new[] { Mesh.CreateFromBox(new BoundingBox(new Point3d(0, -0.1, -0.1), new Point3d(4, 0.1, 0.1)), 1, 1, 1) };
            // The curve's mesh comes from a box modifier mesh, and the incomplete counter is set
            // to -1 so the modifier is still reported as computing when the wait runs out.
            pipe.ModifierPassesIncomplete = -1;

            var s = Host.ExportSession(doc);

            // No mode property means the glTF default, triangles, rather than lines.
            Assert.False(s.Primitive(s.Node("Pipe")).TryGetProperty("mode", out _));
            Assert.Contains("1 object(s) meshed through their mesh modifiers", s.Output);
            // The box modifier mesh supplies the 6 faces.
            Assert.Contains("Pipe: 1 instance(s), 0 -> 6 faces, waited 20", s.Output);
            Assert.Contains("GAVE UP, still incomplete", s.Output);
            Assert.Contains("1 mesh modifier(s) were still computing after 20s", s.Output);
        }
    }
}
