// Stands in for Rhino's API (RhinoCommon): plug-ins, file export, persistent settings, the UI
// entry points and the application settings, on the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Rhino.FileIO;

namespace Rhino
{
  /// <summary>Named string values, as a plug-in keeps them between runs.</summary>
  public class PersistentSettings
  {
    internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

    public int GetInteger(string key, int defaultValue) =>
      Values.TryGetValue(key, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
    public bool GetBool(string key, bool defaultValue) =>
      Values.TryGetValue(key, out var s) && bool.TryParse(s, out var v) ? v : defaultValue;
    public string GetString(string key, string defaultValue) =>
      Values.TryGetValue(key, out var s) ? s : defaultValue;

    public void SetInteger(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
    public void SetBool(string key, bool value) => Values[key] = value.ToString();
    public void SetString(string key, string value) => Values[key] = value ?? "";
  }
}

namespace Rhino.PlugIns
{
  public enum WriteFileResult { Cancel = -1, Failure = 0, Success = 1 }

  public abstract class PlugIn
  {
    PersistentSettings _settings;

    /// <summary>
    /// The plug-in's settings, read from one file in the user's profile the first time they are
    /// asked for.
    /// </summary>
    public PersistentSettings Settings
    {
      get
      {
        if (_settings != null) return _settings;
        _settings = new PersistentSettings();
        var path = SettingsPath;
        if (File.Exists(path))
        {
          var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
          foreach (var kv in stored) _settings.Values[kv.Key] = kv.Value;
        }
        return _settings;
      }
    }

    /// <summary>Writes the settings back to their file.</summary>
    public void SaveSettings()
    {
      if (_settings == null) return;
      Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
      File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings.Values, new JsonSerializerOptions { WriteIndented = true }));
    }

    string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      "RhinoStandIn", "PlugInSettings", GetType().Assembly.GetName().Name + ".json");
  }

  public class FileTypeList
  {
    internal readonly List<string> Extensions = new List<string>();
    public int AddFileType(string description, string extension)
    {
      Extensions.Add(extension);
      return Extensions.Count - 1;
    }
  }

  public abstract class FileExportPlugIn : PlugIn
  {
    protected abstract FileTypeList AddFileTypes(FileWriteOptions options);
    protected abstract WriteFileResult WriteFile(string filename, int index, RhinoDoc doc, FileWriteOptions options);

    /// <summary>
    /// What Rhino's Export command does with a file name: picks the file type by its extension
    /// and calls WriteFile. Reached by the host only.
    /// </summary>
    internal WriteFileResult Export(string filename, RhinoDoc doc, FileWriteOptions options)
    {
      var ext = Path.GetExtension(filename).TrimStart('.');
      int index = AddFileTypes(options).Extensions.FindIndex(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
      return index < 0 ? WriteFileResult.Failure : WriteFile(filename, index, doc, options);
    }
  }
}

namespace Rhino.FileIO
{
  public class FileWriteOptions
  {
    public bool WriteSelectedObjectsOnly { get; set; }
    public bool SuppressDialogBoxes { get; set; }
    public bool SuppressAllInput { get; set; }
  }

  public class FileReference
  {
    FileReference(string fullPath, string relativePath) { FullPath = fullPath; RelativePath = relativePath; }
    public static FileReference CreateFromFullAndRelativePaths(string fullPath, string relativePath) => new FileReference(fullPath, relativePath);
    public string FullPath { get; }
    public string RelativePath { get; }
  }
}

namespace Rhino
{
  public static class ApplicationSettings
  {
    public static class AppearanceSettings
    {
      /// <summary>The language of the current UI culture, as an LCID.</summary>
      public static int LanguageIdentifier => CultureInfo.CurrentUICulture.LCID;
    }
  }
}

namespace Rhino.UI
{
  public enum ShowMessageButton { OK = 0, OKCancel = 1, YesNo = 4 }
  public enum ShowMessageIcon { None = 0, Error = 16, Question = 32, Warning = 48, Information = 64 }
  public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

  public static class Dialogs
  {
    /// <summary>
    /// Prints the box; a Yes/No box reads its answer from standard input ("y" or "n"; the end of
    /// input answers No), an OK box answers OK.
    /// </summary>
    public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
    {
      Console.Out.WriteLine();
      Console.Out.WriteLine("== " + title + " ==");
      Console.Out.WriteLine(message.Replace("\r\n", "\n"));
      if (buttons != ShowMessageButton.YesNo) return ShowMessageResult.OK;
      while (true)
      {
        Console.Out.Write("[y/n] > ");
        var answer = ConsoleHost.ReadLine()?.Trim().ToLowerInvariant();
        Console.Out.WriteLine();
        if (answer == null || answer == "n" || answer == "no") return ShowMessageResult.No;
        if (answer == "y" || answer == "yes") return ShowMessageResult.Yes;
      }
    }
  }

  public static class RhinoEtoApp
  {
    /// <summary>The console has no main window to own dialogs.</summary>
    public static Eto.Forms.Window MainWindow => null;
  }
}
