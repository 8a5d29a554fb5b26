// The example host: does Rhino's part. It starts the host side, loads the plug-in as Rhino does,
// builds a small document and exports it through the plug-in's WriteFile.
//
//   dotnet run --project example -- out.rhv [--scripted] [--selected]
//
// The file type follows the extension (.rhv or .html), as in Rhino's Export command.
using System;
using System.Linq;
using ByRhinoView.Export;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace ByRhinoView.Example
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      var path = args.FirstOrDefault(a => !a.StartsWith("--"));
      if (path == null)
      {
        Console.Error.WriteLine("usage: example <out.rhv|out.html> [--scripted] [--selected]");
        return 2;
      }
      bool scripted = args.Contains("--scripted");

      // The host side: Rhino hosts the Eto platform the plug-in's dialog runs on.
      new Eto.Forms.Application(new Eto.ConsolePlatform.Platform()).Attach();
      var plugIn = new ByRhinoViewExportPlugIn();
      var doc = ExampleDocument.Build();
      var options = new FileWriteOptions
      {
        WriteSelectedObjectsOnly = args.Contains("--selected"),
        SuppressDialogBoxes = scripted,
      };
      var result = plugIn.Export(System.IO.Path.GetFullPath(path), doc, options);
      plugIn.SaveSettings();
      return result == WriteFileResult.Failure ? 1 : 0;
    }
  }
}
