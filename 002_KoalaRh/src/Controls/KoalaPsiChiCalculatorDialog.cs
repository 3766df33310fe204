/*
 * Shows a dialog that works out a linear (Ψ) or point (χ) thermal bridge coefficient from a
 * simulated U-value and contact area, minus the clear-field heat flow of one or two flanking
 * elements. The constructor seeds the simulation steppers from the grid, builds the layout, links
 * each input's change event to Calculate, and ends with UpdateUI. UpdateUI relabels the inputs for
 * the chosen mode, repaints the diagram and recalculates. Calculate converts every UI value to SI
 * through UnitConverter, derives L3D and the result, and writes both to labels. OnPaintDiagram
 * draws a fixed sketch that depends only on the mode radio.
 */
using Eto.Drawing;
using Eto.Forms;
using Koala;
using KoalaSolver;

namespace KoalaRh.Controls
{
    public class KoalaPsiChiCalculatorDialog : Dialog<bool>
    {
        private VoxelGrid _grid;
        private double _l3d;
        /// <summary>
        /// SI values read from the grid once; Calculate reuses them while the user has not edited
        /// the matching stepper.
        /// </summary>
        private readonly double _siSimU, _siSimArea;
        /// <summary>
        /// Stepper values in UI units right after seeding; Calculate compares the current stepper
        /// values against these to detect an edit.
        /// </summary>
        private double _shownSimU, _shownSimArea;

        // Simulation inputs
        private RadioButton _rbPsi, _rbChi;
        private NumericStepper _numSimUValue, _numSimArea;
        private Label _lblL3D;

        // Flanking inputs
        private NumericStepper _numLength;
        private NumericStepper _numU1, _numA1;
        private NumericStepper _numU2, _numA2;
        private CheckBox _chkUseFlanking2;

        private Label _lblA1, _lblA2, _lblResult;
        private Drawable _diagram;

        public KoalaPsiChiCalculatorDialog(VoxelGrid grid)
        {
            _grid = grid;
            Title = "Psi (Ψ) / Chi (χ) Calculator";
            ClientSize = new Size(550, 650);
            Padding = 10;

            _rbPsi = new RadioButton { Text = "Linear Bridge (Ψ)", Checked = true };
            // Passing _rbPsi puts both radios in one group. Only _rbPsi's CheckedChanged is
            // handled, which covers both directions because choosing either radio changes _rbPsi's
            // state.
            _rbChi = new RadioButton(_rbPsi) { Text = "Point Bridge (χ)" };
            _rbPsi.CheckedChanged += (s, e) => UpdateUI();

            // With a null grid both seeds fall back to 0, so L3D starts at 0 until the user types
            // values.
            _siSimU = _grid?.UValue ?? 0d;
            _siSimArea = _grid?.ContactArea ?? 0d;
            _numSimUValue = new NumericStepper { DecimalPlaces = 4, Value = UnitConverter.ToUValueUI(_siSimU), Increment = 0.01 };
            _numSimArea = new NumericStepper { DecimalPlaces = 3, Value = UnitConverter.ToAreaUI(_siSimArea), Increment = 0.1 };
            // Read back from the steppers instead of taken from the converter output, so the
            // equality test in Calculate compares the same kind of value the stepper holds.
            _shownSimU = _numSimUValue.Value;
            _shownSimArea = _numSimArea.Value;

            _lblL3D = new Label { Font = new Font(SystemFonts.Label().Family, 10, FontStyle.Bold) };

            // MinValue keeps the length positive in the UI; Calculate still checks the converted
            // SI length before dividing.
            _numLength = new NumericStepper { DecimalPlaces = 3, Value = 1.0, Increment = 0.1, MinValue = 0.001 };
            _numU1 = new NumericStepper { DecimalPlaces = 4, Value = 0.0, Increment = 0.01 };
            _numA1 = new NumericStepper { DecimalPlaces = 3, Value = 0.0, Increment = 0.1 };
            // Element 2 inputs start disabled; the checkbox handler enables them, and Calculate
            // leaves them out while the box is unchecked.
            _numU2 = new NumericStepper { DecimalPlaces = 4, Value = 0.0, Increment = 0.01, Enabled = false };
            _numA2 = new NumericStepper { DecimalPlaces = 3, Value = 0.0, Increment = 0.1, Enabled = false };
            _chkUseFlanking2 = new CheckBox { Text = "Add Flanking Element 2" };

            _lblA1 = new Label();
            _lblA2 = new Label();

            var labelFont = new Font(SystemFonts.Label().Family, 10, FontStyle.Bold);
            var simLayout = new DynamicLayout { DefaultSpacing = new Size(5, 5), Padding = 5 };
            simLayout.AddRow("Computed U-Value (" + UnitConverter.UValueUnit + "):", _numSimUValue);
            simLayout.AddRow("Computed Contact Area (" + UnitConverter.AreaUnit + "):", _numSimArea);
            simLayout.AddRow(new Label { Text = "L3D/L2D (Thermal Coupling Coeff):", Font = labelFont }, _lblL3D);
            simLayout.AddRow(new Label { Text = "(L3D = U-value * Contact Area)", Font = new Font(SystemFonts.Label().Family, 9, FontStyle.None), TextColor = Colors.DimGray });
            var simGroup = new GroupBox { Text = "Simulation Results", Content = simLayout, Padding = 5 };

            var flankLayout = new DynamicLayout { DefaultSpacing = new Size(5, 5) };
            flankLayout.AddRow("Calculation Mode:", new StackLayout { Orientation = Orientation.Horizontal, Spacing = 10, Items = { _rbPsi, _rbChi } });
            flankLayout.AddRow(null);
            flankLayout.AddRow(new Label { Text = "Extruded Length L (" + UnitConverter.LongLengthUnit + "):" }, _numLength);
            flankLayout.AddRow(null);
            flankLayout.AddRow(new Label { Text = "Flanking Element 1", Font = labelFont });
            flankLayout.AddRow("Clear Field U-Value (" + UnitConverter.UValueUnit + "):", _numU1);
            flankLayout.AddRow(_lblA1, _numA1);
            flankLayout.AddRow(null);
            _chkUseFlanking2.Font = labelFont;
            flankLayout.AddRow(_chkUseFlanking2);
            flankLayout.AddRow("Clear Field U-Value (" + UnitConverter.UValueUnit + "):", _numU2);
            flankLayout.AddRow(_lblA2, _numA2);

            _lblResult = new Label
            {
                Font = new Font(SystemFonts.Label().Family, 24, FontStyle.Bold),
                TextColor = Colors.DodgerBlue,
                TextAlignment = TextAlignment.Center
            };

            _diagram = new Drawable { Height = 180 };
            _diagram.Paint += OnPaintDiagram;

            var resultLayout = new DynamicLayout();
            resultLayout.AddCentered(_lblResult);

            var layout = new DynamicLayout { DefaultSpacing = new Size(10, 10) };
            layout.Add(simGroup);
            layout.Add(flankLayout);
            layout.AddRow(new Label { Text = "Measurement Diagram:", Font = labelFont });
            layout.Add(_diagram);
            layout.Add(resultLayout);
            layout.AddRow(null);

            Content = layout;

            // Handlers are attached only after every control exists and is seeded, so the initial
            // Value assignments above cannot call Calculate early; UpdateUI below performs the
            // first calculation.
            _numSimUValue.ValueChanged += (s, e) => Calculate();
            _numSimArea.ValueChanged += (s, e) => Calculate();
            _numLength.ValueChanged += (s, e) => Calculate();
            _numU1.ValueChanged += (s, e) => Calculate();
            _numA1.ValueChanged += (s, e) => Calculate();
            _numU2.ValueChanged += (s, e) => Calculate();
            _numA2.ValueChanged += (s, e) => Calculate();
            _chkUseFlanking2.CheckedChanged += (s, e) =>
            {
                // Checked is a nullable bool, so an indeterminate state counts as unchecked.
                _numU2.Enabled = _chkUseFlanking2.Checked ?? false;
                _numA2.Enabled = _chkUseFlanking2.Checked ?? false;
                Calculate();
            };

            UpdateUI();
        }

        private void UpdateUI()
        {
            // The extruded length only enters the Ψ formula, so it is locked in χ mode.
            _numLength.Enabled = _rbPsi.Checked == true;

            // The A1/A2 steppers are shared between modes and hold lengths for Ψ but areas for χ;
            // Calculate picks the matching converter for them using the same radio test.
            if (_rbPsi.Checked == true) // Psi linear
            {
                _lblA1.Text = "Length L1 (" + UnitConverter.LongLengthUnit + "):";
                _lblA2.Text = "Length L2 (" + UnitConverter.LongLengthUnit + "):";
            }
            else // Chi point
            {
                _lblA1.Text = "Area A1 (" + UnitConverter.AreaUnit + "):";
                _lblA2.Text = "Area A2 (" + UnitConverter.AreaUnit + "):";
            }
            _diagram.Invalidate();
            Calculate();
        }

        private void Calculate()
        {
            // If user has not modified the seeded values, use seeded SI directly → no round-trip drift.
            double simU = _numSimUValue.Value == _shownSimU ? _siSimU : UnitConverter.FromUValueUI(_numSimUValue.Value);
            double simA = _numSimArea.Value == _shownSimArea ? _siSimArea : UnitConverter.FromAreaUI(_numSimArea.Value);
            double u1 = UnitConverter.FromUValueUI(_numU1.Value);
            double u2 = UnitConverter.FromUValueUI(_numU2.Value);
            // c1 and c2 are L1/L2 in metres-equivalent SI for Ψ, or A1/A2 in SI area for χ.
            double c1 = _rbPsi.Checked == true ? UnitConverter.FromLongLengthUI(_numA1.Value) : UnitConverter.FromAreaUI(_numA1.Value);
            double c2 = _rbPsi.Checked == true ? UnitConverter.FromLongLengthUI(_numA2.Value) : UnitConverter.FromAreaUI(_numA2.Value);

            // L3D in SI. Example: U = 0.5 and A = 4 give L3D = 2.0.
            _l3d = simU * simA;
            _lblL3D.Text = $"{UnitConverter.ToChiUI(_l3d):F4} {UnitConverter.ChiUnit}";

            double psiOrChi = 0;
            // Element 2 adds U2·c2 only when its box is checked. Otherwise its steppers' values
            // are ignored even if non-zero.
            double subFlank = _chkUseFlanking2.Checked == true ? (u2 * c2) : 0;

            if (_rbPsi.Checked == true)
            {
                double length = UnitConverter.FromLongLengthUI(_numLength.Value);
                // If the converted length is not positive, psiOrChi stays 0 and the label shows a
                // zero result.
                if (length > 0)
                {
                    // Ψ = L3D/L − U1·L1 − U2·L2. Example: L3D = 2.0 and L = 2 give 1.0. With U1 =
                    // 0.3, L1 = 1.5 and no element 2, Ψ = 1.0 − 0.45 = 0.55.
                    psiOrChi = (_l3d / length) - (u1 * c1) - subFlank;
                }
            }
            else
            {
                // χ = L3D − U1·A1 − U2·A2, with no division by length. Example: L3D = 2.0, U1 =
                // 0.3, A1 = 4 and no element 2 give χ = 2.0 − 1.2 = 0.8.
                psiOrChi = _l3d - (u1 * c1) - subFlank;
            }

            // The SI result is converted back to UI units and formatted to four decimals, with the
            // symbol and unit chosen by the same radio test.
            double resultUI = _rbPsi.Checked == true ? UnitConverter.ToPsiUI(psiOrChi) : UnitConverter.ToChiUI(psiOrChi);
            string unit = _rbPsi.Checked == true ? UnitConverter.PsiUnit : UnitConverter.ChiUnit;
            string symbol = _rbPsi.Checked == true ? "Ψ" : "χ";
            _lblResult.Text = $"{symbol} = {resultUI:F4} {unit}";
        }

        private void OnPaintDiagram(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            // The background and border are redrawn on every paint. The border uses Width − 1 and
            // Height − 1 so its right and bottom edges stay inside the control.
            g.FillRectangle(Colors.White, 0, 0, _diagram.Width, _diagram.Height);
            g.DrawRectangle(Colors.Gray, 0, 0, _diagram.Width - 1, _diagram.Height - 1);

            var font = new Font(SystemFonts.Label().Family, 10, FontStyle.None);
            var textBrush = new SolidBrush(Colors.Black);

            if (_rbPsi.Checked == true)
            {
                // Draw Psi (L) diagram
                int cx = 350;
                // All diagram coordinates are absolute pixels and do not scale with the control's
                // width. cx = 350 places the right-hand column.
                g.DrawText(font, textBrush, 10, 10, "Linear Bridge (e.g. Corner)");
                g.DrawText(new Font(SystemFonts.Label().Family, 9, FontStyle.None), new SolidBrush(Colors.DimGray), 10, 25, "Input lengths (L1, L2) correspond to cross-section perimeter lengths");
                
                // Draw depth Length (L) on the right
                g.DrawText(font, textBrush, cx, 10, "Extruded Length (L):");
                g.DrawText(new Font(SystemFonts.Label().Family, 9, FontStyle.None), new SolidBrush(Colors.DimGray), cx, 25, "Bridge depth in 3D model");

                // Flanking wall
                int wx = 60, wy = 85;
                // An L-shaped corner section: a 100×20 horizontal leg at (60, 85) and a 20×60
                // vertical leg hanging from its right end.
                g.FillRectangle(Colors.Gray, wx, wy, 100, 20);
                g.FillRectangle(Colors.Gray, wx + 80, wy + 20, 20, 60);
                // Dimensions
                g.DrawLine(new Pen(Colors.Red, 1f) { DashStyle = DashStyles.Dash }, wx, wy - 10, wx + 110, wy - 10);
                // Red dashed lines trace the outside of the corner, 10 px beyond each leg, to mark
                // the external lengths.
                g.DrawLine(new Pen(Colors.Red, 1f) { DashStyle = DashStyles.Dash }, wx + 110, wy - 10, wx + 110, wy + 80);
                g.DrawText(font, new SolidBrush(Colors.Red), wx + 30, wy - 25, "External L1");
                g.DrawText(font, new SolidBrush(Colors.Red), wx + 115, wy + 30, "External L2");

                // Blue dashed lines run through the inner side of the corner to mark the internal
                // lengths.
                g.DrawLine(new Pen(Colors.Blue, 1f) { DashStyle = DashStyles.Dash }, wx, wy + 30, wx + 70, wy + 30);
                g.DrawLine(new Pen(Colors.Blue, 1f) { DashStyle = DashStyles.Dash }, wx + 70, wy + 30, wx + 70, wy + 80);
                g.DrawText(font, new SolidBrush(Colors.Blue), wx + 10, wy + 35, "Internal L1");
                g.DrawText(font, new SolidBrush(Colors.Blue), wx + 10, wy + 55, "Internal L2");

                // Linear slab on the right
                int bx = cx + 20, by = wy + 30;
                // The top face is a parallelogram shifted (30, −20) from the front edge, giving a
                // simple oblique 3D look. bslab2 below is the matching side face.
                var bslab = new PointF[] { new PointF(bx, by), new PointF(bx + 30, by - 20), new PointF(bx + 80, by - 20), new PointF(bx + 50, by) };
                g.FillPolygon(Colors.Silver, bslab);
                g.DrawPolygon(new Pen(Colors.Gray, 1f), bslab);

                var bslab2 = new PointF[] { new PointF(bx + 50, by), new PointF(bx + 80, by - 20), new PointF(bx + 80, by + 30), new PointF(bx + 50, by + 50) };
                g.FillPolygon(Colors.Gray, bslab2);
                g.DrawPolygon(new Pen(Colors.DimGray, 1f), bslab2);

                // The front cross-section is drawn after both faces, so it sits on top of them.
                g.FillRectangle(Colors.Silver, bx, by, 50, 10);
                g.FillRectangle(Colors.Silver, bx + 40, by + 10, 10, 40);
                g.DrawRectangle(Colors.Gray, bx, by, 50, 10);
                g.DrawRectangle(Colors.Gray, bx + 40, by + 10, 10, 40);

                // Dimensions L
                g.DrawLine(new Pen(Colors.Black, 2f), bx - 5, by - 5, bx + 25, by - 25);
                // The black line follows the oblique depth direction, so "L" marks the extruded
                // length, not a cross-section length.
                g.DrawText(font, new SolidBrush(Colors.Black), bx, by - 35, "L");
            }
            else
            {
                // Draw Chi (Point) diagram - W x H Cross-section
                g.DrawText(font, textBrush, 10, 10, "Point Bridge (e.g. Fastener)");
                g.DrawText(new Font(SystemFonts.Label().Family, 9, FontStyle.None), new SolidBrush(Colors.DimGray), 10, 25, "Input area A1 corresponds to the bounding box surface area (W x H)");

                int cx = 200, cy = 75;
                // The point bridge is an 80×80 square at (200, 75). The 10 px red dot at offset 35
                // has its centre at 40, the middle of the square.
                g.FillRectangle(Colors.Gray, cx, cy, 80, 80);
                g.FillEllipse(Colors.Red, cx + 35, cy + 35, 10, 10); // Fastener head

                // Dim W & H
                g.DrawLine(new Pen(Colors.Black, 1f), cx, cy - 10, cx + 80, cy - 10);
                // The W dimension runs 10 px above the square and the H dimension 10 px to its
                // left, each with its letter near the midpoint.
                g.DrawText(font, textBrush, cx + 30, cy - 25, "W");

                g.DrawLine(new Pen(Colors.Black, 1f), cx - 10, cy, cx - 10, cy + 80);
                g.DrawText(font, textBrush, cx - 25, cy + 35, "H");
            }
        }
    }
}
