// Stands in for Rhino's API (RhinoCommon): the application on the console, the document and its
// tables, held as plain data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino
{
  public enum UnitSystem
  {
    None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8,
    Feet = 9, Miles = 10, CustomUnits = 11, Yards = 19, Unset = 255,
  }

  public static class RhinoApp
  {
    static string _prompt = "";

    public static Version Version => new Version(8, 0);

    /// <summary>Raised from <see cref="Wait"/> when Escape was pressed at the console.</summary>
    public static event EventHandler EscapeKeyPressed;

    public static void WriteLine(string message) => Console.Out.WriteLine(message);

    /// <summary>The command prompt goes to standard output, once for each new text.</summary>
    public static void SetCommandPrompt(string prompt)
    {
      if (string.IsNullOrEmpty(prompt) || prompt == _prompt) { _prompt = prompt ?? ""; return; }
      _prompt = prompt;
      Console.Out.WriteLine("Command: " + prompt);
    }

    /// <summary>Lets pending events run: here, a press of Escape at the console.</summary>
    public static void Wait()
    {
      if (ConsoleHost.EscapePressed()) EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
    }
  }

  public class RhinoDoc : IDisposable
  {
    RhinoDoc()
    {
      Objects = new ObjectTable(this);
      Layers = new LayerTable(this);
      InstanceDefinitions = new InstanceDefinitionTable(this);
      NamedViews = new NamedViewTable(Views);
      Layers.Add(new Layer { Name = "Default" });
    }

    /// <summary>A new document with no window; the template is not read.</summary>
    public static RhinoDoc CreateHeadless(string modelTemplateFileName) => new RhinoDoc();

    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public double ModelAbsoluteTolerance { get; set; } = 0.001;
    /// <summary>Where the document was saved or opened from (set by the host); null until then.</summary>
    public string Path { get; internal set; }

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public MaterialTable Materials { get; } = new MaterialTable();
    public NamedViewTable NamedViews { get; }
    public DimStyleTable DimStyles { get; } = new DimStyleTable();
    public ViewTable Views { get; } = new ViewTable();
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public RenderSettings RenderSettings { get; } = new RenderSettings();
    public LightTable Lights { get; } = new LightTable();

    public MeshingParameters GetCurrentMeshingParameters() => MeshingParameters.Default;

    public void Dispose() { }
  }

  /// <summary>The host side of the console: lines and key presses from standard input.</summary>
  internal static class ConsoleHost
  {
    const char ESCAPE = '\u001b';

    /// <summary>Keys typed at the terminal while a command ran, kept for the next line read.</summary>
    static readonly StringBuilder TypeAhead = new StringBuilder();

    /// <summary>
    /// True when Escape is waiting at the console. At a terminal the pressed keys are read
    /// without echo, and any other key stays queued for the next line read; redirected input is
    /// only peeked at, so a line meant for a dialog or a message box is left where it is.
    /// </summary>
    internal static bool EscapePressed()
    {
      if (!Console.IsInputRedirected && ReferenceEquals(Console.In, Terminal))
      {
        bool escape = false;
        while (Console.KeyAvailable)
        {
          var key = Console.ReadKey(true);
          if (key.Key == ConsoleKey.Escape) escape = true;
          else TypeAhead.Append(key.KeyChar);
        }
        return escape;
      }
      if (Console.In.Peek() != ESCAPE) return false;
      Console.In.Read();
      return true;
    }

    /// <summary>The terminal's reader, taken when the stand-in loads, before a host replaces it.</summary>
    static System.IO.TextReader Terminal;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void TakeTerminal() => Terminal = Console.IsInputRedirected ? null : Console.In;

    /// <summary>The next line of input after the keys typed ahead; null at the end of input.</summary>
    internal static string ReadLine()
    {
      var line = Console.In.ReadLine();
      if (TypeAhead.Length == 0) return line;
      line = TypeAhead + line;
      TypeAhead.Clear();
      return line;
    }
  }
}

namespace Rhino.DocObjects.Tables
{
  public class ObjectTable
  {
    readonly RhinoDoc _doc;
    readonly List<RhinoObject> _objects = new List<RhinoObject>();
    internal ObjectTable(RhinoDoc doc) { _doc = doc; }

    /// <summary>Adds geometry as a new object; a block reference becomes an instance object.</summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
      var obj = Create(_doc, geometry, attributes);
      _objects.Add(obj);
      return obj.Id;
    }

    internal static RhinoObject Create(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
    {
      var obj = geometry is InstanceReferenceGeometry iref
        ? new InstanceObject(iref, attributes)
        : new RhinoObject(geometry, attributes);
      obj.Document = doc;
      return obj;
    }

    public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

    /// <summary>Hidden objects cannot be selected, as in Rhino.</summary>
    public bool Select(Guid objectId)
    {
      var o = FindId(objectId);
      if (o == null || o.Deleted || o.Attributes.Mode == ObjectMode.Hidden) return false;
      o.Selected = true;
      return true;
    }

    public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Hidden);
    public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Locked);

    bool SetMode(Guid id, ObjectMode mode)
    {
      var o = FindId(id);
      if (o == null) return false;
      o.Attributes.Mode = mode;
      if (mode == ObjectMode.Hidden) { o.Attributes.Visible = false; o.Selected = false; }
      return true;
    }

    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
      _objects.Where(o => o.Selected && !o.Deleted).ToList();

    /// <summary>The objects that the settings let through, in the order they were added.</summary>
    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
    {
      var list = new List<RhinoObject>();
      foreach (var o in _objects)
      {
        if (o.Deleted && !settings.DeletedObjects) continue;
        if (o.ObjectType == ObjectType.Light && !settings.IncludeLights) continue;
        if (o.ObjectType == ObjectType.Grip && !settings.IncludeGrips) continue;
        if (o.Reference && !settings.ReferenceObjects) continue;
        bool wanted = o.Attributes.Mode switch
        {
          ObjectMode.Hidden => settings.HiddenObjects,
          ObjectMode.Locked => settings.LockedObjects,
          _ => settings.NormalObjects,
        };
        if (wanted) list.Add(o);
      }
      return list;
    }
  }

  public class LayerTable : IEnumerable<Layer>
  {
    readonly RhinoDoc _doc;
    readonly List<Layer> _layers = new List<Layer>();
    internal LayerTable(RhinoDoc doc) { _doc = doc; }

    public int Count => _layers.Count;
    public Layer this[int index] => _layers[index];

    public int Add(Layer layer)
    {
      layer.Index = _layers.Count;
      layer.Document = _doc;
      _layers.Add(layer);
      return layer.Index;
    }

    public Layer FindId(Guid layerId) => _layers.FirstOrDefault(l => l.Id == layerId);
    public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class MaterialTable
  {
    readonly List<Material> _materials = new List<Material>();
    public int Count => _materials.Count;
    public Material this[int index] => _materials[index];

    public int Add(Material material)
    {
      var m = new Material(material) { Index = _materials.Count };
      _materials.Add(m);
      return m.Index;
    }
  }

  public class NamedViewTable : IEnumerable<ViewInfo>
  {
    readonly List<ViewInfo> _views = new List<ViewInfo>();
    readonly ViewTable _docViews;
    internal NamedViewTable(ViewTable docViews) { _docViews = docViews; }

    /// <summary>Saves the camera of a view's viewport under a name.</summary>
    public int Add(string name, Guid viewportId)
    {
      var vp = _docViews.Views.Select(v => v.ActiveViewport).FirstOrDefault(v => v.Id == viewportId);
      if (vp == null) return -1;
      _views.Add(new ViewInfo { Name = name, Viewport = new ViewportInfo(vp) });
      return _views.Count - 1;
    }

    public IEnumerator<ViewInfo> GetEnumerator() => _views.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class DimStyleTable
  {
    readonly List<DimensionStyle> _styles = new List<DimensionStyle> { new DimensionStyle() };
    public DimensionStyle Current => _styles[0];
    public DimensionStyle FindId(Guid id) => _styles.FirstOrDefault(s => s.Id == id);
  }

  public class ViewTable
  {
    internal readonly List<RhinoView> Views = new List<RhinoView>();

    public RhinoView ActiveView { get; set; }

    public RhinoView Add(string title, DefinedViewportProjection projection, System.Drawing.Rectangle position, bool floating)
    {
      var view = new RhinoView(title, projection);
      Views.Add(view);
      ActiveView ??= view;
      return view;
    }
  }

  public class InstanceDefinitionTable
  {
    readonly RhinoDoc _doc;
    readonly List<InstanceDefinition> _defs = new List<InstanceDefinition>();
    internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }

    public InstanceDefinition this[int index] => _defs[index];

    /// <summary>A block of the given geometry, moved so that the base point is its origin.</summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
      var toOrigin = Transform.Translation(-basePoint.X, -basePoint.Y, -basePoint.Z);
      var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
      var objects = new List<RhinoObject>();
      int i = 0;
      foreach (var g in geometry)
      {
        var copy = g.Duplicate();
        copy.Transform(toOrigin);
        objects.Add(ObjectTable.Create(_doc, copy, i < attrs.Count ? attrs[i] : new ObjectAttributes()));
        i++;
      }
      var def = new InstanceDefinition { Name = name, Index = _defs.Count, Objects = objects.ToArray() };
      _defs.Add(def);
      return def.Index;
    }

    public InstanceDefinition FindId(Guid id) => _defs.FirstOrDefault(d => d.Id == id);
  }

  public class LightTable
  {
    public Sun Sun { get; } = new Sun();
  }
}

namespace Rhino.Geometry
{
  /// <summary>A reference to a block definition, placed by a transform.</summary>
  public class InstanceReferenceGeometry : GeometryBase
  {
    public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
    {
      ParentIdefId = instanceDefinitionId;
      Xform = transform;
    }
    public Guid ParentIdefId { get; }
    public Transform Xform { get; private set; }
    public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
  }
}
