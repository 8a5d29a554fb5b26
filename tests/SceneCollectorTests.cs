/*
 * Checks how scene objects reach the glTF output. Each test builds a new headless Rhino document,
 * exports it through Host.ExportSession and reads the JSON through the Session helpers. The tests
 * cover which objects are in scope, merging by material and layer, nested block transforms, and
 * the fallback from a missing material to the display colour. No state is shared between tests, so
 * they can run in any order.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class SceneCollectorTests
    {
        /// <summary>
        /// Builds object attributes. A material index of zero or more makes the object use that
        /// material; the default -1 leaves the material source on the layer.
        /// </summary>
        static ObjectAttributes Attrs(string name, int material = -1, int layer = 0) => new ObjectAttributes
        {
            Name = name,
            LayerIndex = layer,
            MaterialIndex = material,
            MaterialSource = material >= 0 ? ObjectMaterialSource.MaterialFromObject : ObjectMaterialSource.MaterialFromLayer,
        };

        [Fact]
        public void ScopeTakesTheSelectionOrEveryHiddenAndLockedObject()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            var shown = doc.Objects.Add(Host.Box(0), Attrs("Shown"));
            var hidden = doc.Objects.Add(Host.Box(2), Attrs("Hidden"));
            var locked = doc.Objects.Add(Host.Box(4), Attrs("Locked"));
            // Hiding and locking by id after adding, then selecting only the first box, leaves one
            // object in each state.
            doc.Objects.Hide(hidden, true);
            doc.Objects.Lock(locked, true);
            doc.Objects.Select(shown);

            // Without the selection flag, all three boxes are expected in the export, hidden and
            // locked ones included. The hidden state survives as visible = false in the node's
            // extras.
            var all = Host.ExportSession(doc);
            Assert.Equal(3, all.Nodes.GetArrayLength());
            Assert.False(all.Node("Hidden").GetProperty("extras").GetProperty("attributes").GetProperty("visible").GetBoolean());

            // With selected: true, only the box selected above remains.
            var selected = Host.ExportSession(doc, selected: true);
            Assert.Equal("Shown", selected.Nodes.EnumerateArray().Single().GetProperty("name").GetString());
        }

        [Fact]
        public void MergeByMaterialBucketsObjectsByMaterialAndLayer()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            // The second layer is what splits C from A and B, even though all three use Clay.
            int other = doc.Layers.Add(new Layer { Name = "Other" });
            int clay = doc.Materials.Add(new Material { Name = "Clay" });
            doc.Objects.Add(Host.Box(0), Attrs("A", clay));
            doc.Objects.Add(Host.Box(2), Attrs("B", clay));
            doc.Objects.Add(Host.Box(4), Attrs("C", clay, other));

            var perObject = Host.ExportSession(doc);
            // Without merging, the test expects one mesh per object.
            Assert.Equal(3, perObject.Gltf.GetProperty("meshes").GetArrayLength());

            // MergeByMaterial is expected to give two buckets: A and B on the default layer, and C
            // on Other.
            var merged = Host.ExportSession(doc, s => s.SetBool("MergeByMaterial", true));
            Assert.Equal(2, merged.Count("merged"));
            var counts = merged.Nodes.EnumerateArray()
                .Select(n => merged.Accessor(merged.Primitive(n).GetProperty("indices").GetInt32()).GetProperty("count").GetInt32())
                .OrderBy(c => c);
            // Each box mesh is expected to have 36 indices, so the bucket holding A and B reads 72
            // and C alone reads 36. Sorting the counts makes the node order irrelevant.
            Assert.Equal(new[] { 36, 72 }, counts);
            Assert.Contains("merged 3 object(s) into 2 mesh(es)", merged.Output);
        }

        [Fact]
        public void BlockInstancesNestTheirTransforms()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            // Inner holds one box named Leaf. Outer holds a reference to Inner shifted 5 in y, and
            // the two top-level instances place Outer at x = 100 and x = 200.
            int inner = doc.InstanceDefinitions.Add("Inner", "", Point3d.Origin, new GeometryBase[] { Host.Box(0) }, new[] { Attrs("Leaf") });
            int outer = doc.InstanceDefinitions.Add("Outer", "", Point3d.Origin,
                new GeometryBase[] { new InstanceReferenceGeometry(doc.InstanceDefinitions[inner].Id, Transform.Translation(0, 5, 0)) }, null);
            var outerId = doc.InstanceDefinitions[outer].Id;
            doc.Objects.Add(new InstanceReferenceGeometry(outerId, Transform.Translation(100, 0, 0)), Attrs("I1"));
            doc.Objects.Add(new InstanceReferenceGeometry(outerId, Transform.Translation(200, 0, 0)), Attrs("I2"));

            var s = Host.ExportSession(doc);

            // Two instances share one mesh; each parent carries its placement, the member the nested one.
            Assert.Equal(1, s.Gltf.GetProperty("meshes").GetArrayLength());
            var parents = s.Named("Outer");
            // Applying each Outer node's matrix to the origin and taking x yields its placement:
            // 100 and 200.
            Assert.Equal(new[] { 100.0, 200.0 }, parents.Select(p => Session.Apply(p, 0, 0, 0)[0]));
            var leaf = s.Node("Leaf");
            Assert.True(leaf.GetProperty("extras").GetProperty("attributes").GetProperty("isInstanceDefinitionObject").GetBoolean());
            // The leaf's corner (0, 0, 0) sits at y = 5 in the block, after its dequantization.
            var corner = Session.Apply(leaf, -1, -1, -1);
            // Rounding to six decimals absorbs floating error from the matrix product.
            Assert.Equal(new[] { 0.0, 5.0, 0.0 }, corner.Select(v => Math.Round(v, 6)));
        }

        [Fact]
        public void ObjectsWithoutMaterialFallBackToTheirDisplayColour()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            // The red layer colour is the only colour source for the two plain boxes.
            int red = doc.Layers.Add(new Layer { Name = "Red", Color = Color.FromArgb(255, 0, 0) });
            var steel = new Material { Name = "Steel", DiffuseColor = Color.White };
            // The material is converted to physically based before Metallic is set on its PBR
            // part.
            steel.ToPhysicallyBased();
            steel.PhysicallyBased.Metallic = 1.0;
            int steelIndex = doc.Materials.Add(steel);
            doc.Objects.Add(Host.Box(0), Attrs("Metal", steelIndex));
            doc.Objects.Add(Host.Box(2), Attrs("Plain1", -1, red));
            doc.Objects.Add(Host.Box(4), Attrs("Plain2", -1, red));

            var s = Host.ExportSession(doc);

            // Two materials are expected: Steel, and one red material shared by both plain boxes.
            Assert.Equal(2, s.Gltf.GetProperty("materials").GetArrayLength());
            var metal = s.Material("Metal").GetProperty("pbrMetallicRoughness");
            Assert.Equal(1.0, metal.GetProperty("metallicFactor").GetDouble());
            var plain = s.Material("Plain2").GetProperty("pbrMetallicRoughness");
            Assert.Equal(new[] { 1.0, 0, 0, 1 }, plain.GetProperty("baseColorFactor").EnumerateArray().Select(v => v.GetDouble()));
            // The fallback material is expected to carry a roughness of 0.8.
            Assert.Equal(0.8, plain.GetProperty("roughnessFactor").GetDouble());
            Assert.Contains("1 object(s) had no material", s.Output);
        }
    }
}
