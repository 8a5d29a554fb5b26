/*
 * Converts a Rhino document's scene into glTF content through a shared GlbBuilder, and into plain
 * record lists for layers, named views and annotations. Collect works in a fixed order: it sets
 * the unit label, reads layers and named views, and then makes one pass over the objects. That
 * pass sends each object by type to a mesh, curve, block-instance, text-dot or annotation emitter,
 * and at the end it flushes the material-and-layer merge buckets filled along the way. Materials
 * are resolved once per key and cached, so all emitters share glTF material indices, and block
 * definitions are cached by id so instances of one definition reuse the same meshes. Counters on
 * the class accumulate for the report, and an Escape flag is checked at each progress tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Render.CustomRenderMeshes;

namespace ByRhinoView.Export
{
    /// <summary>
    /// Walks a Rhino document's scene objects and turns them into glTF nodes
    /// plus the metadata byRhinoView reads alongside them: materials, object
    /// attributes (names, colours, layers, user strings), named views,
    /// layers and annotations.
    ///
    /// Geometry policy:
    ///   - Meshes, breps, extrusions, subds and surfaces are meshed with
    ///     Rhino's own mesher and exported as triangle meshes, optionally
    ///     merged by material and layer.
    ///   - Curves are exported as line strips.
    ///   - Text dots and annotations become text records.
    ///   - Block instances become one node per instance over the
    ///     definition's shared meshes.
    ///   - Other objects, points included, are skipped.
    /// </summary>
    sealed class SceneCollector
    {
        readonly RhinoDoc _doc;
        readonly ExportOptions _opts;
        readonly GlbBuilder _glb;
        /// <summary>
        /// Null when textures are turned off; every texture helper checks for null first and
        /// returns -1, so no image is read or embedded.
        /// </summary>
        readonly TextureExporter _textures;

        /// <summary>
        /// Cap on block nesting, checked both when caching definition members and when collecting
        /// merged definition meshes; deeper levels contribute nothing.
        /// </summary>
        const int MAX_IDEF_DEPTH = 16;
        /// <summary>
        /// Per-object limit on sampled edge points in EdgeMeshFor; an object whose edges total more
        /// gets no edge lines and is counted in EdgeObjectsSkipped.
        /// </summary>
        const int MAX_EDGE_POINTS_PER_OBJECT = 200000;

        /// <summary>
        /// Maps a material key (prefixed r:, i:, v: or c:, built in MaterialKey and MaterialFor) to
        /// its glTF material index, so objects with the same material share one glTF material.
        /// </summary>
        readonly Dictionary<string, int> _materialByKey = new Dictionary<string, int>();
        /// <summary>
        /// Members of each block definition, stored by definition id and filled by GetIdefMembers;
        /// later instances of one definition reuse the stored mesh indices and do not mesh again.
        /// </summary>
        readonly Dictionary<Guid, List<IdefMember>> _idefCache = new Dictionary<Guid, List<IdefMember>>();
        /// <summary>
        /// glTF material indices that got at least one texture; the membership test is passed to
        /// AddMesh for every mesh that uses the material.
        /// </summary>
        readonly HashSet<int> _materialsWithTexture = new HashSet<int>();

        /// <summary>
        /// The counters below only grow during Collect and are never reset, so a second Collect on
        /// the same instance adds to the first run's numbers.
        /// </summary>
        public int MeshedObjectCount    { get; private set; }
        public int CurveCount           { get; private set; }
        public int SkippedObjectCount   { get; private set; }
        public int UnsupportedAnnotationCount { get; private set; }
        public int EdgeObjectCount      { get; private set; }
        public int EdgePointCount       { get; private set; }
        public int EdgeObjectsSkipped   { get; private set; }

        /// <summary>Triangles of meshes exported with edge lines, and all
        /// exported mesh triangles.</summary>
        public long TrianglesWithEdges  { get; private set; }
        /// <summary>
        /// Triangles, with a quad counted as two, from individually emitted objects and from
        /// flushed merge buckets.
        /// </summary>
        public long TrianglesTotal      { get; private set; }
        /// <summary>
        /// Number of mesh parts folded into another part by GetRenderMeshes: an object with four
        /// parts adds three.
        /// </summary>
        public int MergedFaceMeshCount  { get; private set; }
        /// <summary>
        /// Raised once for each new fallback colour material, because later objects with the same
        /// colour hit the cache before reaching the increment.
        /// </summary>
        public int ObjectsWithoutMaterial { get; private set; }
        public int FlatReflectionMaterialCount { get; private set; }
        public int ModifiedObjectCount  { get; private set; }

        /// <summary>Modified meshes that were not finished within the wait
        /// budget and were exported as their last known state.</summary>
        public int ModifiersTimedOut    { get; private set; }

        /// <summary>Bump maps and image-based displacement maps baked into
        /// normal maps so byRhinoView can show them.</summary>
        public int HeightMapsConverted  { get; private set; }

        /// <summary>Sum of the relief reported for every converted map.</summary>
        public double HeightMapReliefTotal { get; private set; }

        /// <summary>Height maps that could not be converted.</summary>
        public int HeightMapsSkipped    { get; private set; }

        /// <summary>Roughness and metallic maps packed into one
        /// metallic-roughness texture.</summary>
        public int PackedTexturesBuilt  { get; private set; }

        public int PackedTextureSlotsSkipped { get; private set; }
        /// <summary>
        /// Short label for the model unit, set at the start of Collect; it stays Unknown until
        /// then.
        /// </summary>
        public string ModelUnit         { get; private set; } = "Unknown";
        /// <summary>
        /// Anonymous-typed records, filled by CollectLayers, by EmitTextDot and EmitAnnotation, and
        /// by CollectNamedViews respectively.
        /// </summary>
        public readonly List<object> ParsedLayers      = new List<object>();
        public readonly List<object> ParsedAnnotations = new List<object>();
        public readonly List<object> RhinoNamedViews   = new List<object>();

        /// <summary>
        /// Readable report lines: one per newly created material from RecordChannels, and one per
        /// modified object from CustomRenderMeshes.
        /// </summary>
        public List<string> MaterialChannels { get; } = new List<string>();
        public List<string> ModifierDetails  { get; } = new List<string>();

        /// <summary>
        /// Keys are ModelUnitSystem enum names. Both singular and plural printer names are listed,
        /// and a name missing from the table is used as it stands.
        /// </summary>
        static readonly Dictionary<string, string> UNIT_LABELS = new Dictionary<string, string>
        {
            ["Millimeters"] = "mm",
            ["Centimeters"] = "cm",
            ["Decimeters"] = "dm",
            ["Meters"] = "m",
            ["Kilometers"] = "km",
            ["Inches"] = "in",
            ["Feet"] = "ft",
            ["Yards"] = "yd",
            ["Miles"] = "mi",
            ["PrinterPoints"] = "pt",
            ["PrinterPoint"] = "pt",
            ["PrinterPicas"] = "pc",
            ["PrinterPica"] = "pc",
            ["NauticalMiles"] = "Nautical Miles",
            ["AstronomicalUnits"] = "AU",
            ["LightYears"] = "Light Years",
            ["CustomUnits"] = "Custom",
            ["Unset"] = "Unknown",
        };

        /// <summary>
        /// The GlbBuilder is shared, so meshes, materials, textures and nodes added here accumulate
        /// in the caller's builder.
        /// </summary>
        public SceneCollector(RhinoDoc doc, GlbBuilder glb, ExportOptions opts)
        {
            _doc = doc;
            _glb = glb;
            _opts = opts;
            _textures = opts.IncludeTextures ? new TextureExporter(doc, opts.MaxTextureSize) : null;
        }

        /// <summary>
        /// Zero when textures are off, because _textures is null then.
        /// </summary>
        public int TexturesConverted => _textures?.ConvertedCount ?? 0;
        public int TexturesFailed    => _textures?.FailedCount ?? 0;

        /// <summary>
        /// Runs the whole collection; caches and counters persist between calls.
        /// </summary>
        public void Collect(Action<string, double> progress)
        {
            // The enum name is the lookup key: Millimeters becomes mm, and a name absent from
            // UNIT_LABELS is kept unchanged.
            string rhinoSys = _doc.ModelUnitSystem.ToString();
            ModelUnit = UNIT_LABELS.TryGetValue(rhinoSys, out var lbl) ? lbl : rhinoSys;

            // Layers and named views are read before objects and do not depend on them.
            CollectLayers();
            CollectNamedViews();

            // Escape cancels a long conversion.
            EventHandler escaped = (s, e) => _cancelled = true;
            // The handler is attached only for the object pass and removed in finally, so it is
            // detached again whether the pass finishes, throws a cancellation or fails.
            RhinoApp.EscapeKeyPressed += escaped;
            try { CollectObjects(progress); }
            finally { RhinoApp.EscapeKeyPressed -= escaped; }
        }

        void CollectLayers()
        {
            foreach (var layer in _doc.Layers)
            {
                // Null and deleted layers are left out, so record positions do not match layer
                // indices; each record carries its own index.
                if (layer == null || layer.IsDeleted) continue;

                // -1 marks a top-level layer, and also a layer whose parent id no longer resolves.
                int parent = -1;
                if (layer.ParentLayerId != Guid.Empty)
                {
                    var p = _doc.Layers.FindId(layer.ParentLayerId);
                    if (p != null) parent = p.Index;
                }

                object mat = null, pbr = null;
                int layerMat = layer.RenderMaterialIndex;
                // The index is range-checked against the material table; a layer without a render
                // material (index -1) exports null for both material fields.
                if (layerMat >= 0 && layerMat < _doc.Materials.Count)
                {
                    var m = _doc.Materials[layerMat];
                    if (m != null)
                    {
                        string hex = ColorUtil.ToHex(BaseColorOf(m));
                        // Values come from the same BaseColorOf, MetalnessOf, RoughnessOf and
                        // AlphaOf helpers used for objects, so a layer and an object with the same
                        // material report the same numbers.
                        mat = new { baseColor = hex, metallic = MetalnessOf(m), roughness = RoughnessOf(m), alpha = AlphaOf(m) };
                        // Both fields point at the same anonymous object.
                        pbr = mat;
                    }
                }

                ParsedLayers.Add(new
                {
                    index = layer.Index,
                    name = string.IsNullOrWhiteSpace(layer.FullPath) ? layer.Name : layer.FullPath,
                    color = ColorUtil.ToRgba255(layer.Color),
                    visible = layer.IsVisible,
                    parentIndex = parent,
                    renderMaterial = mat,
                    physicallyBased = pbr,
                });
            }
        }

        void CollectNamedViews()
        {
            foreach (var nv in _doc.NamedViews)
            {
                var vp = nv.Viewport;
                if (vp == null) continue;

                var loc = vp.CameraLocation;
                var dir = vp.CameraDirection;

                double[] up;
                // A direction whose X and Y are both under 0.01 counts as vertical, for example
                // (0, 0, -1) in a top view.
                if (Math.Abs(dir.X) < 0.01 && Math.Abs(dir.Y) < 0.01)
                {
                    // Plan view looking straight down or up: CameraUp carries
                    // the view rotation around world Z; normalise it.
                    var cu = vp.CameraUp;
                    // Only the horizontal part of CameraUp is kept. CameraUp (0.6, 0.8, 0.3) has
                    // horizontal length 1 and gives up (0.6, 0.8, 0); a CameraUp nearly along Z
                    // has length under 0.001 and falls back to (0, 1, 0).
                    double cul = Math.Sqrt(cu.X * cu.X + cu.Y * cu.Y);
                    up = cul > 1e-3 ? new double[] { cu.X / cul, cu.Y / cul, 0 } : new double[] { 0, 1, 0 };
                }
                else
                {
                    // Any non-vertical view gets world Z as up, whatever the camera's roll.
                    up = new double[] { 0, 0, 1 };
                }

                RhinoNamedViews.Add(new
                {
                    name = string.IsNullOrEmpty(nv.Name) ? "Named View" : nv.Name,
                    position = new double[] { loc.X, loc.Y, loc.Z },
                    up = up,
                    direction = new double[] { dir.X, dir.Y, dir.Z },
                });
            }
        }

        /// <summary>
        /// Set by the Escape handler and read by the object and merge loops; volatile makes each
        /// read see the latest write.
        /// </summary>
        volatile bool _cancelled;
        /// <summary>
        /// Minimum gap between progress callbacks, which is also how often Rhino gets to process
        /// events and Escape is checked.
        /// </summary>
        const int PROGRESS_INTERVAL_MS = 120;

        /// <summary>How long to wait for modifier meshes to finish before
        /// exporting whatever is available.</summary>
        const int MODIFIER_TIMEOUT_MS = 20000;
        /// <summary>
        /// Bit the mesh provider sets while its meshes are still being computed.
        /// </summary>
        const RenderMeshProvider.Flags INCOMPLETE_FLAG = RenderMeshProvider.Flags.Incomplete;

        /// <summary>Angle reported for an open edge, or for an edge whose
        /// angle cannot be measured.</summary>
        const float NAKED_EDGE_ANGLE = 180f; // open edge: always a line

        /// <summary>Angle tolerance for treating an edge as smooth.</summary>
        const double SMOOTH_EDGE_TOLERANCE_RADIANS = 0.02;

        /// <summary>
        /// Multiplied by the bump amount before baking, so an amount of 0.5 gives a strength of 4.
        /// </summary>
        const double HEIGHT_TO_NORMAL_STRENGTH = 8.0;

        /// <summary>
        /// Keyed by "material/layer", for example "3/0". BucketMeshObject fills it during the
        /// object pass and FlushMergeBuckets empties it.
        /// </summary>
        readonly Dictionary<string, MergeBucket> _mergeBuckets = new Dictionary<string, MergeBucket>();

        // ------------------------------------------------------- scene objects

        void CollectObjects(Action<string, double> progress)
        {
            var objs = new List<RhinoObject>();
            if (_opts.SelectedOnly)
            {
                // Selected-only export takes the current selection instead of the full enumeration
                // below.
                foreach (var o in _doc.Objects.GetSelectedObjects(false, false)) objs.Add(o);
            }
            else
            {
                // Locked, hidden and reference objects are exported too; lights, grips and deleted
                // objects are not.
                var settings = new ObjectEnumeratorSettings
                {
                    NormalObjects = true,
                    LockedObjects = true,
                    HiddenObjects = true,
                    IncludeLights = false,
                    IncludeGrips = false,
                    DeletedObjects = false,
                    ReferenceObjects = true,
                };
                foreach (var o in _doc.Objects.GetObjectList(settings)) objs.Add(o);
            }

            // One set of meshing parameters for the whole run, used wherever Rhino has to
            // tessellate.
            var mp = _opts.MeshingParametersFor(_doc);
            // At least 1, so the progress fraction never divides by zero on an empty document.
            int total = Math.Max(1, objs.Count);
            var sw = Stopwatch.StartNew();
            long nextReport = 0;

            for (int i = 0; i < objs.Count; i++)
            {
                // Throttled: the first object reports at once because nextReport starts at 0, and
                // later reports come at most every 120 ms. RhinoApp.Wait lets Rhino process
                // pending events, which is when the Escape handler can set _cancelled.
                if (sw.ElapsedMilliseconds >= nextReport)
                {
                    nextReport = sw.ElapsedMilliseconds + PROGRESS_INTERVAL_MS;
                    progress?.Invoke($"Converting geometry… {i:N0} / {objs.Count:N0}", (double)i / total);
                    RhinoApp.Wait();
                    // Cancellation leaves by exception, so the merge buckets are not flushed and
                    // the exception reaches the caller of Collect.
                    if (_cancelled) throw new OperationCanceledException();
                }

                var obj = objs[i];
                if (obj == null) continue;

                // Block instances go out as one node per instance.
                if (obj is InstanceObject inst) { EmitInstance(inst, mp); continue; }

                // Types not listed here, points and point clouds among them, are only counted as
                // skipped.
                switch (obj.ObjectType)
                {
                    case ObjectType.TextDot: EmitTextDot(obj); break;
                    case ObjectType.Annotation: EmitAnnotation(obj); break;

                    // An object with modifiers carries a custom mesh that
                    // differs from Object->Mesh output, so it goes out as its
                    // own node and never through the material merge.
                    case ObjectType.Curve:
                        if (HasMeshModifiers(obj)) EmitMeshObject(obj, mp);
                        else if (_opts.IncludeCurves) EmitCurve(obj);
                        else SkippedObjectCount++;
                        break;

                    case ObjectType.Mesh:
                    case ObjectType.Brep:
                    case ObjectType.Surface:
                    case ObjectType.SubD:
                    case ObjectType.Extrusion:
                        // With merging on, the geometry waits in a bucket until FlushMergeBuckets;
                        // with merging off, each object becomes its own node at once.
                        if (_opts.MergeByMaterial) BucketMeshObject(obj, mp);
                        else EmitMeshObject(obj, mp);
                        break;

                    default: SkippedObjectCount++; break;
                }
            }

            // Runs only after the whole list, because a bucket can receive meshes from objects
            // anywhere in it.
            FlushMergeBuckets(progress);
        }

        /// <summary>
        /// The same material on two layers gives two buckets, so each merged node keeps a single
        /// layer index.
        /// </summary>
        MergeBucket BucketFor(int materialIndex, int layerIndex)
        {
            string key = materialIndex + "/" + layerIndex;
            if (!_mergeBuckets.TryGetValue(key, out var b))
            {
                b = new MergeBucket();
                _mergeBuckets[key] = b;
            }
            return b;
        }

        void BucketMeshObject(RhinoObject obj, MeshingParameters mp)
        {
            var meshes = GetRenderMeshes(obj, mp);
            // With nothing to mesh, the object is counted as skipped and contributes no edges
            // either.
            if (meshes == null || meshes.Count == 0) { SkippedObjectCount++; return; }

            var bucket = BucketFor(MaterialFor(obj), obj.Attributes.LayerIndex);
            foreach (var m in meshes)
            {
                bucket.Meshes.Add(m);
                // A quad counts as two triangles: 10 triangles and 5 quads add 20.
                bucket.Triangles += m.Faces.TriangleCount + 2L * m.Faces.QuadCount;
            }

            if (_opts.IncludeBrepEdges)
            {
                // Edges are pooled in the bucket with their angles in matching order, so each
                // bucket's single line mesh holds the edges of all its objects.
                var te = ExtractTopologyEdges(obj.Geometry);
                if (te != null)
                {
                    bucket.EdgePolylines.AddRange(te.Polylines);
                    bucket.EdgeAngles.AddRange(te.Angles);
                }
            }

            // Counted as meshed here, although its node only appears at flush time.
            MeshedObjectCount++;
        }

        /// <summary>
        /// Definition geometry, nested blocks included, merged into one mesh
        /// per material. Nested transforms are baked into the meshes, so every
        /// member carries the identity transform.
        /// </summary>
        List<IdefMember> MergeIdefMembers(InstanceDefinition def, MeshingParameters mp, int depth)
        {
            // Keyed by material index only, so definition geometry on different layers but with
            // one material merges into a single mesh.
            var buckets = new Dictionary<int, MergeBucket>();
            // Records the layer of the first object that brought in each material, and the merged
            // node uses that layer.
            var layerOf = new Dictionary<int, int>();
            CollectIdefMeshes(def, mp, depth, Transform.Identity, buckets, layerOf);

            var members = new List<IdefMember>(buckets.Count);
            foreach (var kv in buckets)
            {
                int mat = kv.Key;
                var bucket = kv.Value;
                if (bucket.Meshes.Count == 0) continue;

                var combined = new Mesh();
                combined.Append(bucket.Meshes);
                // After Append the separate parts are no longer needed and are disposed; only the
                // combined mesh goes to GlbBuilder.
                foreach (var m in bucket.Meshes) m.Dispose();
                if (combined.Faces.Count == 0)
                {
                    combined.Dispose();
                    continue;
                }

                // A negative index from AddMesh means no mesh was written, and that bucket then
                // yields no member.
                int mi = _glb.AddMesh(combined, mat, _materialsWithTexture.Contains(mat));
                combined.Dispose();
                if (mi < 0) continue;

                int ei = -1;
                if (bucket.EdgePolylines.Count > 0)
                    ei = _glb.AddLineSegments(bucket.EdgePolylines, -1, bucket.EdgeAngles);
                // One edge object is counted for each bucket that received a line mesh, plus the
                // points of all its polylines.
                if (ei >= 0) { EdgeObjectCount++; foreach (var pl in bucket.EdgePolylines) EdgePointCount += pl.Count; }

                // Several objects share one merged mesh, so the member carries a generic attribute
                // payload: name "merged", source codes 1, and no id or user strings.
                var extras = new Dictionary<string, object>
                {
                    ["attributes"] = new Dictionary<string, object>
                    {
                        ["name"] = "merged",
                        ["layerIndex"] = layerOf.TryGetValue(mat, out var li) ? li : 0,
                        ["visible"] = true,
                        ["objectType"] = "Mesh",
                        ["colorSource"] = 1,
                        ["materialSource"] = 1,
                    },
                };
                // Transforms are already baked into the mesh, so the member's transform is
                // identity and EmitInstance writes no local matrix for it.
                members.Add(new IdefMember
                {
                    MeshIndex = mi,
                    Extras = extras,
                    Name = "merged",
                    Xform = Transform.Identity,
                    EdgeMeshIndex = ei,
                });
            }
            return members;
        }

        void CollectIdefMeshes(InstanceDefinition def, MeshingParameters mp, int depth,
            Transform xform, Dictionary<int, MergeBucket> buckets, Dictionary<int, int> layerOf)
        {
            // The depth guard bounds the recursion at MAX_IDEF_DEPTH levels, however the
            // definitions nest.
            if (def == null || depth >= MAX_IDEF_DEPTH) return;

            var objs = def.GetObjects();
            if (objs == null) return;

            foreach (var obj in objs)
            {
                if (obj == null) continue;

                if (obj is InstanceObject nested)
                {
                    // xform * nested.InstanceXform applies the nested instance's transform first
                    // and the outer one after. With the outer transform scaling by 2 and the
                    // nested one moving by (1, 0, 0), a point at the origin lands at (2, 0, 0).
                    CollectIdefMeshes(nested.InstanceDefinition, mp, depth + 1,
                        xform * nested.InstanceXform, buckets, layerOf);
                    continue;
                }

                var meshes = GetRenderMeshes(obj, mp);
                if (meshes == null || meshes.Count == 0) continue;

                int mat = MaterialFor(obj);
                if (!buckets.TryGetValue(mat, out var bucket))
                {
                    bucket = new MergeBucket();
                    buckets[mat] = bucket;
                    // Set only when the bucket is created, so later objects with the same material
                    // do not change the layer.
                    layerOf[mat] = obj.Attributes.LayerIndex;
                }
                foreach (var m in meshes)
                {
                    // Meshes are transformed in place before being pooled; an identity transform
                    // skips the work.
                    if (!xform.IsIdentity) m.Transform(xform);
                    bucket.Meshes.Add(m);
                    bucket.Triangles += m.Faces.TriangleCount + 2L * m.Faces.QuadCount;
                }

                if (_opts.IncludeBrepEdges)
                {
                    var te = ExtractTopologyEdges(obj.Geometry);
                    if (te != null)
                    {
                        for (int i = 0; i < te.Polylines.Count; i++)
                        {
                            var pl = te.Polylines[i];
                            // Edges get the same transform as the meshes, so they line up with the
                            // baked geometry.
                            if (!xform.IsIdentity) pl.Transform(xform);
                            bucket.EdgePolylines.Add(pl);
                            bucket.EdgeAngles.Add(te.Angles[i]);
                        }
                    }
                }
            }
        }

        void FlushMergeBuckets(Action<string, double> progress)
        {
            // With merging off, or nothing meshable found, there is nothing to flush.
            if (_mergeBuckets.Count == 0) return;

            int outMeshes = 0;
            int bucketIndex = 0;
            long trianglesInBuckets = 0;
            int bucketTotal = Math.Max(1, _mergeBuckets.Count);

            var sw = Stopwatch.StartNew();
            long nextReport = 0;

            foreach (var kv in _mergeBuckets)
            {
                if (sw.ElapsedMilliseconds >= nextReport)
                {
                    nextReport = sw.ElapsedMilliseconds + PROGRESS_INTERVAL_MS;
                    // bucketIndex still counts only finished buckets here, so the fraction starts
                    // at 0.
                    progress?.Invoke($"Merging by material… {bucketIndex:N0} / {bucketTotal:N0}", (double)bucketIndex / bucketTotal);
                    RhinoApp.Wait();
                    if (_cancelled) throw new OperationCanceledException();
                }
                bucketIndex++;

                var b = kv.Value;
                if (b.Meshes.Count == 0) continue;

                // Material and layer are recovered from the key built in BucketFor: "3/0" gives
                // material 3 and layer 0.
                var parts = kv.Key.Split('/');
                int materialIndex = int.Parse(parts[0]);
                int layerIndex = int.Parse(parts[1]);

                var combined = new Mesh();
                combined.Append(b.Meshes);
                foreach (var m in b.Meshes) m.Dispose();
                // A combined mesh with no faces is disposed and dropped, not written.
                if (combined.Faces.Count == 0) { combined.Dispose(); continue; }

                int mi = _glb.AddMesh(combined, materialIndex, _materialsWithTexture.Contains(materialIndex));
                combined.Dispose();
                if (mi < 0) continue;

                var attrs = new Dictionary<string, object>
                {
                    ["name"] = "merged",
                    ["layerIndex"] = layerIndex,
                    ["visible"] = true,
                    ["objectType"] = "Mesh",
                    ["colorSource"] = 1,
                    ["materialSource"] = 1,
                };
                var extras = new Dictionary<string, object> { ["attributes"] = attrs };

                List<int> edges = null;
                if (b.EdgePolylines.Count > 0)
                {
                    int em = _glb.AddLineSegments(b.EdgePolylines, -1, b.EdgeAngles);
                    if (em >= 0)
                    {
                        // The edge lines go in a child node of the merged node, tied to its mesh
                        // index.
                        edges = new List<int> { _glb.AddEdgeChildNode(em, mi) };
                        EdgeObjectCount++;
                        foreach (var pl in b.EdgePolylines) EdgePointCount += pl.Count;
                        // Only buckets whose edges were actually written add their triangles to
                        // TrianglesWithEdges.
                        TrianglesWithEdges += b.Triangles;
                    }
                }

                // Merged nodes take no object's name and go straight to the scene root.
                int node = _glb.AddNode("merged", mi, extras, null, edges);
                _glb.AddRoot(node);
                outMeshes++;
                trianglesInBuckets += b.Triangles;
            }
            TrianglesTotal += trianglesInBuckets;
            // Cleared because the bucket meshes are disposed by now and must not be appended
            // again.
            _mergeBuckets.Clear();
            RhinoApp.WriteLine($"[byRhinoView] merged {MeshedObjectCount:N0} object(s) into {outMeshes:N0} mesh(es) by material and layer.");
        }

        void EmitMeshObject(RhinoObject obj, MeshingParameters mp)
        {
            var meshes = GetRenderMeshes(obj, mp);
            if (meshes == null || meshes.Count == 0)
            {
                // e.g. an empty brep or a surface the mesher could not handle.
                SkippedObjectCount++;
                return;
            }

            int mat = MaterialFor(obj);
            // One attribute dictionary is shared by every node of the object.
            var extras = AttributesExtras(obj, false);

            // One node per part, all sharing one attribute payload.
            var nodes = new List<int>();
            // Edges are built before the parts, because whether they exist decides if the object's
            // triangles count toward TrianglesWithEdges.
            int edgeIdx = EdgeMeshFor(obj);
            long faces = 0;
            foreach (var m in meshes) faces += m.Faces.TriangleCount + 2L * m.Faces.QuadCount;
            TrianglesTotal += faces;
            if (edgeIdx >= 0) TrianglesWithEdges += faces;
            bool edgesOnFirst = true;

            foreach (var m in meshes)
            {
                int mi = _glb.AddMesh(m, mat, _materialsWithTexture.Contains(mat));
                // Rejected parts are skipped. If the first part is rejected, the edges go on the
                // next accepted part, because edgesOnFirst is cleared only when the edges are
                // attached.
                if (mi < 0) continue;

                // The whole object's edge set rides on the first part.
                List<int> kids = null;
                if (edgesOnFirst && edgeIdx >= 0)
                {
                    kids = new List<int> { _glb.AddEdgeChildNode(edgeIdx, mi) };
                    edgesOnFirst = false;
                }
                nodes.Add(_glb.AddNode(obj.Attributes.Name, mi, extras, null, kids));
            }

            if (nodes.Count == 0) { SkippedObjectCount++; return; }

            // A single part becomes its own root, so the common case has no empty parent node.
            if (nodes.Count == 1)
            {
                _glb.AddRoot(nodes[0]);
            }
            else
            {
                // Parent node carries the attribute payload for the whole object.
                int parent = _glb.AddNode(obj.Attributes.Name, -1, extras, null, nodes);
                _glb.AddRoot(parent);
            }
            MeshedObjectCount++;
        }

        /// <summary>
        /// Render meshes for an object. Several parts are appended into one
        /// mesh; when that fails the parts are kept as they are.
        /// </summary>
        List<Mesh> GetRenderMeshes(RhinoObject obj, MeshingParameters mp)
        {
            var parts = CollectRenderMeshes(obj, mp);
            // Zero or one part needs no merging, and an empty list is returned as it is.
            if (parts.Count <= 1) return parts;

            var combined = new Mesh();
            try
            {
                combined.Append(parts);
                // Counts the parts absorbed: four parts appended into one add three.
                MergedFaceMeshCount += parts.Count - 1;
                return new List<Mesh> { combined };
            }
            catch (Exception e)
            {
                // On failure the parts stay separate, so EmitMeshObject writes one node per part
                // under a parent.
                RhinoApp.WriteLine($"[byRhinoView] mesh merge failed for {obj.Id}, keeping parts: {e.Message}");
                combined.Dispose();
                return parts;
            }
        }

        // ------------------------------------------------------- modifiers

        static PlugIn RequestingPlugIn => ByRhinoViewExportPlugIn.Instance;

        /// <summary>Cheap capability query, with no mesh work done. Modifiers
        /// expose a custom mesh even though Object->Mesh still returns the
        /// base geometry's triangles.</summary>
        static bool HasMeshModifiers(RhinoObject obj)
        {
            try
            {
                // The flags are an output the query may fill; starting from zero keeps any old
                // value out.
                var flags = (RenderMeshProvider.Flags)0;
                // An exception from the capability query counts as no modifiers, so the object
                // takes the ordinary mesh path.
                return obj.HasCustomRenderMeshes(MeshType.Render, null, ref flags, RequestingPlugIn, null);
            }
            catch { return false; }
        }

        /// <summary>The meshes the Rhino viewport shows with modifiers
        /// applied, one per instance with its transform baked in. Waits for
        /// the provider to finish, up to <see cref="MODIFIER_TIMEOUT_MS"/>,
        /// and otherwise keeps what it returned last.</summary>
        List<Mesh> CustomRenderMeshes(RhinoObject obj)
        {
            try
            {
                // Objects without modifiers skip the polling loop altogether.
                if (!HasMeshModifiers(obj)) return null;

                var flags = (RenderMeshProvider.Flags)0;
                List<Mesh> kept = null;
                long keptFaces = 0;

                var sw = Stopwatch.StartNew();
                while (true)
                {
                    // Reset before every poll, so the incomplete bit reflects this attempt only.
                    flags = (RenderMeshProvider.Flags)0;
                    using (var rm = obj.RenderMeshes(MeshType.Render, null, null, ref flags, RequestingPlugIn, null))
                    {
                        // A null result from the provider ends the read with no custom meshes, and
                        // the caller falls back to the ordinary render meshes.
                        if (rm == null) return null;
                        // Each poll rebuilds the kept list from scratch; the previous poll's
                        // copies were disposed before the retry.
                        kept = new List<Mesh>();
                        keptFaces = 0;
                        foreach (Rhino.Render.CustomRenderMeshes.Instance inst in rm)
                        {
                            if (inst?.Mesh == null || inst.Mesh.Faces.Count == 0) continue;
                            // An instance's Mesh is not owned by this iterator —
                            // duplicate it so the using block's disposal cannot
                            // destroy the copy kept here.
                            var dup = inst.Mesh.DuplicateMesh();
                            if (dup == null) continue;
                            var xf = inst.Transform;
                            // Instance transforms are baked into the copy, so the result needs no
                            // node transform.
                            if (!xf.IsIdentity) dup.Transform(xf);
                            // Counts raw faces, with a quad as one, for the report line only.
                            keptFaces += dup.Faces.Count;
                            kept.Add(dup);
                        }
                    }

                    // Retry until the provider no longer reports the meshes
                    // as incomplete.
                    if ((flags & INCOMPLETE_FLAG) == 0) break;

                    // Past the wait budget, export whatever came back last.
                    if (sw.ElapsedMilliseconds >= MODIFIER_TIMEOUT_MS) { ModifiersTimedOut++; break; }

                    // These copies are disposed only on the retry path; when the loop breaks, they
                    // are the result.
                    foreach (var m in kept) m.Dispose();
                    RhinoApp.Wait();
                    // Wait processes pending Rhino events so the provider can make progress, and
                    // the 25 ms sleep keeps the poll from spinning.
                    System.Threading.Thread.Sleep(25);
                }

                if (kept == null || kept.Count == 0) return null;

                // Counted only when at least one non-empty instance came back.
                ModifiedObjectCount++;
                long baseFaces = 0;
                try
                {
                    // Base render meshes are read only for the face count in the report; a failure
                    // here leaves that count at 0.
                    var bases = obj.GetMeshes(MeshType.Render);
                    if (bases != null) foreach (var b in bases) if (b != null) baseFaces += b.Faces.Count;
                }
                catch { }
                // Example: an object named Panel with one instance, 12 base faces and 4,800
                // modified faces, read after 2.5 s, reports "Panel: 1 instance(s), 12 -> 4,800
                // faces, waited 2.5s". Waits of 100 ms or less are not mentioned.
                ModifierDetails.Add($"{(string.IsNullOrEmpty(obj.Attributes.Name) ? obj.ObjectType.ToString() : obj.Attributes.Name)}: {kept.Count} instance(s), {baseFaces:N0} -> {keptFaces:N0} faces{(sw.ElapsedMilliseconds > 100 ? $", waited {sw.ElapsedMilliseconds / 1000.0:0.0}s" : "")}{((flags & INCOMPLETE_FLAG) != 0 ? " — GAVE UP, still incomplete" : "")}");
                return kept;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"[byRhinoView] custom render mesh read failed for {obj.Id}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Tries four sources in order and returns at the first that yields meshes.
        /// </summary>
        List<Mesh> CollectRenderMeshes(RhinoObject obj, MeshingParameters mp)
        {
            var meshes = new List<Mesh>();

            // Meshes with modifiers applied come first. A modifier that never
            // completes is bounded by the wait in CustomRenderMeshes, whose
            // result is kept, not discarded.
            var custom = CustomRenderMeshes(obj);
            if (custom != null && custom.Count > 0) return custom;

            // Existing render meshes: use them directly and never tessellate.
            var existing = obj.GetMeshes(MeshType.Render);
            // Meshes without faces are filtered out; if every existing mesh is empty, the object
            // goes on to be meshed.
            if (existing != null && existing.Length > 0)
            {
                foreach (var m in existing)
                {
                    if (m != null && m.Faces.Count > 0) meshes.Add(m);
                }
                if (meshes.Count > 0) return meshes;
            }

            // Parametric geometry: ask Rhino's own mesher.
            try
            {
                // CreateMeshes stores render meshes on the object, and the GetMeshes call that
                // follows reads them back.
                obj.CreateMeshes(MeshType.Render, mp, false);
                var after = obj.GetMeshes(MeshType.Render);
                if (after != null)
                {
                    foreach (var m in after)
                    {
                        if (m != null && m.Faces.Count > 0) meshes.Add(m);
                    }
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"[byRhinoView] meshing failed for {obj.Id}: {e.Message}");
            }

            // An empty list here means the object-level mesher gave nothing usable.
            if (meshes.Count > 0) return meshes;

            // Last resort: mesh the geometry directly.
            try
            {
                var geo = obj.Geometry;
                if (geo is Brep brep)
                {
                    var m = Mesh.CreateFromBrep(brep, mp);
                    if (m != null) foreach (var x in m) if (x != null) meshes.Add(x);
                }
                else if (geo is Extrusion ext)
                {
                    // An extrusion first tries its own render mesh, then the first mesh of its
                    // brep conversion.
                    var m = ext.GetMesh(MeshType.Render) ?? (Mesh.CreateFromBrep(ext.ToBrep(), mp)?[0]);
                    if (m != null) meshes.Add(m);
                }
                else if (geo is SubD sd)
                {
                    // A SubD is meshed at a fixed density of 2, not with the meshing parameters.
                    var m = Mesh.CreateFromSubD(sd, 2);
                    if (m != null) meshes.Add(m);
                }
                else if (geo is Surface surf)
                {
                    var m = Mesh.CreateFromBrep(surf.ToBrep(), mp);
                    if (m != null) foreach (var x in m) if (x != null) meshes.Add(x);
                }
                else if (geo is Mesh raw)
                {
                    // A bare mesh is passed on as the object's own geometry, without the
                    // face-count filter used above.
                    meshes.Add(raw);
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"[byRhinoView] fallback meshing failed for {obj.Id}: {e.Message}");
            }

            // Never null: the worst case is an empty list, which callers treat as nothing to
            // export.
            return meshes;
        }

        int EdgeMeshFor(RhinoObject obj)
        {
            // -1 means no edge lines, and callers then attach no edge child.
            if (!_opts.IncludeBrepEdges) return -1;

            var te = ExtractTopologyEdges(obj.Geometry);
            if (te == null || te.Polylines.Count == 0) return -1;

            int totalPoints = 0;
            foreach (var pl in te.Polylines) totalPoints += pl.Count;
            // Example: edges sampling to 250,000 points exceed the 200,000 cap, so the object gets
            // no edge lines and is counted in EdgeObjectsSkipped.
            if (totalPoints > MAX_EDGE_POINTS_PER_OBJECT) { EdgeObjectsSkipped++; return -1; }

            int mi = _glb.AddLineSegments(te.Polylines, -1, te.Angles);
            if (mi >= 0) { EdgeObjectCount++; EdgePointCount += totalPoints; }
            return mi;
        }

        /// <summary>
        /// Topological edge polylines of brep/extrusion/surface/subd geometry,
        /// tagged with the dihedral angle of the faces meeting at each edge.
        /// </summary>
        TopologyEdges ExtractTopologyEdges(GeometryBase geo)
        {
            // SubD edges come from the SubD itself, with creases tagged rather than measured.
            if (geo is SubD subd) return ExtractSubDEdges(subd);

            Brep brep = null;
            // True only for breps converted here, which the finally block disposes; a brep that is
            // the object's own geometry is left alone.
            bool owned = false;
            try
            {
                // Meshes and any other geometry fall through to return null, so plain meshes get
                // no edge lines.
                if (geo is Brep b) { brep = b; }
                else if (geo is Extrusion ext) { brep = ext.ToBrep(); owned = true; }
                else if (geo is Surface s) { brep = s.ToBrep(); owned = true; }
                else return null;
                if (brep == null) return null;

                var te = new TopologyEdges();
                foreach (var edge in brep.Edges)
                {
                    var pl = SampleCurve(edge);
                    // Edges that sample to fewer than two points are dropped together with their
                    // angle, which keeps the two lists aligned.
                    if (pl != null && pl.Count >= 2)
                        te.Add(pl, DihedralAngleOf(brep, edge));
                }
                return te;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[byRhinoView] edge extraction failed: " + e.Message);
                return null;
            }
            finally { if (owned) brep?.Dispose(); }
        }

        /// <summary>
        /// Fractions along the edge domain; the two ends are not sampled.
        /// </summary>
        static readonly double[] EDGE_ANGLE_SAMPLES = { 0.25, 0.5, 0.75 };

        /// <summary>
        /// Angle in degrees between the normals of the two faces an edge
        /// joins, sampled at several points along the edge with the largest
        /// kept. Open edges and unmeasurable ones report
        /// <see cref="NAKED_EDGE_ANGLE"/>; smooth edges report 0.
        /// </summary>
        float DihedralAngleOf(Brep brep, BrepEdge edge)
        {
            try
            {
                var trimIndices = edge.TrimIndices();
                // Not exactly two trims means an open edge (one trim) or a non-manifold junction
                // (three or more), and both report 180.
                if (trimIndices == null || trimIndices.Length != 2) return NAKED_EDGE_ANGLE;

                // Rhino decides smooth manifold edges directly.
                try { if (edge.IsSmoothManifoldEdge(SMOOTH_EDGE_TOLERANCE_RADIANS)) return 0f; }
                catch { }

                // Each trim ties the edge to one of the faces that meet at it.
                var trimA = brep.Trims[trimIndices[0]];
                var trimB = brep.Trims[trimIndices[1]];
                if (trimA?.Face == null || trimB?.Face == null) return NAKED_EDGE_ANGLE;

                var domain = edge.Domain;
                double worst = 0;
                bool any = false;
                foreach (double frac in EDGE_ANGLE_SAMPLES)
                {
                    // ParameterAt maps a fraction onto the edge domain: on [2, 6], 0.25 gives 3.
                    double t = domain.ParameterAt(frac);
                    var na = NormalOnTrimAt(trimA, t);
                    var nb = NormalOnTrimAt(trimB, t);
                    if (!na.IsValid || !nb.IsValid) continue;

                    // Clamping keeps Acos defined when rounding pushes the dot product just past
                    // ±1.
                    double dot = Math.Max(-1, Math.Min(1, na * nb));
                    // Example: perpendicular normals give dot 0 and 90 degrees; faces folded back
                    // on each other give dot -1 and 180.
                    double angle = Math.Acos(dot) * 180.0 / Math.PI;
                    // The largest sampled angle is kept, so an edge that is sharp at any one
                    // sample reads as sharp.
                    if (angle > worst) worst = angle;
                    any = true;
                }
                // When no sample could be evaluated, the edge is treated like an open one.
                return any ? (float)worst : NAKED_EDGE_ANGLE;
            }
            catch { return NAKED_EDGE_ANGLE; }
        }

        /// <summary>
        /// Unit surface normal of a trim's face at an edge parameter, taken
        /// through the trim's 2D curve and flipped for reversed faces;
        /// Vector3d.Unset when it cannot be evaluated.
        /// </summary>
        static Vector3d NormalOnTrimAt(BrepTrim trim, double edgeParam)
        {
            try
            {
                var c2d = trim.TrimCurve;
                if (c2d == null) return Vector3d.Unset;
                // The edge parameter is mapped onto the trim curve; if that fails, the middle of
                // the trim domain is used.
                if (!trim.GetTrimParameter(edgeParam, out double t)) t = c2d.Domain.Mid;

                var uv = c2d.PointAt(t);
                // The 2D trim point is a (u, v) on the face's surface.
                var n = trim.Face.NormalAt(uv.X, uv.Y);
                if (!n.IsValid || n.IsZero) return Vector3d.Unset;
                // Flipping for reversed faces puts both trims' normals in the brep's orientation
                // before they are compared.
                if (trim.Face.OrientationIsReversed) n.Reverse();
                n.Unitize();
                return n;
            }
            catch { return Vector3d.Unset; }
        }

        TopologyEdges ExtractSubDEdges(SubD subd)
        {
            if (subd == null) return null;
            try
            {
                var te = new TopologyEdges();
                foreach (var e in subd.Edges)
                {
                    if (e == null) continue;

                    // Sampled from the edge's curve; the control-net line is
                    // the fallback.
                    Curve crv = null;
                    // A failed conversion leaves crv null, and the control-net line is used
                    // instead.
                    try { crv = e.ToNurbsCurve(true); }
                    catch { }
                    var pl = crv != null
                        ? SampleCurve(crv)
                        : new Polyline(new[] { e.ControlNetLine.From, e.ControlNetLine.To });
                    // The curve is disposed once it has been sampled.
                    crv?.Dispose();

                    if (pl != null && pl.Count >= 2)
                        te.Add(pl, SubDEdgeAngle(e));
                }
                return te;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[byRhinoView] SubD edge extraction failed: " + e.Message);
                return null;
            }
        }

        /// <summary>A SubD crease is tagged rather than measured, so the tag
        /// is reported as an angle: 180 for a crease or an open edge, 0
        /// otherwise.</summary>
        static float SubDEdgeAngle(SubDEdge edge)
        {
            try
            {
                // Fewer than two faces means a boundary edge.
                if (edge.FaceCount < 2) return NAKED_EDGE_ANGLE;
                return edge.Tag == SubDEdgeTag.Crease ? NAKED_EDGE_ANGLE : 0f;
            }
            catch { return NAKED_EDGE_ANGLE; }
        }

        /// <summary>
        /// Samples a curve into a polyline and falls back to its chord.
        /// </summary>
        Polyline SampleCurve(Curve curve)
        {
            if (curve == null) return null;

            try
            {
                // The 0.2-radian angle and the model's absolute tolerance are the limits that
                // drive the sampling; the resulting polyline curve is turned into a Polyline.
                var pl = curve.ToPolyline(0, 0, 0.2, 0, 0,
                    _doc.ModelAbsoluteTolerance, 0, 0, true)?.ToPolyline();
                if (pl != null && pl.Count >= 2) return pl;
            }
            catch { }

            try
            {
                // The fallback is the straight chord from the curve's start to its end.
                return new Polyline(new[] { curve.PointAtStart, curve.PointAtEnd });
            }
            catch { return null; }
        }

        void EmitCurve(RhinoObject obj)
        {
            if (!(obj.Geometry is Curve curve)) { SkippedObjectCount++; return; }

            // An angle of 0.2 radians and the model tolerance keep the
            // polyline close to the curve.
            Polyline pl = null;
            try
            {
                pl = curve.ToPolyline(0, 0, 0.2, 0, 0,
                    _doc.ModelAbsoluteTolerance, 0, 0, true)?.ToPolyline();
            }
            catch { }

            if (pl == null || pl.Count < 2)
            {
                try { pl = new Polyline(new[] { curve.PointAtStart, curve.PointAtEnd }); }
                catch { SkippedObjectCount++; return; }
            }

            int mat = MaterialFor(obj);
            // Curves take the object's material too, so a curve and a surface with one material
            // share it.
            int mi = _glb.AddLineStrip(pl, mat);
            if (mi < 0) { SkippedObjectCount++; return; }

            // Curve nodes are never merged; each becomes its own root.
            int node = _glb.AddNode(obj.Attributes.Name, mi, AttributesExtras(obj, false), null, null);
            _glb.AddRoot(node);
            CurveCount++;
        }

        void EmitInstance(InstanceObject inst, MeshingParameters mp)
        {
            // A reference to a missing definition is counted as skipped.
            var idef = inst.InstanceDefinition;
            if (idef == null) { SkippedObjectCount++; return; }

            // Top-level instances start at depth 0, and the member list is shared through the
            // cache.
            var members = GetIdefMembers(idef, mp, 0);
            if (members.Count == 0) { SkippedObjectCount++; return; }

            var children = new List<int>(members.Count);
            foreach (var mem in members)
            {
                // Identity members get no local matrix; the others get their nesting transform as
                // a glTF matrix.
                double[] local = mem.Xform.IsIdentity ? null : GlbBuilder.ToGltfMatrix(mem.Xform);
                // A new edge child node is made for each instance, while the edge line mesh it
                // points to is shared.
                List<int> kids = mem.EdgeMeshIndex >= 0
                    ? new List<int> { _glb.AddEdgeChildNode(mem.EdgeMeshIndex, mem.MeshIndex) }
                    : null;
                children.Add(_glb.AddNode(mem.Name, mem.MeshIndex, mem.Extras, local, kids));
            }

            // Displayed object attributes (color source, layer, print color)
            // belong to the instance reference, not to the block definition,
            // so the parent node carries those and the children carry member
            // geometry attributes.
            var parentExtras = new Dictionary<string, object>
            {
                ["attributes"] = AttributesDict(inst, false),
                ["instanceLayerIndex"] = inst.Attributes.LayerIndex,
            };
            // The parent carries the instance transform, so the children stay in definition space;
            // a block placed at (10, 0, 0) moves every member 10 units in X.
            int parent = _glb.AddNode(idef.Name, -1, parentExtras, GlbBuilder.ToGltfMatrix(inst.InstanceXform), children);
            _glb.AddRoot(parent);
            MeshedObjectCount++;
        }

        /// <summary>
        /// A block definition's members, cached per definition. Nested blocks
        /// contribute their members under the nested instance transform;
        /// nesting deeper than <see cref="MAX_IDEF_DEPTH"/> is truncated.
        /// </summary>
        List<IdefMember> GetIdefMembers(InstanceDefinition def, MeshingParameters mp, int depth)
        {
            if (def == null) return new List<IdefMember>();
            // The cache is checked before the depth test, so a definition first met while nested
            // is reused at any depth afterwards.
            if (_idefCache.TryGetValue(def.Id, out var cached))
                return cached;

            // Truncation is not cached, so it is reported again each time it is reached.
            if (depth >= MAX_IDEF_DEPTH)
            {
                RhinoApp.WriteLine($"[byRhinoView] block nesting deeper than {MAX_IDEF_DEPTH} in '{def.Name}' — truncated.");
                return new List<IdefMember>();
            }

            // Merged definitions take a separate path but are cached under the same id.
            if (_opts.MergeByMaterial)
            {
                var merged = MergeIdefMembers(def, mp, depth);
                _idefCache[def.Id] = merged;
                return merged;
            }

            var list = new List<IdefMember>();
            var objs = def.GetObjects();
            if (objs != null)
            {
                foreach (var o in objs)
                {
                    if (o == null) continue;

                    if (o is InstanceObject nested)
                    {
                        // Nested members come from the cache, so their mesh indices are shared
                        // with top-level instances of that definition.
                        var sub = GetIdefMembers(nested.InstanceDefinition, mp, depth + 1);
                        var xf = nested.InstanceXform;
                        foreach (var mem in sub)
                            list.Add(new IdefMember
                            {
                                MeshIndex = mem.MeshIndex,
                                Extras = mem.Extras,
                                Name = mem.Name,
                                // Outer transform applied after the inner member's
                                // own transform.
                                Xform = xf * mem.Xform,
                                EdgeMeshIndex = mem.EdgeMeshIndex,
                            });
                        continue;
                    }

                    var meshes = GetRenderMeshes(o, mp);
                    if (meshes.Count == 0) continue;

                    // The edges go once, on the first member.
                    int mat = MaterialFor(o);
                    // Members are flagged as definition objects in their attribute payload.
                    var extras = AttributesExtras(o, true);
                    int ei = EdgeMeshFor(o);
                    bool edgesOnFirst = true;
                    foreach (var m in meshes)
                    {
                        // Each part becomes its own member with an identity transform.
                        int mi = _glb.AddMesh(m, mat, _materialsWithTexture.Contains(mat));
                        if (mi < 0) continue;

                        list.Add(new IdefMember
                        {
                            MeshIndex = mi,
                            Extras = extras,
                            Name = o.Attributes.Name,
                            Xform = Transform.Identity,
                            EdgeMeshIndex = edgesOnFirst ? ei : -1,
                        });
                        // Cleared only after an accepted part, so a rejected first part passes the
                        // edges on to the next one.
                        edgesOnFirst = false;
                    }
                }
            }

            _idefCache[def.Id] = list;
            return list;
        }

        void EmitTextDot(RhinoObject obj)
        {
            if (!(obj.Geometry is TextDot td)) { SkippedObjectCount++; return; }

            // Text dots become annotation records, not glTF geometry.
            ParsedAnnotations.Add(new
            {
                type = "TextDot",
                text = td.Text ?? "",
                position = new double[] { td.Point.X, td.Point.Y, td.Point.Z },
                layerIndex = obj.Attributes.LayerIndex,
                color = ColorUtil.ToRgba255(ResolveObjectColor(obj)),
                visible = obj.Attributes.Visible,
            });
        }

        void EmitAnnotation(RhinoObject obj)
        {
            // Annotation objects whose geometry is not an AnnotationBase are counted and dropped.
            if (!(obj.Geometry is AnnotationBase ann)) { UnsupportedAnnotationCount++; return; }

            var plane = ann.Plane;

            object dim = null;
            // True for every kind of dimension; only linear ones get wireframe points below.
            bool dim3d = ann is Dimension;
            if (ann is LinearDimension lin)
            {
                try
                {
                    // Get3dPoints fills the six world-space points; if it returns false, dimPoints
                    // stays null.
                    if (lin.Get3dPoints(out var depart, out var arrow1, out var arrow2,
                        out var line1, out var line2, out var linePointOnDimLine))
                    {
                        dim = new
                        {
                            departPoint = Xyz(depart),
                            arrowPoint1 = Xyz(arrow1),
                            arrowPoint2 = Xyz(arrow2),
                            linePoint1 = Xyz(line1),
                            linePoint2 = Xyz(line2),
                            linePointOnDimLine = Xyz(linePointOnDimLine),
                        };
                    }
                }
                catch (Exception e)
                {
                    RhinoApp.WriteLine($"[byRhinoView] dimension points failed for {obj.Id}: {e.Message}");
                }
            }
            else if (dim3d)
            {
                // byRhinoView only draws LinearDimension wireframes. Angular,
                // radial and ordinate dimensions export with text but no lines.
                UnsupportedAnnotationCount++;
            }

            // Every AnnotationBase is recorded, including dimensions whose lines are not
            // supported.
            ParsedAnnotations.Add(new
            {
                type = "Text",
                typeName = ann.GetType().Name,
                dim = dim3d,
                text = ann.PlainText ?? "",
                position = Xyz(plane.Origin),
                width = new double[] { plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z },
                direction = new double[] { plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z },
                normal = new double[] { plane.ZAxis.X, plane.ZAxis.Y, plane.ZAxis.Z },
                height = ResolvedTextHeight(ann),
                dimPoints = dim,
                layerIndex = obj.Attributes.LayerIndex,
                color = ColorUtil.ToRgba255(ResolveObjectColor(obj)),
                visible = obj.Attributes.Visible,
                // Bold is carried as a flag.
                bold = IsBold(ann),
            });
        }

        /// <summary>
        /// A point as a three-element array for the records.
        /// </summary>
        static double[] Xyz(Point3d p) => new[] { p.X, p.Y, p.Z };

        /// <summary>Text height, 1 when unset, scaled by the dimension
        /// style's scale.</summary>
        double ResolvedTextHeight(AnnotationBase ann)
        {
            double h;
            try { h = ann.TextHeight; } catch { h = 1.0; }
            // Example: an unset or zero height becomes 1; a height of 2.5 with a dimension scale
            // of 10 becomes 25.
            if (h <= 0) h = 1.0;

            try
            {
                // A missing style, or one whose scale is not positive, leaves the height unscaled.
                var style = _doc.DimStyles.FindId(ann.DimensionStyleId);
                if (style != null && style.DimensionScale > 0)
                    h *= style.DimensionScale;
            }
            catch { }

            return h;
        }

        /// <summary>True when the rich text turns bold on anywhere: any
        /// "\\b" control word other than "\\b0".</summary>
        static bool IsBold(AnnotationBase ann)
        {
            string rtf = null;
            try { rtf = ann.RichText; } catch { }
            if (string.IsNullOrEmpty(rtf)) return false;

            int i = 0;
            while ((i = rtf.IndexOf("\\b", i, StringComparison.Ordinal)) >= 0)
            {
                // The character after the control word decides: \b0 turns bold off, and anything
                // else, including the end of the string, counts as on. "{\b0 plain}" gives false;
                // "{\b title}" gives true.
                int next = i + 2 < rtf.Length ? rtf[i + 2] : ' ';
                if (next != '0') return true;
                // Only \b0 matches reach this step, and the search goes on after them.
                i += 2;
            }
            return false;
        }

        // ------------------------------------------------------- attributes

        object AttributesExtras(RhinoObject obj, bool isIdefMember)
        {
            return new Dictionary<string, object> { ["attributes"] = AttributesDict(obj, isIdefMember) };
        }

        Dictionary<string, object> AttributesDict(RhinoObject obj, bool isIdefMember)
        {
            var a = obj.Attributes;
            // colorSource and materialSource are written as Rhino's numeric enum values.
            var d = new Dictionary<string, object>
            {
                ["id"] = obj.Id.ToString(),
                ["name"] = a.Name ?? "",
                ["layerIndex"] = a.LayerIndex,
                ["visible"] = a.Visible,
                ["objectType"] = RhinoObjectTypeName(obj),
                ["objectColor"] = ColorUtil.ToRgba255(ResolveObjectColor(obj)),
                ["colorSource"] = (int)a.ColorSource,
                ["materialSource"] = (int)a.MaterialSource,
            };
            // Only definition members get this flag; for other objects the key is absent.
            if (isIdefMember) d["isInstanceDefinitionObject"] = true;

            var us = a.GetUserStrings();
            if (us != null && us.Count > 0)
            {
                var dict = new Dictionary<string, string>();
                // Null keys are skipped; the user strings are copied into a plain dictionary.
                foreach (string k in us.AllKeys) { if (k != null) dict[k] = us[k]; }
                d["userStrings"] = dict;
            }
            return d;
        }

        static string RhinoObjectTypeName(RhinoObject obj)
        {
            // Listed types map to fixed names, and any other type falls back to the enum's own
            // name.
            switch (obj.ObjectType)
            {
                case ObjectType.Brep: return "Brep";
                case ObjectType.Extrusion: return "Extrusion";
                case ObjectType.Surface: return "Surface";
                case ObjectType.Mesh: return "Mesh";
                case ObjectType.SubD: return "SubD";
                case ObjectType.Curve: return "Curve";
                case ObjectType.Point: return "Point";
                case ObjectType.PointSet: return "PointSet";
                case ObjectType.InstanceReference: return "InstanceReference";
                case ObjectType.TextDot: return "TextDot";
                case ObjectType.Annotation: return "Annotation";
                default: return obj.ObjectType.ToString();
            }
        }

        /// <summary>
        /// The colour Rhino draws the object with, or its own object colour
        /// when that cannot be resolved.
        /// </summary>
        System.Drawing.Color ResolveObjectColor(RhinoObject obj)
        {
            // DrawColor resolves the colour source through the document; if it throws, the
            // object's own colour is used.
            try { return obj.Attributes.DrawColor(_doc); }
            catch { return obj.Attributes.ObjectColor; }
        }

        // ------------------------------------------------------- materials

        static Material ResolveMaterial(RhinoObject obj)
        {
            try
            {
                var rm = obj.RenderMaterial;
                if (rm != null)
                {
                    // Texture generation is disallowed so file textures keep
                    // their paths.
                    var inst = rm.ToMaterial(RenderTexture.TextureGeneration.Disallow);
                    if (inst != null) return inst;
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[byRhinoView] render material read failed: " + e.Message);
            }

            // Used when there is no render material or it cannot be converted; null if this read
            // fails too.
            try { return obj.GetMaterial(true); }
            catch { return null; }
        }

        static string MaterialKey(Material mat)
        {
            try
            {
                // The render material id comes first, so objects sharing one render material share
                // one key.
                if (mat.RenderMaterialInstanceId != Guid.Empty)
                    return "r:" + mat.RenderMaterialInstanceId.ToString();
            }
            catch { }

            // Next comes the document material index.
            if (mat.Index >= 0) return "i:" + mat.Index.ToString();

            try
            {
                // Last comes a value signature: the colour as ARGB, the factors to three decimals,
                // and the name. Two such materials with equal values and name share one glTF
                // material.
                return $"v:{BaseColorOf(mat).ToArgb()}:{MetalnessOf(mat):F3}:{RoughnessOf(mat):F3}:{AlphaOf(mat):F3}:{mat.Name}";
            }
            catch
            {
                // Stays distinct from the c: colour keys.
                return "v:unknown";
            }
        }

        int MaterialFor(RhinoObject obj)
        {
            // Objects with a resolvable material take the keyed path; the others fall through to
            // the colour material at the end.
            var mat = ResolveMaterial(obj);
            if (mat != null)
            {
                string key = MaterialKey(mat);
                // A cache hit skips all texture work and records no channel line.
                if (_materialByKey.TryGetValue(key, out int existingMat)) return existingMat;

                // The render material supplies the texture slots and amounts.
                RenderMaterial rm = null;
                try { rm = obj.RenderMaterial; } catch { }

                // Each texture index is -1 when textures are off or the slot is empty.
                int baseTex = _opts.IncludeTextures ? BaseColorTexture(mat) : -1;
                double normalScale = 1.0;
                int normalTex = _opts.IncludeTextures ? NormalTexture(mat, rm, out normalScale) : -1;
                bool packedRoughnessMetallic = false;
                int mrTex = _opts.IncludeTextures ? MetallicRoughnessTexture(mat, rm, out packedRoughnessMetallic) : -1;
                int occTex = _opts.IncludeTextures ? TextureIndex(mat, TextureType.PBR_AmbientOcclusion) : -1;
                int emiTex = _opts.IncludeTextures ? TextureIndex(mat, TextureType.PBR_Emission) : -1;

                // A refracting transparent material goes out through
                // transmission with full alpha; the rest blend by alpha.
                double transparency = TransparencyOf(mat);
                // Example: transparency 0.4 with IOR 1.5 refracts, giving alpha 1 and transmission
                // 0.4; with IOR 1.0 it blends at alpha 0.6 with no transmission.
                bool refracts = transparency > 0.0 && RefractsLight(mat);

                var spec = new GlbBuilder.MaterialSpec
                {
                    Name = mat.Name,
                    BaseColorLinear = ColorUtil.ToLinearFactor(BaseColorOf(mat), refracts ? 1.0 : AlphaOf(mat)),
                    Metallic = MetalnessOf(mat),
                    Roughness = RoughnessOf(mat),
                    BaseColorTexture = baseTex,
                    NormalTexture = normalTex, NormalScale = normalScale,
                    MetallicRoughnessTexture = mrTex,
                    OcclusionTexture = occTex,
                    EmissiveTexture = emiTex,
                    Transmission = refracts ? transparency : 0.0,
                };
                // A metallic-roughness map carries the values itself, so the
                // factors it covers become 1.
                if (mrTex >= 0)
                {
                    // When the roughness map is used unpacked, only roughness is overridden and
                    // the metallic factor keeps the material's value.
                    spec.Roughness = 1.0;
                    if (packedRoughnessMetallic) spec.Metallic = 1.0;
                }
                // Clearcoat, specular, IOR, sheen and emission are filled after the base fields
                // and leave those untouched.
                FillPhysicalChannels(spec, mat);
                // An emission map draws nothing unless the emissive factor is
                // non-zero.
                if (emiTex >= 0 && spec.EmissiveLinear == null) spec.EmissiveLinear = new[] { 1.0, 1.0, 1.0 };

                // Legacy flat reflections are counted for the report.
                if (IsLegacy(mat) && !HasFresnel(mat) && mat.Reflectivity > 0.01)
                    FlatReflectionMaterialCount++;

                // Stored under its key, so later objects with the same material reuse this index.
                int idx = _glb.AddMaterial(spec);
                RecordChannels(mat, spec);
                _materialByKey[key] = idx;

                // A texture in any slot marks the material.
                if (baseTex >= 0 || normalTex >= 0 || mrTex >= 0 || occTex >= 0 || emiTex >= 0)
                    _materialsWithTexture.Add(idx);

                return idx;
            }

            var diffuse = ResolveObjectColor(obj);
            // Objects without a resolvable material get one plain material per draw colour, keyed
            // like c:-16777216 for opaque black.
            string ckey = "c:" + diffuse.ToArgb().ToString();
            if (_materialByKey.TryGetValue(ckey, out int ci)) return ci;

            // A fixed non-metallic, fairly rough surface; -1.0 is passed in place of an alpha
            // value.
            int ni = _glb.AddMaterial(new GlbBuilder.MaterialSpec
            {
                BaseColorLinear = ColorUtil.ToLinearFactor(diffuse, -1.0),
                Metallic = 0.0,
                Roughness = 0.8,
            });
            _materialByKey[ckey] = ni;
            ObjectsWithoutMaterial++;
            return ni;
        }

        int BaseColorTexture(Material mat)
        {
            // The legacy Bitmap slot is the diffuse texture, exported as base colour.
            return TextureIndex(mat, TextureType.Bitmap);
        }

        /// <summary>
        /// Normal map for the bump slot, with the slot's amount as the normal
        /// scale. Height maps (bump and image-based displacement alike) are
        /// baked into a normal map by <see cref="TextureBaker.HeightToNormal"/>.
        /// </summary>
        int NormalTexture(Material mat, RenderMaterial rm, out double scale)
        {
            scale = 1.0;
            if (_textures == null) return -1;

            try
            {
                // The legacy bump slot decides whether bump is on; the render material supplies
                // the map itself.
                var tex = mat.GetTexture(TextureType.Bump);
                if (tex == null || !tex.Enabled) return -1;

                var map = rm?.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Bump);
                if (map == null) return -1;

                double amt = rm.GetTextureAmountFromUsage(RenderMaterial.StandardChildSlots.Bump);
                // Example: 50 becomes 0.5, while 1.2 stays 1.2 and is then reset to 1 below, as is
                // any zero or negative amount.
                if (amt > 1.5) amt /= 100.0;   // percent-scaled values
                if (amt <= 0.0 || amt > 1.0) amt = 1.0;

                // A real normal map is exported as it is, with the amount as the glTF normal
                // scale.
                if (map.IsNormalMap())
                {
                    scale = amt;
                    return TextureIndex(mat, TextureType.Bump);
                }

                // Height maps: baked into a normal map.
                var png = TextureBaker.HeightToNormal(map, HEIGHT_TO_NORMAL_STRENGTH * amt, out double relief);
                if (png == null)
                {
                    HeightMapsSkipped++;
                    return -1;
                }

                HeightMapsConverted++;
                HeightMapReliefTotal += relief;
                if (Diagnostics.Verbose)
                    RhinoApp.WriteLine($"[byRhinoView]   baked bump \"{map.TypeName}\" " +
                        $"({(map.IsImageBased() ? "image" : "procedural")}): " +
                        $"relief on {relief * 100:0.#}% of the map, amount {amt:0.##}");

                // Wrap modes come from the legacy texture slot, and any mode other than Repeat
                // exports as not repeating.
                bool repeatS = tex.WrapU == TextureUvwWrapping.Repeat;
                bool repeatT = tex.WrapV == TextureUvwWrapping.Repeat;
                return _glb.AddTexture(png, "image/png", repeatS, repeatT);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[byRhinoView] normal map read failed: " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Roughness and metallic maps in the glTF metallic-roughness slot.
        /// A roughness map alone on a non-metallic material is used as it is;
        /// otherwise the maps are packed together with the material's
        /// roughness and metalness by <see cref="TextureBaker.PackMetallicRoughness"/>.
        /// </summary>
        int MetallicRoughnessTexture(Material mat, RenderMaterial rm, out bool packed)
        {
            packed = false;
            if (_textures == null) return -1;

            try
            {
                var roughTex = mat.GetTexture(TextureType.PBR_Roughness);
                var metalTex = mat.GetTexture(TextureType.PBR_Metallic);
                bool hasRough = roughTex != null && roughTex.Enabled;
                bool hasMetal = metalTex != null && metalTex.Enabled;
                if (!hasRough && !hasMetal) return -1;

                // Uses the roughness texture as it stands, with packed left false.
                if (hasRough && !hasMetal && MetalnessOf(mat) <= 0.001)
                    return TextureIndex(mat, TextureType.PBR_Roughness);

                var roughMap = hasRough ? rm?.GetTextureFromUsage(RenderMaterial.StandardChildSlots.PbrRoughness) : null;
                var metalMap = hasMetal ? rm?.GetTextureFromUsage(RenderMaterial.StandardChildSlots.PbrMetallic) : null;
                // Packing combines the maps with the material's scalar roughness and metalness;
                // null means no packed image could be built.
                var bytes = TextureBaker.PackMetallicRoughness(roughMap, RoughnessOf(mat), metalMap, MetalnessOf(mat));
                if (bytes == null) { PackedTextureSlotsSkipped++; return -1; }

                PackedTexturesBuilt++;
                packed = true;
                // Wrap flags follow the roughness texture when there is one, otherwise the
                // metallic one.
                var src = hasRough ? roughTex : metalTex;
                bool repeatS = src.WrapU == TextureUvwWrapping.Repeat;
                bool repeatT = src.WrapV == TextureUvwWrapping.Repeat;
                return _glb.AddTexture(bytes, "image/png", repeatS, repeatT);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[byRhinoView] roughness map read failed: " + e.Message);
                return -1;
            }
        }

        int TextureIndex(Material mat, TextureType type)
        {
            if (_textures == null) return -1;

            try
            {
                var tex = mat.GetTexture(type);
                if (tex == null || !tex.Enabled) return -1;

                // The texture exporter reads and encodes the image; a failure gives -1 for this
                // slot only.
                var enc = _textures.Resolve(tex);
                if (!enc.Ok) return -1;

                bool repeatS = tex.WrapU == TextureUvwWrapping.Repeat;
                bool repeatT = tex.WrapV == TextureUvwWrapping.Repeat;
                return _glb.AddTexture(enc.Bytes, enc.MimeType, repeatS, repeatT);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"[byRhinoView] texture slot {type} failed: {e.Message}");
                return -1;
            }
        }

        // ---------------------------------------------------- physically based

        /// <summary>
        /// The physically based view of a material. A legacy material is
        /// converted on a copy; null when no view can be made.
        /// </summary>
        static PhysicallyBasedMaterial PbrViewOf(Material mat)
        {
            if (mat == null) return null;
            try
            {
                // A physically based material is read directly.
                if (mat.IsPhysicallyBased && mat.PhysicallyBased != null)
                    return mat.PhysicallyBased;

                // Legacy materials are converted on a copy, so the document's material is not
                // changed; each call converts a fresh copy.
                var converted = new Material(mat);
                converted.ToPhysicallyBased();
                return converted.PhysicallyBased;
            }
            catch { return null; }
        }

        /// <summary>
        /// What lands in glTF's one shared color channel: the PBR base colour
        /// when there is a PBR view, the legacy diffuse colour otherwise.
        /// </summary>
        static System.Drawing.Color BaseColorOf(Material mat)
        {
            var pbr = PbrViewOf(mat);
            if (pbr != null)
            {
                try
                {
                    return pbr.BaseColor.AsSystemColor();
                }
                catch { }
            }
            // Reached when there is no PBR view or its colour cannot be read.
            return mat.DiffuseColor;
        }

        /// <summary>Overall alpha: one minus the transparency.</summary>
        static double AlphaOf(Material mat)
        {
            // Example: transparency 0.3 gives alpha 0.7.
            return 1.0 - TransparencyOf(mat);
        }

        /// <summary>
        /// How see-through the surface is: the larger of the legacy
        /// transparency and one minus the PBR opacity.
        /// </summary>
        static double TransparencyOf(Material mat)
        {
            double t = Clamp01(mat.Transparency);

            var pbr = PbrViewOf(mat);
            if (pbr != null)
            {
                // Example: legacy transparency 0.2 and PBR opacity 0.7 give max(0.2, 0.3) = 0.3.
                try { t = Math.Max(t, 1.0 - Clamp01(pbr.Opacity)); }
                catch { }
            }

            return t;
        }

        /// <summary>
        /// Index of refraction: the PBR opacity IOR for physically based
        /// materials, the legacy index otherwise.
        /// </summary>
        static double RefractionIorOf(Material mat)
        {
            try
            {
                // Legacy materials skip the PBR view here and use their own index of refraction.
                if (mat.IsPhysicallyBased)
                {
                    var pbr = PbrViewOf(mat);
                    if (pbr != null) return pbr.OpacityIOR;
                }
            }
            catch { }
            return mat.IndexOfRefraction;
        }

        /// <summary>Above 1.05 the material is treated as refracting.</summary>
        static bool RefractsLight(Material mat) => RefractionIorOf(mat) > 1.05;

        /// <summary>
        /// Per-material trace of the channels read and what they were
        /// exported as.
        /// </summary>
        void RecordChannels(Material mat, GlbBuilder.MaterialSpec spec)
        {
            try
            {
                var pbr = PbrViewOf(mat);
                string name = string.IsNullOrEmpty(mat.Name) ? "(unnamed)" : mat.Name;
                // Materials with no PBR view get a short legacy line.
                if (pbr == null)
                {
                    MaterialChannels.Add(
                        $"{name}: no physically-based view; " +
                        $"legacy reflectivity {mat.Reflectivity:0.##}, shine {mat.Shine:0}");
                    return;
                }
                else
                    MaterialChannels.Add(
                        $"{name}: metal {pbr.Metallic:0.##} rough {pbr.Roughness:0.##} " +
                        $"specular {pbr.Specular:0.##}/{pbr.SpecularTint:0.##} " +
                        $"reflectivity {mat.Reflectivity:0.##} polish {mat.ReflectionGlossiness:0.##} " +
                        $"{(IsLegacy(mat) ? (HasFresnel(mat) ? "legacy fresnel " : "legacy flat ") : "")}" +
                        $"ior refl {pbr.ReflectiveIOR:0.###} opac {pbr.OpacityIOR:0.###} " +
                        $"transparency {TransparencyOf(mat):0.##} " +
                        $"clearcoat {pbr.Clearcoat:0.##}/{pbr.ClearcoatRoughness:0.##} " +
                        $"sheen {pbr.Sheen:0.##} aniso {pbr.Anisotropic:0.##} " +
                        $"-> exported {(spec.Transmission > 0 ? "refracting" : "blended")} " +
                        $"alpha {(spec.BaseColorLinear != null && spec.BaseColorLinear.Length > 3 ? spec.BaseColorLinear[3] : 1.0):0.##} " +
                        $"transmission {spec.Transmission:0.##} ior {spec.Ior:0.###} " +
                        $"clearcoat {spec.Clearcoat:0.##} specular {spec.Specular:0.##} " +
                        $"metal {spec.Metallic:0.##} rough {spec.Roughness:0.##}");
            }
            catch { }
        }

        /// <summary>
        /// Clear-coat, specular, IOR, sheen and emission from the material's
        /// PBR view.
        /// </summary>
        static void FillPhysicalChannels(GlbBuilder.MaterialSpec spec, Material mat)
        {
            var pbr = PbrViewOf(mat);
            if (pbr == null) return;

            try
            {
                // A clearcoat outside (0, 1] is left unset.
                if (pbr.Clearcoat > 0.0 && pbr.Clearcoat <= 1.0)
                {
                    spec.Clearcoat = pbr.Clearcoat;
                    spec.ClearcoatRoughness = Clamp01(pbr.ClearcoatRoughness);
                }

                // Legacy fresnel reflections go out as specular.
                if (IsLegacy(mat) && HasFresnel(mat))
                    spec.Specular = Clamp01(mat.Reflectivity);

                // IOR only for refracting values up to 3.
                double ior = RefractionIorOf(mat);
                // Example: 1.5 is written, while 1.0 and 4.0 are not.
                if (ior > 1.05 && ior <= 3.0) spec.Ior = ior;

                double sheen = pbr.Sheen;
                // A sheen outside (0, 1] is left unset.
                if (sheen > 0.0 && sheen <= 1.0)
                {
                    // Sheen colour: white blended towards the base colour by
                    // the sheen tint, scaled by the sheen weight.
                    var bc = BaseColorOf(mat);
                    double tint = Clamp01(pbr.SheenTint);
                    spec.Sheen = sheen;
                    // Example: sheen 0.5 with tint 0 gives 0.5 on every channel; with tint 1, each
                    // channel is 0.5 times the linear base colour channel.
                    spec.SheenColorLinear = new[]
                    {
                        sheen * ((1.0 - tint) + tint * ColorUtil.SrgbToLinear(bc.R)),
                        sheen * ((1.0 - tint) + tint * ColorUtil.SrgbToLinear(bc.G)),
                        sheen * ((1.0 - tint) + tint * ColorUtil.SrgbToLinear(bc.B)),
                    };
                }

                var e = pbr.Emission.AsSystemColor();
                // Black emission writes nothing; MaterialFor still sets white when an emission map
                // exists.
                if (e.R > 0 || e.G > 0 || e.B > 0)
                {
                    // Emission colour converted from sRGB to linear.
                    spec.EmissiveLinear = new[]
                    {
                        ColorUtil.SrgbToLinear(e.R),
                        ColorUtil.SrgbToLinear(e.G),
                        ColorUtil.SrgbToLinear(e.B),
                    };
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("[byRhinoView] material channel read failed: " + e.Message);
            }
        }

        static bool IsLegacy(Material mat)
        {
            // A failed check counts as not legacy, which turns off the legacy reflection rules.
            try { return !mat.IsPhysicallyBased; }
            catch { return false; }
        }

        /// <summary>
        /// Whether a legacy material reflects through fresnel; without it the
        /// legacy reflection is flat at every angle.
        /// </summary>
        static bool HasFresnel(Material mat)
        {
            // A failed read counts as no fresnel.
            try { return mat.FresnelReflections; }
            catch { return false; }
        }

        /// <summary>
        /// Metallic from the PBR view. A legacy material without fresnel
        /// reflects flat at every angle, which is what metal looks like, so
        /// its reflectivity counts as metalness too and the higher value wins.
        /// </summary>
        static double MetalnessOf(Material mat)
        {
            double m = 0.0;

            var pbr = PbrViewOf(mat);
            if (pbr != null)
            {
                try { m = Clamp01(pbr.Metallic); }
                catch { }
            }

            // Example: a legacy material without fresnel, with reflectivity 0.7 and PBR metallic
            // 0.1, exports metallic 0.7.
            if (IsLegacy(mat) && !HasFresnel(mat))
                m = Math.Max(m, Clamp01(mat.Reflectivity));

            return m;
        }

        static double RoughnessOf(Material mat)
        {
            var pbr = PbrViewOf(mat);
            if (pbr != null)
            {
                try { return BlendLegacyGloss(mat, Clamp01(pbr.Roughness)); }
                catch { }
            }

            // Without a PBR view: shine scaled by reflectivity is the gloss.
            double gloss = Clamp01(mat.Shine / 255.0);
            // Example: shine 255 and reflectivity 0.5 give gloss 1 and roughness 0.5; zero
            // reflectivity gives roughness 1.
            return Clamp01(1.0 - gloss * Clamp01(mat.Reflectivity));
        }

        /// <summary>
        /// On a reflective legacy material the reflection polish is blended
        /// into the roughness, weighted by reflectivity. Without reflection
        /// the base roughness stands.
        /// </summary>
        static double BlendLegacyGloss(Material mat, double roughness)
        {
            if (!IsLegacy(mat)) return roughness;
            double reflectivity = Clamp01(mat.Reflectivity);
            if (reflectivity <= 0.0) return roughness;
            double polish = Clamp01(mat.ReflectionGlossiness);
            // Example: reflectivity 0.25, roughness 0.8 and polish 0.2 give 0.75 × 0.8 + 0.25 ×
            // 0.2 = 0.65.
            return Clamp01((1.0 - reflectivity) * roughness + reflectivity * polish);
        }

        /// <summary>
        /// Values below 0 become 0 and values above 1 become 1; NaN passes both tests and is
        /// returned unchanged.
        /// </summary>
        static double Clamp01(double v)
        {
            if (v < 0) return 0;
            if (v > 1) return 1;
            return v;
        }

        // ---------------------------------------------------- helper types

        sealed class MergeBucket
        {
            /// <summary>
            /// Triangles of the bucket's meshes, with a quad as two, summed as meshes are added.
            /// </summary>
            public long Triangles;
            /// <summary>
            /// The bucket holds these meshes until flush, when they are appended and disposed.
            /// </summary>
            public readonly List<Mesh> Meshes = new List<Mesh>();
            public readonly List<Polyline> EdgePolylines = new List<Polyline>();
            /// <summary>
            /// Parallel to EdgePolylines: entry i is the angle in degrees of polyline i.
            /// </summary>
            public readonly List<float> EdgeAngles = new List<float>();
        }

        /// <summary>
        /// Edge polylines with their angles; Add keeps the two lists the same length.
        /// </summary>
        sealed class TopologyEdges
        {
            public readonly List<Polyline> Polylines = new List<Polyline>();
            public readonly List<float> Angles = new List<float>();

            public void Add(Polyline pl, float angleDegrees)
            {
                Polylines.Add(pl);
                Angles.Add(angleDegrees);
            }
        }

        /// <summary>
        /// One placed piece of a block definition: a glTF mesh index, its attribute payload and
        /// name, its transform within the definition, and an edge line mesh index or -1.
        /// </summary>
        struct IdefMember
        {
            public int MeshIndex;
            public object Extras;
            public string Name;
            /// <summary>
            /// Identity for direct members; for nested ones, the product of the nesting transforms.
            /// </summary>
            public Transform Xform;
            public int EdgeMeshIndex;
        }
    }
}
