/*
 * Builds small GLB files with GlbBuilder and reads back their JSON chunk to check how meshes are
 * encoded. OneNode and Strip produce a one-node document over a generated quad strip. The first
 * test compares quantized output with plain floats and traces a stored normal through the node
 * matrix. The second checks index width on either side of the 16-bit range.
 */
using System;
using System.Linq;
using System.Text.Json;
using Rhino.Geometry;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class GlbBuilderTests
    {
        /// <summary>
        /// A GLB has a 12-byte header, so the JSON chunk's length sits at byte 12. Its text starts
        /// at byte 20, after the chunk's length and type fields.
        /// </summary>
        static JsonElement Json(byte[] glb) =>
            JsonDocument.Parse(new ReadOnlyMemory<byte>(glb, 20, (int)BitConverter.ToUInt32(glb, 12))).RootElement;

        /// <summary>A GLB of one root node over the mesh.</summary>
        static byte[] OneNode(Mesh mesh, bool quantize)
        {
            var builder = new GlbBuilder(quantize);
            builder.AddRoot(builder.AddNode("n", builder.AddMesh(mesh, -1, false), null));
            return builder.Build("t");
        }

        /// <summary>A strip of n quads: 2n + 2 vertices.</summary>
        static Mesh Strip(int quads)
        {
            var m = new Mesh();
            // Vertex 2i lies at (i, 0, 0) and vertex 2i + 1 at (i, 1, 0), so a strip of 2 quads
            // has 6 vertices.
            for (int i = 0; i <= quads; i++) { m.Vertices.Add(i, 0, 0); m.Vertices.Add(i, 1, 0); }
            for (int i = 0; i < quads; i++) m.Faces.AddFace(2 * i, 2 * i + 2, 2 * i + 3, 2 * i + 1);
            return m;
        }

        [Fact]
        public void QuantizationStoresShortPositionsUnderADequantizationMatrix()
        {
            var q = Json(OneNode(Strip(2), true));
            // 5122 is glTF's SHORT component type and 5126 below is FLOAT.
            Assert.Equal(5122, q.GetProperty("accessors")[0].GetProperty("componentType").GetInt32());
            Assert.True(q.GetProperty("accessors")[0].GetProperty("normalized").GetBoolean());
            Assert.Equal("KHR_mesh_quantization", q.GetProperty("extensionsRequired")[0].GetString());
            Assert.True(q.GetProperty("nodes")[0].TryGetProperty("matrix", out _));

            // A ramp rising 1 in 10 is scaled (5, 0.5, 0.5) by its node; its normal must still
            // come out as (-1, 0, 10) once the viewer applies the scale's inverse.
            var ramp = new Mesh();
            ramp.Vertices.Add(0, 0, 0); ramp.Vertices.Add(10, 0, 1); ramp.Vertices.Add(10, 1, 1); ramp.Vertices.Add(0, 1, 0);
            ramp.Faces.AddFace(0, 1, 2, 3);
            var glb = OneNode(ramp, true);
            var r = Json(glb);
            var normal = r.GetProperty("meshes")[0].GetProperty("primitives")[0].GetProperty("attributes").GetProperty("NORMAL").GetInt32();
            // The binary chunk's data starts 28 bytes plus the JSON length into the file. That is
            // the 20 bytes before the JSON plus the 8-byte header of the second chunk.
            int at = 28 + (int)BitConverter.ToUInt32(glb, 12) + r.GetProperty("bufferViews")[r.GetProperty("accessors")[normal]
                .GetProperty("bufferView").GetInt32()].GetProperty("byteOffset").GetInt32();
            var matrix = r.GetProperty("nodes")[0].GetProperty("matrix");
            // The x and z scales of a column-major matrix are entries 0 and 10. With scales 5 and
            // 0.5, stored bytes in the ratio -5 to 5 become -1 and 10, giving -0.1. Rounding
            // absorbs byte precision.
            double nx = (sbyte)glb[at] / matrix[0].GetDouble(), nz = (sbyte)glb[at + 2] / matrix[10].GetDouble();
            Assert.Equal(-0.1, Math.Round(nx / nz, 2));

            var p = Json(OneNode(Strip(2), false));
            Assert.Equal(5126, p.GetProperty("accessors")[0].GetProperty("componentType").GetInt32());
            Assert.False(p.TryGetProperty("extensionsUsed", out _));
            Assert.False(p.GetProperty("nodes")[0].TryGetProperty("matrix", out _));
        }

        [Fact]
        public void IndicesWidenTo32BitsPast65535Vertices()
        {
            var glb = new GlbBuilder(false);
            // Strip(32766) has 2 × 32766 + 2 = 65534 vertices. 5123 is UNSIGNED_SHORT and 5125
            // UNSIGNED_INT.
            int small = glb.AddMesh(Strip(32766), -1, false);   // 65534 vertices
            int large = glb.AddMesh(Strip(32767), -1, false);   // 65536 vertices
            var json = Json(glb.Build("t"));
            int IndexType(int mesh) => json.GetProperty("accessors")[json.GetProperty("meshes")[mesh]
                .GetProperty("primitives")[0].GetProperty("indices").GetInt32()].GetProperty("componentType").GetInt32();
            Assert.Equal(5123, IndexType(small));
            Assert.Equal(5125, IndexType(large));
        }
    }
}
