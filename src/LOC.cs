using ByRhinoView.Export.Localization;

namespace ByRhinoView.Export
{
  // Thin shim so plugin code keeps the familiar LOC.STR calls.
  internal static class LOC
  {
    /// <summary>
    /// One localizer shared by every call for the lifetime of the process.
    /// </summary>
    private static readonly Localizer L = Localizer.Create();

    public static string STR(string key)              => L.STR(key);
    public static string STR(string key, params object[] args) => L.STR(key, args);
  }
}
