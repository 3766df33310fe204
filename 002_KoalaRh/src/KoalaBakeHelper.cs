/*
 * Bakes a solver voxel grid into the active Rhino document as four coloured point clouds for
 * material, temperature, flux and vapor. Each cloud goes on its own child layer under a
 * "KoalaResult" parent layer. Points are converted from meters into model units before they are
 * added. Empty clouds are skipped, then the views redraw and a message box reports the result.
 */
using Eto.Forms;

namespace KoalaRh;

public class KoalaBakeHelper
{
    public static void BakeVoxelGrid(Rhino.RhinoDoc doc, KoalaSolver.VoxelGrid grid)
    {
        // A null grid returns before any layer is created, so the document is left untouched.
        if (grid == null) return;

        // Create layers
        var layerName = "KoalaResult";
        // The parent layer is resolved first because its index is passed to the four child layers
        // below.
        var layerIndex = EnsureLayer(doc, layerName, System.Drawing.Color.Black);
        var matLayerIndex = EnsureLayer(doc, "Material", System.Drawing.Color.Gray, layerIndex);
        var tempLayerIndex = EnsureLayer(doc, "Temperature", System.Drawing.Color.Red, layerIndex);
        var fluxLayerIndex = EnsureLayer(doc, "Flux", System.Drawing.Color.Orange, layerIndex);
        var vapLayerIndex = EnsureLayer(doc, "Vapor", System.Drawing.Color.Blue, layerIndex);

        var matCloud = new Rhino.Geometry.PointCloud();
        var tempCloud = new Rhino.Geometry.PointCloud();
        var fluxCloud = new Rhino.Geometry.PointCloud();
        var vapCloud = new Rhino.Geometry.PointCloud();

        // Calculate Unit Scale: meters -> doc units
        double scale = Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Meters, doc.ModelUnitSystem);

        // Use Material colors
        foreach (var p in KoalaSolver.VoxelDataExtractor.Extract(grid, KoalaSolver.PtsType.Material))
        {
            // The scale converts solver meters into document units; in a millimeter model it is
            // 1000, so a voxel at X = 0.25 lands at 250.
            matCloud.Add(new Rhino.Geometry.Point3d(p.X * scale, p.Y * scale, p.Z * scale), 
                         System.Drawing.Color.FromArgb(p.R, p.G, p.B));
        }

        // Use Temperature colors
        foreach (var p in KoalaSolver.VoxelDataExtractor.Extract(grid, KoalaSolver.PtsType.Temperature))
        {
            tempCloud.Add(new Rhino.Geometry.Point3d(p.X * scale, p.Y * scale, p.Z * scale), 
                          System.Drawing.Color.FromArgb(p.R, p.G, p.B));
        }

        // Use Flux colors
        foreach (var p in KoalaSolver.VoxelDataExtractor.Extract(grid, KoalaSolver.PtsType.Flux))
        {
            fluxCloud.Add(new Rhino.Geometry.Point3d(p.X * scale, p.Y * scale, p.Z * scale), 
                          System.Drawing.Color.FromArgb(p.R, p.G, p.B));
        }

        // Use Vapor colors
        foreach (var p in KoalaSolver.VoxelDataExtractor.Extract(grid, KoalaSolver.PtsType.Vapor))
        {
            vapCloud.Add(new Rhino.Geometry.Point3d(p.X * scale, p.Y * scale, p.Z * scale), 
                         System.Drawing.Color.FromArgb(p.R, p.G, p.B));
        }

        // Only non-empty clouds become document objects, so an empty channel adds nothing to its
        // layer.
        if (matCloud.Count > 0)
        {
            var attr = new Rhino.DocObjects.ObjectAttributes { LayerIndex = matLayerIndex };
            doc.Objects.AddPointCloud(matCloud, attr);
        }

        if (tempCloud.Count > 0)
        {
            var attr = new Rhino.DocObjects.ObjectAttributes { LayerIndex = tempLayerIndex };
            doc.Objects.AddPointCloud(tempCloud, attr);
        }

        if (fluxCloud.Count > 0)
        {
            var attr = new Rhino.DocObjects.ObjectAttributes { LayerIndex = fluxLayerIndex };
            doc.Objects.AddPointCloud(fluxCloud, attr);
        }

        if (vapCloud.Count > 0)
        {
            var attr = new Rhino.DocObjects.ObjectAttributes { LayerIndex = vapLayerIndex };
            doc.Objects.AddPointCloud(vapCloud, attr);
        }

        doc.Views.Redraw();
        // The count reported is the material cloud only, not the total over all four clouds.
        MessageBox.Show($"Baked {matCloud.Count} voxels to Rhino.", "Koala Bake", MessageBoxType.Information);
    }

    private static int EnsureLayer(Rhino.RhinoDoc doc, string name, System.Drawing.Color color, int parentIndex = -1)
    {
        // An existing layer with this name is reused as it is, and its colour and parent are not
        // changed.
        var layer = doc.Layers.FindName(name);
        if (layer != null) return layer.Index;

        var newLayer = new Rhino.DocObjects.Layer
        {
            Name = name,
            Color = color
        };

        // The default of -1 means no parent, which leaves the new layer at top level.
        if (parentIndex >= 0)
        {
            // The parent's Id is looked up from its index so the new layer nests under it.
            newLayer.ParentLayerId = doc.Layers[parentIndex].Id;
        }

        return doc.Layers.Add(newLayer);
    }
}
