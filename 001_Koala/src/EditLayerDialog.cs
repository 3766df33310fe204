/*
 * Lets the user edit one construction layer: choose a homogeneous, stud/gap or profile-stud
 * layout, set its dimensions, and assign materials or boundary conditions from library tabs to up
 * to three slots. The constructor builds the controls, arranges them, then loads values from the
 * given layer. The type radio buttons drive which settings, slot labels and assign-button row are
 * shown. On OK, ApplyChanges writes into ResultLayer, either editing the input layer in place when
 * its runtime type matches the chosen type or building a new layer. A static helper renders a
 * material swatch with SkiaSharp and returns it as an Eto bitmap.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;
using SkiaSharp;

namespace Koala
{
    /// <summary>
    /// Modal dialog whose Result is Ok only when the OK button ran ApplyChanges first.
    /// </summary>
    public class EditLayerDialog : Dialog<DialogResult>
    {
        /// <summary>
        /// Layer given to the constructor. LoadLayerValues reads it, and ApplyChanges edits it in
        /// place when its runtime type matches the selected radio button.
        /// </summary>
        private Layer _layer;

        // Controls
        private NumericStepper _thickness;
        private NumericStepper _studWidth, _gapWidth, _offset;
        private NumericStepper _flangeThickness, _webThickness;
        private DropDown _profileTypeDropdown;
        private DropDown _rotationDropdown;
        private CheckBox _flipX, _flipY;
        private Drawable _profilePreview;
        /// <summary>
        /// In homogeneous mode this slot holds the layer material; in the stud/gap and profile
        /// modes it holds the gap material.
        /// </summary>
        private MaterialSlot _primarySlot;
        /// <summary>
        /// Holds the stud material, or the profile material in profile mode; hidden in homogeneous
        /// mode.
        /// </summary>
        private MaterialSlot _secondarySlot;
        /// <summary>
        /// Used only by profile-stud layers; hidden in the other two modes.
        /// </summary>
        private MaterialSlot _infillSlot;

        private RadioButton _rbHomo;
        private RadioButton _rbInhomo;
        private RadioButton _rbProfile;

        private TableLayout _studGapSettings;
        private TableLayout _profileSettings;

        private Label _lblPrimarySlot;
        private Label _lblSecondarySlot;
        private Label _lblInfillSlot;

        private MaterialLibraryView _materialLibraryView;
        private BoundaryLibraryView _boundaryLibraryView;
        private TabControl _libraryTabs;

        /// <summary>
        /// Its Content is swapped by Type_CheckedChanged among the three assign-button layouts, so
        /// only the row for the current layer type is shown.
        /// </summary>
        private Panel _assignBtnsHolder;
        private TableLayout _btnsLayoutHomo;
        private TableLayout _btnsLayoutInhomo;
        private TableLayout _btnsLayoutProfile;

        /// <summary>
        /// Stays null until OK is pressed. After that it is either the same object passed to the
        /// constructor, edited in place, or a new layer when the type changed.
        /// </summary>
        public Layer ResultLayer { get; private set; }

        /// <summary>
        /// Order matters: InitLayout uses controls created by InitControls, and LoadLayerValues
        /// sets control values and then refreshes visibility through layouts built by InitLayout.
        /// </summary>
        public EditLayerDialog(Layer layer)
        {
            _layer = layer;
            Title = "Edit Layer";

            MinimumSize = new Size(800, 500);
            ClientSize = new Size(1000, 800);
            Resizable = true;

            InitControls();
            InitLayout();
            LoadLayerValues();
        }

        #region UI setup
        private void InitControls()
        {
            // Steppers show lengths in the UI unit; LoadLayerValues and ApplyChanges convert
            // through UnitConverter. The minimum of 0.0001 keeps thickness and widths positive,
            // while the offset may be zero.
            _thickness = new NumericStepper { MinValue = 0.0001, MaxValue = 1000, Increment = 1, DecimalPlaces = 3 };
            _studWidth = new NumericStepper { MinValue = 0.0001, MaxValue = 1000, Increment = 1, DecimalPlaces = 3 };
            _gapWidth = new NumericStepper { MinValue = 0.0001, MaxValue = 1000, Increment = 1, DecimalPlaces = 3 };
            _offset = new NumericStepper { MinValue = 0, MaxValue = 1000, Increment = 1, DecimalPlaces = 3 };

            _flangeThickness = new NumericStepper { MinValue = 0.0001, MaxValue = 500, Increment = 0.5, DecimalPlaces = 3, Value = 1.0 };
            _webThickness = new NumericStepper { MinValue = 0.0001, MaxValue = 500, Increment = 0.5, DecimalPlaces = 3, Value = 1.0 };

            _profileTypeDropdown = new DropDown();
            _profileTypeDropdown.Items.Add(new ListItem { Text = "I-Profile", Key = "I" });
            _profileTypeDropdown.Items.Add(new ListItem { Text = "L-Profile", Key = "L" });
            _profileTypeDropdown.Items.Add(new ListItem { Text = "C-Profile", Key = "C" });
            _profileTypeDropdown.Items.Add(new ListItem { Text = "O-Profile (Box)", Key = "O" });
            _profileTypeDropdown.Items.Add(new ListItem { Text = "T-Profile", Key = "T" });
            // Index 2 is the C entry. It stays selected when the loaded layer is not a profile
            // layer or its type key matches no item.
            _profileTypeDropdown.SelectedIndex = 2; // Default C
            // Every change to type, rotation or flip repaints the preview so it tracks the current
            // settings.
            _profileTypeDropdown.SelectedIndexChanged += (s, e) => _profilePreview?.Invalidate();

            _rotationDropdown = new DropDown();
            _rotationDropdown.Items.Add(new ListItem { Text = "0°", Key = "0" });
            _rotationDropdown.Items.Add(new ListItem { Text = "90°", Key = "90" });
            _rotationDropdown.Items.Add(new ListItem { Text = "180°", Key = "180" });
            _rotationDropdown.Items.Add(new ListItem { Text = "270°", Key = "270" });
            _rotationDropdown.SelectedIndex = 0;
            _rotationDropdown.SelectedIndexChanged += (s, e) => _profilePreview?.Invalidate();

            _flipX = new CheckBox { Text = "Flip X" };
            _flipX.CheckedChanged += (s, e) => _profilePreview?.Invalidate();
            _flipY = new CheckBox { Text = "Flip Y" };
            _flipY.CheckedChanged += (s, e) => _profilePreview?.Invalidate();

            _profilePreview = new Drawable { Size = new Size(60, 60) };
            _profilePreview.Paint += ProfilePreview_Paint;

            _rbHomo = new RadioButton { Text = "Homogeneous (Single Material)" };
            // Passing _rbHomo as controller puts the three buttons in one group, so checking one
            // unchecks the others.
            _rbInhomo = new RadioButton(_rbHomo) { Text = "Inhomogeneous (Stud / Gap)" };
            _rbProfile = new RadioButton(_rbHomo) { Text = "Profile Stud" };

            // All three share one handler. It reads the state of every button rather than the
            // sender, which is why other code calls it with null arguments.
            _rbHomo.CheckedChanged += Type_CheckedChanged;
            _rbInhomo.CheckedChanged += Type_CheckedChanged;
            _rbProfile.CheckedChanged += Type_CheckedChanged;

            _primarySlot = new MaterialSlot("");
            _secondarySlot = new MaterialSlot("");
            _infillSlot = new MaterialSlot("");

            _lblPrimarySlot = new Label { Text = "Layer Material:", VerticalAlignment = VerticalAlignment.Center, Font = SystemFonts.Bold() };
            _lblSecondarySlot = new Label { Text = "Stud Material:", VerticalAlignment = VerticalAlignment.Center, Font = SystemFonts.Bold() };
            _lblInfillSlot = new Label { Text = "Infill Material:", VerticalAlignment = VerticalAlignment.Center, Font = SystemFonts.Bold() };

            _materialLibraryView = new MaterialLibraryView();
            _boundaryLibraryView = new BoundaryLibraryView();

            var btnAssignHomo = new Button { Text = "Assign Material" };
            // Both this button and the gap buttons write the primary slot, because that slot means
            // layer material in homogeneous mode and gap material otherwise.
            btnAssignHomo.Click += (s, e) => AssignSelectedTo(_primarySlot);

            var btnAssignGap = new Button { Text = "Assign to Gap" };
            btnAssignGap.Click += (s, e) => AssignSelectedTo(_primarySlot);
            var btnAssignStud = new Button { Text = "Assign to Stud" };
            btnAssignStud.Click += (s, e) => AssignSelectedTo(_secondarySlot);

            var btnAssignProfileGap = new Button { Text = "Gap" };
            btnAssignProfileGap.Click += (s, e) => AssignSelectedTo(_primarySlot);
            var btnAssignProfileProfile = new Button { Text = "Profile" };
            btnAssignProfileProfile.Click += (s, e) => AssignSelectedTo(_secondarySlot);
            var btnAssignProfileInfill = new Button { Text = "Infill" };
            btnAssignProfileInfill.Click += (s, e) => AssignSelectedTo(_infillSlot);

            // One row per layer type, with each button in a scaling cell so the buttons share the
            // width equally.
            _btnsLayoutHomo = new TableLayout { Spacing = new Size(5, 5), Rows = { new TableRow(new TableCell(btnAssignHomo, true)) } };
            _btnsLayoutInhomo = new TableLayout { Spacing = new Size(5, 5), Rows = { new TableRow(new TableCell(btnAssignGap, true), new TableCell(btnAssignStud, true)) } };
            _btnsLayoutProfile = new TableLayout { Spacing = new Size(5, 5), Rows = { new TableRow(new TableCell(btnAssignProfileGap, true), new TableCell(btnAssignProfileProfile, true), new TableCell(btnAssignProfileInfill, true)) } };
            _assignBtnsHolder = new Panel();
        }

        private void InitLayout()
        {
            var materialsTab = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(5, 5)
            };

            materialsTab.AddRow(new Label { Text = "Layer Type:", Font = SystemFonts.Bold() });

            materialsTab.AddRow(_rbHomo);
            materialsTab.AddRow(_rbInhomo);
            materialsTab.AddRow(_rbProfile);

            // A fixed width keeps every input control in one aligned column.
            const int ControlWidth = 120;

            _thickness.Width = ControlWidth;
            _studWidth.Width = ControlWidth;
            _gapWidth.Width = ControlWidth;
            _offset.Width = ControlWidth;

            _profileTypeDropdown.Width = ControlWidth;
            _flangeThickness.Width = ControlWidth;
            _webThickness.Width = ControlWidth;
            _rotationDropdown.Width = ControlWidth;

            materialsTab.Add(new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows = { new TableRow(new TableCell(new Label { Text = $"Thickness ({UnitConverter.LengthUnit}):", VerticalAlignment = VerticalAlignment.Center }, true), _thickness) }
            });

            _studGapSettings = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(new TableCell(new Label { Text = $"Stud Width ({UnitConverter.LengthUnit}):", VerticalAlignment=VerticalAlignment.Center }, true), _studWidth),
                    new TableRow(new TableCell(new Label { Text = $"Gap Width ({UnitConverter.LengthUnit}):", VerticalAlignment=VerticalAlignment.Center }, true), _gapWidth),
                    new TableRow(new TableCell(new Label { Text = $"Start Offset ({UnitConverter.LengthUnit}):", VerticalAlignment=VerticalAlignment.Center }, true), _offset)
                }
            };
            materialsTab.Add(_studGapSettings);

            _profileSettings = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(new TableCell(new Label { Text = "Profile Type:", VerticalAlignment=VerticalAlignment.Center }, true), _profileTypeDropdown),
                    new TableRow(new TableCell(new Label { Text = $"Flange Thickness ({UnitConverter.LengthUnit}):", VerticalAlignment=VerticalAlignment.Center }, true), _flangeThickness),
                    new TableRow(new TableCell(new Label { Text = $"Web Thickness ({UnitConverter.LengthUnit}):", VerticalAlignment=VerticalAlignment.Center }, true), _webThickness),
                    new TableRow(new TableCell(new Label { Text = "Rotation:", VerticalAlignment=VerticalAlignment.Center }, true), _rotationDropdown),
                    new TableRow(new TableCell(new Label { Text = "Flip:", VerticalAlignment=VerticalAlignment.Center }, true), new StackLayout { Orientation=Orientation.Horizontal, Spacing=10, Items={ _flipX, _flipY } }),
                    new TableRow(new TableCell(new Label { Text = "Preview:", VerticalAlignment=VerticalAlignment.Center }, true), new Panel { Content=_profilePreview })
                }
            };
            materialsTab.Add(_profileSettings);

            materialsTab.Add(null);

            materialsTab.Add(_lblPrimarySlot);
            materialsTab.Add(_primarySlot);

            materialsTab.Add(_lblSecondarySlot);
            materialsTab.Add(_secondarySlot);

            materialsTab.Add(_lblInfillSlot);
            materialsTab.Add(_infillSlot);

            materialsTab.Add(null);

            // Page order matters: AssignSelectedTo treats index 1 as the boundary-condition tab
            // and any other index as materials.
            _libraryTabs = new TabControl();
            _libraryTabs.Pages.Add(new TabPage { Text = "Materials", Content = _materialLibraryView });
            _libraryTabs.Pages.Add(new TabPage { Text = "Boundary Conditions", Content = _boundaryLibraryView });

            var rightLayout = new DynamicLayout
            {
                Padding = new Padding(0),
                Spacing = new Size(0, 5)
            };

            rightLayout.Add(_libraryTabs, yscale: true);
            rightLayout.Add(new Panel { Padding = 10, Content = _assignBtnsHolder });

            // The materials panel starts 300 pixels wide. The library side grows with the dialog
            // because rightLayout scales vertically.
            var splitter = new Splitter
            {
                Orientation = Orientation.Horizontal,
                Position = 300,
                Panel1 = materialsTab,
                Panel2 = rightLayout
            };

            var mainLayout = new DynamicLayout
            {
                Padding = new Padding(0)
            };

            mainLayout.Add(splitter, yscale: true);

            var btnOk = new Button { Text = "OK" };
            // OK applies changes before setting the result. Cancel skips ApplyChanges, so the
            // input layer stays untouched and ResultLayer stays null.
            btnOk.Click += (s, e) => {
                ApplyChanges();
                Result = DialogResult.Ok;
                Close();
            };

            var btnCancel = new Button { Text = "Cancel" };
            btnCancel.Click += (s, e) => {
                Result = DialogResult.Cancel;
                Close();
            };

            var buttons = new StackLayout
            {
                Padding = 10,
                Spacing = 10,
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Right
            };

            buttons.Items.Add(btnOk);
            buttons.Items.Add(btnCancel);

            mainLayout.Add(buttons);

            Content = mainLayout;

            // Syncs visibility once before any layer is loaded. With neither the stud/gap nor the
            // profile button checked, this takes the homogeneous branch.
            Type_CheckedChanged(null, null);
        }
        #endregion

        #region Data binding

        private void ResetToDefaults()
        {
        }

        /// <summary>
        /// The source depends on the active library tab: index 1 assigns the selected boundary
        /// condition, any other index the selected material. A null selection leaves the slot
        /// unchanged.
        /// </summary>
        private void AssignSelectedTo(MaterialSlot slot)
        {
            if (_libraryTabs.SelectedIndex == 1)
            {
                var bc = _boundaryLibraryView.SelectedBoundary;
                if (bc != null) slot.SetBoundary(bc);
            }
            else
            {
                var selected = _materialLibraryView.SelectedMaterial;
                if (selected != null) slot.SetMaterial(selected.Value);
            }
        }

        /// <summary>
        /// Stud/gap dimensions are shown for both stud/gap and profile layers, and profile settings
        /// only for profile layers. The handler reads only the current state, so running it more
        /// than once for one switch gives the same result.
        /// </summary>
        private void Type_CheckedChanged(object sender, EventArgs e)
        {
            // Checked is a nullable bool, and comparing with true counts null as unchecked.
            bool isInhomo = _rbInhomo.Checked == true;
            bool isProfile = _rbProfile.Checked == true;

            _studGapSettings.Visible = isInhomo || isProfile;
            _profileSettings.Visible = isProfile;

            if (isProfile)
            {
                _lblPrimarySlot.Text = "Gap Material:";
                _lblSecondarySlot.Text = "Profile Material:";
                _lblSecondarySlot.Visible = true;
                _secondarySlot.Visible = true;
                _lblInfillSlot.Visible = true;
                _infillSlot.Visible = true;
                // Profile mode shows all three slots and the three-button row that targets gap,
                // profile and infill.
                _assignBtnsHolder.Content = _btnsLayoutProfile;
            }
            else if (isInhomo)
            {
                _lblPrimarySlot.Text = "Gap Material:";
                _lblSecondarySlot.Text = "Stud Material:";
                _lblSecondarySlot.Visible = true;
                _secondarySlot.Visible = true;
                _lblInfillSlot.Visible = false;
                _infillSlot.Visible = false;
                _assignBtnsHolder.Content = _btnsLayoutInhomo;
            }
            else
            {
                // Only the primary slot stays visible; the secondary and infill slots keep their
                // values but are hidden.
                _lblPrimarySlot.Text = "Layer Material:";
                _lblSecondarySlot.Visible = false;
                _secondarySlot.Visible = false;
                _lblInfillSlot.Visible = false;
                _infillSlot.Visible = false;
                _assignBtnsHolder.Content = _btnsLayoutHomo;
            }
        }

        /// <summary>
        /// Thickness and base slot are common to all types; the rest depends on the runtime type.
        /// Slots a type does not use are preset to Brick and MineralWool, so switching type in the
        /// dialog starts from those materials. An unrecognised layer type falls back to the
        /// homogeneous button.
        /// </summary>
        private void LoadLayerValues()
        {
            // Stored lengths are converted to the UI unit before display; ApplyChanges converts
            // back with FromLengthUI.
            _thickness.Value = UnitConverter.ToLengthUI(_layer.Thickness);
            _primarySlot.SetFromSlot(_layer.BaseSlot);

            if (_layer is HomogeneousLayer)
            {
                _rbHomo.Checked = true;
                _secondarySlot.SetMaterial(Material.Brick);
                _infillSlot.SetMaterial(Material.MineralWool);
            }
            else if (_layer is InhomogeneousLayer inhomo)
            {
                _rbInhomo.Checked = true;
                _studWidth.Value = UnitConverter.ToLengthUI(inhomo.StudWidth);
                _gapWidth.Value = UnitConverter.ToLengthUI(inhomo.GapWidth);
                _offset.Value = UnitConverter.ToLengthUI(inhomo.StartOffset);
                _secondarySlot.SetFromSlot(inhomo.SecondarySlot);
                _infillSlot.SetMaterial(Material.MineralWool);
            }
            else if (_layer is ProfileStudLayer prof)
            {
                _rbProfile.Checked = true;
                _studWidth.Value = UnitConverter.ToLengthUI(prof.StudWidth);
                _gapWidth.Value = UnitConverter.ToLengthUI(prof.GapWidth);
                _offset.Value = UnitConverter.ToLengthUI(prof.StartOffset);
                _flangeThickness.Value = UnitConverter.ToLengthUI(prof.FlangeThickness);
                _webThickness.Value = UnitConverter.ToLengthUI(prof.WebThickness);
                _secondarySlot.SetFromSlot(prof.SecondarySlot);
                _infillSlot.SetFromSlot(prof.InfillSlot);

                // Matches the enum member name against the dropdown keys. With no match the
                // earlier default selection stays.
                string pKey = prof.ProfileType.ToString();
                for (int i = 0; i < _profileTypeDropdown.Items.Count; i++)
                    if (_profileTypeDropdown.Items[i].Key == pKey) { _profileTypeDropdown.SelectedIndex = i; break; }

                // Matches by the enum's integer value, so a rotation whose value is 180 becomes
                // "180" and selects index 2.
                string rKey = ((int)prof.Rotation).ToString();
                for (int i = 0; i < _rotationDropdown.Items.Count; i++)
                    if (_rotationDropdown.Items[i].Key == rKey) { _rotationDropdown.SelectedIndex = i; break; }

                _flipX.Checked = prof.FlipX;
                _flipY.Checked = prof.FlipY;
            }
            else
            {
                _rbHomo.Checked = true;
            }

            // Called explicitly so labels and visibility match the loaded type whether or not
            // setting Checked raised CheckedChanged.
            Type_CheckedChanged(null, null);
        }

        /// <summary>
        /// Reads every stepper, but converts only the values the chosen type needs. When the chosen
        /// type differs from the input layer's type, a new layer is built from the dialog values
        /// and the input object is left as it was.
        /// </summary>
        private void ApplyChanges()
        {
            double thUI = _thickness.Value;
            double studUI = _studWidth.Value;
            double gapUI = _gapWidth.Value;
            double offUI = _offset.Value;
            double flanUI = _flangeThickness.Value;
            double webUI = _webThickness.Value;

            double th = UnitConverter.FromLengthUI(thUI);

            if (_rbHomo.Checked == true)
            {
                if (_layer is HomogeneousLayer homo)
                {
                    homo.Thickness = th;
                    homo.BaseSlot = _primarySlot.ToSolverSlot();
                    ResultLayer = homo;
                }
                else
                {
                    ResultLayer = new HomogeneousLayer(th, _primarySlot.ToSolverSlot());
                }
            }
            else if (_rbInhomo.Checked == true)
            {
                double b = UnitConverter.FromLengthUI(studUI);
                double g = UnitConverter.FromLengthUI(gapUI);
                double o = UnitConverter.FromLengthUI(offUI);

                if (_layer is InhomogeneousLayer inhomo)
                {
                    inhomo.Thickness = th;
                    inhomo.BaseSlot = _primarySlot.ToSolverSlot();
                    inhomo.SecondarySlot = _secondarySlot.ToSolverSlot();
                    inhomo.StudWidth = b;
                    inhomo.GapWidth = g;
                    inhomo.StartOffset = o;
                    ResultLayer = inhomo;
                }
                else
                {
                    ResultLayer = new InhomogeneousLayer(th, _primarySlot.ToSolverSlot(), _secondarySlot.ToSolverSlot(), b, g, o);
                }
            }
            else if (_rbProfile.Checked == true)
            {
                double b = UnitConverter.FromLengthUI(studUI);
                double g = UnitConverter.FromLengthUI(gapUI);
                double o = UnitConverter.FromLengthUI(offUI);
                double t_f = UnitConverter.FromLengthUI(flanUI);
                double t_w = UnitConverter.FromLengthUI(webUI);
                // Keys must equal StudProfileType member names, because Enum.Parse throws on any
                // key that names no member.
                string pKey = _profileTypeDropdown.Items[_profileTypeDropdown.SelectedIndex].Key;
                StudProfileType pType = (StudProfileType)Enum.Parse(typeof(StudProfileType), pKey);
                string rKey = _rotationDropdown.Items[_rotationDropdown.SelectedIndex].Key;
                // The key is parsed as an integer and cast, so "270" becomes (ProfileRotation)270.
                // This is the reverse of the lookup in LoadLayerValues.
                ProfileRotation rot = (ProfileRotation)int.Parse(rKey);
                // An indeterminate checkbox (null) counts as not flipped.
                bool flipX = _flipX.Checked ?? false;
                bool flipY = _flipY.Checked ?? false;

                if (_layer is ProfileStudLayer prof)
                {
                    prof.Thickness = th;
                    prof.BaseSlot = _primarySlot.ToSolverSlot();
                    prof.SecondarySlot = _secondarySlot.ToSolverSlot();
                    prof.InfillSlot = _infillSlot.ToSolverSlot();
                    prof.ProfileType = pType;
                    prof.StudWidth = b;
                    prof.GapWidth = g;
                    prof.StartOffset = o;
                    prof.FlangeThickness = t_f;
                    prof.WebThickness = t_w;
                    prof.Rotation = rot;
                    prof.FlipX = flipX;
                    prof.FlipY = flipY;
                    ResultLayer = prof;
                }
                else
                {
                    // The argument order differs from InhomogeneousLayer: flange and web thickness
                    // come before the offset, which is last. Rotation and flips are not
                    // constructor arguments, so they are set afterwards.
                    var newProf = new ProfileStudLayer(th, _primarySlot.ToSolverSlot(), _secondarySlot.ToSolverSlot(), _infillSlot.ToSolverSlot(),
                                                       pType, b, g, t_f, t_w, o);
                    newProf.Rotation = rot;
                    newProf.FlipX = flipX;
                    newProf.FlipY = flipY;
                    ResultLayer = newProf;
                }
            }
        }
        #endregion

        #region Profile Preview

        /// <summary>
        /// Draws one stud period of the selected profile, scaled into the square preview, by
        /// testing a grid of cells against StudProfileHelper.IsProfileAt and filling the hits
        /// black.
        /// </summary>
        private void ProfilePreview_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float pw = _profilePreview.Width;
            float ph = _profilePreview.Height;

            float pad = 2f;
            // Side of the usable square; for the 60×60 preview this is 60 − 4 = 56.
            float avail = Math.Min(pw, ph) - 2 * pad;

            // Background: match the first ancestor that has a visible background colour.
            var bg = _profilePreview.Parent;
            // Walks up the parents until one has a non-transparent background, and falls back to
            // the system control background if none does.
            while (bg != null && bg.BackgroundColor.A == 0)
                bg = bg.Parent;
            g.Clear(bg?.BackgroundColor ?? SystemColors.ControlBackground);

            int typeIdx = _profileTypeDropdown.SelectedIndex;
            // With no selected type, or a key that is not a StudProfileType name, only the
            // background is painted.
            if (typeIdx < 0) return;
            var typeKey = _profileTypeDropdown.Items[typeIdx].Key;
            if (!Enum.TryParse<StudProfileType>(typeKey, out var profileType)) return;

            var rotKey = _rotationDropdown.Items[_rotationDropdown.SelectedIndex].Key;
            var rot = (ProfileRotation)int.Parse(rotKey);
            bool fx = _flipX.Checked ?? false;
            bool fy = _flipY.Checked ?? false;

            // Uses the UI values unconverted, since only their ratios matter and both share one
            // unit. Non-positive values fall back to 1.0 so the ratio stays defined.
            double layerThk = _thickness.Value > 0 ? _thickness.Value : 1.0;
            double studW    = _studWidth.Value  > 0 ? _studWidth.Value  : 1.0;

            // Rectangle that represents one stud period (Thickness × StudWidth), fitted into the square preview
            double ratio = layerThk / studW;
            float scaleW, scaleH;
            // Thickness runs horizontally and stud width vertically. Example: thickness 200, stud
            // 50 gives ratio 4, so scaleW = 56 and scaleH = 14.
            if (ratio > 1.0) { scaleW = avail; scaleH = avail / (float)ratio; }
            else             { scaleH = avail; scaleW = avail * (float)ratio; }

            // Centres the rectangle: in the example ox = 2 + 0 = 2 and oy = 2 + (56 − 14) / 2 =
            // 23.
            float ox = pad + (avail - scaleW) / 2f;
            float oy = pad + (avail - scaleH) / 2f;

            // One cell per pixel, at least 4 cells in each direction
            int cols = Math.Max(4, (int)scaleW);
            // Example: cols = max(4, 56) = 56 and rows = max(4, 14) = 14, so each cell is 1×1
            // pixel.
            int rows = Math.Max(4, (int)scaleH);
            float cw = scaleW / cols;
            float ch = scaleH / rows;

            // Profile wall fractions: clamp to 40 % so geometry is always visible
            double hF = (_flangeThickness.Value > 0 && studW > 0) ? Math.Min(_flangeThickness.Value / studW, 0.4) : 0.15;
            double hW = (_webThickness.Value > 0 && layerThk > 0) ? Math.Min(_webThickness.Value  / layerThk, 0.4) : 0.15;

            for (int col = 0; col < cols; col++)
            {
                // Samples the cell centre, so column 0 of 56 tests relX = 0.5 / 56.
                double relX = (col + 0.5) / cols;
                for (int row = 0; row < rows; row++)
                {
                    // Screen rows grow downward, so the row is flipped: row 0 of 14 tests relY = 1
                    // − 0.5 / 14 ≈ 0.964.
                    double relY = 1.0 - (row + 0.5) / rows; // Y=0 is bottom
                    // Coordinates are normalised, so a unit width and height of 1.0 is passed
                    // along with the wall fractions, rotation and flips.
                    if (!StudProfileHelper.IsProfileAt(profileType, relX, relY, 1.0, 1.0, hF, hW, rot, fx, fy))
                        continue;
                    // The extra half pixel makes neighbouring cells overlap, so no seams show
                    // between filled cells.
                    g.FillRectangle(Colors.Black, ox + col * cw, oy + row * ch, cw + 0.5f, ch + 0.5f);
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Delegates to MaterialLibraryView.FindMaterial.
        /// </summary>
        public static Material FindMaterial(string name) => MaterialLibraryView.FindMaterial(name);

        /// <summary>
        /// A null material gives an empty bitmap of the requested size. Otherwise it paints the
        /// material colour (gray when the Color string does not parse), draws the material's hatch
        /// over the full area and adds a black outline. The result is PNG-encoded and loaded into
        /// an Eto Bitmap.
        /// </summary>
        public static Bitmap CreateMaterialPreview(Material? mat, int width, int height)
        {
            if (mat == null)
                return new Bitmap(width, height, PixelFormat.Format32bppRgba);

            using (var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width, height)))
            {
                var canvas = surface.Canvas;
                canvas.Clear(SkiaSharp.SKColors.Transparent);

                var fillColor = SkiaSharp.SKColor.TryParse(mat.Value.Color, out var c)
                    ? c
                    : SkiaSharp.SKColors.Gray;

                using (var fillPaint = new SkiaSharp.SKPaint { Color = fillColor, Style = SkiaSharp.SKPaintStyle.Fill })
                    canvas.DrawRect(0, 0, width, height, fillPaint);

                using (var path = new SkiaSharp.SKPath())
                {
                    path.AddRect(new SkiaSharp.SKRect(0, 0, width, height));
                    // The path covers the whole bitmap so the hatch fills the swatch over the
                    // solid colour.
                    KoalaSolver.HatchRenderer.DrawPattern(canvas, path, mat.Value);
                }

                using (var borderPaint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 1 })
                    canvas.DrawRect(0, 0, width - 1, height - 1, borderPaint);

                using (var image = surface.Snapshot())
                using (var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                using (var ms = new System.IO.MemoryStream())
                {
                    encoded.SaveTo(ms);
                    // Rewinds the stream after writing so the Bitmap constructor reads the PNG
                    // from the start.
                    ms.Position = 0;
                    return new Bitmap(ms);
                }
            }
        }
        #endregion
    }
}
