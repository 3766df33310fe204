/*
 * Edits a LegendConfiguration in place through a dialog of steppers, check boxes and a colour-ramp
 * drop-down covering legend appearance, rulers and per-quantity min/max range overrides.
 * InitControls builds every control from the current settings and hooks each change to
 * NotifyChanged. NotifyChanged copies all control values back into the same settings object
 * through ApplySettings and then raises the optional callback, so the caller can redraw while the
 * dialog is still open. Temperature and heat-flux overrides are stored in SI but shown in display
 * units, and a snapshot taken at start lets untouched values go back unconverted. Apply writes
 * once more and closes with true; Cancel closes with false.
 */
using Eto.Forms;
using Eto.Drawing;
using KoalaSolver;
using Koala;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KOALAUI
{
    public class LegendSettingsDialog : Dialog<bool>
    {
        /// <summary>
        /// The caller's configuration object, written directly on every control change, so edits
        /// made while the dialog is open are already in it whichever button closes the dialog.
        /// </summary>
        private LegendConfiguration _settings;
        private double _docScale;
        private string _unitName;
        /// <summary>
        /// Optional callback, invoked after each live write in NotifyChanged; it is skipped while
        /// RefreshControls runs.
        /// </summary>
        private Action _onChanged;
        /// <summary>
        /// Passed to ResetToDefaults; the constructor replaces zero or negative values with 800.
        /// </summary>
        private float _renderScale = 800f;
        /// <summary>
        /// True only while RefreshControls assigns stepper values, so the ValueChanged events those
        /// assignments raise return early from NotifyChanged.
        /// </summary>
        private bool _refreshing;

        // Controls
        private NumericStepper _marginStepper;
        private NumericStepper _textSizeStepper;
        private NumericStepper _barWidthStepper;
        private NumericStepper _barHeightStepper;
        private NumericStepper _spacingStepper;
        private NumericStepper _tickSizeStepper;
        private NumericStepper _tickCountStepper;
        private DropDown _cmapDropDown;
        private CheckBox _chkShowCondensation;
        private CheckBox _chkShowIsocontours;
        private CheckBox _chkShowRulers;
        private NumericStepper _rulerTextStepper;
        private NumericStepper _rulerTickStepper;
        private NumericStepper _rulerOffsetStepper;


        // Overrides - Thermal
        private CheckBox _chkThermalMin, _chkThermalMax;
        private NumericStepper _thermalMinStepper, _thermalMaxStepper;

        // Overrides - Flux
        private CheckBox _chkFluxMin, _chkFluxMax;
        private NumericStepper _fluxMinStepper, _fluxMaxStepper;

        // Overrides - Humidity
        private CheckBox _chkRhMin, _chkRhMax;
        private NumericStepper _rhMinStepper, _rhMaxStepper;

        // State tracking for override conversion (is-it-clicked semantics)
        private (double? thermalMin, double? thermalMax, double? fluxMin, double? fluxMax) _origOverrides;
        /// <summary>
        /// Stepper values in display units as first shown; a stepper still equal to its entry here
        /// counts as untouched.
        /// </summary>
        private (double thermalMin, double thermalMax, double fluxMin, double fluxMax) _shownOverrides;

        /// <summary>
        /// Builds all controls before the buttons and layout, because both reference the control
        /// fields directly.
        /// </summary>
        public LegendSettingsDialog(LegendConfiguration settings, double docScale, string unitName, VisualizationType initialMode = VisualizationType.Thermal, Action onChanged = null, float renderScale = 800f)
        {
            _settings = settings;
            _docScale = docScale;
            _unitName = unitName;
            _onChanged = onChanged;
            // Keeps a usable scale for Reset to Defaults; for example, 0 or -5 becomes 800.
            _renderScale = renderScale > 0 ? renderScale : 800f;

            Title = "Legend & Ruler Settings";
            Resizable = false;
            Padding = 10;

            // Must run before the layout below, which places the control fields and would
            // otherwise add nulls.
            InitControls();

            // Wire Buttons
            var btnApply = new Button { Text = "Apply" };
            // Writes once more before closing with true, so the settings hold the final control
            // values even if no change event fired.
            btnApply.Click += (s, e) => { ApplySettings(); Close(true); };

            var btnCancel = new Button { Text = "Cancel" };
            // Writes nothing and restores nothing; values already pushed through NotifyChanged
            // stay in _settings.
            btnCancel.Click += (s, e) => Close(false);

            var btnReset = new Button { Text = "Reset to Defaults" };
            // Only the appearance and ruler steppers are refreshed, with no write-back while they
            // are; NotifyChanged then writes the colour ramp, checkboxes and overrides back from
            // their current controls.
            btnReset.Click += (s, e) => {
                _settings.ResetToDefaults(_renderScale);
                RefreshControls();
                NotifyChanged();
            };

            // Enter activates Apply and Escape activates Cancel.
            DefaultButton = btnApply;
            AbortButton = btnCancel;

            // Layout
            var appearanceLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(new Label { Text = "Margin:" }, _marginStepper),
                    new TableRow(new Label { Text = "Width / Height:" }, new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 5,
                        Items = { _barWidthStepper, _barHeightStepper }
                    }),
                    new TableRow(new Label { Text = "Text Size:" }, _textSizeStepper),
                    new TableRow(new Label { Text = "Spacing:" }, _spacingStepper),
                    new TableRow(new Label { Text = "Tick Size:" }, _tickSizeStepper),
                    new TableRow(new Label { Text = "Tick Count:" }, _tickCountStepper),
                    new TableRow(new Label { Text = "Color Ramp:" }, _cmapDropDown),
                    new TableRow(_chkShowIsocontours, null)
                }
            };
            var appearanceGroup = new GroupBox { Text = "Appearance", Content = appearanceLayout };

            // Overrides
            var thermalGroup = CreateOverrideGroup("Thermal [" + UnitConverter.TemperatureUnit + "]", _chkThermalMin, _thermalMinStepper, _chkThermalMax, _thermalMaxStepper);
            var fluxGroup = CreateOverrideGroup("Heat Flux [" + UnitConverter.HeatFluxUnit + "]", _chkFluxMin, _fluxMinStepper, _chkFluxMax, _fluxMaxStepper);
            // The humidity group then gets an extra row for the condensation check box. That cast
            // chain relies on CreateOverrideGroup putting its TableLayout as the first item of a
            // StackLayout used as the GroupBox content; any change to that nesting makes the cast
            // fail at run time.
            var humidityGroup = CreateOverrideGroup("Relative Humidity [%]", _chkRhMin, _rhMinStepper, _chkRhMax, _rhMaxStepper);
            ((TableLayout)((StackLayout)humidityGroup.Content).Items[0].Control).Rows.Add(new TableRow(_chkShowCondensation, null));

            var rulerLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(_chkShowRulers, null),
                    new TableRow(new Label { Text = "Text:" }, _rulerTextStepper),
                    new TableRow(new Label { Text = "Tick:" }, _rulerTickStepper),
                    new TableRow(new Label { Text = "Offset:" }, _rulerOffsetStepper)
                }
            };
            var rulerGroup = new GroupBox { Text = "Rulers", Content = rulerLayout };

            var leftColumn = new StackLayout
            {
                Spacing = 10,
                Items = { appearanceGroup, rulerGroup }
            };

            var rightColumn = new StackLayout
            {
                Spacing = 10,
                Items = { thermalGroup, fluxGroup, humidityGroup },
                Padding = 0
            };

            // The empty ScaleHeight row takes any spare height so the button row stays at the
            // bottom, and the empty cell in the button row sits between Reset and the Apply and
            // Cancel pair.
            var mainLayout = new TableLayout
            {
                Padding = 10,
                Spacing = new Size(10, 10),
                Rows =
                {
                    new TableRow(leftColumn, rightColumn),
                    new TableRow { ScaleHeight = true },
                    new TableRow(new TableCell(new TableLayout
                    {
                        Rows = { new TableRow(btnReset, null, btnApply, btnCancel) },
                        Spacing = new Size(5, 5)
                    }))
                }
            };

            Content = mainLayout;
        }

        /// <summary>
        /// Wraps two check-box/stepper rows in a padded StackLayout inside a titled GroupBox; the
        /// constructor depends on this exact nesting when it appends the condensation row to the
        /// humidity group.
        /// </summary>
        private GroupBox CreateOverrideGroup(string title, CheckBox chkMin, NumericStepper stepMin, CheckBox chkMax, NumericStepper stepMax)
        {
            var rows = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows = {
                    new TableRow(chkMin, stepMin),
                    new TableRow(chkMax, stepMax)
                }
            };
            
            var stack = new StackLayout { 
                Items = { rows }, 
                Padding = 5 
            };

            return new GroupBox
            {
                Text = title,
                Content = stack
            };
        }

        /// <summary>
        /// Creates every control from _settings and hooks its change event to NotifyChanged.
        /// Appearance and ruler steppers accept 0 to 1 with three decimals. Thermal limits are -100
        /// to 5000 and flux limits 0 to 10000 in SI, converted to display units and shown with one
        /// decimal. Order matters at the end: the thermal and flux steppers must exist before
        /// _shownOverrides reads them.
        /// </summary>
        private void InitControls()
        {
            // Appearance
            _marginStepper = new NumericStepper { Width = 70, DecimalPlaces = 3, MinValue = 0.0, MaxValue = 1.0, Increment = 0.005 };
            // The value is assigned before the handler is attached, so filling the stepper does
            // not trigger NotifyChanged; the same order holds for every control here.
            _marginStepper.Value = _settings.Margin;
            _marginStepper.ValueChanged += (s, e) => NotifyChanged();

            _barWidthStepper = new NumericStepper { Width = 70, DecimalPlaces = 3, MinValue = 0.0, MaxValue = 1.0, Increment = 0.005 };
            _barWidthStepper.Value = _settings.BarWidth;
            _barWidthStepper.ValueChanged += (s, e) => NotifyChanged();

            // Steps by 0.05, ten times coarser than the other 0 to 1 steppers.
            _barHeightStepper = new NumericStepper { Width = 70, DecimalPlaces = 3, MinValue = 0.0, MaxValue = 1.0, Increment = 0.05 };
            _barHeightStepper.Value = _settings.BarHeight;
            _barHeightStepper.ValueChanged += (s, e) => NotifyChanged();

            _textSizeStepper = new NumericStepper { Width = 70, DecimalPlaces = 3, MinValue = 0.0, MaxValue = 1.0, Increment = 0.005 };
            _textSizeStepper.Value = _settings.TextSize;
            _textSizeStepper.ValueChanged += (s, e) => NotifyChanged();

            _spacingStepper = new NumericStepper { Width = 70, DecimalPlaces = 3, MinValue = 0.0, MaxValue = 1.0, Increment = 0.005 };
            _spacingStepper.Value = _settings.LabelSpacing;
            _spacingStepper.ValueChanged += (s, e) => NotifyChanged();

            _tickSizeStepper = new NumericStepper { Width = 70, DecimalPlaces = 3, MinValue = 0.0, MaxValue = 1.0, Increment = 0.005 };
            _tickSizeStepper.Value = _settings.TickSize;
            _tickSizeStepper.ValueChanged += (s, e) => NotifyChanged();

            // Whole numbers from 2 to 50; ApplySettings casts the value to int.
            _tickCountStepper = new NumericStepper { MinValue = 2, MaxValue = 50, Increment = 1, Value = _settings.TickCount, Width = 80, DecimalPlaces = 0 };
            _tickCountStepper.ValueChanged += (s, e) => NotifyChanged();

            // ColorMap
            _cmapDropDown = new DropDown();
            // Index 0, "Default", stands for no colour map (null); the remaining items are the
            // Colormap enum names, which ApplySettings parses back.
            _cmapDropDown.Items.Add("Default");
            foreach (var name in Enum.GetNames(typeof(Colormap))) _cmapDropDown.Items.Add(name);
            // A plain string item uses its text as its key, so the enum value's ToString selects
            // its own entry.
            if (_settings.ColorMap.HasValue) _cmapDropDown.SelectedKey = _settings.ColorMap.Value.ToString();
            else _cmapDropDown.SelectedIndex = 0;
            // Attached after the initial selection so that selecting it does not notify.
            _cmapDropDown.SelectedValueChanged += (s, e) => NotifyChanged();

            // Placed in the humidity group by the constructor rather than in the appearance
            // section.
            _chkShowCondensation = new CheckBox { Text = "Show Risk", Checked = _settings.ShowCondensationRisk };
            _chkShowCondensation.CheckedChanged += (s, e) => NotifyChanged();

            // Visualization Features
            _chkShowIsocontours = new CheckBox { Text = "Show Isocontours", Checked = _settings.ShowIsocontours };
            _chkShowIsocontours.CheckedChanged += (s, e) => NotifyChanged();

            _chkShowRulers = new CheckBox { Text = "Show Rulers", Checked = _settings.ShowRulers };
            _chkShowRulers.CheckedChanged += (s, e) => NotifyChanged();

            _rulerTextStepper = new NumericStepper { Width = 70, DecimalPlaces = 3, MinValue = 0.0, MaxValue = 1.0, Increment = 0.005 };
            _rulerTextStepper.Value = _settings.RulerTextSize;
            _rulerTextStepper.ValueChanged += (s, e) => NotifyChanged();

            _rulerTickStepper = new NumericStepper { Width = 70, DecimalPlaces = 3, MinValue = 0.0, MaxValue = 1.0, Increment = 0.005 };
            _rulerTickStepper.Value = _settings.RulerTickSize;
            _rulerTickStepper.ValueChanged += (s, e) => NotifyChanged();

            _rulerOffsetStepper = new NumericStepper { Width = 70, DecimalPlaces = 3, MinValue = 0.0, MaxValue = 1.0, Increment = 0.005 };
            _rulerOffsetStepper.Value = _settings.RulerOffset;
            _rulerOffsetStepper.ValueChanged += (s, e) => NotifyChanged();

            // Overrides
            InitOverrideControls(
                ToUI(_settings.ThermalMin, UnitConverter.ToTemperatureUI),
                ToUI(_settings.ThermalMax, UnitConverter.ToTemperatureUI),
                UnitConverter.ToTemperatureUI(-100.0), UnitConverter.ToTemperatureUI(5000.0), 1.0, 1,
                out _chkThermalMin, out _thermalMinStepper,
                out _chkThermalMax, out _thermalMaxStepper);

            // Flux is always positive
            InitOverrideControls(
                ToUI(_settings.FluxMin, UnitConverter.ToHeatFluxUI),
                ToUI(_settings.FluxMax, UnitConverter.ToHeatFluxUI),
                0.0, UnitConverter.ToHeatFluxUI(10000.0), 1.0, 1,
                out _chkFluxMin, out _fluxMinStepper,
                out _chkFluxMax, out _fluxMaxStepper);

            // Snapshot for override conversion
            _origOverrides  = (_settings.ThermalMin, _settings.ThermalMax,
                               _settings.FluxMin, _settings.FluxMax);
            // Captured after InitOverrideControls, so it holds the display-unit values the
            // steppers actually show. For an unchecked override the stepper keeps its own default
            // and the matching _origOverrides entry is null, so OverrideToSI converts whatever is
            // entered later.
            _shownOverrides = (_thermalMinStepper.Value, _thermalMaxStepper.Value,
                               _fluxMinStepper.Value, _fluxMaxStepper.Value);

            // Humidity is always in Percent
            InitOverrideControls(_settings.RhMin, _settings.RhMax, 0, 100, 1.0, 1, out _chkRhMin, out _rhMinStepper, out _chkRhMax, out _rhMaxStepper);
        }

        /// <summary>
        /// Null stays null, so an absent override reaches InitOverrideControls as an unchecked box
        /// with a disabled stepper.
        /// </summary>
        private static double? ToUI(double? siValue, Func<double, double> toUI)
        {
            return siValue.HasValue ? toUI(siValue.Value) : (double?)null;
        }

        // Returns SI value to store, or null if the checkbox is off.
        private static double? OverrideToSI(CheckBox chk, NumericStepper stepper, double shown, double? original, Func<double,double> fromUI)
        {
            // Unchecked or indeterminate means no override, whatever value the stepper holds.
            if (!chk.Checked.GetValueOrDefault()) return null;
            // Unchanged → keep original SI exactly.
            if (original.HasValue && stepper.Value == shown) return original;
            // Reached when the stepper was moved or there was no SI original to keep. For example,
            // an override shown as 20.0 and left alone returns its stored SI value unchanged;
            // after changing it to 21.0 it returns FromTemperatureUI(21.0).
            return fromUI(stepper.Value);
        }

        private void UpdateStepperLimit(NumericStepper stepper, CheckBox chkRelative, double settingValue, double defaultRel, double maxRel, double maxAbs)
        {
            if (chkRelative.Checked == true)
            {
                // Relative Mode
                stepper.MinValue = 0.001; // Small epsilon
                stepper.MaxValue = 1.0;
                stepper.Increment = 0.005;

                if (stepper.Value > 1.0) stepper.Value = defaultRel; // Safety

                if (stepper.Value == 0) stepper.Value = defaultRel;

                if (settingValue <= 1.0) stepper.Value = settingValue;
                else stepper.Value = defaultRel;
            }
            else
            {
                // Absolute Mode
                double maxInc = 0.1 * _docScale;
                if (_docScale > 100) maxInc = 10.0; // Foot case

                stepper.MinValue = 0.0;
                stepper.MaxValue = maxAbs * _docScale;
                stepper.Increment = maxInc / 20.0;

                if (settingValue > 1.0) stepper.Value = settingValue * _docScale;
                else stepper.Value = (defaultRel * 0.2) * _docScale;
            }
        }

        /// <summary>
        /// Builds a min/max pair that shares one range, increment and decimal count. Each stepper
        /// is enabled, and its value filled, only when a current value exists. Toggling a check box
        /// enables or disables its stepper before notifying.
        /// </summary>
        private void InitOverrideControls(double? currentMin, double? currentMax, double minLim, double maxLim, double inc, int dec, out CheckBox chkMin, out NumericStepper stepMin, out CheckBox chkMax, out NumericStepper stepMax)
        {
            chkMin = new CheckBox { Text = "Min:", Checked = currentMin.HasValue };
            stepMin = new NumericStepper { MinValue = minLim, MaxValue = maxLim, Increment = inc, DecimalPlaces = dec, Width = 80, Enabled = currentMin.HasValue };
            if (currentMin.HasValue) stepMin.Value = currentMin.Value;

            chkMax = new CheckBox { Text = "Max:", Checked = currentMax.HasValue };
            stepMax = new NumericStepper { MinValue = minLim, MaxValue = maxLim, Increment = inc, DecimalPlaces = dec, Width = 80, Enabled = currentMax.HasValue };
            if (currentMax.HasValue) stepMax.Value = currentMax.Value;

            // Events
            var s_Min = stepMin; var c_Min = chkMin;
            // A C# lambda cannot capture out parameters, so the handlers below use these local
            // copies.
            var s_Max = stepMax; var c_Max = chkMax;

            c_Min.CheckedChanged += (s, e) => { s_Min.Enabled = c_Min.Checked == true; NotifyChanged(); };
            s_Min.ValueChanged += (s, e) => NotifyChanged();

            c_Max.CheckedChanged += (s, e) => { s_Max.Enabled = c_Max.Checked == true; NotifyChanged(); };
            s_Max.ValueChanged += (s, e) => NotifyChanged();
        }

        private NumericStepper CreateStepper(double minM, double maxM, double inc, double valM, int dec)
        {
            var stepper = new NumericStepper { MinValue = minM * _docScale, MaxValue = maxM * _docScale, Increment = inc, Value = valM * _docScale, Width = 80, DecimalPlaces = dec };
            stepper.ValueChanged += (s, e) => NotifyChanged();
            return stepper;
        }

        /// <summary>
        /// Writes every control back to _settings, not only the one that changed, then calls the
        /// callback; while _refreshing is set it does nothing.
        /// </summary>
        private void NotifyChanged()
        {
            if (_refreshing) return;
            ApplySettings(); // Immediate feedback
            _onChanged?.Invoke();
        }

        /// <summary>
        /// Copies the reset appearance and ruler values into their steppers. Without the
        /// _refreshing guard, the first assignment would fire NotifyChanged, and ApplySettings
        /// would write the still-old values of the other steppers over the freshly reset settings
        /// before they were copied in.
        /// </summary>
        private void RefreshControls()
        {
            _refreshing = true;
            _marginStepper.Value = _settings.Margin;
            _barWidthStepper.Value = _settings.BarWidth;
            _barHeightStepper.Value = _settings.BarHeight;
            _textSizeStepper.Value = _settings.TextSize;
            _spacingStepper.Value = _settings.LabelSpacing;
            _tickSizeStepper.Value = _settings.TickSize;
            _tickCountStepper.Value = _settings.TickCount;
            _rulerTextStepper.Value = _settings.RulerTextSize;
            _rulerTickStepper.Value = _settings.RulerTickSize;
            _rulerOffsetStepper.Value = _settings.RulerOffset;
            _refreshing = false;
        }

        /// <summary>
        /// Copies every control into _settings in one pass. Appearance and ruler steppers go over
        /// as they are and humidity stays in percent, while thermal and flux go through
        /// OverrideToSI so untouched values keep their exact SI originals.
        /// </summary>
        private void ApplySettings()
        {
            _settings.Margin = _marginStepper.Value;
            _settings.BarWidth = _barWidthStepper.Value;
            _settings.BarHeight = _barHeightStepper.Value;
            _settings.TextSize = _textSizeStepper.Value;
            _settings.LabelSpacing = _spacingStepper.Value;
            _settings.TickSize = _tickSizeStepper.Value;
            _settings.TickCount = (int)_tickCountStepper.Value;

            string cmapStr = _cmapDropDown.SelectedValue?.ToString();
            // An empty value, "Default", or a name that does not parse all clear the colour map to
            // null.
            if (!string.IsNullOrEmpty(cmapStr) && cmapStr != "Default" && Enum.TryParse(cmapStr, out Colormap cm))
                _settings.ColorMap = cm;
            else
                _settings.ColorMap = null;

            // An indeterminate check state is stored as false, here and for the other check boxes.
            _settings.ShowCondensationRisk = _chkShowCondensation.Checked.GetValueOrDefault();

            _settings.ShowIsocontours = _chkShowIsocontours.Checked.GetValueOrDefault();
            _settings.ShowRulers = _chkShowRulers.Checked.GetValueOrDefault();
            _settings.RulerTextSize = _rulerTextStepper.Value;
            _settings.RulerTickSize = _rulerTickStepper.Value;
            _settings.RulerOffset = _rulerOffsetStepper.Value;

            // Thermal and Flux overrides stored in SI; steppers show display units.
            // Only convert if the value changed from what was shown,
            // so an unchanged checkbox round-trips original SI values without loss.
            _settings.ThermalMin = OverrideToSI(_chkThermalMin, _thermalMinStepper, _shownOverrides.thermalMin, _origOverrides.thermalMin, UnitConverter.FromTemperatureUI);
            _settings.ThermalMax = OverrideToSI(_chkThermalMax, _thermalMaxStepper, _shownOverrides.thermalMax, _origOverrides.thermalMax, UnitConverter.FromTemperatureUI);
            _settings.FluxMin    = OverrideToSI(_chkFluxMin,    _fluxMinStepper,    _shownOverrides.fluxMin,    _origOverrides.fluxMin,    UnitConverter.FromHeatFluxUI);
            _settings.FluxMax    = OverrideToSI(_chkFluxMax,    _fluxMaxStepper,    _shownOverrides.fluxMax,    _origOverrides.fluxMax,    UnitConverter.FromHeatFluxUI);
            // Humidity needs no unit conversion: unchecked stores null and checked stores the
            // stepper value directly.
            _settings.RhMin      = _chkRhMin.Checked.GetValueOrDefault()  ? _rhMinStepper.Value  : (double?)null;
            _settings.RhMax      = _chkRhMax.Checked.GetValueOrDefault()  ? _rhMaxStepper.Value  : (double?)null;
        }
    }
}
