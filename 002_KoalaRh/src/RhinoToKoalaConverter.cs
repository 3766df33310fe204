/*
 * Turns the Rhino objects on assigned layers into solver volumes. Convert walks the assignments in
 * list order and builds one VoxelContent per layer, either a boundary condition or a material. It
 * then meshes each object on that layer into a triangle MeshGroup, with coordinates multiplied by
 * scaleToMeters. Each object becomes its own KoalaVolume, named from its layer name and object id,
 * with a priority taken from the assignment's position in the list.
 */
using Koala;
using KoalaSolver;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace KoalaRh
{
    public static class RhinoToKoalaConverter
    {
        public static List<KoalaVolume> Convert(RhinoDoc doc, List<KoalaLayerViewModel> assignments, double scaleToMeters = 1.0)
        {
            var volumes = new List<KoalaVolume>();
            for (int layerIdx = 0; layerIdx < assignments.Count; layerIdx++)
            {
                var assignment = assignments[layerIdx];
                // Layers with neither a material nor a boundary flag are skipped; a boundary flag
                // without an assigned boundary is skipped below.
                if (assignment.AssignedMaterial == null && !assignment.IsBoundary) continue;

                VoxelContent content;
                if (assignment.IsBoundary)
                {
                    if (assignment.AssignedBoundary == null) continue;
                    var b = assignment.AssignedBoundary;
                    content = new VoxelContent(new BoundaryCondition(assignment.LayerName, b.Temperature, b.SurfaceResistance, b.RelativeHumidity, b.Color) { Zone = b.Zone });
                }
                else
                {
                    // Reached only when the material is non-null, so Value cannot throw here.
                    content = new VoxelContent(assignment.AssignedMaterial.Value);
                }

                // Assignments whose layer id no longer resolves are dropped silently.
                var layer = doc.Layers.FindId(assignment.LayerId);
                if (layer == null) continue;

                var rObjs = doc.Objects.FindByLayer(layer);
                if (rObjs == null) continue;

                foreach (var rObj in rObjs)
                {
                    // Objects of an unsupported geometry type, or whose meshing fails, are
                    // skipped.
                    var meshGrp = ConvertObjectToMeshGroup(rObj.Geometry, layer.Name, scaleToMeters);
                    if (meshGrp == null) continue;

                    // Example: with 3 assignments, index 0 gets priority 3 and index 2 gets
                    // priority 1.
                    int priority = assignments.Count - layerIdx; // Lowest index = highest priority
                    var v = new KoalaVolume(layer.Name + "_" + rObj.Id.ToString(), content, meshGrp, priority);
                    volumes.Add(v);
                }
            }
            return volumes;
        }

        /// <summary>
        /// Handles meshes, breps, extrusions and surfaces; any other geometry yields null, and the
        /// caller skips it.
        /// </summary>
        private static MeshGroup ConvertObjectToMeshGroup(GeometryBase geo, string name, double scale)
        {
            Mesh[] meshes = null;
            if (geo is Mesh singleMesh)
            {
                meshes = new[] { singleMesh };
            }
            else if (geo is Brep b)
            {
                meshes = Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh);
            }
            else if (geo is Extrusion ex)
            {
                // An extrusion's own mesh is used first; without one it is converted to a brep and
                // meshed.
                var m = ex.GetMesh(MeshType.Any);
                if (m != null) meshes = new[] { m };
                else
                {
                    var eb = ex.ToBrep(true);
                    if (eb != null) meshes = Mesh.CreateFromBrep(eb, MeshingParameters.FastRenderMesh);
                }
            }
            else if (geo is Surface s)
            {
                var sb = s.ToBrep();
                if (sb != null) meshes = Mesh.CreateFromBrep(sb, MeshingParameters.FastRenderMesh);
            }

            // Null or empty mesh arrays return null, so no empty group is produced.
            if (meshes == null || meshes.Length == 0) return null;

            var meshGrp = new MeshGroup { Name = name };
            foreach (var msh in meshes)
            {
                // Quads are split into triangles first, so reading only corners A, B and C covers
                // every face.
                msh.Faces.ConvertQuadsToTriangles();
                foreach (var face in msh.Faces)
                {
                    var p1 = msh.Vertices[face.A];
                    var p2 = msh.Vertices[face.B];
                    var p3 = msh.Vertices[face.C];

                    // Each coordinate is multiplied by the scale; for example 2500 in a millimeter
                    // model with scale 0.001 becomes 2.5.
                    var kFace = new KoalaSolver.MeshFace
                    {
                        V1 = new Vector3(p1.X * scale, p1.Y * scale, p1.Z * scale),
                        V2 = new Vector3(p2.X * scale, p2.Y * scale, p2.Z * scale),
                        V3 = new Vector3(p3.X * scale, p3.Y * scale, p3.Z * scale)
                    };
                    meshGrp.Faces.Add(kFace);
                    // The group's bounds grow with every triangle corner, so they enclose all
                    // faces added.
                    meshGrp.UpdateBounds(kFace.V1);
                    meshGrp.UpdateBounds(kFace.V2);
                    meshGrp.UpdateBounds(kFace.V3);
                }
            }
            return meshGrp;
        }
    }
}
