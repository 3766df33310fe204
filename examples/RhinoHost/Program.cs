// The host's part for the plug-in, and no more: the Eto application, a document with named layers
// of closed meshes, the plug-in loaded, the Koala command run; then what the panel shows is printed.
using System;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using KoalaRh;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

var app = new Application(Eto.Platform.Detect);

// A wall 1 m wide and 1 m high between exterior and interior air, in millimetres.
var doc = RhinoDoc.Create(null);
void AddSlab(string layer, Color color, double x0, double x1)
{
    int index = doc.Layers.Add(layer, color);
    var box = new BoundingBox(new Point3d(x0, 0, 0), new Point3d(x1, 1000, 1000));
    doc.Objects.AddMesh(Mesh.CreateFromBox(box, 1, 1, 1), new ObjectAttributes { LayerIndex = index });
}
AddSlab("Exterior Air", Color.LightBlue, -50, 0);
AddSlab("Brick Wall", Color.Firebrick, 0, 240);
AddSlab("Insulation", Color.Gold, 240, 400);
AddSlab("Interior Air", Color.Orange, 400, 450);
RhinoDoc.ActiveDoc = doc;

PlugIn.Load(typeof(KoalaRhPlugin).Assembly);
RhinoApp.RunScript("Koala", true);

var panel = (KoalaPanel)Panels.GetPanel(KoalaPanel.PanelId);
Console.WriteLine("Layers:");
foreach (var row in panel.LayerData)
    Console.WriteLine($"  {row.LayerName,-14} {row.AssignmentInfo}");
Console.WriteLine("Console:");
foreach (var line in panel.Children.OfType<TextArea>().First().Text.Split(Environment.NewLine))
    Console.WriteLine("  " + line);
var stepper = panel.Children.OfType<NumericStepper>().First();
var labels = stepper.Parent.Children.OfType<Label>().ToList();
Console.WriteLine($"{labels[0].Text} {stepper.Value}, estimate: {labels[1].Text}");
