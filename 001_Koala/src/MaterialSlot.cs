/*
 * Holds one wall-builder slot that is either a material or a boundary condition, never both, shown
 * as a 50-pixel swatch with a name line and a value line. Content arrives in three ways: text
 * dropped from a library, a primary click that opens UnifiedSelectionDialog, or SetFromSlot with a
 * solver slot. Every path ends in SetMaterial or SetBoundary, which clear the other field, rewrite
 * both labels in current UI units and repaint the swatch. ToSolverSlot converts back, using
 * Material.AirExterior when nothing has been chosen, which is the same default the swatch paints.
 */
using Eto.Forms;
using Eto.Drawing;
using KoalaSolver;

namespace Koala
{
    /// <summary>
    /// A widget that represents a single material or boundary slot in the wall builder
    /// Supports drag and drop from library
    /// </summary>
    public class MaterialSlot : Panel
    {
        private Drawable _preview;
        private Label _nameLabel;
        private Label _condLabel;

        public Material? CurrentMaterial { get; private set; }
        public BoundaryCondition? CurrentBoundary { get; private set; }

        /// <summary>
        /// An empty slot counts as a material slot, since only a non-null boundary makes this true.
        /// </summary>
        public bool IsBoundary => CurrentBoundary != null;

        public MaterialSlot(string title)
        {
            this.BackgroundColor = Colors.White;
            
            _preview = new Drawable { Size = new Size(50, 50) };
            _preview.Paint += (s, e) => 
            {
                if (IsBoundary) 
                {
                    Color boundaryColor = Colors.Gray;
                    // An unparsable colour string leaves the swatch gray instead of throwing from
                    // the paint handler.
                    try { boundaryColor = Color.Parse(CurrentBoundary!.Color); } catch {}
                    e.Graphics.FillRectangle(boundaryColor, 0, 0, 50, 50);
                    // A size of 49 keeps the one-pixel outline inside the 50-pixel area.
                    e.Graphics.DrawRectangle(Colors.Black, 0, 0, 49, 49);
                }
                else 
                {
                    // An empty slot is drawn as Material.AirExterior, which matches what
                    // ToSolverSlot returns.
                    var bmp = EditLayerDialog.CreateMaterialPreview(CurrentMaterial ?? Material.AirExterior, 50, 50);
                    e.Graphics.DrawImage(bmp, 0, 0);
                }
            };

            _nameLabel = new Label { Text = "None", VerticalAlignment = VerticalAlignment.Center, Font = SystemFonts.Default(11) };
            _condLabel = new Label { Text = "", VerticalAlignment = VerticalAlignment.Center, Font = SystemFonts.Label(9) };

            var infoLayout = new StackLayout
            {
                Items = { _nameLabel, _condLabel }
            };

            var layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Items = { _preview, infoLayout }
            };

            this.Content = new StackLayout
            {
                Padding = 5,
                Items = { layout }
            };

            // Enable Drop
            this.AllowDrop = true;
            this.DragEnter += (s, e) => {
                // Any text payload is accepted here; whether it names something is checked only on
                // drop.
                if (e.Data.ContainsText) e.Effects = DragEffects.Copy;
            };
            this.DragDrop += (s, e) => {
                if (e.Data.ContainsText)
                {
                    string name = e.Data.Text!;
                    var mat = EditLayerDialog.FindMaterial(name);
                    // FindMaterial reports a miss through a null Name. A material match wins over
                    // a boundary with the same name, and an unknown name changes nothing.
                    if (mat.Name != null) SetMaterial(mat);
                    else 
                    {
                        var bc = BoundaryLibraryView.FindBoundary(name);
                        if (bc != null) SetBoundary(bc);
                    }
                }
            };

            // Enable Click to Edit
            this.MouseDown += (s, e) => {
                // Only handle Primary (left) clicks
                if (e.Buttons == MouseButtons.Primary) 
                {
                    // Open Unified Dialog, pre-selecting current boundary if applicable
                    using var dlg = new UnifiedSelectionDialog(IsBoundary);
                    // Only a Material or BoundaryCondition result changes the slot; any other
                    // result leaves it as it was.
                    var result = dlg.ShowModal(this);
                    
                    if (result is Material m) SetMaterial(m);
                    else if (result is BoundaryCondition bc) SetBoundary(bc);
                }
            };
        }

        public void SetMaterial(Material mat)
        {
            CurrentMaterial = mat;
            CurrentBoundary = null;
            _nameLabel.Text = mat.Name;
            // Conductivity is converted to the current UI unit and shown with three decimals.
            _condLabel.Text = string.Format("λ = {0:F3} {1}", UnitConverter.ToConductivityUI(mat.Conductivity), UnitConverter.ConductivityUnit);
            _preview.Invalidate();
        }

        public void SetBoundary(BoundaryCondition bc)
        {
            CurrentBoundary = bc;
            CurrentMaterial = null;
            _nameLabel.Text = bc.Name;
            // Temperature is shown with one decimal and surface resistance with two, both in
            // current UI units.
            _condLabel.Text = string.Format("T={0:F1}{1}, Rs={2:F2} {3}", UnitConverter.ToTemperatureUI(bc.Temperature), UnitConverter.TemperatureUnit, UnitConverter.ToRValueUI(bc.SurfaceResistance), UnitConverter.RValueUnit);
            _preview.Invalidate();
        }

        public void SetFromSlot(KoalaSolver.MaterialSlot slot)
        {
            // This expects the solver slot to have Boundary set when IsBoundary is true, and
            // Material otherwise. Material is a nullable value and is unwrapped with Value.
            if (slot.IsBoundary) SetBoundary(slot.Boundary!);
            else SetMaterial(slot.Material!.Value);
        }

        public KoalaSolver.MaterialSlot ToSolverSlot()
        {
            if (IsBoundary) return new KoalaSolver.MaterialSlot(CurrentBoundary!);
            return new KoalaSolver.MaterialSlot(CurrentMaterial ?? Material.AirExterior);
        }
    }
}
