namespace ByRhinoView.Export;

// Mesh tessellation density used for export.
//   Fast    = coarse meshes, smallest file.
//   Default = match Rhino's render mesh setting.
//   Quality = fine meshes, largest file.
internal enum MeshQuality { Fast = 0, Default = 1, Quality = 2 }

// Width of the exported environment image, its height half of it; Original keeps the source size.
internal enum EnvironmentSize { Original = 0, Small = 512, Medium = 1024, Large = 2048 }
