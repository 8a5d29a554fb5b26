/*
 * Exports a small but varied document end to end and checks both the container and its metadata.
 * The document holds nested layers, a material, a meshed box, a text dot, a linear dimension and a
 * named perspective view. Only the box becomes a glTF node; the dot and the dimension appear in
 * the annotation list. The box vertex is read back from the quantized buffer to show that
 * positions survive export.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class SessionExportTests
    {
        [Fact]
        public void WriteFileExportsTheDocumentAsASession()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            var site = new Layer { Name = "Site", Color = Color.Red };
            doc.Layers.Add(site);
            // Walls is a child of Site, so its full path is expected to read "Site::Walls", with
            // parentIndex pointing at Site.
            int walls = doc.Layers.Add(new Layer { Name = "Walls", Color = Color.Blue, ParentLayerId = site.Id });
            int clay = doc.Materials.Add(new Material { Name = "Clay", DiffuseColor = Color.Orange });
            doc.Objects.Add(Mesh.CreateFromBox(new BoundingBox(new Point3d(2, 4, 6), new Point3d(12, 10, 8)), 1, 1, 1),
                new ObjectAttributes { Name = "Box", LayerIndex = walls, MaterialIndex = clay, MaterialSource = ObjectMaterialSource.MaterialFromObject });
            doc.Objects.Add(new TextDot("Gate", new Point3d(1, 2, 3)), new ObjectAttributes { LayerIndex = walls });
            doc.Objects.Add(new LinearDimension(Plane.WorldXY, new Point2d(0, 0), new Point2d(4, 0), new Point2d(2, -1)), new ObjectAttributes());
            var view = doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, Rectangle.Empty, false);
            view.ActiveViewport.DisplayMode = DisplayModeDescription.FindByName("Rendered");
            // The target is the origin and the camera sits at (0, -30, 10), so the view direction
            // is target minus camera, (0, 30, -10).
            view.ActiveViewport.SetCameraLocations(new Point3d(0, 0, 0), new Point3d(0, -30, 10));
            doc.NamedViews.Add("Entry", view.ActiveViewport.Id);

            var s = Host.ExportSession(doc);

            Assert.Equal(RhvWriter.CONTAINER_VERSION, s.Version);
            var layers = s.Meta.GetProperty("parsedLayers").EnumerateArray().ToList();
            // The parsed layer list is indexed by document layer index.
            Assert.Equal("Site::Walls", layers[walls].GetProperty("name").GetString());
            Assert.Equal(site.Index, layers[walls].GetProperty("parentIndex").GetInt32());
            var annotations = s.Meta.GetProperty("parsedAnnotations").EnumerateArray().ToList();
            Assert.Equal(new[] { "TextDot", "Text" }, annotations.Select(a => a.GetProperty("type").GetString()));
            Assert.Equal("Gate", annotations[0].GetProperty("text").GetString());
            // linePoint2 is the dimension's second definition point, (4, 0).
            Assert.Equal(4, annotations[1].GetProperty("dimPoints").GetProperty("linePoint2")[0].GetDouble());
            Assert.Equal("Entry", s.Meta.GetProperty("rhinoNamedViews")[0].GetProperty("name").GetString());
            Assert.Equal(new[] { 0.0, 30.0, -10.0 }, s.Meta.GetProperty("rhinoNamedViews")[0].GetProperty("direction")
                .EnumerateArray().Select(d => d.GetDouble()));
            Assert.Equal("rendered", s.Meta.GetProperty("displayMode").GetString());
            Assert.Equal(1, s.Nodes.GetArrayLength());
            Assert.Equal(1, s.Gltf.GetProperty("meshes").GetArrayLength());

            // Vertex 2 of the box is its corner (12, 10, 6), stored quantized under the node matrix.
            var box = s.Node("Box");
            var position = s.Primitive(box).GetProperty("attributes").GetProperty("POSITION").GetInt32();
            var q = s.View(position).ToArray();
            // Each vertex takes three int16 values (6 bytes), so vertex 2 starts at byte 12 and
            // component i at 12 + 2i. Dividing by 32767 maps the value into -1..1.
            double Snorm(int i) => BitConverter.ToInt16(q, 2 * 6 + 2 * i) / 32767.0;
            // The node matrix then dequantizes that normalized corner back into document units.
            var p = Session.Apply(box, Snorm(0), Snorm(1), Snorm(2));
            Assert.Equal(new[] { 12.0, 10.0, 6.0 }, p.Select(v => Math.Round(v, 3)));
            // The two annotations are the text dot and the linear dimension.
            Assert.Contains("1 objects, 0 curves, 3 layers, 2 annotations", s.Output);
        }
    }
}
