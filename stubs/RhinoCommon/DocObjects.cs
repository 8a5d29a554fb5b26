// Stands in for Rhino's API (RhinoCommon): document objects, their attributes, layers,
// materials and block definitions, held as plain data.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.CustomRenderMeshes;

namespace Rhino.DocObjects
{
  /// <summary>
  /// Objects keep their look as indexes: the attributes' layer and material indexes are looked up
  /// in the document's layer and material lists, and an index out of range gives no layer or
  /// material. An object's render meshes are empty until CreateMeshes has run.
  /// </summary>
  public enum ObjectType
  {
    None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, Light = 256,
    Annotation = 512, InstanceReference = 4096, TextDot = 8192, Grip = 16384, SubD = 262144,
    Extrusion = 1073741824,
  }

  public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
  public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
  public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }

  public class ObjectAttributes
  {
    readonly NameValueCollection _userStrings = new NameValueCollection();
    public string Name { get; set; }
    public int LayerIndex { get; set; }
    public bool Visible { get; set; } = true;
    public ObjectMode Mode { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public ObjectMaterialSource MaterialSource { get; set; }
    public int MaterialIndex { get; set; } = -1;

    /// <summary>
    /// In this stub a null value stays under its key, and GetUserStrings still lists that key;
    /// RhinoCommon removes the key when the value is null.
    /// </summary>
    public bool SetUserString(string key, string value) { _userStrings[key] = value; return true; }
    public NameValueCollection GetUserStrings() => new NameValueCollection(_userStrings);

    /// <summary>The colour the object is drawn with, after its colour source is followed.</summary>
    public Color DrawColor(RhinoDoc document)
    {
      switch (ColorSource)
      {
        case ObjectColorSource.ColorFromLayer:
          var layer = LayerIndex >= 0 && LayerIndex < document.Layers.Count ? document.Layers[LayerIndex] : null;
          return layer?.Color ?? ObjectColor;
        case ObjectColorSource.ColorFromMaterial:
          var mat = RhinoObject.MaterialOf(document, this);
          return mat?.DiffuseColor ?? ObjectColor;
        default:
          return ObjectColor;
      }
    }
  }

  public class RhinoObject
  {
    readonly GeometryBase _geometry;
    internal RhinoDoc Document;
    internal bool Selected, Deleted, Reference;

    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
    {
      _geometry = geometry;
      Attributes = attributes ?? new ObjectAttributes();
    }

    public Guid Id { get; internal set; } = Guid.NewGuid();
    public ObjectAttributes Attributes { get; set; }

    /// <summary>
    /// The object's geometry. Rhino copies document geometry before a caller can change it; the
    /// stand-in hands out a copy for the same reason.
    /// </summary>
    public GeometryBase Geometry => _geometry?.Duplicate();

    /// <summary>
    /// Kinds not matched here, such as points, point clouds or lights, give None in this stub;
    /// Rhino reports their own type.
    /// </summary>
    public virtual ObjectType ObjectType => _geometry switch
    {
      Mesh => ObjectType.Mesh,
      Brep b => b.Polygons.Count == 1 ? ObjectType.Surface : ObjectType.Brep,
      Surface => ObjectType.Surface,
      Extrusion => ObjectType.Extrusion,
      SubD => ObjectType.SubD,
      Curve => ObjectType.Curve,
      TextDot => ObjectType.TextDot,
      AnnotationBase => ObjectType.Annotation,
      _ => ObjectType.None,
    };

    /// <summary>The material from the object's material source; null when it has none.</summary>
    public Material GetMaterial(bool frontMaterial) => Document == null ? null : MaterialOf(Document, Attributes);

    internal static Material MaterialOf(RhinoDoc doc, ObjectAttributes a)
    {
      int index = a.MaterialIndex;
      if (a.MaterialSource == ObjectMaterialSource.MaterialFromLayer)
        index = a.LayerIndex >= 0 && a.LayerIndex < doc.Layers.Count ? doc.Layers[a.LayerIndex].RenderMaterialIndex : -1;
      return index >= 0 && index < doc.Materials.Count ? doc.Materials[index] : null;
    }

    /// <summary>The render material of the object's material; null when it has none.</summary>
    public RenderMaterial RenderMaterial
    {
      get
      {
        var m = Document == null ? null : MaterialOf(Document, Attributes);
        return m == null ? null : m.Render ??= new RenderMaterial(m, Document);
      }
    }

    Mesh[] _renderMeshes;

    /// <summary>
    /// The render meshes made by <see cref="CreateMeshes"/>, as copies; none before that, and
    /// none for a mesh object, whose geometry is its mesh.
    /// </summary>
    public Mesh[] GetMeshes(MeshType meshType) =>
      _renderMeshes == null ? Array.Empty<Mesh>() : Array.ConvertAll(_renderMeshes, m => m.DuplicateMesh());

    /// <summary>Meshes breps, extrusions and surfaces face by face, and a SubD as its control net.</summary>
    public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
    {
      _renderMeshes = _geometry switch
      {
        Brep b => Mesh.CreateFromBrep(b, parameters),
        Extrusion e => Mesh.CreateFromBrep(e.ToBrep(), parameters),
        Surface s => Mesh.CreateFromBrep(s.ToBrep(), parameters),
        SubD d => new[] { Mesh.CreateFromSubD(d, 2) },
        _ => _renderMeshes,
      };
      return _renderMeshes?.Length ?? 0;
    }

    /// <summary>
    /// Meshes that a mesh modifier produced, as the host gave them, and how many passes still
    /// report Incomplete before they are done (-1: never done). The stand-in runs no modifier.
    /// </summary>
    internal Mesh[] ModifierMeshes;
    internal int ModifierPassesIncomplete;

    public bool HasCustomRenderMeshes(MeshType mt, ViewportInfo vp, ref RenderMeshProvider.Flags flags,
      Rhino.PlugIns.PlugIn plugin, DisplayPipelineAttributes attrs) => ModifierMeshes != null;

    /// <summary>One instance per modifier mesh; Incomplete while passes remain.</summary>
    public RenderMeshes RenderMeshes(MeshType mt, ViewportInfo vp, RhinoDoc doc,
      ref RenderMeshProvider.Flags flags, Rhino.PlugIns.PlugIn plugin, DisplayPipelineAttributes attrs)
    {
      if (ModifierMeshes == null) return null;
      if (ModifierPassesIncomplete != 0)
      {
        flags |= RenderMeshProvider.Flags.Incomplete;
        if (ModifierPassesIncomplete > 0) ModifierPassesIncomplete--;
      }
      return new RenderMeshes(Array.ConvertAll(ModifierMeshes, m => new Instance { Mesh = m.DuplicateMesh() }));
    }
  }

  public class InstanceObject : RhinoObject
  {
    internal InstanceObject(InstanceReferenceGeometry geometry, ObjectAttributes attributes) : base(geometry, attributes) { }
    public override ObjectType ObjectType => ObjectType.InstanceReference;
    public InstanceDefinition InstanceDefinition =>
      Document?.InstanceDefinitions.FindId(((InstanceReferenceGeometry)base.Geometry).ParentIdefId);
    public Transform InstanceXform => ((InstanceReferenceGeometry)base.Geometry).Xform;
  }

  public class InstanceDefinition
  {
    internal RhinoObject[] Objects = Array.Empty<RhinoObject>();
    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; internal set; }
    public string Name { get; internal set; }
    public RhinoObject[] GetObjects() => (RhinoObject[])Objects.Clone();
  }

  public class ObjectEnumeratorSettings
  {
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool DeletedObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool ReferenceObjects { get; set; } = true;
  }

  public class Layer
  {
    internal RhinoDoc Document;
    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; internal set; } = -1;
    public string Name { get; set; } = "";
    public Color Color { get; set; } = Color.Black;
    public bool IsVisible { get; set; } = true;
    public bool IsDeleted { get; internal set; }
    public Guid ParentLayerId { get; set; }
    public int RenderMaterialIndex { get; set; } = -1;

    /// <summary>Names from the top-level parent down, joined with "::".</summary>
    public string FullPath
    {
      get
      {
        var parent = ParentLayerId == Guid.Empty ? null : Document?.Layers.FindId(ParentLayerId);
        return parent == null ? Name : parent.FullPath + "::" + Name;
      }
    }
  }

  public class DimensionStyle
  {
    public Guid Id { get; } = Guid.NewGuid();
    public double DimensionScale { get; set; } = 1.0;
  }

  public class PhysicallyBasedMaterial
  {
    public Color4f BaseColor { get; set; } = Color4f.White;
    public double Metallic { get; set; }
    public double Roughness { get; set; } = 0.5;
    public double Specular { get; set; } = 0.5;
    public double SpecularTint { get; set; }
    public double ReflectiveIOR { get; set; } = 1.5;
    public double Opacity { get; set; } = 1.0;
    public double OpacityIOR { get; set; } = 1.0;
    public double Clearcoat { get; set; }
    public double ClearcoatRoughness { get; set; }
    public double Sheen { get; set; }
    public double SheenTint { get; set; }
    public double Anisotropic { get; set; }
    public Color4f Emission { get; set; } = Color4f.Black;
    internal PhysicallyBasedMaterial Copy() => (PhysicallyBasedMaterial)MemberwiseClone();
  }

  public class Material
  {
    PhysicallyBasedMaterial _pbr;

    public Material() { }

    /// <summary>A copy of another material, values and physically based view included.</summary>
    public Material(Material source)
    {
      Name = source.Name; DiffuseColor = source.DiffuseColor; Transparency = source.Transparency;
      Reflectivity = source.Reflectivity; Shine = source.Shine; ReflectionGlossiness = source.ReflectionGlossiness;
      IndexOfRefraction = source.IndexOfRefraction; FresnelReflections = source.FresnelReflections;
      RenderMaterialInstanceId = source.RenderMaterialInstanceId;
      foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
      _pbr = source._pbr?.Copy();
    }

    public const double MaxShine = 255.0;
    public int Index { get; internal set; } = -1;
    public string Name { get; set; }
    public Color DiffuseColor { get; set; } = Color.White;
    public double Transparency { get; set; }
    public double Reflectivity { get; set; }
    public double Shine { get; set; }
    public double ReflectionGlossiness { get; set; }
    public double IndexOfRefraction { get; set; } = 1.0;
    public bool FresnelReflections { get; set; }
    public Guid RenderMaterialInstanceId { get; set; }

    public bool IsPhysicallyBased => _pbr != null;

    /// <summary>The physically based view; null on a legacy material.</summary>
    public PhysicallyBasedMaterial PhysicallyBased => _pbr;

    /// <summary>
    /// Turns a legacy material physically based: diffuse as base colour, transparency as
    /// opacity, the refraction index as opacity IOR and shine as gloss; no metal.
    /// </summary>
    public void ToPhysicallyBased()
    {
      if (_pbr != null) return;
      _pbr = new PhysicallyBasedMaterial
      {
        BaseColor = new Color4f(DiffuseColor),
        Opacity = 1.0 - Transparency,
        OpacityIOR = IndexOfRefraction,
        Roughness = 1.0 - Math.Clamp(Shine / MaxShine, 0, 1),
      };
    }

    readonly Dictionary<TextureType, Texture> _textures = new Dictionary<TextureType, Texture>();
    internal RenderMaterial Render;

    public Texture GetTexture(TextureType which) => _textures.TryGetValue(which, out var t) ? t : null;
    public bool SetTexture(Texture texture, TextureType which) { _textures[which] = texture; return true; }
  }

  public enum TextureType
  {
    None = 0, Bitmap = 1, Bump = 2, Transparency = 3, Emap = 86,
    PBR_Roughness = 31, PBR_Metallic = 30, PBR_AmbientOcclusion = 23, PBR_Emission = 22,
  }

  public enum TextureUvwWrapping { Repeat = 0, Clamp = 1 }

  public class Texture
  {
    public bool Enabled { get; set; } = true;
    public TextureUvwWrapping WrapU { get; set; }
    public TextureUvwWrapping WrapV { get; set; }
    public Rhino.FileIO.FileReference FileReference { get; set; }
  }

  /// <summary>A camera: where it stands, where it looks and which way is up.</summary>
  public class ViewportInfo
  {
    public ViewportInfo(RhinoViewport rhinoViewport)
    {
      CameraLocation = rhinoViewport.CameraLocation;
      TargetPoint = rhinoViewport.CameraTarget;
      CameraUp = rhinoViewport.CameraUp;
      IsParallelProjection = rhinoViewport.IsParallelProjection;
    }
    public Point3d CameraLocation { get; }
    public Point3d TargetPoint { get; }
    public Vector3d CameraUp { get; }
    public bool IsParallelProjection { get; }
    public Vector3d CameraDirection => TargetPoint - CameraLocation;
  }

  public class ViewInfo
  {
    public string Name { get; set; }
    public ViewportInfo Viewport { get; internal set; }
  }
}
