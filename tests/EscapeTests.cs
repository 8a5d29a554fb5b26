using System;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class EscapeTests
    {
        [Fact]
        public void EscapeAtTheConsoleCancelsTheExportAndLeavesNoFile()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            doc.Objects.Add(Host.Box(), new ObjectAttributes());
            var path = Host.TempFile(".rhv");
            var ((result, output), _) = Host.Console("\u001b", () => Host.Export(Host.PlugIn(), doc, path));
            Assert.Equal(WriteFileResult.Cancel, result);
            Assert.Contains("[byRhinoView] Export cancelled.", output);
            Assert.False(File.Exists(path));

            // The handler went with the cancelled export: the next one runs to the end.
            var (again, _) = Host.Export(Host.PlugIn(), doc, path);
            Assert.Equal(WriteFileResult.Success, again);
            Assert.True(File.Exists(path));

            // Escape before anything is written keeps the file already at the path.
            Host.Console("\u001b", () => Host.Export(Host.PlugIn(), doc, path));
            Assert.True(File.Exists(path));
        }
    }
}
