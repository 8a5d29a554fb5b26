/*
 * Tests drive the export through the console with Host helpers, feeding typed lines to the options
 * dialog, then read back the written session, the saved plug-in settings and the printed output.
 * They also check that stored options load unchanged but are clamped once the dialog is shown, and
 * that the localizer falls back from German to English to the key itself.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ByRhinoView.Export.Localization;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;

namespace ByRhinoView.Export.Tests
{
    public class ExportOptionsTests
    {
        /// <summary>
        /// One named curve and one named box, so the session read back can count each object by its
        /// name.
        /// </summary>
        static RhinoDoc CurveAndBox()
        {
            var doc = RhinoDoc.CreateHeadless(null);
            doc.Objects.Add(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0) }), new ObjectAttributes { Name = "Curve" });
            doc.Objects.Add(Host.Box(), new ObjectAttributes { Name = "Box" });
            return doc;
        }

        [Fact]
        public void TheDialogExportsWithTheChosenOptionsAndRemembersThemOnlyOnOk()
        {
            var doc = CurveAndBox();
            var plugIn = Host.PlugIn();
            var path = Host.TempFile(".rhv");

            // 1 steps the mesh quality from Document to Quality, 4 turns curves off, Enter is OK.
            var (result, output) = Host.Export(plugIn, doc, path, "1\n4\n\n");

            Assert.Equal(WriteFileResult.Success, result);
            Assert.Contains("== byRhinoView Session Export ==", output);
            // A count of zero for the curve and one for the box shows that curves were left out
            // while meshable objects stayed.
            var s = Session.Read(File.ReadAllBytes(path));
            Assert.Equal(0, s.Count("Curve"));
            Assert.Equal(1, s.Count("Box"));
            Assert.Equal((int)MeshQuality.Quality, plugIn.Settings.GetInteger("MeshQuality", -1));
            Assert.False(plugIn.Settings.GetBool("IncludeCurves", true));

            // Cancel: no file, nothing exported, the saved options as they were.
            var cancelled = Host.TempFile(".rhv");
            // 4 turns curves back on before esc cancels, so the false read afterwards proves the
            // toggle was not saved.
            var (cancel, cancelOutput) = Host.Export(plugIn, doc, cancelled, "4\nesc\n");
            Assert.Equal(WriteFileResult.Cancel, cancel);
            Assert.False(File.Exists(cancelled));
            Assert.DoesNotContain("[byRhinoView]", cancelOutput);
            Assert.False(plugIn.Settings.GetBool("IncludeCurves", true));
        }

        [Fact]
        public void OutOfRangeStoredValuesLoadAsTheyAreAndTheDialogClampsThem()
        {
            var settings = Host.PlugIn(s =>
            {
                s.SetInteger("MeshQuality", 7);
                s.SetInteger("MaxTextureSize", 3000);
                s.SetInteger("EnvironmentSize", 777);
            }).Settings;
            // Loading keeps the stored values as they are; clamping happens only when the dialog
            // is shown.
            var opts = ExportOptions.Load(settings);
            Assert.Equal((MeshQuality)7, opts.Quality);
            Assert.Equal(3000, opts.MaxTextureSize);

            // Enter accepts the dialog at once, and showing it clamps quality 7 to Default, 3000
            // to 512 and 777 to Small.
            var (ok, output) = Host.Console("\n", opts.ShowDialog);

            Assert.True(ok);
            Assert.Contains("1. < (none) >", output);
            Assert.Equal(MeshQuality.Default, opts.Quality);
            Assert.Equal(512, opts.MaxTextureSize);
            Assert.Equal(EnvironmentSize.Small, opts.EnvironmentSize);
        }

        [Fact]
        public void TheLocalizerFallsBackToEnglishThenToTheKey()
        {
            var culture = CultureInfo.CurrentUICulture;
            // The UI culture is restored in finally, so a failing assert cannot leave German or
            // Swedish set for later tests.
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                var german = Localizer.Create();
                Assert.Equal("Abbrechen", german.STR("Cancel"));
                // A key with no German entry comes back in English.
                Assert.Equal("Original size", german.STR("Original size"));

                CultureInfo.CurrentUICulture = new CultureInfo("sv-SE");
                var unknown = Localizer.Create();
                Assert.Equal("Cancel", unknown.STR("Cancel"));
                // A template whose arguments don't fit comes back unformatted.
                Assert.Equal("{0} of {1}", unknown.STR("{0} of {1}", 1));
                // With both arguments given, the same template formats normally.
                Assert.Equal("3 of 4", unknown.STR("{0} of {1}", 3, 4));
            }
            finally { CultureInfo.CurrentUICulture = culture; }
        }
    }
}
