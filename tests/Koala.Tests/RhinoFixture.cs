using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KoalaRh;
using KoalaRh.Logic;
using KoalaSolver;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace Koala.Tests
{
    /// <summary>
    /// The host's part for the plug-in tests. The plug-in is loaded once per process (its native
    /// resolver may be registered only once) and its panel opened by the Koala command; every test
    /// shows its own new document in that panel. The wall runs along X in millimetres: 20 exterior
    /// air, 100 brick, 100 insulation, 20 interior air, 100 × 100 across.
    /// </summary>
    internal static class RhinoFixture
    {
        private static readonly string[] LayerNames = { "Exterior Air", "Brick", "Insulation", "Interior Air" };

        private static readonly Lazy<KoalaPanel> LoadedPanel = new Lazy<KoalaPanel>(() =>
        {
            PlugIn.Load(typeof(KoalaRhPlugin).Assembly);
            RhinoDoc.ActiveDoc = Wall(false);
            Assert.True(RhinoApp.RunScript("Koala", true));
            return (KoalaPanel)Panels.GetPanel(KoalaPanel.PanelId);
        });

        private static Task<VoxelGrid> _grid;

        public static KoalaPanel Panel => LoadedPanel.Value;

        /// <summary>What the runner logged while simulating <see cref="Grid"/>.</summary>
        public static readonly List<string> GridLog = new List<string>();

        /// <summary>
        /// The assigned wall simulated once by the engine behind Simulate, at its stored 20 mm voxels
        /// (await it before showing the test's own document).
        /// </summary>
        public static Task<VoxelGrid> Grid => _grid ??= Simulate(Show(Wall(true)), default, GridLog.Add);

        public static Task<VoxelGrid> Simulate(RhinoDoc doc, CancellationToken token, Action<string> log = null) =>
            KoalaSimulationRunner.RunSimulationAsync(doc, Panel.LayerData.ToList(), Panel.VoxelSizeMeters, log, log, null, token);

        /// <summary>
        /// A newly opened document holding the wall. When assigned, the file carries the plug-in's
        /// data: the two air boxes as exterior and interior boundaries, brick and insulation, 20 mm
        /// voxels.
        /// </summary>
        public static RhinoDoc Wall(bool assigned) => RhinoDoc.Open(doc =>
        {
            var data = new KoalaStoredData { VoxelSize = 0.02 };
            double[] x = { -20, 0, 100, 200, 220 };
            var boundaries = BoundaryLibrary.GetDefaults();
            for (int i = 0; i < LayerNames.Length; i++)
            {
                int index = doc.Layers.Add(LayerNames[i], Color.Gray);
                var box = new BoundingBox(new Point3d(x[i], 0, 0), new Point3d(x[i + 1], 100, 100));
                doc.Objects.AddMesh(Mesh.CreateFromBox(box, 1, 1, 1), new ObjectAttributes { LayerIndex = index });
                data.Layers.Add(new KoalaLayerAssignment
                {
                    LayerId = doc.Layers[index].Id,
                    LayerName = LayerNames[i],
                    IsBoundary = i == 0 || i == 3,
                    AssignedMaterial = i == 1 ? Material.Brick : i == 2 ? Material.Insulation : null,
                    AssignedBoundary = i == 0 ? boundaries.First(b => b.Name == "Exterior")
                        : i == 3 ? boundaries.First(b => b.Name == "Interior (Horizontal Flow)") : null
                });
            }
            if (assigned) KoalaDocumentData.Save(doc, data);
        });

        /// <summary>The host makes the document active; the panel is opened if the command closed it.</summary>
        public static RhinoDoc Show(RhinoDoc doc)
        {
            _ = Panel;
            RhinoDoc.ActiveDoc = doc;
            if (!Panels.IsPanelVisible(KoalaPanel.PanelId)) Panels.OpenPanel(KoalaPanel.PanelId);
            return doc;
        }
    }
}
