/*
 * Exercises the HTML package: a session embedded as base64 in the viewer shell, the password
 * envelope, the viewer update check, and the rules for accepting and versioning a shell. Payload
 * and Script pull values out of the written page with regular expressions. A shell at
 * ShellUpdater.UserShellPath is picked over the bundled one, so every test that writes one deletes
 * it in a finally block. The update test answers requests with an HttpListener on the port Host
 * reserved, which BYRHINOVIEW_SHELL_URL points at.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class HtmlPackageTests
    {
        static RhinoDoc Doc()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            doc.Objects.Add(Host.Box(), new ObjectAttributes { Name = "Box" });
            return doc;
        }

        /// <summary>
        /// Returns the first group of the first match, or an empty string when nothing matches.
        /// </summary>
        static string Script(string page, string pattern) => Regex.Match(page, pattern).Groups[1].Value;

        /// <summary>
        /// Base64 text holds no '&lt;', so [^&lt;]* stops at the closing tag.
        /// </summary>
        static string Payload(string page) => Script(page, "<script id=\"rhv-payload\" type=\"text/plain\">([^<]*)</script>");

        /// <summary>A shell of the given version installed in the profile, picked over the bundled one.</summary>
        static void InstallShell(string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ShellUpdater.UserShellPath));
            File.WriteAllText(ShellUpdater.UserShellPath, content);
        }

        [Fact]
        public void WriteFileEmbedsTheSessionInTheViewerShell()
        {
            var path = Host.TempFile(".html");
            // With no console input the export runs scripted, with HideFileMenu saved on.
            var (result, output) = Host.Export(Host.PlugIn(s => s.SetBool("HideFileMenu", true)), Doc(), path);

            Assert.Equal(WriteFileResult.Success, result);
            Assert.Contains("HTML package", output);
            var page = File.ReadAllText(path);
            Assert.Contains("byRhinoView v1.0.0", page);
            // The payload decodes to a whole .rhv file, which Session.Read unpacks; the single box
            // gives one node.
            Assert.Equal(1, Session.Read(Convert.FromBase64String(Payload(page))).Nodes.GetArrayLength());
            Assert.Contains($"window.__RHV_PACKAGE_NAME__=\"{Path.GetFileNameWithoutExtension(path)}.rhv\";", page);
            Assert.Contains("window.__RHV_HIDE_FILE__=true;", page);

            // Through the dialog with a password (input 10), update checks off (12): the envelope.
            var locked = Host.TempFile(".html");
            var (encrypted, _) = Host.Export(Host.PlugIn(), Doc(), locked, "10 s3cret\n12\n\n");
            Assert.Equal(WriteFileResult.Success, encrypted);
            page = File.ReadAllText(locked);
            // Salt and iv are written as JSON string literals, so the serializer unescapes them
            // before base64 decoding.
            var salt = Convert.FromBase64String(JsonSerializer.Deserialize<string>(Script(page, "salt:(\"[^\"]*\")")));
            var iv = Convert.FromBase64String(JsonSerializer.Deserialize<string>(Script(page, "iv:(\"[^\"]*\")")));
            var data = Convert.FromBase64String(Payload(page));
            // This has to match the page's derivation: PBKDF2 over the UTF-8 password with
            // SHA-256, 200000 rounds and a 32-byte key, which means AES-256.
            var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes("s3cret"), salt, 200_000, HashAlgorithmName.SHA256, 32);
            // The payload is ciphertext followed by the 16-byte GCM tag, so the plaintext is 16
            // bytes shorter than the payload.
            var plain = new byte[data.Length - 16];
            using (var aes = new AesGcm(key, 16))
                aes.Decrypt(iv, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain);
            Assert.Equal(1, Session.Read(plain).Nodes.GetArrayLength());
        }

        [Fact]
        public void ANewerShellIsOfferedOnceADayAndInstalledOnYes()
        {
            // The 200000 spaces carry this shell past the size check that the too-small download
            // below fails.
            var newer = "<html>byRhinoView v9.1.0<script>/*__RHV_PACKAGE__*/</script>" + new string(' ', 200_000) + "</html>";
            int requests = 0;
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{Host.ShellPort}/");
            server.Start();
            // Serves the current value of newer to every request and counts the requests. Stopping
            // the listener makes GetContext throw HttpListenerException, which ends the loop.
            var serving = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = server.GetContext();
                        Interlocked.Increment(ref requests);
                        var body = Encoding.UTF8.GetBytes(newer);
                        context.Response.OutputStream.Write(body);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
            }) { IsBackground = true };
            serving.Start();
            try
            {
                // "n" installs nothing, and a second check the same day asks no server.
                var plugIn = Host.PlugIn();
                var (declined, output) = Host.Export(plugIn, Doc(), Host.TempFile(".html"), "\nn\n");
                Assert.Equal(WriteFileResult.Success, declined);
                Assert.Contains("Installed: 1.0.0", output);
                Assert.Contains("Available: 9.1.0", output);
                Assert.False(File.Exists(ShellUpdater.UserShellPath));
                Host.Export(plugIn, Doc(), Host.TempFile(".html"), "\n");
                // The second export used the same plug-in on the same day and asked no server, so
                // the count stays at 1.
                Assert.Equal(1, requests);

                // "y" installs it in the profile, and the next package is built from it.
                var (accepted, acceptedOutput) = Host.Export(Host.PlugIn(), Doc(), Host.TempFile(".html"), "\ny\n");
                Assert.Equal(WriteFileResult.Success, accepted);
                Assert.Contains("[byRhinoView] Viewer updated to 9.1.0.", acceptedOutput);
                Assert.Equal(ShellUpdater.UserShellPath, ShellUpdater.ResolveShell());
                var next = Host.TempFile(".html");
                // This scripted export makes no request, and the total below relies on that.
                Host.Export(Host.PlugIn(), Doc(), next);
                Assert.Contains("byRhinoView v9.1.0", File.ReadAllText(next));

                // A download too small, without a placeholder or without a version is refused.
                foreach (var bad in new[] { "<html>byRhinoView v9.2 /*__RHV_PACKAGE__*/</html>",
                                            "byRhinoView v9.2" + new string(' ', 200_000),
                                            "/*__RHV_PACKAGE__*/" + new string(' ', 200_000) })
                {
                    // The server thread reads newer on each request, so this changes the next
                    // response.
                    newer = bad;
                    // Fresh options and settings carry no record of an earlier check, so each call
                    // asks the server. The "y" input would accept any offer that was printed.
                    var (_, refused) = Host.Console("y\n", () => { ShellUpdater.CheckAndOfferUpdate(new ExportOptions(), new PersistentSettings()); return 0; });
                    Assert.DoesNotContain("A newer byRhinoView viewer", refused);
                }
                // 5 requests: the declined check, the accepted one, and the three refused
                // downloads.
                Assert.Equal(5, requests);
                // None of the refused downloads replaced the installed shell.
                Assert.Contains("byRhinoView v9.1.0", File.ReadAllText(ShellUpdater.UserShellPath));
            }
            finally
            {
                server.Stop();
                File.Delete(ShellUpdater.UserShellPath);
            }
        }

        [Fact]
        public void ShellsAreTakenByPlaceholderOrBundleTagAndRefusedWithNeither()
        {
            var opts = new ExportOptions();
            var rhv = new byte[] { 1, 2, 3 };
            try
            {
                // This shell has no placeholder, only the module bundle tag, and the payload
                // script must land in front of that tag.
                InstallShell("<html>byRhinoView v9<script type=\"module\" id=\"app-bundle\">app()</script></html>");
                var bundled = Host.TempFile(".html");
                HtmlPackageWriter.Write(bundled, rhv, "Site", opts);
                var page = File.ReadAllText(bundled);
                Assert.Matches("window.__RHV_PACKAGE__=_p;.*</script><script type=\"module\" id=\"app-bundle\">app\\(\\)</script>", page);
                // The three bytes 1, 2, 3 encode in base64 as AQID.
                Assert.Equal("AQID", Payload(page));

                // With neither a placeholder nor a bundle tag, Write throws InvalidDataException.
                InstallShell("<html>byRhinoView v9</html>");
                Assert.Throws<InvalidDataException>(() => HtmlPackageWriter.Write(Host.TempFile(".html"), rhv, "Site", opts));
            }
            finally { File.Delete(ShellUpdater.UserShellPath); }
        }

        [Fact]
        public void VersionsReadOneToFourParts()
        {
            string Versioned(string text) { var p = Host.TempFile(".html"); File.WriteAllText(p, text); return p; }
            // A single part reads as major.0, and extra spaces before the "v" are allowed. Without
            // the "v", nothing is read.
            Assert.Equal(new Version(3, 0), ShellUpdater.ReadVersion(Versioned("byRhinoView v3")));
            Assert.Equal(new Version(1, 2), ShellUpdater.ReadVersion(Versioned("x byRhinoView  v1.2 y")));
            Assert.Equal(new Version(1, 2, 3, 4), ShellUpdater.ReadVersion(Versioned("byRhinoView v1.2.3.4")));
            Assert.Null(ShellUpdater.ReadVersion(Versioned("byRhinoView 1.2")));
        }

        [Fact]
        public void AScriptedHtmlExportWithNoShellFailsAndLeavesNoFile()
        {
            var bundled = ShellUpdater.BundledShellPath;
            // This leaves no shell at all, since the other tests delete the user shell. The
            // finally block moves the bundled shell back.
            File.Move(bundled, bundled + ".away");
            try
            {
                var path = Host.TempFile(".html");
                var (result, output) = Host.Export(Host.PlugIn(), Doc(), path);
                Assert.Equal(WriteFileResult.Failure, result);
                Assert.Contains("viewer-shell.html not found next to the plugin.", output);
                // The failed export leaves no partial file behind.
                Assert.False(File.Exists(path));
            }
            finally { File.Move(bundled + ".away", bundled); }
        }
    }
}
