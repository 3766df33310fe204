/*
 * Collects one material's properties and returns it as the dialog Result, or null on Cancel.
 * Conductivity, density and specific heat are held in SI units, while the steppers show them in
 * the unit system chosen in UnitSettings, converted through UnitConverter. The constructor fixes
 * the order: it stores the SI values (defaults or the edited material's), InitControls converts
 * them into the steppers and snapshots what is shown, the remaining fields are loaded, and
 * InitLayout builds the form. On confirm, CreateMaterial compares each stepper with its snapshot
 * to decide whether to keep the exact SI value or convert the shown number back.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using KoalaSolver;

namespace Koala
{
    public class AddMaterialDialog : Dialog<Material?>
    {
        // Controls
        private TextBox _txtName;
        /// <summary>
        /// The three physical steppers hold display units, not SI. Mu is unitless and is used as
        /// entered.
        /// </summary>
        private NumericStepper _numCond;
        private NumericStepper _numDens;
        private NumericStepper _numHeat;
        private NumericStepper _numMu;
        private ColorPicker _colorPicker;
        private EnumDropDown<HatchStyle> _cmbHatch;

        // Store the actual SI values from the input material
        // We only use values from here if the user HASN'T changed the input
        private double _siCond;
        private double _siDens;
        private double _siHeat;

        // Store the "Shown" values so we can detect if user changed them
        private double _shownCond;
        /// <summary>
        /// Each snapshot is the stepper value read back right after it was set, so it matches
        /// exactly what the control held before any user edit.
        /// </summary>
        private double _shownDens;
        private double _shownHeat;

        public AddMaterialDialog(Material? existingMaterial = null)
        {
            // SI defaults for a new material. Editing overwrites them before InitControls converts
            // them.
            _siCond = 0.1;
            _siDens = 1000.0;
            _siHeat = 1000.0;

            Title = existingMaterial == null ? "Add New Material" : "Edit Material";
            MinimumSize = new Size(300, 300);
            ClientSize = new Size(400, 450);
            Resizable = true;

            // Material is a nullable struct, hence the .Value access.
            if (existingMaterial != null)
            {
                // Capture raw SI data to preserve precision on save
                _siCond = existingMaterial.Value.Conductivity;
                _siDens = existingMaterial.Value.Density;
                _siHeat = existingMaterial.Value.SpecificHeat;
            }

            // InitControls must run after the SI fields are set because it converts them into
            // stepper values. It must also run before the loading block below, which writes into
            // the controls it creates.
            InitControls();

            // Load UI from Material
            if (existingMaterial != null)
            {
                var mat = existingMaterial.Value;
                _txtName.Text = mat.Name;
                _numMu.Value = mat.Mu;

                // A colour string that fails to parse leaves the gray default from InitControls.
                if (Color.TryParse(mat.Color, out var c)) _colorPicker.Value = c;
                _cmbHatch.SelectedValue = mat.HatchStyle;
            }

            // The editing flag only changes the confirm button's caption.
            InitLayout(existingMaterial != null);
        }

        private void InitControls()
        {
            // 1. Get Bounds
            double minCondSI = 0.001;
            double maxCondSI = 1000.0;
            double minHeatSI = 1.0;
            double maxHeatSI = 5000.0;
            double minDensSI = 1.0;
            double maxDensSI = 25000.0;

            // 2. Init Widgets with UI Bounds
            bool imperialUnits = UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial;

            _txtName = new TextBox { PlaceholderText = "Material Name" };

            _numCond = new NumericStepper
            {
                MinValue = UnitConverter.ToConductivityUI(minCondSI),
                MaxValue = UnitConverter.ToConductivityUI(maxCondSI),
                DecimalPlaces = 3,
                Increment = imperialUnits ? 0.05 : 0.01
            };

            _numDens = new NumericStepper
            {
                MinValue = UnitConverter.ToDensityUI(minDensSI),
                MaxValue = UnitConverter.ToDensityUI(maxDensSI),
                DecimalPlaces = imperialUnits ? 2 : 0,
                Increment = imperialUnits ? 1 : 10
            };

            _numHeat = new NumericStepper
            {
                MinValue = UnitConverter.ToSpecificHeatUI(minHeatSI),
                MaxValue = UnitConverter.ToSpecificHeatUI(maxHeatSI),
                DecimalPlaces = imperialUnits ? 4 : 0,
                Increment = imperialUnits ? 0.01 : 10.0
            };
            _numMu = new NumericStepper
            {
                MinValue = 1.0,
                MaxValue = 1000000.0,
                DecimalPlaces = 0,
                Increment = 1.0,
                Value = 1.0
            };

            // 3. SET VALUES (Raw Conversion)
            _numCond.Value = UnitConverter.ToConductivityUI(_siCond);
            _numDens.Value = UnitConverter.ToDensityUI(_siDens);
            _numHeat.Value = UnitConverter.ToSpecificHeatUI(_siHeat);

            // Snapshot these values so CreateMaterial can compare them later
            _shownCond = _numCond.Value;
            _shownDens = _numDens.Value;
            _shownHeat = _numHeat.Value;

            // New-material defaults. The constructor replaces them when editing.
            _colorPicker = new ColorPicker { Value = Colors.Gray };
            _cmbHatch = new EnumDropDown<HatchStyle>();
            _cmbHatch.SelectedValue = HatchStyle.Solid;
        }

        private void InitLayout(bool isEditing) 
        {
            var layout = new DynamicLayout { Padding = 10, Spacing = new Size(5, 5) };

            layout.AddRow(new Label { Text = "Name:", VerticalAlignment = VerticalAlignment.Center }, _txtName);

            layout.AddRow(new Label { Text = $"Conductivity ({UnitConverter.ConductivityUnit}):", VerticalAlignment = VerticalAlignment.Center }, _numCond);
            layout.AddRow(new Label { Text = $"Density ({UnitConverter.DensityUnit}):", VerticalAlignment = VerticalAlignment.Center }, _numDens);
            layout.AddRow(new Label { Text = $"Specific Heat ({UnitConverter.SpecificHeatUnit}):", VerticalAlignment = VerticalAlignment.Center }, _numHeat);
            layout.AddRow(new Label { Text = "Vapor Diffusion Resistance (μ):", VerticalAlignment = VerticalAlignment.Center }, _numMu);
            layout.AddRow(new Label { Text = "Color:", VerticalAlignment = VerticalAlignment.Center }, _colorPicker);
            layout.AddRow(new Label { Text = "Hatch Style:", VerticalAlignment = VerticalAlignment.Center }, _cmbHatch);

            // Adding null inserts an empty stretching row, which pushes the buttons to the bottom.
            layout.Add(null);

            var btnOk = new Button { Text = isEditing ? "Update Material" : "Add Material" };
            // Result is set before Close so that the caller receives the built material.
            btnOk.Click += (s, e) => { Result = CreateMaterial(); Close(); };

            var btnCancel = new Button { Text = "Cancel" };
            btnCancel.Click += (s, e) => { Result = null; Close(); };

            var btnStack = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Items = { btnOk, btnCancel }
            };
            layout.Add(btnStack);

            Content = layout;
        }

        private Material CreateMaterial()
        {
            // The key is "custom_" plus the first 8 characters of a new GUID. It is generated on
            // every confirm, so an edited material also gets a new key.
            string key = "custom_" + Guid.NewGuid().ToString().Substring(0, 8);

            // Logic: If the number in the box matches what we set it to initially,
            // assume the user didn't touch it, and use the EXACT original SI value.
            // This prevents rounding errors (e.g. 0.5 -> 0.48) from corrupting data.

            double siCond = _numCond.Value == _shownCond ? _siCond : UnitConverter.FromConductivityUI(_numCond.Value);
            double siDens = _numDens.Value == _shownDens ? _siDens : UnitConverter.FromDensityUI(_numDens.Value);
            double siHeat = _numHeat.Value == _shownHeat ? _siHeat : UnitConverter.FromSpecificHeatUI(_numHeat.Value);

            return new Material(
                _txtName.Text,
                siCond,
                siDens,
                siHeat,
                _colorPicker.Value.ToHex(true),
                key,
                _cmbHatch.SelectedValue,
                 _numMu.Value
            );
        }
    }
}
