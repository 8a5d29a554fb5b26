using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ByRhinoView.Export.Tests
{
    /// <summary>
    /// Does the host's part for the tests: a private user profile, the plug-in as Rhino loads it,
    /// an export through WriteFile, and the written session read back.
    /// </summary>
    static class Host
    {
        public static readonly int ShellPort;
        public static readonly string Profile = Path.Combine(Path.GetTempPath(), "byrhinoview-tests-" + Guid.NewGuid().ToString("N"));

        static Host()
        {
            // The settings file and the downloaded shell live under the profile.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Profile);
            Environment.SetEnvironmentVariable("HOME", Profile);
            // The viewer update check asks a server of the tests' own on this machine.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            ShellPort = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Environment.SetEnvironmentVariable("BYRHINOVIEW_SHELL_URL", $"http://127.0.0.1:{ShellPort}/viewer-shell.html");
            // The host side: the Eto platform the dialog runs on.
            new Eto.Forms.Application(new Eto.ConsolePlatform.Platform()).Attach();
        }

        /// <summary>A unit mesh box whose corner stands at (x, 0, 0).</summary>
        public static Rhino.Geometry.Mesh Box(double x = 0) => Rhino.Geometry.Mesh.CreateFromBox(
            new Rhino.Geometry.BoundingBox(new Rhino.Geometry.Point3d(x, 0, 0), new Rhino.Geometry.Point3d(x + 1, 1, 1)), 1, 1, 1);

        public static string TempFile(string extension) =>
            Path.Combine(Directory.CreateDirectory(Path.Combine(Profile, "out")).FullName, Guid.NewGuid().ToString("N") + extension);

        /// <summary>
        /// Exports as Rhino's Export command does, scripted or, given console input, through the
        /// dialog; returns the result and what was printed.
        /// </summary>
        public static (WriteFileResult Result, string Output) Export(ByRhinoViewExportPlugIn plugIn, RhinoDoc doc, string path,
            string input = null, bool selected = false)
        {
            var options = new FileWriteOptions { SuppressDialogBoxes = input == null, WriteSelectedObjectsOnly = selected };
            return Console(input, () => plugIn.Export(path, doc, options));
        }

        /// <summary>Runs with the given standard input and returns what was printed.</summary>
        public static (T Result, string Output) Console<T>(string input, Func<T> run)
        {
            var (stdin, stdout) = (System.Console.In, System.Console.Out);
            var output = new StringWriter();
            System.Console.SetOut(output);
            if (input != null) System.Console.SetIn(new StringReader(input));
            try { return (run(), output.ToString()); }
            finally { System.Console.SetOut(stdout); System.Console.SetIn(stdin); }
        }

        /// <summary>A fresh plug-in whose settings are the given saved options.</summary>
        public static ByRhinoViewExportPlugIn PlugIn(Action<PersistentSettings> saved = null)
        {
            var plugIn = new ByRhinoViewExportPlugIn();
            plugIn.Settings.SetBool("IncludeEnvironment", false);
            saved?.Invoke(plugIn.Settings);
            return plugIn;
        }

        /// <summary>Exports a document as .rhv with the given saved options and reads it back.</summary>
        public static Session ExportSession(RhinoDoc doc, Action<PersistentSettings> saved = null, bool selected = false)
        {
            var path = TempFile(".rhv");
            var (result, output) = Export(PlugIn(saved), doc, path, selected: selected);
            Assert.True(result == WriteFileResult.Success, output);
            var session = Session.Read(File.ReadAllBytes(path));
            session.Output = output;
            return session;
        }
    }

    /// <summary>A .rhv read back: gzip around "RV3D", version, JSON length, JSON and GLB.</summary>
    sealed class Session
    {
        public uint Version;
        public JsonElement Meta;
        public JsonElement Gltf;
        public byte[] Bin;
        public string Output;

        public static Session Read(byte[] file)
        {
            using var gz = new GZipStream(new MemoryStream(file), CompressionMode.Decompress);
            var raw = new MemoryStream();
            gz.CopyTo(raw);
            var data = raw.ToArray();
            Assert.Equal("RV3D", Encoding.ASCII.GetString(data, 0, 4));
            var s = new Session { Version = BitConverter.ToUInt32(data, 4) };
            int jsonLength = (int)BitConverter.ToUInt32(data, 8);
            s.Meta = JsonDocument.Parse(new ReadOnlyMemory<byte>(data, 12, jsonLength)).RootElement;
            var glb = data.AsSpan(12 + jsonLength).ToArray();
            Assert.Equal(0x46546C67u, BitConverter.ToUInt32(glb, 0));
            Assert.Equal((uint)glb.Length, BitConverter.ToUInt32(glb, 8));
            int chunk = (int)BitConverter.ToUInt32(glb, 12);
            s.Gltf = JsonDocument.Parse(new ReadOnlyMemory<byte>(glb, 20, chunk)).RootElement;
            s.Bin = glb.Length > 20 + chunk ? glb.AsSpan(28 + chunk).ToArray() : Array.Empty<byte>();
            return s;
        }

        public JsonElement Nodes => Gltf.GetProperty("nodes");

        /// <summary>The nodes with the given name, in node order.</summary>
        public IEnumerable<JsonElement> Named(string name) =>
            Nodes.EnumerateArray().Where(n => n.TryGetProperty("name", out var nm) && nm.GetString() == name);

        public JsonElement Node(string name)
        {
            foreach (var n in Named(name)) return n;
            throw new Xunit.Sdk.XunitException("no node " + name);
        }

        public int Count(string name) => Named(name).Count();

        public JsonElement Accessor(int index) => Gltf.GetProperty("accessors")[index];

        public JsonElement Primitive(JsonElement node) =>
            Gltf.GetProperty("meshes")[node.GetProperty("mesh").GetInt32()].GetProperty("primitives")[0];

        /// <summary>The material of a node's first primitive.</summary>
        public JsonElement Material(string node) =>
            Gltf.GetProperty("materials")[Primitive(Node(node)).GetProperty("material").GetInt32()];

        /// <summary>Raw bytes of an accessor's buffer view.</summary>
        public ReadOnlySpan<byte> View(int accessor) => BufferView(Accessor(accessor).GetProperty("bufferView").GetInt32());

        public ReadOnlySpan<byte> BufferView(int index)
        {
            var view = Gltf.GetProperty("bufferViews")[index];
            return Bin.AsSpan(view.GetProperty("byteOffset").GetInt32(), view.GetProperty("byteLength").GetInt32());
        }

        /// <summary>A column-major node matrix applied to a point.</summary>
        public static double[] Apply(JsonElement node, double x, double y, double z)
        {
            var m = new double[16];
            int i = 0;
            foreach (var v in node.GetProperty("matrix").EnumerateArray()) m[i++] = v.GetDouble();
            return new[] { m[0] * x + m[4] * y + m[8] * z + m[12], m[1] * x + m[5] * y + m[9] * z + m[13], m[2] * x + m[6] * y + m[10] * z + m[14] };
        }
    }
}
