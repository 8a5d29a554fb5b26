using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ByRhinoView.Export
{
  internal static class HtmlPackageWriter
  {
    public const string SHELL_FILENAME = "viewer-shell.html";

    // Placeholder inside a script element of older shells.
    private const string PLACEHOLDER = "/*__RHV_PACKAGE__*/";

    // Bundled shell marker: the payload scripts are inserted before this tag.
    private const string BUNDLE_TAG = "<script type=\"module\" id=\"app-bundle\">";
    private const string PAYLOAD_ELEMENT_ID = "rhv-payload";

    /// <summary>Path of the viewer shell the plugin will embed, or null.</summary>
    public static string FindShell()
    {
      return ShellUpdater.ResolveShell();
    }

    // Base64 in chunks so no single string exceeds Int32.MaxValue chars.
    private static void WriteBase64(TextWriter w, byte[] data)
    {
      // 3 MiB is divisible by 3, so each chunk encodes to whole 4-char groups and concatenated
      // chunks equal one long base64 string.
      const int chunk = 3 * 1024 * 1024; // multiple of 3 => no mid-stream padding
      for (int p = 0; p < data.Length; p += chunk)
      {
        int n = Math.Min(chunk, data.Length - p);
        w.Write(Convert.ToBase64String(data, p, n));
      }
    }

    public static void Write(string htmlPath, byte[] rhvBuffer, string displayName, ExportOptions opts)
    {
      string shell = FindShell();
      if (shell == null)
        throw new FileNotFoundException(
          "viewer-shell.html was not found next to the plugin. Reinstall byRhinoView Export, or place the file from https://downloads.example/viewer/www beside the plugin.");

      string source = File.ReadAllText(shell, Encoding.UTF8);
      // A shell containing the placeholder is treated as legacy even if it also has the bundle
      // tag.
      bool legacy = source.Contains(PLACEHOLDER);
      int idx = legacy ? source.IndexOf(PLACEHOLDER, StringComparison.Ordinal)
                       : source.IndexOf(BUNDLE_TAG, StringComparison.Ordinal);
      // In the bundled layout nothing is removed: the payload goes in front of the tag and the tag
      // is kept.
      int placeholderLen = legacy ? PLACEHOLDER.Length : 0;

      if (idx < 0)
        throw new InvalidDataException(
          Path.GetFileName(shell) + " has neither the " + PLACEHOLDER +
          " placeholder nor an app-bundle script tag — it does not look like a byRhinoView viewer shell.");

      RhvCrypto.Encrypted wrapped = string.IsNullOrEmpty(opts.Password)
        ? null
        : RhvCrypto.Encrypt(rhvBuffer, opts.Password);
      using (var w = new StreamWriter(htmlPath, false, new UTF8Encoding(false)))
      {
        // Everything before the insertion point is copied unchanged.
        w.Write(source.AsSpan(0, idx));
        // The placeholder sits inside an open script element: close it first.
        if (legacy)
          w.Write("</script>");

        w.Write("<script id=\"");
        w.Write(PAYLOAD_ELEMENT_ID);
        w.Write("\" type=\"text/plain\">");
        if (wrapped != null)
          w.Write(wrapped.CiphertextBase64); // already base64, no internal '<'
        else
          WriteBase64(w, rhvBuffer);
        w.Write("</script>");

        w.Write("<script>");
        w.Write("var _p=document.getElementById(\"");
        w.Write(PAYLOAD_ELEMENT_ID);
        w.Write("\").textContent;");
        if (wrapped != null)
        {
          w.Write("window.__RHV_PACKAGE_ENCRYPTED__={v:1,salt:");
          // Serialized as JSON strings so the values are quoted and escaped as JavaScript
          // literals.
          w.Write(JsonSerializer.Serialize(wrapped.SaltBase64));
          w.Write(",iv:");
          w.Write(JsonSerializer.Serialize(wrapped.IvBase64));
          w.Write(",data:_p};");
        }
        else
        {
          w.Write("window.__RHV_PACKAGE__=_p;");
        }
        w.Write("window.__RHV_PACKAGE_NAME__=");
        // The name is JSON-encoded because it comes from the document and may contain quotes.
        w.Write(JsonSerializer.Serialize(displayName + ".rhv"));
        w.Write(';');
        if (opts.HideFileMenu)
          w.Write("window.__RHV_HIDE_FILE__=true;");
        // In a legacy shell the original closing tag of the script follows the placeholder.
        if (!legacy)
          w.Write("</script>");
        // Remainder of the shell after the placeholder, or from the bundle tag onward.
        w.Write(source.AsSpan(idx + placeholderLen));
      }
    }
  }
}
