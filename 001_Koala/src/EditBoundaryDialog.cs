/*
 * Lets the user create a boundary condition or edit one that is passed in. The constructor starts
 * from defaults, overwrites them with any existing values, builds the input controls and the
 * layout, and wires OK and Cancel. OK checks the name, turns the shown values back into stored
 * units and publishes a new BoundaryCondition through ResultBoundary with Result set to Ok. The
 * passed-in condition is only read, never changed.
 */
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;

namespace Koala
{
    public class EditBoundaryDialog : Dialog<DialogResult>
    {
        private TextBox _name;
        private TextArea _description;
        private NumericStepper _temperature;
        private NumericStepper _resistance;
        private NumericStepper _rh;
        private ColorPicker _color;
        private DropDown _zone;

        /// <summary>
        /// Assigned only when OK passes validation; after Cancel it stays null, so callers should
        /// check the dialog result before reading it.
        /// </summary>
        public BoundaryCondition ResultBoundary { get; private set; }

        public EditBoundaryDialog(BoundaryCondition existing = null)
        {
            Title = existing == null ? "New Boundary Condition" : "Edit Boundary Condition";
            MinimumSize = new Size(400, 500);
            ClientSize = new Size(400, 550);

            // Defaults for a new condition, in stored units; each one is replaced when an existing
            // condition is passed.
            string bName = "New Boundary";
            string bDesc = "";
            double bTemp = 20.0;
            double bRes = 0.13;
            double bRH = 50.0;
            Color bCol = Colors.Orange;
            BoundaryZone bZone = BoundaryZone.Interior;

            if (existing != null)
            {
                bName = existing.Name;
                bDesc = existing.Description;
                bTemp = existing.Temperature;
                bRes = existing.SurfaceResistance;
                bRH = existing.RelativeHumidity;
                bZone = existing.Zone;
                // A stored colour string that fails to parse is ignored, and the orange default is
                // kept.
                try { bCol = Color.Parse(existing.Color); }
                catch { }
            }

            _name = new TextBox { Text = bName };
            _description = new TextArea { Text = bDesc, Height = 60 };

            _temperature = new NumericStepper { MinValue = -100, MaxValue = 10000, Increment = 0.5, DecimalPlaces = 1, Value = UnitConverter.ToTemperatureUI(bTemp) };
            _resistance = new NumericStepper { MinValue = 0, MaxValue = 1000, Increment = 0.01, DecimalPlaces = 3, Value = UnitConverter.ToRValueUI(bRes) };
            // These are the values read back from the steppers after assignment, in display units.
            // OK compares against them, so an untouched field returns its original stored value
            // exactly rather than one converted to display units and back.
            double shownTemp = _temperature.Value;
            double shownRes = _resistance.Value;
            _rh = new NumericStepper { MinValue = 0, MaxValue = 100, Increment = 5, DecimalPlaces = 0, Value = bRH };
            
            _color = new ColorPicker { Value = bCol };
            _zone = new DropDown();
            _zone.Items.Add("Interior");
            _zone.Items.Add("Exterior");
            // Index 0 means Interior and index 1 means Exterior, and OK maps back with the same
            // order, so reordering the items would swap zones.
            _zone.SelectedIndex = (bZone == BoundaryZone.Exterior) ? 1 : 0;

            DynamicLayout layout = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(5, 5)
            };

            layout.AddRow(new Label { Text = "Name:", VerticalAlignment = VerticalAlignment.Center }, _name);
            layout.AddRow(new Label { Text = "Zone:", VerticalAlignment = VerticalAlignment.Center }, _zone);
            layout.AddRow(new Label { Text = "Description:", VerticalAlignment = VerticalAlignment.Top }, _description);
            layout.Add(null);
            
            layout.AddRow(new Label { Text = $"Temperature ({UnitConverter.TemperatureUnit}):", VerticalAlignment = VerticalAlignment.Center }, _temperature);
            layout.AddRow(new Label { Text = "Relative Humidity (%):", VerticalAlignment = VerticalAlignment.Center }, _rh);
            layout.AddRow(new Label { Text = $"Surface Resistance ({UnitConverter.RValueUnit}):", VerticalAlignment = VerticalAlignment.Center }, _resistance);
            layout.AddRow(new Label { Text = "Color:", VerticalAlignment = VerticalAlignment.Center }, _color);
            layout.Add(null);

            var okBtn = new Button { Text = "OK" };
            okBtn.Click += (s, e) =>
            {
                // A name that is empty or only whitespace is rejected; the dialog stays open and
                // ResultBoundary is not set.
                if (string.IsNullOrWhiteSpace(_name.Text))
                {
                    MessageBox.Show("Name cannot be empty.", MessageBoxType.Information);
                    return;
                }
                // For example, a stored 20.0 that is left unedited comes back as 20.0, while an
                // edited value goes through FromTemperatureUI.
                double tempC = _temperature.Value == shownTemp ? bTemp : UnitConverter.FromTemperatureUI(_temperature.Value);
                double resSI = _resistance.Value == shownRes ? bRes : UnitConverter.FromRValueUI(_resistance.Value);
                // Relative humidity is a percentage in both the stored and the displayed form, so
                // it needs no conversion.
                double rhVal = _rh.Value;
                // The colour is saved as hex without the alpha channel.
                string colHex = _color.Value.ToHex(false);
                
                ResultBoundary = new BoundaryCondition(_name.Text, tempC, resSI, rhVal, colHex)
                {
                    Zone = _zone.SelectedIndex == 1 ? BoundaryZone.Exterior : BoundaryZone.Interior,
                    Description = _description.Text
                };
                Result = DialogResult.Ok;
                Close();
            };

            var cancelBtn = new Button { Text = "Cancel" };
            cancelBtn.Click += (s, e) => { Result = DialogResult.Cancel; Close(); };

            // The leading null cell takes up the spare width, so OK and Cancel sit together on the
            // right.
            layout.AddRow(null, okBtn, cancelBtn);
            Content = layout;
        }
    }
}
