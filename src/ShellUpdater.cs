using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.UI;

namespace ByRhinoView.Export
{
    /// <summary>
    /// Keeps the packaging viewer shell up to date.
    ///
    /// HTML packages embed the viewer, so a package carries whatever shell was used to
    /// export it. An updated copy is downloaded into the user's own profile
    /// (%APPDATA%\byRhinoView) after the user agrees.
    /// </summary>
    static class ShellUpdater
    {
        /// <summary>
        /// The shell is fetched from this one address: the published one, unless
        /// BYRHINOVIEW_SHELL_URL names another. TryFetch checks its size, marker and version
        /// before anything is installed.
        /// </summary>
        const string PUBLISHED_SHELL_URL = "https://viewer.example/byRhinoView/viewer-shell.html";
        /// <summary>
        /// Read once when the class is first used, so later changes to the variable are not seen.
        /// </summary>
        static readonly string SHELL_URL = ReadShellUrl();

        static string ReadShellUrl()
        {
            try
            {
                var raw = Environment.GetEnvironmentVariable("BYRHINOVIEW_SHELL_URL");
                return string.IsNullOrEmpty(raw) ? PUBLISHED_SHELL_URL : raw;
            }
            catch
            {
                return PUBLISHED_SHELL_URL;
            }
        }
        /// <summary>
        /// Matches the first "byRhinoView v1.2.3" in the text, with one to four numeric parts.
        /// </summary>
        static readonly Regex VERSION_RE = new Regex(@"byRhinoView\s+v(\d+(?:\.\d+){0,3})", RegexOptions.Compiled);
        static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(6);
        /// <summary>
        /// One client shared by every check. A 6-second timeout keeps a slow network from holding
        /// up the export for long.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TIMEOUT };

        const string PLACEHOLDER = "/*__RHV_PACKAGE__*/";
        const string BUNDLE_TAG = "id=\"app-bundle\"";
        // Anything this small is an error page or a truncated download, and must never
        // be written to disk.
        const int MIN_PLAUSIBLE_BYTES = 200000;

        /// <summary>
        /// The downloaded copy lives in the user's roaming profile, so writing it needs no access
        /// to the install folder.
        /// </summary>
        public static string UserShellPath
        {
            get
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(Path.Combine(appData, "byRhinoView"), HtmlPackageWriter.SHELL_FILENAME);
            }
        }

        /// <summary>
        /// Null when the assembly has no location, the file is absent, or the lookup throws.
        /// Callers treat null as "no bundled shell".
        /// </summary>
        public static string BundledShellPath
        {
            get
            {
                try
                {
                    var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (string.IsNullOrEmpty(dir)) return null;
                    var p = Path.Combine(dir, HtmlPackageWriter.SHELL_FILENAME);
                    return File.Exists(p) ? p : null;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Newer of the bundled shell and a previously downloaded one. Falls back to
        /// bundled, then downloaded, so a manually installed exporter still exports.
        /// </summary>
        public static string ResolveShell()
        {
            var bundled = BundledShellPath;
            var downloaded = File.Exists(UserShellPath) ? UserShellPath : null;
            if (downloaded == null) return bundled;
            if (bundled == null) return downloaded;

            // Either side may come back null: an unreadable file or a missing version marker.
            var bv = ReadVersion(bundled);
            var dv = ReadVersion(downloaded);
            if (bv != null && dv != null) return dv > bv ? downloaded : bundled;
            // Unparseable version on either side: trust the bundled copy.
            return bundled ?? downloaded;
        }

        /// <summary>
        /// Null on any read failure or when no version marker is found.
        /// </summary>
        public static Version ReadVersion(string path)
        {
            try { return ParseVersion(File.ReadAllText(path, Encoding.UTF8)); }
            catch { return null; }
        }

        static Version ParseVersion(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var m = VERSION_RE.Match(text);
            if (!m.Success) return null;
            var v = m.Groups[1].Value;
            // Version.TryParse needs at least two parts, so "v3" becomes "3.0". Without this,
            // single-number versions would never parse.
            if (!v.Contains('.')) v += ".0";
            return Version.TryParse(v, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Returns true only when the body is large enough, has a placeholder, and carries a
        /// parseable version. Content can be non-null even when the result is false.
        /// </summary>
        static bool TryFetch(out string content, out Version remoteVersion)
        {
            content = null;
            remoteVersion = null;
            try
            {
                content = Http.GetStringAsync(SHELL_URL).GetAwaiter().GetResult();
                // The length is counted in chars, not bytes, so this compares roughly against the
                // byte threshold.
                if (string.IsNullOrEmpty(content) || content.Length < MIN_PLAUSIBLE_BYTES) return false;
                // A shell without either placeholder cannot carry a model; this rejects
                // error responses before replacing the working shell.
                if (!content.Contains(PLACEHOLDER) && !content.Contains(BUNDLE_TAG)) return false;
                // A shell that passes the placeholder check but has no version marker is still
                // rejected, because it cannot be compared with the installed one.
                remoteVersion = ParseVersion(content);
                return remoteVersion != null;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[byRhinoView] viewer update check skipped: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// If a newer viewer is published, asks once (with a 24-hour throttle so it does
        /// not nag on every export). Accepting installs it; declining or any failure
        /// leaves the current shell in place and the export proceeds.
        /// </summary>
        public static void CheckAndOfferUpdate(ExportOptions opts, PersistentSettings settings)
        {
            // Users who opted out never cause network traffic.
            if (!opts.CheckShellUpdates) return;

            // Throttle: at most one network check per day, success or not.
            try
            {
                // The timestamp is stored as round-trip "o" text. A missing, blank or unparseable
                // value means the check goes ahead.
                var last = settings?.GetString(ExportOptions.KEY_LAST_SHELL_CHECK, "") ?? "";
                if (DateTime.TryParse(last, null, System.Globalization.DateTimeStyles.RoundtripKind, out var when)
                    && DateTime.UtcNow - when < TimeSpan.FromDays(1)) return;
            }
            catch { }

            // Resolved before fetching, so the comparison uses the shell an export would actually
            // pick right now.
            var current = ResolveShell();
            var curVer = current != null ? ReadVersion(current) : null;

            RhinoApp.SetCommandPrompt("Checking for a newer byRhinoView viewer…");
            var ok = TryFetch(out var content, out var remoteVer);
            // The time is recorded after the fetch whether it succeeded or not, so an offline
            // machine retries only once a day.
            try { settings?.SetString(ExportOptions.KEY_LAST_SHELL_CHECK, DateTime.UtcNow.ToString("o")); } catch { }

            if (!ok) return;
            // When the current version is unknown, any fetched version is offered. An equal or
            // older remote version is never offered.
            if (curVer != null && remoteVer <= curVer) return;

            // A shell without a readable version is shown as "unknown" rather than as a blank.
            var installed = curVer?.ToString() ?? "unknown";
            var ask =
                $"A newer byRhinoView viewer is available.\r\n\r\n" +
                $"Installed: {installed}\r\nAvailable: {remoteVer}\r\n\r\n" +
                "HTML packages embed the viewer, so updating means the packages you create " +
                "from now on use the newer one.\r\n\r\nDownload it now?";
            if (Dialogs.ShowMessage(ask, "byRhinoView viewer update",
                    ShowMessageButton.YesNo, ShowMessageIcon.Question) != ShowMessageResult.Yes)
                return;

            try
            {
                // The content is the copy already fetched and validated above; nothing is
                // downloaded a second time.
                Install(content);
                RhinoApp.WriteLine($"[byRhinoView] Viewer updated to {remoteVer}.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[byRhinoView] Viewer update failed: " + ex.Message);
                Dialogs.ShowMessage("The viewer could not be updated:\r\n\r\n" + ex.Message +
                                    "\r\n\r\nThe version already installed will be used.",
                                    "byRhinoView viewer update", ShowMessageButton.OK, ShowMessageIcon.Warning);
            }
        }

        static void Install(string content)
        {
            var dest = UserShellPath;
            var dir = Path.GetDirectoryName(dest);
            Directory.CreateDirectory(dir);
            // The download is written next to the destination on the same volume, so Replace and
            // Move can swap it into place.
            var tmp = dest + ".download";
            // UTF-8 is written without a BOM, so the file starts directly with the HTML.
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            // Replace in one step so the shell can never be observed half-written.
            if (File.Exists(dest)) File.Replace(tmp, dest, null);
            else File.Move(tmp, dest);
        }
    }
}
