/*
 * Checks how materials and the background environment reach the exported session. Scene gives each
 * test a headless document saved in its own folder under the profile. It writes greyscale or
 * flat-normal PNGs there, adds a box per material, and sets a uniform grey HDR as the background.
 * Its Export turns IncludeEnvironment on, which Host.PlugIn otherwise saves as off. Image follows
 * a texture reference to its image's buffer view, so the tests can compare embedded bytes with the
 * files written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class MaterialTextureTests
    {
        /// <summary>A document saved in a folder of its own, with a textured box per material.</summary>
        sealed class Scene
        {
            public readonly RhinoDoc Doc = RhinoDoc.CreateHeadless(null);
            public readonly string Folder = Directory.CreateDirectory(Path.Combine(Host.Profile, "doc-" + Guid.NewGuid().ToString("N"))).FullName;
            public Scene() { Doc.Path = Path.Combine(Folder, "model.3dm"); }

            public byte[] Png(string name, Func<int, int, byte> grey, int size = 16, bool normal = false)
            {
                var rgb = new byte[size * size * 3];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        int i = (y * size + x) * 3;
                        // A normal map fills every pixel with (128, 128, 255), so grey is never
                        // called and may be null.
                        rgb[i] = rgb[i + 1] = normal ? (byte)128 : grey(x, y);
                        rgb[i + 2] = normal ? (byte)255 : grey(x, y);
                    }
                var bytes = PngImage.Encode(rgb, size, size);
                File.WriteAllBytes(Path.Combine(Folder, name), bytes);
                return bytes;
            }

            /// <summary>
            /// The relative path is optional; TextureExporter uses it when the full path is gone.
            /// </summary>
            public static Texture Map(string full, string relative = null) =>
                new Texture { FileReference = FileReference.CreateFromFullAndRelativePaths(full, relative) };

            public RhinoObject Box(string name, Material material)
            {
                int index = Doc.Materials.Add(material);
                // MaterialFromObject makes the object use the material index given here.
                var id = Doc.Objects.Add(Host.Box(),
                    new ObjectAttributes { Name = name, MaterialIndex = index, MaterialSource = ObjectMaterialSource.MaterialFromObject });
                return Doc.Objects.FindId(id);
            }

            public RenderEnvironment Sky(int width, int height, SimulatedEnvironment.BackgroundProjections projection, object rotation)
            {
                var sky = RadianceImage.Create(width, height);
                for (int i = 0; i < sky.Rgb.Length; i++) sky.Rgb[i] = 0.5f;
                var path = Path.Combine(Folder, "sky.hdr");
                File.WriteAllBytes(path, sky.Encode());
                var env = new RenderEnvironment(new RenderTexture(path), projection);
                // Rotation is set only when given. It may be a number or a string, as
                // RotationIsReadInRadiansOrDegrees passes.
                if (rotation != null) env.SetParameter("rotation", rotation);
                Doc.RenderSettings.Environments[RenderSettings.EnvironmentUsage.Background] = env;
                Doc.RenderSettings.BackgroundStyle = Rhino.Display.BackgroundStyle.Environment;
                return env;
            }

            public Session Export() => Host.ExportSession(Doc, s => s.SetBool("IncludeEnvironment", true));
        }

        /// <summary>
        /// Follows textureInfo.index to the texture, its source to the image, and the image's
        /// bufferView to the raw bytes.
        /// </summary>
        static byte[] Image(Session s, JsonElement textureInfo)
        {
            var texture = s.Gltf.GetProperty("textures")[textureInfo.GetProperty("index").GetInt32()];
            var image = s.Gltf.GetProperty("images")[texture.GetProperty("source").GetInt32()];
            return s.BufferView(image.GetProperty("bufferView").GetInt32()).ToArray();
        }

        [Fact]
        public void TexturesAndTheEnvironmentAreEmbedded()
        {
            var scene = new Scene();
            var baseColour = scene.Png("brick.png", (x, y) => (byte)(x * 16));
            scene.Png("bump.png", (x, y) => (byte)(x % 4 < 2 ? 40 : 220));
            scene.Png("rough.png", (x, y) => (byte)(y * 16));
            var brick = new Material { Name = "Brick" };
            brick.ToPhysicallyBased();
            brick.PhysicallyBased.Metallic = 0.5;
            // The /elsewhere paths do not exist, so each map must be found through its relative
            // name in the document folder.
            brick.SetTexture(Scene.Map("/elsewhere/brick.png", "brick.png"), TextureType.Bitmap);
            brick.SetTexture(Scene.Map("/elsewhere/bump.png", "bump.png"), TextureType.Bump);
            brick.SetTexture(Scene.Map("/elsewhere/rough.png", "rough.png"), TextureType.PBR_Roughness);
            scene.Box("Wall", brick);
            scene.Sky(64, 32, SimulatedEnvironment.BackgroundProjections.Spherical, 30.0);

            var s = scene.Export();

            var material = s.Material("Wall");
            var pbr = material.GetProperty("pbrMetallicRoughness");
            // The base colour file is embedded byte for byte. The normal and metallic-roughness
            // images are generated, so only their PNG signature is checked.
            Assert.Equal(baseColour, Image(s, pbr.GetProperty("baseColorTexture")));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Image(s, material.GetProperty("normalTexture"))[..4]);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Image(s, pbr.GetProperty("metallicRoughnessTexture"))[..4]);
            var hdr = RadianceImage.Decode(Convert.FromBase64String(s.Meta.GetProperty("customHdrData").GetString()));
            // The 64 × 32 sky is stored at 1024 × 512, still 2:1.
            Assert.Equal(new[] { 1024, 512 }, new[] { hdr.Width, hdr.Height });
            // The 30° rotation comes out as 210; in the rotation test 90 gives 270 and -30 gives
            // 150, each 180 more.
            Assert.Equal(210, s.Meta.GetProperty("settings").GetProperty("hdrRotation").GetInt32());
            Assert.Equal("hdr", s.Meta.GetProperty("settings").GetProperty("bgType").GetString());
            // The striped bump.png is a height map, so it is baked into a normal map. The
            // roughness map on a material with metallic 0.5 is packed.
            Assert.Contains("1 height map(s) baked to normals", s.Output);
            Assert.Contains("1 roughness/metallic packed", s.Output);
        }
    
        [Fact]
        public void TexturesAreFoundByPathThenDocumentFolderThenNameAndAMissingOneCountsOnce()
        {
            var scene = new Scene();
            var exporter = new TextureExporter(scene.Doc, 2048);
            var atFull = scene.Png("full.png", (x, y) => 10);
            var byRelative = scene.Png("relative.png", (x, y) => 20);
            Directory.CreateDirectory(Path.Combine(scene.Folder, "maps"));
            var nested = PngImage.Encode(new byte[12], 2, 2);
            File.WriteAllBytes(Path.Combine(scene.Folder, "maps", "nested.png"), nested);

            // The full path exists, so full.png wins even though the relative path names
            // relative.png.
            Assert.Equal(atFull, exporter.Resolve(Scene.Map(Path.Combine(scene.Folder, "full.png"), "relative.png")).Bytes);
            // The full path is gone, so the relative path is resolved under the document folder,
            // subfolder included.
            Assert.Equal(nested, exporter.Resolve(Scene.Map("/gone/nested.png", "maps/nested.png")).Bytes);
            // A Windows full path with no relative path is found by its file name in the document
            // folder.
            Assert.Equal(byRelative, exporter.Resolve(Scene.Map("C:\\gone\\relative.png")).Bytes);

            var missing = new Material { Name = "Missing" };
            missing.SetTexture(Scene.Map("/gone/none.png", "none.png"), TextureType.Bitmap);
            scene.Box("A", missing);
            // Object B reuses material 0, the same missing texture, yet the note below counts it
            // once.
            scene.Doc.Objects.Add(Host.Box(2),
                new ObjectAttributes { Name = "B", MaterialIndex = 0, MaterialSource = ObjectMaterialSource.MaterialFromObject });
            var s = scene.Export();
            Assert.Contains("texture not found, exporting untextured: none.png", s.Output);
            Assert.Contains("Note: 1 texture(s) could not be read", s.Output);
        }

        [Fact]
        public void NormalMapsPassThroughWithTheirAmountAsAPercentage()
        {
            var scene = new Scene();
            var normals = scene.Png("normal.png", null, normal: true);
            Material Bumped(string name)
            {
                var m = new Material { Name = name };
                m.SetTexture(Scene.Map(Path.Combine(scene.Folder, "normal.png")), TextureType.Bump);
                return m;
            }
            // An amount of 50 appears as a normal scale of 0.5.
            scene.Box("Half", Bumped("Half")).RenderMaterial.SetParameter("bump-amount", 50.0);
            // An amount of 1.2 leaves no scale on the material, as checked below.
            scene.Box("Full", Bumped("Full")).RenderMaterial.SetParameter("bump-amount", 1.2);

            var s = scene.Export();

            var half = s.Material("Half").GetProperty("normalTexture");
            // The normal map passes through byte for byte rather than being baked.
            Assert.Equal(normals, Image(s, half));
            Assert.Equal(0.5, half.GetProperty("scale").GetDouble());
            Assert.False(s.Material("Full").GetProperty("normalTexture").TryGetProperty("scale", out _));
        }

        [Fact]
        public void ALoneRoughnessMapOnANonMetalIsUsedAsItIs()
        {
            var scene = new Scene();
            var rough = scene.Png("rough.png", (x, y) => (byte)(x * 10));
            // Matte is never converted to physically based and has no metallic map, so nothing is
            // packed.
            var matte = new Material { Name = "Matte" };
            matte.SetTexture(Scene.Map(Path.Combine(scene.Folder, "rough.png")), TextureType.PBR_Roughness);
            scene.Box("Matte", matte);

            var s = scene.Export();

            var pbr = s.Material("Matte").GetProperty("pbrMetallicRoughness");
            Assert.Equal(rough, Image(s, pbr.GetProperty("metallicRoughnessTexture")));
            // Roughness 1 and metallic 0 let the map's own values stand.
            Assert.Equal(1.0, pbr.GetProperty("roughnessFactor").GetDouble());
            Assert.Equal(0.0, pbr.GetProperty("metallicFactor").GetDouble());
            Assert.DoesNotContain("packed", s.Output);
        }

        [Fact]
        public void OnlyASphericalOrTwoToOneEnvironmentIsEmbedded()
        {
            var wide = new Scene();
            // The 60 × 40 image fails the 2:1 ratio even with automatic projection.
            wide.Sky(60, 40, SimulatedEnvironment.BackgroundProjections.Automatic, null);
            var s = wide.Export();
            Assert.Equal(JsonValueKind.Null, s.Meta.GetProperty("customHdrData").ValueKind);
            Assert.Contains("environment image is 60x40 (1.50:1)", s.Output);

            var planar = new Scene();
            // A 2:1 image is still refused under planar projection.
            planar.Sky(64, 32, SimulatedEnvironment.BackgroundProjections.Planar, null);
            s = planar.Export();
            Assert.Equal(JsonValueKind.Null, s.Meta.GetProperty("customHdrData").ValueKind);
            Assert.Contains("environment uses Planar projection", s.Output);

            var automatic = new Scene();
            automatic.Sky(64, 32, SimulatedEnvironment.BackgroundProjections.Automatic, null);
            Assert.Equal(JsonValueKind.String, automatic.Export().Meta.GetProperty("customHdrData").ValueKind);
        }

        [Fact]
        public void RotationIsReadInRadiansOrDegrees()
        {
            int Rotation(object value)
            {
                var scene = new Scene();
                scene.Sky(64, 32, SimulatedEnvironment.BackgroundProjections.Spherical, value);
                return scene.Export().Meta.GetProperty("settings").GetProperty("hdrRotation").GetInt32();
            }
            // π/2 radians and 90 degrees both give 270. The string's third component, -30, gives
            // 150.
            Assert.Equal(270, Rotation(Math.PI / 2));
            Assert.Equal(270, Rotation(90.0));
            Assert.Equal(150, Rotation("0, 0, -30"));
        }
    }
}
