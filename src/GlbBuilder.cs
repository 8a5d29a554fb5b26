/*
 * Builds a glTF 2.0 binary (GLB) file in memory: callers add textures, materials, meshes, line
 * geometry and nodes, then call Build once to get the finished bytes. Each Add method appends its
 * raw data to one shared binary stream and records bufferView and accessor entries that point into
 * it by offset. The returned integers are indices into the JSON arrays, and callers pass them to
 * later calls, such as a material index to AddMesh or a mesh index to AddNode. When quantization
 * is on, each mesh's positions are stored relative to its bounding box, and AddNode or
 * AddEdgeChildNode put the restoring transform into the node matrix.
 */
using Rhino.Geometry;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace ByRhinoView.Export
{
    // Minimal dependency-free GLB (glTF 2.0 binary) writer.
    // Buffer layout: one binary buffer with bufferViews/accessors.
    internal sealed class GlbBuilder
    {
        const uint GLB_MAGIC = 0x46546C67; // 'glTF'
        const uint CHUNK_JSON = 0x4E4F534A; // 'JSON'
        const uint CHUNK_BIN = 0x004E4942; // 'BIN\0'

        // accessor component types
        const int BYTE = 5120, FLOAT = 5126, UNSIGNED_INT = 5125, UNSIGNED_SHORT = 5123, SHORT = 5122;

        /// <summary>
        /// Single growing binary buffer (buffer 0) shared by every bufferView; Build pads it to a
        /// multiple of 4 and emits it as the BIN chunk.
        /// </summary>
        private readonly MemoryStream _bin = new MemoryStream();
        /// <summary>
        /// Names of the material extensions used by any material, collected by AddMaterial for
        /// extensionsUsed; the sorted set drops duplicates and keeps the output order stable.
        /// </summary>
        private readonly SortedSet<string> _materialExtensions = new SortedSet<string>();
        /// <summary>
        /// The JSON arrays below are appended in step with the binary writes, so each list position
        /// is the index that other entries refer to.
        /// </summary>
        private readonly List<object> _accessors = new List<object>();
        private readonly List<object> _bufferViews = new List<object>();
        private readonly List<object> _meshes = new List<object>();
        private readonly List<object> _materials = new List<object>();
        private readonly List<object> _images = new List<object>();
        private readonly List<object> _samplers = new List<object>();
        private readonly List<object> _textures = new List<object>();
        /// <summary>
        /// Nodes are kept as dictionaries so AddNode and AddEdgeChildNode can build them key by
        /// key; only indices added through AddRoot go into the scene.
        /// </summary>
        private readonly List<Dictionary<string, object>> _nodes = new List<Dictionary<string, object>>();
        private readonly List<int> _rootNodes = new List<int>();
        /// <summary>
        /// The key also includes both wrap flags, so identical image bytes with different repeat
        /// settings get separate textures, and separate copies of the image in the buffer.
        /// </summary>
        private readonly Dictionary<string, int> _textureByHash = new Dictionary<string, int>(); // image content hash -> texture index

        /// <summary>
        /// Chosen once per builder, so every mesh from AddMesh is either all float or all
        /// quantized.
        /// </summary>
        private readonly bool _quantize;
        /// <summary>
        /// Only meshes whose dequant transform is not identity are entered here; AddNode and
        /// AddEdgeChildNode look them up by mesh index.
        /// </summary>
        private readonly Dictionary<int, Transform> _meshDequant = new Dictionary<int, Transform>(); // meshIndex -> dequant transform
        /// <summary>
        /// Set by AddMesh when quantizing, and read by Build to declare KHR_mesh_quantization as
        /// required.
        /// </summary>
        private bool _wroteQuantized; // any mesh stored with SHORT/BYTE attributes

        /// <summary>
        /// quantize selects 16-bit positions and 8-bit normals in AddMesh; line geometry is always
        /// written as float.
        /// </summary>
        public GlbBuilder(bool quantize) { _quantize = quantize; }

        /// <summary>
        /// Embeds an encoded image in the binary buffer and returns its texture index, reusing the
        /// existing index when the same bytes and wrap flags were added before; null or empty input
        /// returns -1.
        /// </summary>
        public int AddTexture(byte[] imageBytes, string mimeType, bool repeatU, bool repeatV)
        {
            if (imageBytes == null || imageBytes.Length == 0) return -1;
            string key;
            // Key is the Base64 SHA-256 of the bytes plus the flags as text, e.g. repeatU true and
            // repeatV false give a suffix of "|TrueFalse".
            using (var sha = SHA256.Create()) key = Convert.ToBase64String(sha.ComputeHash(imageBytes)) + "|" + repeatU + repeatV;
            if (_textureByHash.TryGetValue(key, out int existing)) return existing;

            // Each image gets its own bufferView, so BeginView pads the buffer to a 4-byte
            // boundary first.
            int view = BeginView();
            _bin.Write(imageBytes, 0, imageBytes.Length);
            int bv = EndView(view);

            _images.Add(new Dictionary<string, object> { ["bufferView"] = bv, ["mimeType"] = mimeType });
            // Each new texture gets its own sampler and image, so the three lists stay the same
            // length and their indices match.
            _samplers.Add(new Dictionary<string, object> { ["wrapS"] = repeatU ? 10497 : 33071, ["wrapT"] = repeatV ? 10497 : 33071 }); // REPEAT : CLAMP
            _textures.Add(new Dictionary<string, object> { ["sampler"] = _samplers.Count - 1, ["source"] = _images.Count - 1 });
            int tex = _textures.Count - 1;
            _textureByHash[key] = tex;
            // Counts only newly embedded bytes; a texture reused from the hash table adds nothing.
            EmbeddedImageBytes += imageBytes.Length;
            return tex;
        }

        /// <summary>
        /// Material inputs for AddMaterial; texture fields hold indices from AddTexture, and -1
        /// means no texture.
        /// </summary>
        internal sealed class MaterialSpec
        {
            public string Name;
            /// <summary>
            /// Linear RGBA, which must not be null because AddMaterial reads its Length; a fourth
            /// value below 1 makes the material blended.
            /// </summary>
            public double[] BaseColorLinear;
            public double Metallic, Roughness;
            public double Transmission;      // 0..1 -> KHR_materials_transmission
            public double Clearcoat;         // 0..1 -> KHR_materials_clearcoat
            public double ClearcoatRoughness;
            public double Sheen;             // 0..1 -> KHR_materials_sheen
            public double[] SheenColorLinear;
            public double Anisotropy;        // 0..1 -> KHR_materials_anisotropy
            public double AnisotropyRotation;
            public double[] EmissiveLinear;
            public int BaseColorTexture = -1;
            public int NormalTexture = -1;
            public double NormalScale = 1.0;
            public int MetallicRoughnessTexture = -1;
            public int OcclusionTexture = -1;
            public double OcclusionStrength = 1.0;
            public int EmissiveTexture = -1;
            /// <summary>
            /// Ior, Specular, NormalScale, OcclusionStrength and EmissiveStrength default to the
            /// glTF default values, and AddMaterial writes each one only when it differs from that
            /// default.
            /// </summary>
            public double Ior = 1.5;
            public double Specular = 1.0;
            public double EmissiveStrength = 1.0;
        }

        /// <summary>
        /// Running total of image bytes embedded by AddTexture.
        /// </summary>
        public long EmbeddedImageBytes { get; private set; }
        /// <summary>
        /// Turns a MaterialSpec into a glTF material dictionary and returns its index; factors
        /// equal to their glTF defaults are left out, and extensions are added only for features
        /// that are used.
        /// </summary>
        public int AddMaterial(MaterialSpec spec)
        {
            var pbr = new Dictionary<string, object>
            {
                ["baseColorFactor"] = spec.BaseColorLinear,
                ["metallicFactor"] = spec.Metallic,
                ["roughnessFactor"] = spec.Roughness,
            };
            if (spec.BaseColorTexture >= 0) pbr["baseColorTexture"] = new Dictionary<string, object> { ["index"] = spec.BaseColorTexture };
            if (spec.MetallicRoughnessTexture >= 0) pbr["metallicRoughnessTexture"] = new Dictionary<string, object> { ["index"] = spec.MetallicRoughnessTexture };

            // Every material is written double-sided.
            var mat = new Dictionary<string, object> { ["pbrMetallicRoughness"] = pbr, ["doubleSided"] = true };
            if (!string.IsNullOrEmpty(spec.Name)) mat["name"] = spec.Name;

            if (spec.NormalTexture >= 0)
            {
                var n = new Dictionary<string, object> { ["index"] = spec.NormalTexture };
                // The scale is written only when it differs from 1 by more than 1e-4, e.g. 0.5 is
                // written and 1.00005 is not.
                if (Math.Abs(spec.NormalScale - 1.0) > 1e-4) n["scale"] = spec.NormalScale;
                mat["normalTexture"] = n;
            }
            if (spec.OcclusionTexture >= 0)
            {
                var o = new Dictionary<string, object> { ["index"] = spec.OcclusionTexture };
                if (Math.Abs(spec.OcclusionStrength - 1.0) > 1e-4) o["strength"] = spec.OcclusionStrength;
                mat["occlusionTexture"] = o;
            }
            if (spec.EmissiveTexture >= 0) mat["emissiveTexture"] = new Dictionary<string, object> { ["index"] = spec.EmissiveTexture };
            // Blending applies only to non-transmissive materials; e.g. alpha 0.4 with
            // Transmission 0 gives BLEND, but the same alpha with Transmission 0.3 does not.
            if (spec.Transmission <= 0.0 && spec.BaseColorLinear.Length > 3 && spec.BaseColorLinear[3] < 1.0) mat["alphaMode"] = "BLEND";

            var extensions = new Dictionary<string, object>();
            if (spec.Transmission > 0.0)
            {
                extensions["KHR_materials_transmission"] = new Dictionary<string, object> { ["transmissionFactor"] = spec.Transmission };
                // IOR is written only together with transmission, and only when it differs from
                // 1.5.
                if (Math.Abs(spec.Ior - 1.5) > 1e-4) extensions["KHR_materials_ior"] = new Dictionary<string, object> { ["ior"] = spec.Ior };
            }
            // Specular is written only when it is below 1.
            if (spec.Specular < 1.0) extensions["KHR_materials_specular"] = new Dictionary<string, object> { ["specularFactor"] = spec.Specular };
            if (spec.Clearcoat > 0.0)
            {
                extensions["KHR_materials_clearcoat"] = new Dictionary<string, object>
                {
                    ["clearcoatFactor"] = spec.Clearcoat,
                    ["clearcoatRoughnessFactor"] = spec.ClearcoatRoughness,
                };
            }
            // Sheen needs both a positive amount and a color; its roughness is taken from the
            // material's Roughness.
            if (spec.Sheen > 0.0 && spec.SheenColorLinear != null)
            {
                extensions["KHR_materials_sheen"] = new Dictionary<string, object>
                {
                    ["sheenColorFactor"] = spec.SheenColorLinear,
                    ["sheenRoughnessFactor"] = spec.Roughness,
                };
            }
            if (spec.Anisotropy > 0.0)
            {
                extensions["KHR_materials_anisotropy"] = new Dictionary<string, object>
                {
                    ["anisotropyStrength"] = spec.Anisotropy,
                    ["anisotropyRotation"] = spec.AnisotropyRotation,
                };
            }
            if (spec.EmissiveLinear != null)
            {
                var ec = spec.EmissiveLinear;
                // Emissive is written only when at least one RGB component is positive, so
                // EmissiveLinear needs at least three values; an all-zero color also drops
                // EmissiveStrength.
                if (ec[0] > 0 || ec[1] > 0 || ec[2] > 0)
                {
                    mat["emissiveFactor"] = ec;
                    if (Math.Abs(spec.EmissiveStrength - 1.0) > 1e-4)
                        extensions["KHR_materials_emissive_strength"] = new Dictionary<string, object> { ["emissiveStrength"] = spec.EmissiveStrength };
                }
            }
            if (extensions.Count > 0)
            {
                mat["extensions"] = extensions;
                // Records the extension names so Build can list them in extensionsUsed.
                foreach (var k in extensions.Keys) _materialExtensions.Add(k);
            }

            _materials.Add(mat);
            return _materials.Count - 1;
        }

        // Triangle mesh -> primitive with POSITION (+ NORMAL, optional TEXCOORD_0).
        public int AddMesh(Mesh mesh, int materialIndex, bool withTexCoords)
        {
            // Returns -1 for null or empty input; otherwise returns the new mesh index, which
            // AddNode takes.
            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0) return -1;
            // Works on a copy, so triangulating and computing normals leave the caller's mesh
            // unchanged; the copy is disposed on every exit after this point.
            var m = mesh.DuplicateMesh();
            if (m == null) return -1;
            // After this, every face is a triangle, which WriteIndices and the tcount*3 index
            // count rely on.
            m.Faces.ConvertQuadsToTriangles();
            // Normals are computed only when there is not exactly one per vertex, so existing
            // normals are kept as they are.
            if (m.Normals.Count != m.Vertices.Count)
            {
                m.Normals.ComputeNormals();
                m.Normals.UnitizeNormals();
            }

            int vcount = m.Vertices.Count;
            int tcount = m.Faces.TriangleCount;
            if (vcount == 0 || tcount == 0) { m.Dispose(); return -1; }

            // Texture coordinates are written only when requested and when there is exactly one
            // per vertex; otherwise TEXCOORD_0 is left out.
            bool tex = withTexCoords && m.TextureCoordinates.Count == vcount;

            var attributes = new Dictionary<string, object>();
            Transform dequant = Transform.Identity;
            bool usedQuant = false;
            // Positions must be written first, because the quantized normals depend on the dequant
            // scale that WriteQuantizedPositions returns.
            if (_quantize)
            {
                attributes["POSITION"] = WriteQuantizedPositions(m, vcount, out dequant);
                attributes["NORMAL"] = WriteQuantizedNormals(m, vcount, dequant);
                usedQuant = true;
                _wroteQuantized = true;
            }
            else
            {
                attributes["POSITION"] = WriteFloatPositions(m, vcount);
                attributes["NORMAL"] = WriteFloatNormals(m, vcount);
            }
            if (tex) attributes["TEXCOORD_0"] = WriteTexCoords(m, vcount);

            // Each attribute and the indices go into their own bufferView, in the order they are
            // written.
            int indices = WriteIndices(m, vcount, tcount);

            var prim = new Dictionary<string, object>
            {
                ["attributes"] = attributes,
                ["indices"] = indices,
            };
            if (materialIndex >= 0) prim["material"] = materialIndex;

            var meshObj = new Dictionary<string, object> { ["primitives"] = new List<object> { prim } };
            if (m.IsClosed)
            {
                // Solid marker for closed meshes.
                meshObj["extras"] = new Dictionary<string, object> { ["solid"] = true };
            }
            _meshes.Add(meshObj);
            int mi = _meshes.Count - 1;
            // This entry is what lets a later AddNode for this mesh index put the bounding-box
            // transform back.
            if (usedQuant && !dequant.IsIdentity) _meshDequant[mi] = dequant;

            m.Dispose();
            return mi;
        }

        public int MeshCount { get { return _meshes.Count; } }
        public int NodeCount { get { return _nodes.Count; } }
        public int TextureCount { get { return _textures.Count; } }

        /// <summary>
        /// Writes one float per coordinate and tracks per-axis min and max, which glTF requires on
        /// POSITION accessors.
        /// </summary>
        private int WriteFloatPositions(Mesh m, int vcount)
        {
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            int view = BeginView();
            using (var bw = new BinaryWriter(_bin, Encoding.UTF8, leaveOpen: true))
            {
                for (int i = 0; i < vcount; i++)
                {
                    var v = m.Vertices[i];
                    bw.Write(v.X);
                    bw.Write(v.Y);
                    bw.Write(v.Z);
                    if (v.X < min[0]) min[0] = v.X;
                    if (v.X > max[0]) max[0] = v.X;
                    if (v.Y < min[1]) min[1] = v.Y;
                    if (v.Y > max[1]) max[1] = v.Y;
                    if (v.Z < min[2]) min[2] = v.Z;
                    if (v.Z > max[2]) max[2] = v.Z;
                }
            }
            int bv = EndView(view);
            return AddAccessor(bv, FLOAT, vcount, "VEC3", min, max, normalized: false);
        }

        /// <summary>
        /// Writes normals as float VEC3 with no bounds; these are the normals AddMesh kept or
        /// computed and unitized.
        /// </summary>
        private int WriteFloatNormals(Mesh m, int vcount)
        {
            int view = BeginView();
            using (var bw = new BinaryWriter(_bin, Encoding.UTF8, leaveOpen: true))
            {
                for (int i = 0; i < vcount; i++)
                {
                    var n = m.Normals[i];
                    bw.Write(n.X);
                    bw.Write(n.Y);
                    bw.Write(n.Z);
                }
            }
            int bv = EndView(view);
            return AddAccessor(bv, FLOAT, vcount, "VEC3", null, null, normalized: false);
        }

        private int WriteQuantizedPositions(Mesh m, int vcount, out Transform dequant)
        {
            // Quantize to signed 16-bit SNORM relative to bounding box, with a
            // node-level transform restoring scale + translation.
            BoundingBox bb = m.GetBoundingBox(accurate: true);
            Point3d c = bb.Center;
            // Half-extents of the bounding box, so vertices map to -1..1 about the center.
            double sx = Math.Max((bb.Max.X - bb.Min.X) * 0.5, 0.0);
            double sy = Math.Max((bb.Max.Y - bb.Min.Y) * 0.5, 0.0);
            double sz = Math.Max((bb.Max.Z - bb.Min.Z) * 0.5, 0.0);
            // A flat axis, with a half-extent of 1e-12 or less, uses 1 instead to avoid dividing
            // by zero, so every vertex quantizes to 0 on that axis.
            double ex = sx > 1e-12 ? sx : 1.0;
            double ey = sy > 1e-12 ? sy : 1.0;
            double ez = sz > 1e-12 ? sz : 1.0;

            // dequant: local (-1..1) -> world.
            var s = Transform.Identity;
            s[0, 0] = ex; s[1, 1] = ey; s[2, 2] = ez;
            // Scale is applied first, then translation. E.g. x ranges 0..10: c.X=5, ex=5, and a
            // stored value of 1 maps back to 5+5*1=10.
            dequant = Transform.Translation(c.X, c.Y, c.Z) * s;

            // Bounds start inverted and are tracked as raw short values, which is how glTF expects
            // min and max for SHORT accessors.
            var min = new[] { 32767.0, 32767.0, 32767.0 };
            var max = new[] { -32768.0, -32768.0, -32768.0 };
            int view = BeginView();
            using (var bw = new BinaryWriter(_bin, Encoding.UTF8, leaveOpen: true))
            {
                for (int i = 0; i < vcount; i++)
                {
                    var v = m.Vertices[i];
                    // E.g. with c.X=5 and ex=5, x=6 gives 0.2, which becomes round(6553.4)=6553;
                    // x=10 gives 1, which becomes 32767.
                    short qx = Quantize16((v.X - c.X) / ex);
                    short qy = Quantize16((v.Y - c.Y) / ey);
                    short qz = Quantize16((v.Z - c.Z) / ez);
                    bw.Write(qx); bw.Write(qy); bw.Write(qz);
                    if (qx < min[0]) min[0] = qx;
                    if (qx > max[0]) max[0] = qx;
                    if (qy < min[1]) min[1] = qy;
                    if (qy > max[1]) max[1] = qy;
                    if (qz < min[2]) min[2] = qz;
                    if (qz > max[2]) max[2] = qz;
                }
            }
            int bv = EndView(view);
            return AddAccessor(bv, SHORT, vcount, "VEC3", min, max, normalized: true);
        }

        /// <summary>
        /// Writes normals as normalized signed bytes; the dequant transform must be the one
        /// returned by WriteQuantizedPositions for the same mesh.
        /// </summary>
        private int WriteQuantizedNormals(Mesh m, int vcount, Transform dequant)
        {
            // BYTE normalized normals with a 4-byte aligned stride (3 bytes + 1 pad).
            int view = BeginView();
            using (var bw = new BinaryWriter(_bin, Encoding.UTF8, leaveOpen: true))
            {
                for (int i = 0; i < vcount; i++)
                {
                    // The node's dequant scale reaches normals as its inverse, so they are stored
                    // pre-scaled by it and unitized.
                    var n = m.Normals[i];
                    double nx = n.X * dequant[0, 0], ny = n.Y * dequant[1, 1], nz = n.Z * dequant[2, 2];
                    // E.g. normal (0.6,0.8,0) with ex=2 and ey=1 becomes (1.2,0.8,0), length about
                    // 1.442, so about (0.832,0.555,0), stored as 106, 70, 0.
                    double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    if (len > 0) { nx /= len; ny /= len; nz /= len; }
                    bw.Write(Quantize8(nx));
                    bw.Write(Quantize8(ny));
                    bw.Write(Quantize8(nz));
                    // The padding byte keeps each vertex 4 bytes long, which matches the
                    // byteStride of 4 set below.
                    bw.Write((sbyte)0);
                }
            }
            int bv = EndView(view);
            return AddAccessor(bv, BYTE, vcount, "VEC3", null, null, normalized: true, byteStride: 4);
        }

        /// <summary>
        /// Writes float UVs with V flipped, so a V of 0.25 is stored as 0.75.
        /// </summary>
        private int WriteTexCoords(Mesh m, int vcount)
        {
            int view = BeginView();
            using (var bw = new BinaryWriter(_bin, Encoding.UTF8, leaveOpen: true))
            {
                for (int i = 0; i < vcount; i++)
                {
                    var t = m.TextureCoordinates[i];
                    bw.Write(t.X);
                    bw.Write(1.0f - t.Y); // flip V: glTF origin is top-left
                }
            }
            int bv = EndView(view);
            return AddAccessor(bv, FLOAT, vcount, "VEC2", null, null, normalized: false);
        }

        /// <summary>
        /// Writes triangle indices as 16-bit values when they fit and as 32-bit values otherwise;
        /// the accessor count is tcount*3.
        /// </summary>
        private int WriteIndices(Mesh m, int vcount, int tcount)
        {
            // 16-bit is used up to 65535 vertices, where the largest index is 65534.
            bool use32 = vcount > 65535;
            int view = BeginView();
            using (var bw = new BinaryWriter(_bin, Encoding.UTF8, leaveOpen: true))
            {
                for (int i = 0; i < m.Faces.Count; i++)
                {
                    var f = m.Faces[i];
                    // After triangulation in AddMesh no face should be skipped here, so the
                    // written count matches tcount*3.
                    if (!f.IsTriangle) continue;
                    if (use32)
                    {
                        bw.Write((uint)f.A);
                        bw.Write((uint)f.B);
                        bw.Write((uint)f.C);
                    }
                    else
                    {
                        bw.Write((ushort)f.A);
                        bw.Write((ushort)f.B);
                        bw.Write((ushort)f.C);
                    }
                }
            }
            int bvView = EndView(view);
            int ct = use32 ? UNSIGNED_INT : UNSIGNED_SHORT;
            return AddAccessor(bvView, ct, tcount * 3, "SCALAR", null, null, normalized: false);
        }

        /// <summary>
        /// Maps -1..1 to a signed 16-bit value and clamps to ±32767, so -32768 is never produced
        /// and the range stays symmetric.
        /// </summary>
        private static short Quantize16(double normalized)
        {
            double q = Math.Round(normalized * 32767.0);
            if (q > 32767.0) q = 32767.0;
            if (q < -32767.0) q = -32767.0;
            return (short)q;
        }

        /// <summary>
        /// Same mapping for signed bytes, clamped to ±127; e.g. 0.5 becomes round(63.5)=64.
        /// </summary>
        private static sbyte Quantize8(double normalized)
        {
            double q = Math.Round(normalized * 127.0);
            if (q > 127.0) q = 127.0;
            if (q < -127.0) q = -127.0;
            return (sbyte)q;
        }

        // --- Edges export ---
        // Polylines written as line segments (mode 1 = LINES), all in one chunk in
        // polyline order, with an optional per-vertex _ANGLE attribute.
        public int AddLineSegments(List<Polyline> polylines, int materialIndex, List<float> anglesPerPolyline = null)
        {
            // Returns -1 when no polyline has at least two points; otherwise returns a new mesh
            // index holding a single LINES primitive.
            if (polylines == null || polylines.Count == 0) return -1;
            int segCount = 0;
            // Each polyline of n points gives n-1 segments, and each segment writes both
            // endpoints, so a 4-point polyline writes 6 vertices.
            foreach (var pl in polylines) if (pl != null && pl.Count >= 2) segCount += pl.Count - 1;
            if (segCount == 0) return -1;
            // Angles are used only when there is exactly one per polyline, so they stay aligned
            // with the polylines by index.
            bool hasAngles = anglesPerPolyline != null && anglesPerPolyline.Count == polylines.Count;

            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            int view = BeginView();
            using (var bw = new BinaryWriter(_bin, Encoding.UTF8, leaveOpen: true))
            {
                foreach (var pl in polylines)
                {
                    if (pl == null || pl.Count < 2) continue;
                    for (int i = 0; i < pl.Count - 1; i++)
                    {
                        // Shared points are written again for each segment, since LINES takes
                        // vertex pairs and no index buffer is written.
                        WriteVertex(bw, pl[i], min, max);
                        WriteVertex(bw, pl[i + 1], min, max);
                    }
                }
            }
            int bv = EndView(view);
            int posAcc = AddAccessor(bv, FLOAT, segCount * 2, "VEC3", min, max, normalized: false);

            var attrs = new Dictionary<string, object> { ["POSITION"] = posAcc };
            if (hasAngles)
            {
                double minA = double.MaxValue, maxA = double.MinValue;
                int av = BeginView();
                using (var bw = new BinaryWriter(_bin, Encoding.UTF8, leaveOpen: true))
                {
                    for (int p = 0; p < polylines.Count; p++)
                    {
                        var pl = polylines[p];
                        // Skips the same polylines that the position pass skipped, so angle values
                        // stay in step with the vertices.
                        if (pl == null || pl.Count < 2) continue;
                        float a = anglesPerPolyline[p];
                        if (a < minA) minA = a;
                        if (a > maxA) maxA = a;
                        // Each polyline's angle is repeated once per written vertex; e.g. 3
                        // segments give 6 copies.
                        int verts = (pl.Count - 1) * 2;
                        for (int v = 0; v < verts; v++) bw.Write(a);
                    }
                }
                int avbv = EndView(av);
                attrs["_ANGLE"] = AddAccessor(avbv, FLOAT, segCount * 2, "SCALAR",
                    new[] { minA }, new[] { maxA }, normalized: false);
            }
            // Line meshes are never quantized and never entered in _meshDequant.
            var prim = new Dictionary<string, object> { ["attributes"] = attrs, ["mode"] = 1 }; // LINES
            if (materialIndex >= 0) prim["material"] = materialIndex;
            _meshes.Add(new Dictionary<string, object> { ["primitives"] = new List<object> { prim } });
            return _meshes.Count - 1;
        }

        /// <summary>
        /// Writes a point as three floats and widens the shared min and max arrays in place.
        /// </summary>
        private static void WriteVertex(BinaryWriter bw, Point3d p, double[] min, double[] max)
        {
            // Positions are narrowed to float. The bounds are tracked from the float values, so
            // they match what is stored.
            float x = (float)p.X, y = (float)p.Y, z = (float)p.Z;
            bw.Write(x); bw.Write(y); bw.Write(z);
            if (x < min[0]) min[0] = x; if (x > max[0]) max[0] = x;
            if (y < min[1]) min[1] = y; if (y > max[1]) max[1] = y;
            if (z < min[2]) min[2] = z; if (z > max[2]) max[2] = z;
        }

        // Edge node for use as a child of the body node; when the body mesh was
        // quantized, the inverse dequant transform keeps the edges aligned.
        public int AddEdgeChildNode(int edgeMeshIndex, int parentMeshIndex)
        {
            // Without a quantized parent the edge node gets no matrix, so it uses the parent
            // node's transform unchanged.
            double[] dequantMatrix = null;
            // The parent node's matrix contains the dequant transform from AddNode; the inverse
            // cancels it, so the float edge positions stay in the mesh's original coordinates.
            if (parentMeshIndex >= 0 && _meshDequant.TryGetValue(parentMeshIndex, out Transform d))
            {
                Transform inv = d;
                if (d.TryGetInverse(out Transform di)) inv = di;
                dequantMatrix = ToGltfMatrix(inv);
            }
            var node = new Dictionary<string, object>
            {
                ["name"] = "rhino-edges",
                ["mesh"] = edgeMeshIndex,
                ["extras"] = new Dictionary<string, object> { ["role"] = "rhino-edges" },
            };
            if (dequantMatrix != null) node["matrix"] = dequantMatrix;
            _nodes.Add(node);
            return _nodes.Count - 1;
        }

        // Polyline as LINE_STRIP geometry (mode 3).
        // -1 when the polyline has fewer than 2 points.
        public int AddLineStrip(Polyline pts, int materialIndex)
        {
            // Writes the points in order as one LINE_STRIP primitive with no index buffer, so n
            // points draw n-1 connected segments.
            if (pts == null || pts.Count < 2) return -1;
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            int view = BeginView();
            using (var bw = new BinaryWriter(_bin, Encoding.UTF8, leaveOpen: true))
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pts[i];
                    bw.Write((float)p.X); bw.Write((float)p.Y); bw.Write((float)p.Z);
                    // Bounds are taken from the double values, while the stored values are
                    // narrowed to float.
                    if (p.X < min[0]) min[0] = p.X; if (p.X > max[0]) max[0] = p.X;
                    if (p.Y < min[1]) min[1] = p.Y; if (p.Y > max[1]) max[1] = p.Y;
                    if (p.Z < min[2]) min[2] = p.Z; if (p.Z > max[2]) max[2] = p.Z;
                }
            }
            int bv = EndView(view);
            int posAcc = AddAccessor(bv, FLOAT, pts.Count, "VEC3", min, max, normalized: false);
            var prim = new Dictionary<string, object>
            {
                ["attributes"] = new Dictionary<string, object> { ["POSITION"] = posAcc },
                ["mode"] = 3, // LINE_STRIP
            };
            if (materialIndex >= 0) prim["material"] = materialIndex;
            _meshes.Add(new Dictionary<string, object> { ["primitives"] = new List<object> { prim } });
            return _meshes.Count - 1;
        }

        /// <summary>
        /// Creates a node and returns its index; optional fields are left out when empty, and the
        /// node is in the scene only through AddRoot or another node's children.
        /// </summary>
        public int AddNode(string name, int meshIndex, object extras, double[] matrix = null, List<int> children = null)
        {
            var node = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(name)) node["name"] = name;
            if (meshIndex >= 0) node["mesh"] = meshIndex;
            if (extras != null) node["extras"] = extras;
            if (children != null && children.Count > 0) node["children"] = children;

            // When this node's object used a quantization transform, reapply it in the
            // node matrix so display coordinates stay identical to before.
            Transform dq;
            // Only meshes that were quantized and have a non-identity transform are affected; the
            // mesh index must come from this builder's AddMesh.
            if (meshIndex >= 0 && _meshDequant.TryGetValue(meshIndex, out dq))
            {
                Transform baseXf = matrix != null ? FromGltfMatrix(matrix) : Transform.Identity;
                // The dequant transform is applied first and the given matrix after it; e.g. with
                // no matrix the node gets just translation*scale from WriteQuantizedPositions.
                matrix = ToGltfMatrix(baseXf * dq);
            }

            if (matrix != null) node["matrix"] = matrix;
            _nodes.Add(node);
            return _nodes.Count - 1;
        }

        /// <summary>
        /// Root indices go into scene 0's node list in the order added; nothing checks for
        /// duplicates.
        /// </summary>
        public void AddRoot(int nodeIndex) { _rootNodes.Add(nodeIndex); }

        /// <summary>
        /// Flattens a Rhino transform into glTF's column-major 16-value array, e.g. the X
        /// translation at row 0, column 3 goes to m[12].
        /// </summary>
        public static double[] ToGltfMatrix(Transform xf)
        {
            var m = new double[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    m[col * 4 + row] = xf[row, col];
            return m;
        }

        /// <summary>
        /// Inverse of ToGltfMatrix; the array must hold at least 16 values.
        /// </summary>
        private static Transform FromGltfMatrix(double[] m)
        {
            var xf = Transform.Identity;
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    xf[row, col] = m[col * 4 + row];
            return xf;
        }

        // --- buffer view / accessor helpers ---

        private int BeginView()
        {
            // Pads the buffer so each view starts on a 4-byte boundary, as float, uint and short
            // accessors need; the returned length is the view's byteOffset.
            PadTo4();
            return (int)_bin.Length;
        }

        private int EndView(int byteOffset)
        {
            // Length is everything written since BeginView. The calls must come in pairs with no
            // other view started in between, or the ranges overlap.
            int len = (int)_bin.Length - byteOffset;
            _bufferViews.Add(new Dictionary<string, object>
            {
                ["buffer"] = 0,
                ["byteOffset"] = byteOffset,
                ["byteLength"] = len,
            });
            return _bufferViews.Count - 1;
        }

        /// <summary>
        /// Adds an accessor for a view created by EndView; a positive byteStride is written onto
        /// that bufferView rather than the accessor, where glTF keeps it.
        /// </summary>
        private int AddAccessor(int bufferView, int componentType, int count, string type, double[] min, double[] max, bool normalized, int byteStride = 0)
        {
            var acc = new Dictionary<string, object>
            {
                ["bufferView"] = bufferView,
                ["componentType"] = componentType,
                ["count"] = count,
                ["type"] = type,
            };
            if (normalized) acc["normalized"] = true;
            if (min != null) acc["min"] = min;
            if (max != null) acc["max"] = max;
            _accessors.Add(acc);
            if (byteStride > 0)
            {
                var bv = _bufferViews[bufferView] as Dictionary<string, object>;
                if (bv != null) bv["byteStride"] = byteStride;
            }
            return _accessors.Count - 1;
        }

        private void PadTo4()
        {
            // Adds 4 minus the remainder in zero bytes, e.g. a length of 14 gets 2 bytes.
            int pad = (int)(_bin.Length % 4);
            if (pad == 0) return;
            for (int i = pad; i < 4; i++) _bin.WriteByte(0);
        }

        // --- GLB assembly: 12-byte header, JSON chunk, optional BIN chunk ---
        public byte[] Build(string generator)
        {
            // Final padding, so the BIN chunk length is already a multiple of 4 and binPad below
            // is 0.
            PadTo4();
            byte[] bin = _bin.ToArray();
            var root = new Dictionary<string, object>
            {
                ["asset"] = new Dictionary<string, object> { ["version"] = "2.0", ["generator"] = generator },
                ["scene"] = 0,
                ["scenes"] = new List<object> { new Dictionary<string, object> { ["nodes"] = _rootNodes } },
                ["nodes"] = _nodes,
            };

            // Material extensions come out in sorted order, and the quantization extension is
            // appended after them.
            var used = new List<object>(_materialExtensions);
            if (_wroteQuantized)
            {
                used.Add("KHR_mesh_quantization");
                // Quantized SHORT positions and BYTE normals are valid only under
                // KHR_mesh_quantization, so it is marked as required as well as used.
                root["extensionsRequired"] = new List<object> { "KHR_mesh_quantization" };
            }
            if (used.Count > 0) root["extensionsUsed"] = used;
            if (_meshes.Count > 0) root["meshes"] = _meshes;
            if (_materials.Count > 0) root["materials"] = _materials;
            if (_textures.Count > 0)
            {
                root["textures"] = _textures;
                root["images"] = _images;
                root["samplers"] = _samplers;
            }
            if (_accessors.Count > 0) root["accessors"] = _accessors;
            if (_bufferViews.Count > 0) root["bufferViews"] = _bufferViews;
            // The GLB buffer has no uri and refers to the BIN chunk; it is left out when nothing
            // was written.
            if (bin.Length != 0)
                root["buffers"] = new List<object> { new Dictionary<string, object> { ["byteLength"] = bin.Length } };

            var options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(root, options);
            // E.g. 101 bytes of JSON gives (4-1)%4=3 padding bytes, and 100 bytes gives 0.
            int jsonPad = (4 - json.Length % 4) % 4;
            int binPad = (4 - bin.Length % 4) % 4;
            // 12-byte file header, plus an 8-byte header (length and type) for each chunk, plus
            // each padded chunk body.
            int total = 12 + (8 + json.Length + jsonPad) + (bin.Length != 0 ? 8 + bin.Length + binPad : 0);

            var ms = new MemoryStream(total);
            using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            {
                // Header order is magic, version 2, then the total length, which must equal the
                // bytes written below.
                bw.Write(GLB_MAGIC);
                bw.Write(2u); // version
                bw.Write((uint)total);
                bw.Write((uint)(json.Length + jsonPad));
                bw.Write(CHUNK_JSON);
                bw.Write(json);
                // Spaces keep the padded JSON chunk valid JSON text, while BIN padding uses zeros.
                for (int i = 0; i < jsonPad; i++) bw.Write((byte)0x20); // JSON chunk is padded with spaces
                if (bin.Length != 0)
                {
                    bw.Write((uint)(bin.Length + binPad));
                    bw.Write(CHUNK_BIN);
                    bw.Write(bin);
                    for (int i = 0; i < binPad; i++) bw.Write((byte)0);
                }
            }
            return ms.ToArray();
        }
    }
}
