// The document the example exports: a small model holding each kind of object the exporter
// handles, built as a Rhino user would through the document's tables.
using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ByRhinoView.Example
{
  public static class ExampleDocument
  {
    public static RhinoDoc Build()
    {
      var doc = RhinoDoc.CreateHeadless(null);
      doc.ModelUnitSystem = UnitSystem.Millimeters;
      // As if opened from a file beside the example's textures folder.
      doc.Path = Path.Combine(AppContext.BaseDirectory, "example.3dm");

      var building = new Layer { Name = "Building", Color = Color.FromArgb(200, 60, 40) };
      int buildingIndex = doc.Layers.Add(building);
      int wallsIndex = doc.Layers.Add(new Layer { Name = "Walls", Color = Color.FromArgb(40, 120, 200), ParentLayerId = building.Id });

      var clay = new Material { Name = "Clay", DiffuseColor = Color.FromArgb(180, 90, 60), Shine = 120, Reflectivity = 0.2, FresnelReflections = true };
      int clayIndex = doc.Materials.Add(clay);
      var steel = new Material { Name = "Steel" };
      steel.ToPhysicallyBased();
      steel.PhysicallyBased.BaseColor = new Color4f(0.6f, 0.62f, 0.65f, 1f);
      steel.PhysicallyBased.Metallic = 1.0;
      steel.PhysicallyBased.Roughness = 0.3;
      int steelIndex = doc.Materials.Add(steel);

      // A textured material whose files were stored on another machine: they are found by their
      // relative paths next to the document.
      var brick = new Material { Name = "Glazed brick" };
      brick.ToPhysicallyBased();
      brick.PhysicallyBased.Metallic = 0.2;
      Texture Map(string file) => new Texture
      {
        FileReference = Rhino.FileIO.FileReference.CreateFromFullAndRelativePaths("/projects/site/textures/" + file, "textures/" + file),
      };
      brick.SetTexture(Map("brick.png"), TextureType.Bitmap);
      brick.SetTexture(Map("brick-bump.png"), TextureType.Bump);
      brick.SetTexture(Map("brick-roughness.png"), TextureType.PBR_Roughness);
      int brickIndex = doc.Materials.Add(brick);

      ObjectAttributes On(int layer, string name, int material = -1) => new ObjectAttributes
      {
        Name = name,
        LayerIndex = layer,
        MaterialIndex = material,
        MaterialSource = material >= 0 ? ObjectMaterialSource.MaterialFromObject : ObjectMaterialSource.MaterialFromLayer,
      };

      // Meshes: a box with a material and one with none, which falls back to its layer colour.
      var boxAttrs = On(buildingIndex, "Brick box", brickIndex);
      boxAttrs.SetUserString("Room", "101");
      var box = doc.Objects.Add(Mesh.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 6, 4)), 1, 1, 1), boxAttrs);
      doc.Objects.FindId(box).RenderMaterial.SetParameter("bump-amount", 60.0);
      var plain = doc.Objects.Add(Mesh.CreateFromBox(new BoundingBox(new Point3d(12, 0, 0), new Point3d(15, 3, 3)), 1, 1, 1), On(wallsIndex, "Plain box"));

      // Breps, an extrusion, a planar surface and a SubD with one crease.
      doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 10, 0), new Point3d(4, 14, 4))), On(wallsIndex, "Brep box", steelIndex));
      var profile = new PolylineCurve(new[] { new Point3d(8, 10, 0), new Point3d(12, 10, 0), new Point3d(10, 13, 0), new Point3d(8, 10, 0) });
      doc.Objects.Add(Extrusion.Create(profile, 5, true), On(wallsIndex, "Prism"));
      doc.Objects.Add(new PlaneSurface(Plane.WorldXY, new Interval(-5, 25), new Interval(-5, 20)), On(buildingIndex, "Ground"));
      var net = Mesh.CreateFromBox(new BoundingBox(new Point3d(16, 10, 0), new Point3d(19, 13, 3)), 1, 1, 1);
      var subd = SubD.CreateFromMesh(net);
      subd.Edges.SetEdgeTags(new[] { subd.Edges[0] }, SubDEdgeTag.Crease);
      doc.Objects.Add(subd, On(wallsIndex, "Cushion"));

      // Curves: a polyline, and a rail whose curve-piping modifier gives it a mesh.
      var outline = doc.Objects.Add(new PolylineCurve(new[] { new Point3d(0, -3, 0), new Point3d(10, -3, 0), new Point3d(10, -3, 4) }), On(buildingIndex, "Outline"));
      var rail = doc.Objects.Add(new PolylineCurve(new[] { new Point3d(0, 16, 1), new Point3d(10, 16, 1) }), On(buildingIndex, "Rail"));
      var pipe = Mesh.CreateFromBox(new BoundingBox(new Point3d(0, 15.8, 0.8), new Point3d(10, 16.2, 1.2)), 1, 1, 1);
      var railObject = doc.Objects.FindId(rail);
      railObject.ModifierMeshes = new[] { pipe };
      railObject.ModifierPassesIncomplete = 2;

      // Annotations: a text dot, a bold text, a linear and a radial dimension.
      doc.Objects.Add(new TextDot("Entrance", new Point3d(5, -1, 0)), On(buildingIndex, "Dot"));
      doc.DimStyles.Current.DimensionScale = 2.0;
      var text = new TextEntity { Plane = new Plane(new Point3d(0, 8, 0), Vector3d.XAxis, Vector3d.YAxis), TextHeight = 0.5, DimensionStyleId = doc.DimStyles.Current.Id };
      text.RichText = @"{\rtf1 {\b Ground floor}}";
      doc.Objects.Add(text, On(buildingIndex, "Title"));
      var lin = new LinearDimension(Plane.WorldXY, new Point2d(0, 0), new Point2d(10, 0), new Point2d(5, -2)) { DimensionStyleId = doc.DimStyles.Current.Id };
      doc.Objects.Add(lin, On(buildingIndex, "Length"));
      doc.Objects.Add(new RadialDimension { PlainText = "R3", Plane = new Plane(new Point3d(20, 0, 0), Vector3d.XAxis, Vector3d.YAxis) }, On(buildingIndex, "Radius"));

      // Blocks: a column holding a nested bolt, placed twice.
      var bolt = doc.InstanceDefinitions.Add("Bolt", "", Point3d.Origin,
        new GeometryBase[] { Mesh.CreateFromBox(new BoundingBox(new Point3d(-0.2, -0.2, 0), new Point3d(0.2, 0.2, 0.5)), 1, 1, 1) },
        new[] { On(buildingIndex, "Bolt body", steelIndex) });
      var column = doc.InstanceDefinitions.Add("Column", "", Point3d.Origin,
        new GeometryBase[]
        {
          Mesh.CreateFromBox(new BoundingBox(new Point3d(-0.5, -0.5, 0), new Point3d(0.5, 0.5, 3)), 1, 1, 1),
          new InstanceReferenceGeometry(doc.InstanceDefinitions[bolt].Id, Transform.Translation(0, 0, 3)),
        },
        new[] { On(buildingIndex, "Shaft", clayIndex), On(buildingIndex, "Cap bolt") });
      doc.Objects.Add(new InstanceReferenceGeometry(doc.InstanceDefinitions[column].Id, Transform.Translation(22, 2, 0)), On(buildingIndex, "Column A"));
      doc.Objects.Add(new InstanceReferenceGeometry(doc.InstanceDefinitions[column].Id, Transform.Translation(22, 8, 0)), On(buildingIndex, "Column B"));

      // Views: a Rendered perspective, saved once as a named view before the camera moves on.
      var view = doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, 800, 600), false);
      view.ActiveViewport.DisplayMode = DisplayModeDescription.FindByName("Rendered");
      view.ActiveViewport.SetCameraLocations(new Point3d(5, 3, 2), new Point3d(5, -20, 6));
      doc.NamedViews.Add("Front door", view.ActiveViewport.Id);
      view.ActiveViewport.SetCameraLocations(new Point3d(10, 8, 2), new Point3d(40, -25, 30));

      // A 2:1 Radiance sky as the background, turned by 30 degrees.
      var sky = new Rhino.Render.RenderEnvironment(new Rhino.Render.RenderTexture(Path.Combine(AppContext.BaseDirectory, "textures", "sky.hdr")),
        Rhino.Render.SimulatedEnvironment.BackgroundProjections.Spherical);
      sky.SetParameter("rotation", 30.0);
      doc.RenderSettings.Environments[Rhino.Render.RenderSettings.EnvironmentUsage.Background] = sky;
      doc.RenderSettings.BackgroundStyle = BackgroundStyle.Environment;
      doc.RenderSettings.BackgroundColorTop = Color.FromArgb(90, 120, 170);
      doc.RenderSettings.BackgroundColorBottom = Color.FromArgb(230, 230, 235);
      doc.RenderSettings.GroundPlane.Enabled = true;
      doc.Lights.Sun.Enabled = true;
      doc.Lights.Sun.Azimuth = 135;
      doc.Lights.Sun.Altitude = 40;

      // The plain box is hidden; the brick box and the outline are selected.
      doc.Objects.Hide(plain, true);
      doc.Objects.Select(box);
      doc.Objects.Select(outline);
      return doc;
    }
  }
}
