/*
 * Hosts the dialog for planning measuring points on the active part. The constructor builds the
 * layout, binds a grid to the point list in _project and sends picks from the pick service to one
 * of several handlers, chosen by the current _purpose. The handlers cover adding points, choosing
 * the preset top face or its Z-plane point, and editing points. _project holds the points, UCS,
 * probe and measuring type, while _settings supplies probes, tolerances and defaults. The
 * _updating flag mutes change handlers and preview redraws while controls are set in code. On
 * Load, settings must be read before the UCS list and the type are set, and the saved project
 * loads last. Export validates the points, checks collisions again and then writes the XML, the
 * project file and, for a preset, a STEP model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MeasPoints.Cimatron;
using MeasPoints.Export;
using MeasPoints.Model;
using MeasPoints.Settings;

namespace MeasPoints.UI
{
    /// <summary>
    /// Hlavní dialog doplňku – CMM měřicí body (Kontrola / Preset) v lokálním UCS dílu.
    /// </summary>
    public class MeasPointsForm : Form
    {
        /// <summary>
        /// All services wrap the same session, so they all act on whichever document that session
        /// treats as active.
        /// </summary>
        private readonly CimatronSession _session;
        private readonly PickService _pickService;
        private readonly UcsService _ucsService;
        private readonly PreviewService _previewService;
        private readonly DistanceService _distanceService;
        private readonly ViewService _viewService;
        private readonly SurfaceService _surfaceService;
        private readonly StepExportService _stepExportService;

        /// <summary>Verze doplňku – zobrazovaná v titulku dialogu.</summary>
        private static string AppVersion
        {
            get
            {
                // The informational version attribute is preferred because it can carry a
                // free-form text; if the assembly has none, the numeric assembly version is shown
                // instead.
                Assembly assembly = typeof(MeasPointsForm).Assembly;
                AssemblyInformationalVersionAttribute info =
                    (AssemblyInformationalVersionAttribute)
                        Attribute.GetCustomAttribute(
                            assembly,
                            typeof(AssemblyInformationalVersionAttribute));
                return info?.InformationalVersion ?? assembly.GetName().Version.ToString();
            }
        }

        /// <summary>Tolerance přichycení bodů na plochu (mm).</summary>
        private const double SnapTolerance = 0.001;
        /// <summary>
        /// Largest distance in mm a loaded point may be moved when it is snapped to a surface; it
        /// is passed to SnapToSurface with SnapTolerance and quoted in the note about points that
        /// did not snap.
        /// </summary>
        private const double SnapMaxDistance = 3.0;
        /// <summary>Změna normály při přichycení (°), nad kterou se uživatel upozorní.</summary>
        private const double SnapNormalWarnAngle = 5.0;
        /// <summary>Tolerance kontroly dotyku bodu s plochou (mm).</summary>
        private const double ContactTolerance = 0.01;
        /// <summary>Prvek presetu s body roviny Z.</summary>
        private const string PlaneFeature = "Rovina Z";

        /// <summary>Lokální nastavení (cesta ke sdílenému souboru, debug).</summary>
        private LocalSettings _local;
        /// <summary>Sdílené nastavení (dotyky, tolerance, implicitní hodnoty).</summary>
        private SharedSettings _settings;
        /// <summary>
        /// Text from loading the shared settings, replaced by a "saved" message after the settings
        /// dialog; RefreshDocumentInfo shows it under the document line.
        /// </summary>
        private string _settingsMessage;

        private readonly Label _lblInfo;
        /// <summary>
        /// Grid bound to _project.Points; the rows are the MeasPoint objects themselves, so edits
        /// in bound cells change the points directly.
        /// </summary>
        private readonly PointsGridView _grid;
        /// <summary>Výběr, který drží řádky v gridu i po přepočtu pozic (RestoreGridSelection) – např. po hromadném přiřazení dotyku.</summary>
        private MeasPoint[] _keepSelected;
        private readonly DataGridViewComboBoxColumn _colTolerance;
        private readonly DataGridViewComboBoxColumn _colProbe;
        private readonly Button _btnAssignProbe;
        private readonly ComboBox _cbUcs;
        private readonly ComboBox _cbProbe;
        private readonly ComboBox _cbType;
        private readonly Button _btnAdd;
        private readonly Button _btnPlane;
        private readonly Button _btnEdit;
        private readonly DataGridViewTextBoxColumn _colFeature;
        private readonly DataGridViewTextBoxColumn _colColor;

        /// <summary>Úprava bodů: kulička zasažená při stisku myši, místo stisku a příznak tažení.</summary>
        private MeasPoint _pressHit;
        /// <summary>
        /// Screen position of the last mouse press during point editing, used as the origin for
        /// telling a click from a drag.
        /// </summary>
        private int _pressX;
        private int _pressY;
        /// <summary>
        /// Set once the mouse has moved more than 4 px since the press, which turns a press on a
        /// ball into a move instead of a selection.
        /// </summary>
        private bool _dragged;
        /// <summary>
        /// Raised while RestoreGridSelection changes rows, so the SelectionChanged handler does not
        /// feed those programmatic changes back into _project.Selected.
        /// </summary>
        private bool _restoringSelection;

        private readonly MeasProject _project = new MeasProject();
        /// <summary>
        /// Chooses which handler OnPointPicked calls; TogglePicking sets it before picking starts,
        /// and it keeps its value after picking ends.
        /// </summary>
        private PickPurpose _purpose = PickPurpose.MeasurePoints;
        private readonly NumericUpDown _numApproach;
        private readonly NumericUpDown _numZClear;
        private readonly NumericUpDown _numTransparency;
        /// <summary>
        /// While true, OnProbeChanged, OnUcsChanged and OnTypeChanged return at once and
        /// UpdatePreview does nothing; every setter clears it in a finally block or right after.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// Only wires controls and events here; _settings stays null until the Load handler runs,
        /// so nothing in this constructor reads it directly.
        /// </summary>
        public MeasPointsForm(CimatronSession session)
        {
            _session = session;
            _pickService = new PickService(session);
            _ucsService = new UcsService(session);
            _previewService = new PreviewService(session);
            _distanceService = new DistanceService(session);
            _viewService = new ViewService(session);
            _surfaceService = new SurfaceService(session);
            _stepExportService = new StepExportService(session);

            Text = "t-cmm " + AppVersion + " – CMM měřicí body";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(820, 620);
            MinimumSize = new Size(640, 440);
            ShowInTaskbar = false;
            // KeyPreview lets the form's KeyDown handler see the Delete key before the focused
            // grid handles it.
            KeyPreview = true;
            Font = new Font("Segoe UI", 9f);

            // --- Horní panel: UCS + dotyk, nájezd, Z-clear a volba Typ měření (Kontrola/Preset) ---
            GroupBox grpTop = new GroupBox
            {
                Text = "Nastavení měření",
                Dock = DockStyle.Top,
                Height = 178,
                Padding = new Padding(8)
            };
            TableLayoutPanel tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 4
            };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            _cbUcs = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            _cbUcs.SelectedIndexChanged += delegate { OnUcsChanged(); };

            _cbProbe = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, FormattingEnabled = true };
            // Probe items are shown by their DisplayText instead of ToString, while SelectedItem
            // still holds the Probe object.
            _cbProbe.Format += delegate(object s, ListControlConvertEventArgs e)
            {
                Probe p = e.ListItem as Probe;
                if (p != null) e.Value = p.DisplayText;
            };
            _cbProbe.SelectedIndexChanged += delegate { OnProbeChanged(); };

            // Approach runs 0 to 1000 mm with two decimals, the Z clearance plane runs from -10000
            // to 10000 mm, and transparency is a whole percentage that steps by 10.
            _numApproach = NewNumber(0m, 1000m, 2);
            _numZClear = NewNumber(-10000m, 10000m, 2);
            _numTransparency = NewNumber(0m, 100m, 0);
            _numTransparency.Increment = 10m;

            // NewCombo already selects index 0, and the handler is attached afterwards, so
            // building the combo does not call OnTypeChanged.
            _cbType = NewCombo("Kontrola", "Preset");
            _cbType.SelectedIndexChanged += delegate { OnTypeChanged(); };

            AddRow(tbl, 0, "Typ měření:", _cbType, "UCS:", _cbUcs);
            AddRow(tbl, 1, "Dotyk:", _cbProbe, "Nájezd [mm]:", _numApproach);
            AddRow(tbl, 2, "Rovina přejezdu Z:", _numZClear, "Průhlednost náhledu [%]:", _numTransparency);
            // These two handlers have no _updating guard, so values set in code (defaults,
            // SetDefaultZClear, a loaded project) also reach _project; both call
            // InvalidateCollisions because earlier results were computed with the old value.
            _numApproach.ValueChanged += delegate { _project.ApproachDistance = (double)_numApproach.Value; _project.InvalidateCollisions(); };
            _numZClear.ValueChanged += delegate { _project.ZClear = (double)_numZClear.Value; _project.InvalidateCollisions(); };
            // Transparency only changes how the preview is drawn, so it only redraws and does not
            // touch collision results.
            _numTransparency.ValueChanged += delegate { _project.PreviewTransparency = (int)_numTransparency.Value; UpdatePreview(); };
            CheckBox chkShape = new CheckBox
            {
                Text = "Zobrazit tvar sondy",
                AutoSize = true,
                Checked = _project.ShowProbeShape
            };
            chkShape.CheckedChanged += delegate { _project.ShowProbeShape = chkShape.Checked; UpdatePreview(); };
            // An empty label fills the left pair of cells so that the checkbox lands in the
            // right-hand column of the last row.
            AddRow(tbl, 3, "", new Label(), "", chkShape);
            grpTop.Controls.Add(tbl);

            // --- Tabulka bodů ---
            _grid = new PointsGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            // Text columns are read-only (see AddColumn); only the Probe and Tolerance combo
            // columns can be edited in the grid.
            AddColumn("Name", "Bod", null);
            _colFeature = AddColumn("Feature", "Prvek", null);
            _colFeature.Visible = false;
            // Coordinates show three decimals and normal components four, for display only; the
            // bound values keep full precision.
            AddColumn("X", "X", "F3");
            AddColumn("Y", "Y", "F3");
            AddColumn("Z", "Z", "F3");
            AddColumn("NX", "nX", "F4");
            AddColumn("NY", "nY", "F4");
            AddColumn("NZ", "nZ", "F4");
            // Barva se nevybírá znovu – převezme se s plochou (FaceColor + tolerance podle barev).
            _colColor = AddColumn("FaceColor", "Barva", null);
            _colColor.FillWeight = 60f;
            // Dotyk (kontrola): kliknutí do buňky otevře nabídku dotyků (PointsGridView.InterceptClick).
            _colProbe = new DataGridViewComboBoxColumn
            {
                DataPropertyName = "Probe",
                HeaderText = "Dotyk",
                FlatStyle = FlatStyle.Flat,
                FillWeight = 80f
            };
            _grid.Columns.Add(_colProbe);
            // ParsingApplied stops the grid from trying to convert the string itself. For example,
            // if the typed name is not among _settings.Probes, the cell keeps the point's current
            // probe, or null when the row has no point.
            _grid.CellParsing += delegate(object s, DataGridViewCellParsingEventArgs e)
            {
                // Sloupec je vázaný na objekt Probe: jméno se převede na dotyk z nastavení,
                // jinak zůstane dosavadní dotyk bodu.
                if (e.ColumnIndex != _colProbe.Index || !(e.Value is string)) return;
                MeasPoint point = _grid.Rows[e.RowIndex].DataBoundItem as MeasPoint;
                string name = (string)e.Value;
                e.Value = _settings.Probes.FirstOrDefault(p => p.Name == name) ?? point?.Probe;
                e.ParsingApplied = true;
            };
            // The renumbering and the collision check are posted with BeginInvoke, so they run
            // after the grid has finished committing the cell; both of them reset the list
            // bindings, which rebuilds the rows.
            _grid.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex != _colProbe.Index) return;
                MeasPoint mp = _grid.Rows[e.RowIndex].DataBoundItem as MeasPoint;
                if (mp != null) BeginInvoke(new Action(delegate { OnPointsProbeChanged(new[] { mp }); }));
            };
            // Returning true consumes the click. Only the visible Probe column (Measure type)
            // opens the probe menu; all other cells behave as usual.
            _grid.InterceptClick = delegate(int row, int col)
            {
                if (col != _colProbe.Index || !_colProbe.Visible) return false; // ostatní buňky normálně
                ShowProbeMenu();
                return true;
            };
            _colTolerance = new DataGridViewComboBoxColumn
            {
                DataPropertyName = "ToleranceLabel",
                HeaderText = "Tolerance",
                FlatStyle = FlatStyle.Flat,
                FillWeight = 80f
            };
            _grid.Columns.Add(_colTolerance);
            AddColumn("CollisionText", "Kolize", null).FillWeight = 130f;
            _grid.CellFormatting += Grid_CellFormatting;
            // A combo value that is not among the column's items is rejected silently, and the
            // cell keeps its previous value instead of showing the default error dialog.
            _grid.DataError += delegate(object s, DataGridViewDataErrorEventArgs e)
            {
                e.ThrowException = false; // neplatná hodnota combo boxu se jen ponechá
                e.Cancel = true;
            };
            // Commits a combo choice as soon as it is picked, so CellValueChanged fires at once
            // and not only when the cell loses focus.
            _grid.CurrentCellDirtyStateChanged += delegate
            {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewComboBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.DataSource = _project.Points;
            // Every change to the list redraws the preview. After a Reset the rows do not exist
            // yet, so reselection is posted to run after the grid has rebuilt them.
            _project.Points.ListChanged += delegate(object s, ListChangedEventArgs e)
            {
                UpdatePreview();
                // Po Reset (přečíslování, ResetBindings) se řádky v DataGridView teprve vytvářejí – výběr nastavíme až poté.
                if (e.ListChangedType == ListChangedType.Reset && IsHandleCreated)
                    BeginInvoke(new Action(RestoreGridSelection));
            };
            // Only a selection made by the user while the grid has focus updates
            // _project.Selected, which becomes the first selected row; selection changes made in
            // code are ignored.
            _grid.SelectionChanged += delegate
            {
                if (!_grid.Focused || _restoringSelection)
                    return; // výběr řádků se mění i programově (načtení projektu, RestoreGridSelection)
                _project.Selected = SelectedPoints().FirstOrDefault();
                UpdatePreview();
            };

            // --- Spodní řádek s tlačítky ---
            FlowLayoutPanel pnlBottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(4)
            };
            Button btnClose = new Button { Text = "Zavřít", Width = 100 };
            btnClose.Click += delegate { Close(); };

            // Přidávání bodů: u presetu výběr horní plochy.
            _btnAdd = new Button { Text = "Přidat body", Width = 100 };
            // The same button picks the top face in Preset and free measuring points in Measure;
            // UpdateModeUi keeps its caption matching.
            _btnAdd.Click += delegate { TogglePicking(_project.Type == MeasType.Preset ? PickPurpose.PresetTop : PickPurpose.MeasurePoints); };

            _btnPlane = new Button { Text = "Bod roviny Z", Width = 100, Visible = false };
            _btnPlane.Click += delegate { TogglePicking(PickPurpose.PresetPlane); };
            // Pick events are subscribed once here; each handler checks _purpose or the measuring
            // type to decide what the pick means.
            _pickService.PointPicked += OnPointPicked;
            _pickService.FacePicked += OnFacePicked;
            _pickService.MouseEvent += OnMouseEvent;

            // Úprava bodů (přesun na plochu) – výběr kuličky kliknutím, přesun kliknutím nebo tahem.
            _btnEdit = new Button { Text = "Upravit body", Width = 100 };
            _btnEdit.Click += delegate { TogglePicking(PickPurpose.EditPoints); };
            // PickingEnding clears the preview; PickingEnded then restores the button captions and
            // posts a fresh redraw.
            _pickService.PickingEnding += delegate { _previewService.Clear(); };
            _pickService.PickingEnded += OnPickingEnded;

            Button btnRemove = new Button { Text = "Odebrat bod", Width = 100 };
            btnRemove.Click += delegate { RemoveSelected(); };

            Button btnFlip = new Button { Text = "Otočit normálu", Width = 100 };
            btnFlip.Click += delegate { FlipSelected(); };

            _btnAssignProbe = new Button { Text = "Přiřadit dotyk", Width = 100 };
            _btnAssignProbe.Click += delegate { AssignProbeToSelected(); };

            Button btnClear = new Button { Text = "Smazat všechny body", AutoSize = true };
            btnClear.Click += delegate { ClearAllPoints(); };

            Button btnSettings = new Button { Text = "Nastavení…", Width = 100 };
            btnSettings.Click += delegate { OpenSettings(); };

            // The panel flows right to left, so the first button added, Close, ends up at the
            // right edge.
            pnlBottom.Controls.Add(btnClose);
            Button btnExport = new Button { Text = "Export XML", Width = 100 };
            btnExport.Click += delegate { ExportXml(); };
            pnlBottom.Controls.Add(btnExport);
            pnlBottom.Controls.Add(btnSettings);

            FlowLayoutPanel pnlMid = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(4, 4, 4, 0)
            };
            pnlMid.Controls.Add(_btnAdd);
            pnlMid.Controls.Add(_btnPlane);
            pnlMid.Controls.Add(_btnEdit);
            pnlMid.Controls.Add(btnRemove);
            pnlMid.Controls.Add(btnFlip);
            pnlMid.Controls.Add(_btnAssignProbe);
            pnlMid.Controls.Add(btnClear);

            _lblInfo = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                Padding = new Padding(4),
                AutoEllipsis = true
            };

            // Docking is laid out from the last added control back to the first, so the bottom
            // panel sits lowest, with the middle panel and the info label above it, the group box
            // at the top and the grid filling the rest.
            Controls.Add(_grid);
            Controls.Add(grpTop);
            Controls.Add(_lblInfo);
            Controls.Add(pnlMid);
            Controls.Add(pnlBottom);

            // Delete removes the selected rows only when the grid has focus, so pressing Delete in
            // a numeric box keeps its normal meaning.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Delete && _grid.Focused)
                {
                    RemoveSelected();
                    e.Handled = true;
                }
            };

            // The order matters: ApplySettings and LoadUcsList need _settings (probes, UCS name
            // filter, Z offset), and the type is set before the project is loaded. Loading is
            // posted so the dialog appears before any message box it may show.
            Load += delegate
            {
                LoadSettings();
                ApplySettings(applyDefaults: true);
                LoadUcsList();
                // Výchozí typ měření je Preset.
                SetType(MeasType.Preset, confirm: false, loadProject: false);
                RefreshDocumentInfo();
                BeginInvoke(new Action(() => TryLoadProject(preferType: MeasType.Preset)));
            };
            // The user may switch documents while the dialog is open, so the info line is
            // refreshed each time the dialog is activated.
            Activated += delegate { RefreshDocumentInfo(); };
            // Removes the preview geometry and stops any interactive pick before the dialog
            // closes.
            FormClosing += delegate { _previewService.Clear(); _pickService.Stop(); };
        }

        private void LoadSettings()
        {
            // The local settings come first because the shared settings are loaded through them;
            // Debug turns on debug logging at once.
            _local = AppSettings.LoadLocal();
            Log.DebugEnabled = _local.Debug;
            SettingsSource source;
            // The settings source is discarded; only the message is kept for the info line.
            _settings = AppSettings.LoadShared(_local, out source, out _settingsMessage);
        }

        /// <summary>Doplní UI podle sdíleného nastavení (dotyky, tolerance, implicitní hodnoty).</summary>
        private void ApplySettings(bool applyDefaults)
        {
            // The flag mutes OnProbeChanged and preview redraws while the probe combo is rebound,
            // so a temporary SelectedItem does not overwrite the project probe.
            _updating = true;
            try
            {
                string selectedName = _project.Probe?.Name;
                // Clearing DataSource first forces a full rebind; ToList gives the combo its own
                // list instead of the settings collection.
                _cbProbe.DataSource = null;
                _cbProbe.DataSource = _settings.Probes.ToList();
                // Keeps the previously chosen probe if a probe with the same name still exists,
                // otherwise takes the first probe; with no probes at all, the project probe
                // becomes null.
                _cbProbe.SelectedItem = _settings.Probes.FirstOrDefault(p => p.Name == selectedName)
                                        ?? _settings.Probes.FirstOrDefault();
                _project.Probe = _cbProbe.SelectedItem as Probe;

                // Dotyky bodů se převezmou z nového nastavení podle jména (jinak zůstane původní).
                foreach (MeasPoint p in _project.Points.Where(p => p.Probe != null))
                    p.Probe = _settings.Probes.FirstOrDefault(x => x.Name == p.Probe.Name) ?? p.Probe;
                RefreshProbeChoices();

                // The tolerance combo lists labels only. Points with a Feature (preset points) are
                // skipped, and a free point whose label has disappeared falls back to the
                // tolerance for its face color.
                _colTolerance.Items.Clear();
                foreach (ToleranceDef t in _settings.Tolerances) _colTolerance.Items.Add(t.Label);
                // Tolerance, která v nastavení už není – znovu podle barvy plochy.
                foreach (MeasPoint p in _project.Points.Where(p => p.Feature == null))
                    if (_settings.Tolerances.All(t => t.Label != p.ToleranceLabel))
                        p.ToleranceLabel = _settings.ToleranceForColor(p.FaceColor);

                // Defaults are applied only when the dialog loads; after the settings dialog,
                // applyDefaults is false, so values the user entered are kept.
                if (applyDefaults)
                {
                    // Clamp keeps a default that lies outside the control's range from throwing;
                    // for example, an approach of 1500 becomes 1000.
                    _numApproach.Value = Clamp(_numApproach, _settings.Defaults.ApproachDistance);
                    _numTransparency.Value = Clamp(_numTransparency, _settings.Defaults.PreviewTransparency);
                    _project.ApproachDistance = (double)_numApproach.Value;
                    _project.PreviewTransparency = (int)_numTransparency.Value;
                }
            }
            finally
            {
                _updating = false;
            }
            // Runs after the flag is cleared, so a changed edge offset or depth rebuilds the
            // preset lines, and previews and collision results follow the new settings.
            if (_project.Type == MeasType.Preset) TryRegeneratePresetLines();
            _project.InvalidateCollisions();
            UpdatePreview();
        }

        private void OpenSettings()
        {
            // Nothing changes unless the dialog returns OK; the form's Local and Shared objects
            // then replace the current settings.
            using (SettingsForm form = new SettingsForm(_local, _settings, _settingsMessage))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                _local = form.Local;
                Log.DebugEnabled = _local.Debug;
                _settings = form.Shared;
                _settingsMessage = "Nastavení uloženo: " + AppSettings.SharedFilePath(_local);
            }
            ApplySettings(applyDefaults: false);
            RefreshDocumentInfo();
        }

        private void OnProbeChanged()
        {
            if (_updating) return;
            _project.Probe = _cbProbe.SelectedItem as Probe;
            // In Measure each point keeps its own probe, so a new default probe does not affect
            // existing collision results; in Preset the project probe is the one that is checked.
            if (_project.Type == MeasType.Measure) return; // u Kontroly mají body vlastní přiřazený dotyk
            _project.InvalidateCollisions();
            UpdatePreview();
        }

        #region UCS

        private void LoadUcsList()
        {
            List<UcsFrame> ucs;
            string activeName;
            try
            {
                // If the UCS list cannot be read, the model frame alone is offered and treated as
                // active, so the dialog still works.
                ucs = _ucsService.GetAllUcs(out activeName);
            }
            catch (Exception ex)
            {
                Log.Error("Načtení UCS selhalo", ex);
                ucs = new List<UcsFrame> { UcsFrame.Model };
                activeName = UcsFrame.Model.Name;
            }
            _updating = true;
            try
            {
                _cbUcs.Items.Clear();
                foreach (UcsFrame u in ucs)
                    _cbUcs.Items.Add(new UcsItem(u, u.Name == activeName));
                // UCS s textem z UcsNameFilter v názvu má přednost před aktivním UCS.
                string filter = _settings?.Defaults.UcsNameFilter?.Trim();
                // A non-empty UcsNameFilter picks the first UCS whose name contains it, ignoring
                // case; for example, filter "top" matches "Top_1" even if another UCS is active.
                int wanted = string.IsNullOrEmpty(filter)
                    ? -1
                    : ucs.FindIndex(u => u.Name != null &&
                                         u.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
                // FindIndex returns -1 when the active name is missing, and Math.Max turns that
                // into the first item.
                _cbUcs.SelectedIndex = wanted >= 0
                    ? wanted
                    : Math.Max(0, ucs.FindIndex(u => u.Name == activeName));
                if (!string.IsNullOrEmpty(filter))
                    Log.Info(wanted >= 0
                        ? "UCS podle názvu „" + filter + "“: " + ucs[wanted].Name
                        : "UCS s „" + filter + "“ v názvu nenalezen – aktivní UCS");
            }
            finally
            {
                _updating = false;
            }
            // OnUcsChanged was muted while the combo filled, so the chosen frame is applied here
            // directly, followed by its Z clearance.
            UcsFrame selected = ((UcsItem)_cbUcs.SelectedItem).Ucs;
            _project.ChangeUcs(selected);
            SetDefaultZClear();
            UpdatePreview();
        }

        private void OnUcsChanged()
        {
            if (_updating) return;
            UcsItem item = _cbUcs.SelectedItem as UcsItem;
            if (item == null) return;
            // Preset points are cleared after a confirmation message because they belong to the
            // old frame; Measure points are not cleared here.
            if (_project.Type == MeasType.Preset && _project.Points.Count > 0)
            {
                // Body presetu platí v konkrétním UCS – po změně UCS se smažou.
                _project.Clear();
                Info("Po změně UCS je nutné znovu vybrat horní plochu a bod roviny Z.", MessageBoxIcon.Information, caption: "Preset");
            }
            _project.ChangeUcs(item.Ucs);
            _project.InvalidateCollisions();
            SetDefaultZClear();
            Log.Info("Zvolen UCS: " + item.Ucs);
            UpdatePreview();
        }

        /// <summary>
        /// Rovina přejezdu Z = nejvyšší bod modelu v tomto UCS + odstup (implicitně 10 mm, viz nastavení).
        /// </summary>
        private void SetDefaultZClear()
        {
            try
            {
                Box3 box = _ucsService.GetModelBox(_project.Ucs);
                if (box == null) return;
                decimal value = (decimal)Math.Ceiling(box.Max.Z + (_settings?.Defaults.ZClearOffset ?? 10.0));
                // Setting Value fires the unguarded ValueChanged handler, which copies the new
                // clearance into _project and invalidates collisions.
                _numZClear.Value = Math.Max(_numZClear.Minimum, Math.Min(_numZClear.Maximum, value));
            }
            catch (Exception ex)
            {
                Log.Error("Zjištění obálky modelu selhalo", ex);
            }
        }
        #endregion

        #region Výběr bodu / horní plochy

        /// <summary>
        /// One button starts and stops picking: if any pick is active, the click only stops it,
        /// whatever purpose the button stands for.
        /// </summary>
        private void TogglePicking(PickPurpose purpose)
        {
            if (_pickService.IsActive)
            {
                _pickService.Stop();
                return;
            }
            try
            {
                _purpose = purpose;
                _previewService.Clear();
                // Only the top-face pick selects faces; adding, Z-plane and edit picks all work
                // with points on surfaces.
                _pickService.Start(purpose == PickPurpose.PresetTop ? PickMode.Face : PickMode.PointOnFace);
                Button btn;
                switch (purpose)
                {
                    case PickPurpose.EditPoints: btn = _btnEdit; break;
                    case PickPurpose.PresetPlane: btn = _btnPlane; break;
                    default: btn = _btnAdd; break;
                }
                // Only the button that started picking shows the "stop" caption; UpdateModeUi
                // resets all captions when picking ends.
                btn.Text = purpose == PickPurpose.EditPoints ? "Ukončit úpravy" : "Ukončit výběr";
                if (purpose == PickPurpose.EditPoints)
                    Log.Info("Úprava bodů: kliknutím na kuličku vyberte bod, kliknutím na plochu (nebo tahem kuličky) ho přesuňte.");
            }
            catch (Exception ex)
            {
                Log.Error("Spuštění výběru selhalo", ex);
            }
            UpdatePreview();
        }

        /// <summary>Přidání bodu / nastavení bodu roviny Z / úprava bodu (v UCS) – interaktivní výběr v Cimatronu.</summary>
        private void OnPointPicked(PickedPoint picked)
        {
            if (_purpose == PickPurpose.PresetPlane) { OnPresetPlanePicked(picked); return; }
            if (_purpose == PickPurpose.EditPoints) { OnEditPicked(picked); return; }
            MeasPoint point = new MeasPoint
            {
                Position = _project.Ucs.ToLocalPoint(picked.Point),
                Normal = _project.Ucs.ToLocalVector(picked.Normal).Normalized(),
                FaceColor = picked.FaceColor,
                ToleranceLabel = _settings.ToleranceForColor(picked.FaceColor),
                Probe = _project.Probe
            };
            _project.Points.Add(point);
            _project.Renumber();
            CheckCollisions(new[] { point });
            // A point that collides gets one try with its normal reversed before it stays marked
            // as faulty.
            if (point.Collision.IsCollision) TryFlipToAvoidCollision(point);
        }

        /// <summary>
        /// Bod bez kolize je lepší: kolize se zkusí vyřešit otočením normály o 180°.
        /// Nezmizí-li kolize ani tak, zůstane původní normála a bod je chybný
        /// (dá se opravit tlačítkem „Otočit normálu“).
        /// </summary>
        private void TryFlipToAvoidCollision(MeasPoint point)
        {
            Vec3 original = point.Normal;
            CollisionResult originalResult = point.Collision;
            point.Normal = -original;
            CheckCollisions(new[] { point });
            if (!point.Collision.IsCollision && point.Collision.Status != CollisionStatus.Unknown)
            {
                Log.Info(string.Format("{0}: kolize odstraněna otočením normály → {1}", point.Name, point.Normal));
                return;
            }
            Log.Info(point.Name + ": kolize i s otočenou normálou (" + point.Collision.ShortText + ") – vrácena původní normála");
            point.Normal = original;
            point.Collision = originalResult;
            // CheckCollisions refreshed the grid with the flipped state, so the bindings are reset
            // again to show the restored values.
            _project.Points.ResetBindings(); // v tabulce zase platí původní normála/kolize
        }

        /// <summary>Kontrola dotyku bodů s plochou a kolize sondy s modelem.</summary>
        private void CheckCollisions(IList<MeasPoint> points)
        {
            try
            {
                _surfaceService.CheckContact(_project, points, ContactTolerance);
            }
            catch (Exception ex)
            {
                Log.Error("Kontrola dotyku selhala", ex);
            }
            try
            {
                // SafetyDistance comes from the shared defaults, so a changed setting only affects
                // points checked again after the change.
                _distanceService.CheckPoints(_project, points, _settings.Defaults.SafetyDistance);
            }
            catch (Exception ex)
            {
                Log.Error("Kontrola kolizí selhala", ex);
            }
            _project.Points.ResetBindings();
        }

        private void OnPickingEnded()
        {
            // Restores the button captions right away; the redraw is posted so it runs after the
            // pick service has finished ending the pick.
            UpdateModeUi();
            BeginInvoke(new Action(() => { if (!IsDisposed) UpdatePreview(); }));
        }

        private void RemoveSelected()
        {
            MeasPoint[] selected = SelectedPoints();
            // Nothing happens when no rows are selected. Otherwise all selected points are removed
            // first and renumbered once.
            if (selected.Length == 0) return;
            foreach (MeasPoint p in selected)
                _project.Points.Remove(p);
            _project.Renumber();
        }

        /// <summary>Převrácení normály vybraných bodů o 180°.</summary>
        private void FlipSelected()
        {
            foreach (MeasPoint p in SelectedPoints())
            {
                p.Normal = -p.Normal;
                p.Collision = CollisionResult.Unknown; // kolizi je třeba ověřit znovu
            }
            _project.Points.ResetBindings();
        }

        /// <summary>
        /// Rows whose bound item is not a MeasPoint are dropped, so the array may be shorter than
        /// the selection.
        /// </summary>
        private MeasPoint[] SelectedPoints()
        {
            return _grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.DataBoundItem as MeasPoint)
                .Where(p => p != null).ToArray();
        }
        #endregion

        #region Dotyk (sonda)

        /// <summary>Zobrazení buněk: jméno dotyku, podbarvení řádku podle kolize / dotyku s plochou
        /// a barva plochy jako hex hodnota na podkladu této barvy.</summary>
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex == _colProbe.Index && e.RowIndex >= 0)
            {
                // The bound point's probe name is preferred; the cell value, either a Probe or a
                // string, is only a fallback.
                e.Value = (_grid.Rows[e.RowIndex].DataBoundItem as MeasPoint)?.Probe?.Name
                          ?? (e.Value as Probe)?.Name ?? e.Value as string;
                e.FormattingApplied = true;
            }
            MeasPoint mp = e.RowIndex >= 0 ? _grid.Rows[e.RowIndex].DataBoundItem as MeasPoint : null;
            if (mp?.Collision != null && _grid.Columns[e.ColumnIndex].DataPropertyName != "FaceColor")
            {
                if (mp.OffSurface)
                {
                    e.CellStyle.BackColor = Color.LightSteelBlue;
                    e.CellStyle.ForeColor = Color.Navy;
                    e.CellStyle.SelectionBackColor = Color.RoyalBlue;
                }
                else if (mp.HasError)
                {
                    e.CellStyle.BackColor = Color.MistyRose;
                    e.CellStyle.ForeColor = Color.DarkRed;
                    e.CellStyle.SelectionBackColor = Color.IndianRed;
                }
                else if (mp.Collision.Status == CollisionStatus.Warning || mp.NormalWarning)
                {
                    e.CellStyle.BackColor = Color.LightYellow;
                    e.CellStyle.SelectionBackColor = Color.Goldenrod;
                }
            }
            // Only Color values in the face-color column are turned into hex text. An empty color
            // shows "-" and keeps the default style.
            if (_grid.Columns[e.ColumnIndex].DataPropertyName != "FaceColor" || !(e.Value is Color)) return;
            Color c = (Color)e.Value;
            e.Value = c.IsEmpty ? "-" : SharedSettings.ToHex(c);
            if (!c.IsEmpty)
            {
                // Políčko podbarvené barvou plochy
                e.CellStyle.BackColor = c;
                e.CellStyle.SelectionBackColor = c;
                // The text turns black on colors brighter than 0.5 and white on darker ones, so
                // the hex code stays readable.
                e.CellStyle.ForeColor = c.GetBrightness() > 0.5f ? Color.Black : Color.White;
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
            }
            e.FormattingApplied = true;
        }
        #endregion

        #region Typ měření (Kontrola / Preset)

        private void OnTypeChanged()
        {
            if (_updating) return;
            // Combo index 1 means Preset and index 0 means Kontrola (Measure); the user's change
            // asks for confirmation and loads that type's saved project.
            SetType(_cbType.SelectedIndex == 1 ? MeasType.Preset : MeasType.Measure, confirm: true, loadProject: true);
        }

        /// <summary>
        /// The combo is first synced under the flag so that it cannot call back into this method.
        /// If the type does not change, only the mode UI is refreshed; otherwise picking stops, the
        /// points are cleared and the new type's project may be loaded.
        /// </summary>
        private void SetType(MeasType newType, bool confirm, bool loadProject)
        {
            _updating = true;
            _cbType.SelectedIndex = newType == MeasType.Preset ? 1 : 0;
            _updating = false;
            if (newType == _project.Type) { UpdateModeUi(); return; }
            // Confirmation is asked only when there are points to lose; if the user answers No,
            // the combo goes back to the current type without any other change.
            if (confirm && _project.Points.Count > 0 &&
                MessageBox.Show(this, "Změna typu měření smaže všechny body. Pokračovat?", "Typ měření",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                _updating = true;
                _cbType.SelectedIndex = _project.Type == MeasType.Preset ? 1 : 0;
                _updating = false;
                return;
            }
            _pickService.Stop();
            _project.Clear();
            _project.Type = newType;
            Log.Info("Typ měření: " + newType);
            UpdateModeUi();
            UpdatePreview();
            if (loadProject) TryLoadProject(preferType: newType);
        }

        /// <summary>
        /// Nabídka dotyků po kliknutí do sloupce Dotyk – platí pro vybrané body.
        /// </summary>
        private void ShowProbeMenu()
        {
            MeasPoint[] selected = SelectedPoints();
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (Probe probe in _settings.Probes)
            {
                ToolStripMenuItem mi = new ToolStripMenuItem(probe.Name)
                {
                    Checked = selected.All(p => p.Probe?.Name == probe.Name)
                };
                mi.Click += delegate { AssignProbe(selected, probe); };
                menu.Items.Add(mi);
            }
            // Menu je lokální – po zavření se uvolní.
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(Cursor.Position);
        }

        /// <summary>Znovu sestaví výběr dotyku v tabulce (položky jsou z aktuálního nastavení).</summary>
        private void RefreshProbeChoices()
        {
            List<string> names = _settings.Probes.Select(p => p.Name).ToList();
            foreach (MeasPoint p in _project.Points)
                if (p.Probe != null && !names.Contains(p.Probe.Name)) names.Add(p.Probe.Name);
            _colProbe.DataSource = names;
        }

        private void AssignProbeToSelected()
        {
            AssignProbe(SelectedPoints(), _project.Probe);
        }

        /// <summary>
        /// Přiřazení dotyku vybraným bodům. Jen pro Kontrolu.
        /// </summary>
        private void AssignProbe(MeasPoint[] points, Probe probe)
        {
            // Works only for Measure, a non-null probe and at least one point; preset points have
            // no probe of their own.
            if (_project.Type != MeasType.Measure || probe == null || points.Length == 0) return;
            foreach (MeasPoint p in points) p.Probe = probe;
            Log.Info("Dotyk " + probe.Name + " přiřazen bodům " + string.Join(", ", points.Select(p => p.Name)));
            // The renumbering resets the list and rebuilds the rows later, so the points are
            // stored here for RestoreGridSelection to select again.
            _keepSelected = points; // Renumber → ListChanged vytvoří řádky až asynchronně – vybrané řádky se obnoví
            OnPointsProbeChanged(points);
        }

        private void OnPointsProbeChanged(IList<MeasPoint> points)
        {
            // Renumbers first, then checks collisions for the changed points only, since their
            // probe geometry has changed.
            _project.Renumber();
            CheckCollisions(points);
        }

        private void ClearAllPoints()
        {
            // Returns early only when there is nothing to clear: no points and no preset top face.
            if (_project.Points.Count == 0 && _project.PresetTop == null) return;
            if (MessageBox.Show(this, string.Format("Smazat všechny body ({0})?", _project.Points.Count), "Smazat všechny body",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _pickService.Stop();
            _project.Clear();
            Log.Info("Smazány všechny body");
            UpdatePreview();
        }

        /// <summary>Přepnutí tlačítek a sloupců tabulky podle typu měření.</summary>
        private void UpdateModeUi()
        {
            bool preset = _project.Type == MeasType.Preset;
            _btnAdd.Text = preset ? "Horní plocha" : "Přidat body";
            _btnPlane.Text = "Bod roviny Z";
            _btnEdit.Text = "Upravit body";
            _btnPlane.Visible = preset;
            _colFeature.Visible = preset;
            _colTolerance.Visible = !preset;
            _colProbe.Visible = !preset;
            _btnAssignProbe.Visible = !preset;
            _colColor.Visible = !preset;
        }

        /// <summary>
        /// Preset – vybraná horní plocha z Cimatronu: obálka plochy se převede do UCS a z ní se vygenerují body.
        /// Není-li ještě bod roviny Z, rovnou se spustí jeho výběr.
        /// </summary>
        private void OnFacePicked(PickedFace face)
        {
            BeginInvoke(new Action(() => _pickService.Stop()));
            Box3 box = face.ModelBox.ToLocal(_project.Ucs);
            Log.Info(string.Format("Preset – horní plocha v UCS {0}: {1}", _project.Ucs.Name, box));
            if (!face.IsPlanar || box.Max.Z - box.Min.Z > ContactTolerance)
            {
                Info(string.Format("Vybraná plocha není rovinná a vodorovná v UCS {0} (rozsah Z {1:0.###} … {2:0.###}).",
                         _project.Ucs.Name, box.Min.Z, box.Max.Z),
                     MessageBoxIcon.Warning, caption: "Preset");
                return;
            }
            try
            {
                _project.SetPresetTop(box, _settings.Defaults.PresetEdgeOffset, _settings.Defaults.PresetDepth);
                // Only the points of the new top face are checked here; the Z-plane points are
                // checked when they are picked.
                CheckCollisions(_project.Points.Where(pt => pt.Feature != PlaneFeature).ToList());
                CheckPlaneInsideTop();
                // The Z-plane pick is posted after the posted Stop, so it runs once picking has
                // ended, and the conditions are checked again at that time.
                if (_project.Points.All(pt => pt.Feature != PlaneFeature))
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (!_pickService.IsActive && _project.Type == MeasType.Preset && _project.PresetTop != null)
                            TogglePicking(PickPurpose.PresetPlane);
                    }));
                }
            }
            catch (InvalidOperationException ex)
            {
                Info(ex.Message, MessageBoxIcon.Warning, caption: "Preset");
            }
        }

        /// <summary>Preset – zvolený bod roviny Z: z něj se zrcadlením dopočítají ostatní body roviny Z.</summary>
        private void OnPresetPlanePicked(PickedPoint picked)
        {
            BeginInvoke(new Action(() => _pickService.Stop()));
            Vec3 point = _project.Ucs.ToLocalPoint(picked.Point);
            Vec3 normal = _project.Ucs.ToLocalVector(picked.Normal).Normalized();
            _project.SetPresetPlane(PresetGenerator.MirrorPlanePoints(point, normal));
            CheckCollisions(_project.Points.Where(pt => pt.Feature == PlaneFeature).ToList());
            Log.Info(string.Format("Preset – bod roviny Z: {0}, normála {1}", point, normal));
            CheckPlaneInsideTop();
        }

        /// <summary>Upozornění, pokud některý bod roviny Z leží v XY mimo horní plochu.</summary>
        private void CheckPlaneInsideTop()
        {
            Box3 top = _project.PresetTop;
            if (top == null) return;
            List<string> outside = _project.Points
                .Where(pt => pt.Feature == PlaneFeature)
                .Where(pt => pt.X < top.Min.X || pt.X > top.Max.X || pt.Y < top.Min.Y || pt.Y > top.Max.Y)
                .Select(pt => pt.Name)
                .ToList();
            if (outside.Count == 0) return;
            Info("Body roviny Z " + string.Join(", ", outside) + " leží mimo horní plochu "
                 + string.Format("(X {0:0.###} … {1:0.###}, Y {2:0.###} … {3:0.###}). ", top.Min.X, top.Max.X, top.Min.Y, top.Max.Y)
                 + "Zrcadlení probíhá podle os UCS – zkontrolujte UCS nebo body přesuňte (Upravit body).",
                MessageBoxIcon.Warning, caption: "Preset");
        }

        /// <summary>Přepočet bodů čar presetu podle okraje a hloubky z nastavení.</summary>
        private void TryRegeneratePresetLines()
        {
            try
            {
                _project.RegeneratePresetLines(_settings.Defaults.PresetEdgeOffset, _settings.Defaults.PresetDepth);
            }
            catch (InvalidOperationException ex)
            {
                Info(ex.Message, MessageBoxIcon.Warning, caption: "Preset");
            }
        }

        /// <summary>
        /// Prvky presetu: rovina Z (N0001) a čtyři čáry (L0001…L0004); první čára určuje směr C.
        /// </summary>
        private List<FenviviaFeature> BuildPresetFeatures()
        {
            List<FenviviaFeature> features = new List<FenviviaFeature>();
            features.Add(new FenviviaFeature
            {
                Kind = FenviviaFeatureKind.Plane,
                Label = PlaneFeature,
                FeatureId = "N0001",
                Points = _project.Points.Where(p => p.Feature == PlaneFeature).ToList()
            });
            for (int i = 1; i <= 4; i++)
            {
                string name = PresetGenerator.LineLabel(i);
                features.Add(new FenviviaFeature
                {
                    Kind = FenviviaFeatureKind.Line,
                    Label = name,
                    FeatureId = "L" + i.ToString("0000"),
                    UseForC = i == 1,
                    Points = _project.Points.Where(p => p.Feature == name).ToList()
                });
            }
            return features;
        }
        #endregion

        #region Úprava bodů

        /// <summary>Události myši při úpravě bodů: stisk na kuličce, tažení a klik mimo entity.</summary>
        private void OnMouseEvent(string kind, int x, int y, string entity)
        {
            if (_purpose != PickPurpose.EditPoints || !_pickService.IsActive) return;
            switch (kind)
            {
                case "Pressed":
                    _pressHit = HitTestBall(x, y);
                    _pressX = x;
                    _pressY = y;
                    _dragged = false;
                    break;
                case "Dragged":
                    if (Math.Abs(x - _pressX) + Math.Abs(y - _pressY) > 4) _dragged = true;
                    break;
                case "NoEntity":
                    MeasPoint hit = HitTestBall(x, y);
                    if (hit != null) SelectPoint(hit);
                    break;
            }
        }

        /// <summary>Klik na kuličku bod vybere; klik na plochu (nebo tah kuličky) bod přesune.</summary>
        private void OnEditPicked(PickedPoint picked)
        {
            MeasPoint hit = _pressHit;
            bool dragged = _dragged;
            _pressHit = null;
            if (hit != null && !dragged)
            {
                SelectPoint(hit);
                return;
            }
            MeasPoint target = hit ?? _project.Selected;
            if (target == null)
            {
                Log.Info("Úprava bodů: nejdřív vyberte bod kliknutím na kuličku nebo na řádek tabulky.");
                return;
            }
            MovePoint(target, picked);
        }

        /// <summary>Nejbližší kulička pod kurzorem (v pixelech; poloměr zásahu nejméně 8 px).</summary>
        private MeasPoint HitTestBall(int x, int y)
        {
            MeasPoint best = null;
            double bestDistance = double.MaxValue;
            foreach (MeasPoint p in _project.Points)
            {
                Vec3 center = _project.Ucs.ToModelPoint(_project.GetPath(p).BallCenter);
                double cx, cy;
                // If any ball center cannot be projected, the whole test returns no hit, even if
                // an earlier ball was a match.
                if (!_viewService.TryWorldToScreen(center, out cx, out cy)) return null;
                double radius = 8.0;
                foreach (Vec3 axis in new[] { _project.Ucs.XAxis, _project.Ucs.YAxis, _project.Ucs.ZAxis })
                {
                    double ax, ay;
                    if (_viewService.TryWorldToScreen(center + axis * _project.RadiusOf(p), out ax, out ay))
                        radius = Math.Max(radius, Math.Sqrt((ax - cx) * (ax - cx) + (ay - cy) * (ay - cy)));
                }
                double distance = Math.Sqrt((cx - x) * (cx - x) + (cy - y) * (cy - y));
                if (distance <= radius && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Sets the project's selection, reflects it in the grid and redraws the preview so that
        /// the chosen ball is shown.
        /// </summary>
        private void SelectPoint(MeasPoint point)
        {
            _project.Selected = point;
            Log.Info("Úprava bodů: vybrán bod " + point.Name);
            RestoreGridSelection();
            UpdatePreview();
        }

        /// <summary>Přesun bodu na vybrané místo plochy; bod prvku presetu jen po ploše se stejnou normálou.</summary>
        private void MovePoint(MeasPoint target, PickedPoint picked)
        {
            Vec3 position = _project.Ucs.ToLocalPoint(picked.Point);
            Vec3 normal = _project.Ucs.ToLocalVector(picked.Normal).Normalized();
            List<MeasPoint> changed;
            if (target.Feature != null)
            {
                if (target.Normal.Dot(normal) < 0.99)
                {
                    string where = target.Feature == PlaneFeature ? "horní ploše" : "jeho stěně";
                    Info("Bod " + target.Name + " (" + target.Feature + ") lze přesunout jen po " + where + ".",
                        MessageBoxIcon.Information, caption: "Úprava bodů");
                    return;
                }
                target.Position = position;
                target.Normal = normal;
                changed = new List<MeasPoint> { target };
                if (target.Feature == PlaneFeature) CheckPlaneInsideTop();
            }
            else
            {
                // Tolerance podle barvy se převezme z nové plochy jen tehdy, když ji uživatel nezměnil.
                bool toleranceByColor = target.ToleranceLabel == _settings.ToleranceForColor(target.FaceColor);
                target.Position = position;
                target.Normal = normal;
                if (toleranceByColor) target.ToleranceLabel = _settings.ToleranceForColor(picked.FaceColor);
                target.FaceColor = picked.FaceColor;
                changed = new List<MeasPoint> { target };
            }
            target.OffSurface = false;
            Log.Info(string.Format("Úprava bodů: bod {0} přesunut na {1}", target.Name, position));
            CheckCollisions(changed);
        }

        /// <summary>Obnoví výběr řádků v tabulce (ponechané body a vybraný bod projektu).</summary>
        private void RestoreGridSelection()
        {
            // A selected point that was removed from the list is dropped, so the row search below
            // never looks for a point that is gone.
            if (_project.Selected != null && !_project.Points.Contains(_project.Selected))
                _project.Selected = null;
            _restoringSelection = true;
            try
            {
                _grid.ClearSelection();
                // _keepSelected is used once and cleared. The kept rows and the project's selected
                // point are both selected, added together, and the grid scrolls only to bring the
                // selected point into view.
                MeasPoint[] keep = _keepSelected;
                _keepSelected = null;
                if (keep != null)
                {
                    foreach (DataGridViewRow row in _grid.Rows)
                        if (keep.Contains(row.DataBoundItem as MeasPoint)) row.Selected = true;
                }
                if (_project.Selected == null) return;
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    if (row.DataBoundItem != _project.Selected) continue;
                    row.Selected = true;
                    if (!row.Displayed) _grid.FirstDisplayedScrollingRowIndex = row.Index;
                    return;
                }
            }
            finally
            {
                _restoringSelection = false;
            }
        }
        #endregion

        #region Projekt

        /// <summary>Načte uložený projekt aktivního dílu (zadaného typu, jinak nejnovější z obou).</summary>
        private void TryLoadProject(MeasType? preferType)
        {
            string path;
            try
            {
                MeasType[] types = preferType.HasValue
                    ? new[] { preferType.Value }
                    : new[] { MeasType.Measure, MeasType.Preset };
                path = types
                    .Select(t =>
                    {
                        string eltPath;
                        return ProjectFile.PathForXml(XmlPathFor(t, out eltPath));
                    })
                    .Where(File.Exists)
                    .OrderByDescending(File.GetLastWriteTime)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Info("Soubor projektu nelze hledat: " + ex.Message);
                return;
            }
            if (path == null) return;

            // Reading the file and applying it are caught separately, so the message says whether
            // the file could not be read or could not be processed.
            ProjectFile file;
            try
            {
                file = ProjectFile.Load(path);
            }
            catch (Exception ex)
            {
                Log.Error("Načtení souboru projektu selhalo: " + path, ex);
                Info("Soubor projektu se nepodařilo načíst:" + Environment.NewLine + path + Environment.NewLine + ex.Message,
                    MessageBoxIcon.Warning, caption: "Načtení projektu");
                return;
            }
            try
            {
                LoadProject(file, path);
            }
            catch (Exception ex)
            {
                Log.Error("Zpracování souboru projektu selhalo: " + path, ex);
                Info("Soubor projektu se nepodařilo zpracovat:" + Environment.NewLine + ex.Message,
                    MessageBoxIcon.Warning, caption: "Načtení projektu");
            }
        }

        /// <summary>
        /// Převezme UCS, typ, dotyk, hodnoty a body z projektu; body se přichytí na plochy a zkontrolují,
        /// odchylky od uloženého stavu se uživateli souhrnně oznámí.
        /// </summary>
        private void LoadProject(ProjectFile file, string path)
        {
            _pickService.Stop();
            List<string> notes = new List<string>();
            UcsFrame saved = file.GetUcs();
            UcsItem ucsItem = _cbUcs.Items.OfType<UcsItem>().FirstOrDefault(i => i.Ucs.Name == saved.Name);
            if (ucsItem == null)
            {
                ucsItem = new UcsItem(saved, false);
                _cbUcs.Items.Add(ucsItem);
                notes.Add("UCS „" + saved.Name + "“ v dílu není – použita jeho uložená poloha.");
            }
            else if ((ucsItem.Ucs.Origin - saved.Origin).Length > SnapTolerance
                     || ucsItem.Ucs.XAxis.Dot(saved.XAxis) < 0.999999999
                     || ucsItem.Ucs.ZAxis.Dot(saved.ZAxis) < 0.999999999)
            {
                notes.Add("UCS „" + saved.Name + "“ se od uložení posunul nebo otočil – body se vztahují k jeho nové poloze.");
            }

            // Under the flag, the combo changes do not call OnUcsChanged or OnTypeChanged and no
            // preview is drawn until loading is done; the type itself reaches _project through
            // _project.Load.
            _updating = true;
            try
            {
                _project.Clear();
                _cbUcs.SelectedItem = ucsItem;
                _project.ChangeUcs(ucsItem.Ucs);
                _cbType.SelectedIndex = file.Type == MeasType.Preset ? 1 : 0;
                Probe probe = _settings.Probes.FirstOrDefault(p => p.Name == file.Probe?.Name);
                if (probe != null)
                {
                    _cbProbe.SelectedItem = probe;
                    _project.Probe = probe;
                }
                else
                {
                    notes.Add("Dotyk „" + file.Probe?.Name + "“ v databázi není – použit " + _project.Probe?.Name + ".");
                }
                if (file.Values != null)
                {
                    // The numeric boxes' handlers are not guarded, so these clamped values also
                    // reach _project.ApproachDistance and ZClear.
                    _numApproach.Value = Clamp(_numApproach, file.Values.ApproachDistance);
                    _numZClear.Value = Clamp(_numZClear, file.Values.ZClear);
                }

                HashSet<string> missingProbes = new HashSet<string>();
                // Resolves each point's probe name: preset points get none, an empty name gets the
                // project probe, and an unknown name also gets the project probe and is noted once
                // per name.
                List<MeasPoint> points = file.GetPoints(name =>
                {
                    if (file.Type != MeasType.Measure) return null; // body presetu nemají vlastní dotyk
                    if (string.IsNullOrEmpty(name)) return _project.Probe;
                    Probe found = _settings.Probes.FirstOrDefault(p => p.Name == name);
                    if (found == null) missingProbes.Add(name);
                    return found ?? _project.Probe;
                });
                foreach (string missing in missingProbes)
                    notes.Add("Dotyk bodů „" + missing + "“ v databázi není – použit " + _project.Probe?.Name + ".");
                // Only free points are checked; a tolerance label that the settings no longer
                // define is replaced by the tolerance for the face color, with a note.
                foreach (MeasPoint point in points.Where(p => p.Feature == null &&
                                                              _settings.Tolerances.All(t => t.Label != p.ToleranceLabel)))
                {
                    notes.Add(point.Name + ": tolerance „" + point.ToleranceLabel + "“ v nastavení není – přiřazena podle barvy.");
                    point.ToleranceLabel = _settings.ToleranceForColor(point.FaceColor);
                }
                _project.Load(file.Type, file.GetPresetTop(), points);
                RefreshProbeChoices();
            }
            finally
            {
                _updating = false;
            }
            // Runs after the flag is cleared so columns and buttons match the loaded type.
            UpdateModeUi();
            Log.Info(string.Format("Načten projekt {0}: {1}, {2} bodů, UCS {3}, uloženo {4}",
                path, file.Type, _project.Points.Count, _project.Ucs.Name, file.Saved));

            List<SnapResult> snaps = new List<SnapResult>();
            try
            {
                Cursor = Cursors.WaitCursor;
                try
                {
                    // Snapping moves loaded points back onto the current surfaces. If it fails,
                    // the snap list stays empty, a note is added and the collision check still
                    // runs.
                    snaps = _surfaceService.SnapToSurface(_project, _project.Points.ToList(), SnapTolerance, SnapMaxDistance);
                }
                catch (Exception ex)
                {
                    Log.Error("Přichycení bodů na plochy selhalo", ex);
                    notes.Add("Kontrolu polohy bodů na plochách se nepodařilo provést (viz log).");
                }
                CheckCollisions(_project.Points.ToList());
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            List<SnapResult> moved = snaps.Where(s => s.Moved).ToList();
            if (moved.Count > 0)
                notes.Add("Přichyceno na plochu: " + string.Join(", ", moved.Select(s => s.Point.Name)) + " "
                          + string.Format("(největší posun {0:0.###} mm).", moved.Max(s => s.Distance)));
            // The preset top box is recomputed only when some point actually moved during
            // snapping.
            if (moved.Count > 0 && _project.UpdatePresetTopFromPoints())
            {
                Log.Info(string.Format("Preset – horní plocha přepočítána z přichycených bodů: {0}", _project.PresetTop));
                notes.Add(string.Format("Horní plocha (nominál) přepočítána z přichycených bodů: střed {0}.",
                    PresetGenerator.Nominal(_project.PresetTop)));
            }
            // A normal that turned more than SnapNormalWarnAngle (5 degrees) while snapping may
            // mean the point landed on another face, so it is listed for the user to check.
            List<SnapResult> turned = moved.Where(s => s.NormalAngle > SnapNormalWarnAngle).ToList();
            if (turned.Count > 0)
                notes.Add("Změnila se normála (bod mohl skončit na jiné ploše – zkontrolujte): "
                          + string.Join(", ", turned.Select(s => string.Format("{0} {1:0.#}°", s.Point.Name, s.NormalAngle))) + ".");
            List<MeasPoint> offSurface = _project.Points.Where(p => p.OffSurface).ToList();
            if (offSurface.Count > 0)
                notes.Add(string.Format("Nedotýká se plochy (nepřichyceno – dál než {0} mm nebo nejbližší bod nelze určit, viz log): {1} – ",
                              SnapMaxDistance, string.Join(", ", offSurface.Select(p => p.Name)))
                          + "přesuňte je (Upravit body) nebo odeberte.");
            List<MeasPoint> collisions = _project.Points.Where(p => p.Collision.IsCollision).ToList();
            if (collisions.Count > 0)
                notes.Add("Kolize: " + string.Join(", ", collisions.Select(p => p.Name)) + ".");
            if (_project.Type == MeasType.Preset) CheckPlaneInsideTop();
            UpdatePreview();
            // All notes go into one message box, and into the log with " | " between them; a clean
            // load shows no message.
            if (notes.Count > 0)
            {
                Log.Info("Načtení projektu: " + string.Join(" | ", notes));
                Info(string.Format("Načten projekt ({0} bodů):{1}{2}{3}{4}",
                         _project.Points.Count, Environment.NewLine, path, Environment.NewLine, Environment.NewLine)
                     + string.Join(Environment.NewLine, notes),
                    MessageBoxIcon.Information, caption: "Načtení projektu");
            }
        }
        #endregion

        #region Export XML (Kontrola / Preset)

        /// <summary>
        /// Export do podadresáře t-cmm vedle dílu (.elt): díl_Measure_Q.xml (Kontrola) nebo díl_Preset_P.xml (Preset),
        /// vedle něj soubor projektu a u Presetu i model STEP.
        /// </summary>
        private void ExportXml()
        {
            bool preset = _project.Type == MeasType.Preset;
            if (preset)
            {
                if (_project.PresetTop == null)
                {
                    Info("Vyberte horní plochu.", MessageBoxIcon.Warning);
                    return;
                }
                if (_project.Points.Count(p => p.Feature == PlaneFeature) != 4)
                {
                    Info("Vyberte bod roviny Z.", MessageBoxIcon.Warning);
                    return;
                }
            }
            if (_project.Points.Count == 0)
            {
                Info("Seznam bodů je prázdný.", MessageBoxIcon.Warning);
                return;
            }
            if (_project.Probe == null)
            {
                Info("Není zvolen dotyk.", MessageBoxIcon.Warning);
                return;
            }
            // Rozpracovaná editace buňky se potvrdí a kolize se ověří znovu pro všechny body.
            try
            {
                Cursor = Cursors.WaitCursor;
                _grid.EndEdit();
                CheckCollisions(_project.Points.ToList());
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // Kolize nebo bod mimo plochu – XML by bylo chybné.
            List<MeasPoint> faulty = _project.Points.Where(p => p.HasError).ToList();
            if (faulty.Count > 0)
            {
                Info("Export zastaven – kolize sondy s modelem nebo bod, který se nedotýká plochy:"
                     + Environment.NewLine + string.Join(Environment.NewLine, faulty.Select(p => p.Name + ": " + p.CollisionText)),
                    MessageBoxIcon.Warning);
                return;
            }
            if (_project.Points.Any(p => p.Collision.Status == CollisionStatus.Unknown))
                Log.Info("Export: některé body se nepodařilo ověřit na kolize (viz log).");
            try
            {
                string xmlPath, partPath;
                // Resolving the path throws if the document has no path; the outer catch then
                // shows this as a failed export.
                xmlPath = XmlPathFor(_project.Type, out partPath);
                string dir = Path.GetDirectoryName(xmlPath);
                // An existing XML is overwritten only after confirmation; the t-cmm folder is
                // created when missing.
                if (File.Exists(xmlPath) &&
                    MessageBox.Show(this, "Soubor již existuje:" + Environment.NewLine + xmlPath + Environment.NewLine + Environment.NewLine + "Přepsat?",
                        "Export XML", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                Directory.CreateDirectory(dir);
                FenviviaExportData data = new FenviviaExportData
                {
                    PartPath = partPath,
                    XmlPath = xmlPath,
                    Date = DateTime.Now,
                    UcsName = _project.Ucs.Name,
                    Probe = _project.Probe,
                    ApproachDistance = _project.ApproachDistance,
                    ZClear = _project.ZClear,
                    Feed = _settings.Defaults.Feed,
                    Points = _project.Points.ToList(),
                    Tolerances = _settings.Tolerances
                };
                if (preset)
                {
                    // A preset also writes its nominal center and the five features; a measuring
                    // export writes the points alone.
                    data.Nominal = PresetGenerator.Nominal(_project.PresetTop);
                    data.Features = BuildPresetFeatures();
                    FenviviaWriter.WritePreset(data, xmlPath);
                }
                else FenviviaWriter.WriteMeasure(data, xmlPath);
                Log.Info(string.Format("Export {0}: {1} bodů, UCS {2}, dotyk {3} → {4}",
                    preset ? "Presetu" : "Kontroly", data.Points.Count, data.UcsName, data.Probe.Name, xmlPath));
                // Rozpracovaný projekt se uloží vedle exportu (při dalším otevření dialogu se načte).
                string projPath = ProjectFile.PathForXml(xmlPath);
                string projResult;
                try
                {
                    ProjectFile.FromProject(_project, partPath).Save(projPath);
                    Log.Info("Projekt uložen: " + projPath);
                    projResult = "Projekt uložen:" + Environment.NewLine + projPath;
                }
                catch (Exception ex)
                {
                    Log.Error("Uložení souboru projektu selhalo", ex);
                    projResult = "Soubor projektu se nepodařilo uložit: " + ex.Message;
                }
                // Preset – model do STEP vedle XML; chyba nebo upozornění se uvede v hlášce o exportu.
                string stepResult = "";
                bool stepProblem = false;
                if (preset)
                {
                    // The STEP model shares the XML name with a .stp extension. Export errors and
                    // warnings are added to the final message and change its icon to a warning.
                    string stepPath = Path.ChangeExtension(xmlPath, ".stp");
                    List<string> warnings = new List<string>();
                    try
                    {
                        Cursor = Cursors.WaitCursor;
                        _stepExportService.Export(partPath, stepPath, _project.Ucs, warnings);
                        stepResult = Environment.NewLine + Environment.NewLine + "Model STEP:" + Environment.NewLine + stepPath;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Export STEP selhal", ex);
                        stepResult = Environment.NewLine + Environment.NewLine
                            + "EXPORT STEP SE NEZDAŘIL: " + ex.Message;
                        stepProblem = true;
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                    }
                    if (warnings.Count > 0)
                    {
                        stepResult += Environment.NewLine + "Upozornění: " + string.Join(Environment.NewLine, warnings);
                        stepProblem = true;
                    }
                }
                Info(string.Format("Exportováno {0} bodů:{1}{2}{3}{4}{5}{6}",
                        data.Points.Count, Environment.NewLine, xmlPath,
                        Environment.NewLine, Environment.NewLine, projResult, stepResult),
                    stepProblem ? MessageBoxIcon.Warning : MessageBoxIcon.Information, caption: "Export XML");
                if (preset)
                {
                    // Po exportu presetu se přepne na Kontrolu.
                    SetType(MeasType.Measure, confirm: false, loadProject: true);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Export XML selhal", ex);
                Info("Export se nezdařil:" + Environment.NewLine + ex.Message, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Places the XML in a t-cmm folder beside the part file: part plate.elt gives
        /// t-cmm\plate_Preset_P.xml for Preset and t-cmm\plate_Measure_Q.xml for Measure.
        /// </summary>
        private string XmlPathFor(MeasType type, out string eltPath)
        {
            eltPath = ResolveEltPath(_session.GetActiveDocument());
            string dir = Path.Combine(Path.GetDirectoryName(eltPath), "t-cmm");
            string name = Path.GetFileNameWithoutExtension(eltPath);
            return Path.Combine(dir, name + (type == MeasType.Preset ? "_Preset_P.xml" : "_Measure_Q.xml"));
        }
        /// <summary>
        /// Cesta k souboru dílu (.elt) z aktivního dokumentu: Path je buď přímo soubor .elt,
        /// nebo adresář, ke kterému se připojí Title (doplněný o příponu .elt).
        /// </summary>
        private static string ResolveEltPath(DocumentInfo doc)
        {
            if (doc == null || string.IsNullOrWhiteSpace(doc.Path))
                throw new InvalidOperationException("Aktivní dokument nemá cestu (není uložen?).");
            string path = doc.Path.Trim();
            if (!string.Equals(Path.GetExtension(path), ".elt", StringComparison.OrdinalIgnoreCase))
            {
                string title = doc.Title ?? "";
                if (!title.EndsWith(".elt", StringComparison.OrdinalIgnoreCase)) title += ".elt";
                path = Path.Combine(path, title);
            }
            Log.Info("Dokument: Path=\"" + doc.Path + "\" Title=\"" + doc.Title + "\" → " + path);
            return path;
        }
        #endregion

        /// <summary>
        /// The caption defaults to "Export XML"; other callers pass their own caption.
        /// </summary>
        private void Info(string text, MessageBoxIcon icon, string caption = "Export XML")
        {
            MessageBox.Show(this, text, caption, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// No redraw while _updating is set, so bulk changes redraw once, from the caller, after
        /// the flag is cleared.
        /// </summary>
        private void UpdatePreview()
        {
            if (!_updating) _previewService.Update(_project);
        }

        /// <summary>
        /// The first line shows the CimatronE version plus the document type and path, or the log
        /// file path after an error; the second line is the settings message.
        /// </summary>
        private void RefreshDocumentInfo()
        {
            string info;
            try
            {
                DocumentInfo doc = _session.GetActiveDocument();
                info = doc == null
                    ? "Cimatron " + _session.Version + " – žádný aktivní dokument"
                    : "Cimatron " + _session.Version + " | " + doc.Type + " | " + doc.Path;
            }
            catch (Exception ex)
            {
                Log.Error("Čtení aktivního dokumentu selhalo", ex);
                info = "Chyba při čtení aktivního dokumentu – viz " + Log.FilePath;
            }
            _lblInfo.Text = info + Environment.NewLine + _settingsMessage;
        }

        // --- pomocné metody UI ---

        private DataGridViewTextBoxColumn AddColumn(string property, string header, string format)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn
            {
                DataPropertyName = property,
                HeaderText = header,
                ReadOnly = true
            };
            if (format != null) col.DefaultCellStyle.Format = format;
            _grid.Columns.Add(col);
            return col;
        }

        /// <summary>
        /// Fills one table row with a label and control on the left and another pair on the right,
        /// matching the four-column layout.
        /// </summary>
        private static void AddRow(TableLayoutPanel tbl, int row, string label1, Control c1, string label2, Control c2)
        {
            tbl.Controls.Add(new Label { Text = label1, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            tbl.Controls.Add(c1, 1, row);
            tbl.Controls.Add(new Label { Text = label2, AutoSize = true, Anchor = AnchorStyles.Left }, 2, row);
            tbl.Controls.Add(c2, 3, row);
        }

        /// <summary>
        /// Creates a drop-down list with the first item already selected, so callers always start
        /// from a valid index.
        /// </summary>
        private static ComboBox NewCombo(params string[] items)
        {
            ComboBox cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            cb.Items.AddRange(items);
            cb.SelectedIndex = 0;
            return cb;
        }

        /// <summary>
        /// The caller sets the range and decimal places; Increment keeps its default unless it is
        /// changed afterwards.
        /// </summary>
        private static NumericUpDown NewNumber(decimal min, decimal max, int decimals)
        {
            return new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals
            };
        }

        /// <summary>
        /// Converts to decimal and clamps into the control's range, so setting Value cannot go out
        /// of range.
        /// </summary>
        private static decimal Clamp(NumericUpDown n, double v)
        {
            return Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)v));
        }

        /// <summary>Položka výběru UCS (označí aktivní UCS dokumentu textem „(aktivní)“).</summary>
        private sealed class UcsItem
        {
            /// <summary>
            /// The combo shows ToString, so the UCS that was active when the list was read gets the
            /// "(aktivní)" suffix.
            /// </summary>
            public UcsItem(UcsFrame ucs, bool isActive)
            {
                Ucs = ucs;
                IsActive = isActive;
            }
            public UcsFrame Ucs { get; }
            public bool IsActive { get; }
            public override string ToString()
            {
                return IsActive ? Ucs.Name + " (aktivní)" : Ucs.Name;
            }
        }

        /// <summary>Účel interaktivního výběru v Cimatronu.</summary>
        private enum PickPurpose
        {
            /// <summary>
            /// TogglePicking maps PresetTop to face picking and the other three purposes to point
            /// picking.
            /// </summary>
            MeasurePoints = 0,
            PresetTop = 1,
            PresetPlane = 2,
            EditPoints = 3
        }
    }
}
