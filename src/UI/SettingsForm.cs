/*
 * The "Nastavení…" dialog. It edits copies of the local settings (shared file path, debug log) and
 * of the shared settings (probes and tolerances in grids one can add rows to and remove rows from,
 * defaults in a property grid). OK writes the shared file with its cache copy and the local file;
 * a save error keeps the dialog open, Cancel leaves the original objects untouched.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using MeasPoints.Model;
using MeasPoints.Settings;

namespace MeasPoints.UI
{
    /// <summary>Dialog nastavení – lokální i sdílené nastavení, uloží se tlačítkem OK.</summary>
    public class SettingsForm : Form
    {
        private readonly TextBox _txtPath;
        private readonly CheckBox _chkDebug;
        private readonly BindingList<Probe> _probes;
        private readonly BindingList<ToleranceDef> _tolerances;

        /// <summary>Upravená kopie lokálního nastavení (po OK uložená).</summary>
        public LocalSettings Local { get; private set; }
        /// <summary>Upravená kopie sdíleného nastavení (po OK uložená).</summary>
        public SharedSettings Shared { get; private set; }

        public SettingsForm(LocalSettings local, SharedSettings shared, string message)
        {
            // Deep copies through the same serializer as the files, so every saved field is copied.
            Local = Copy(local);
            Shared = Copy(shared);
            _probes = new BindingList<Probe>(Shared.Probes.ToList());
            _tolerances = new BindingList<ToleranceDef>(Shared.Tolerances.ToList());

            Text = "Nastavení";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(780, 500);
            MinimumSize = new Size(520, 360);
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);

            TableLayoutPanel tbl = new TableLayoutPanel { Dock = DockStyle.Top, Height = 64, ColumnCount = 2, RowCount = 2, Padding = new Padding(4) };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _txtPath = new TextBox { Dock = DockStyle.Fill, Text = AppSettings.SharedFilePath(Local) };
            _chkDebug = new CheckBox { Text = "Ladicí log (Debug)", AutoSize = true, Checked = Local.Debug };
            tbl.Controls.Add(new Label { Text = "Sdílené nastavení:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            tbl.Controls.Add(_txtPath, 1, 0);
            tbl.Controls.Add(_chkDebug, 1, 1);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            AddListPage(tabs, "Dotyky", _probes);
            AddListPage(tabs, "Tolerance", _tolerances);
            TabPage pgDefaults = new TabPage("Výchozí hodnoty");
            pgDefaults.Controls.Add(new PropertyGrid
            {
                Dock = DockStyle.Fill,
                ToolbarVisible = false,
                HelpVisible = false,
                PropertySort = PropertySort.NoSort,
                SelectedObject = Shared.Defaults
            });
            tabs.TabPages.Add(pgDefaults);

            Label lblInfo = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(4), AutoEllipsis = true, Text = message };

            FlowLayoutPanel pnlBottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            Button btnCancel = new Button { Text = "Zrušit", Width = 100, DialogResult = DialogResult.Cancel };
            Button btnOk = new Button { Text = "OK", Width = 100 };
            btnOk.Click += delegate { Save(); };
            pnlBottom.Controls.Add(btnCancel);
            pnlBottom.Controls.Add(btnOk);
            CancelButton = btnCancel;

            Controls.Add(tabs);
            Controls.Add(tbl);
            Controls.Add(lblInfo);
            Controls.Add(pnlBottom);
        }

        /// <summary>Převezme úpravy, uloží soubory a zavře dialog; při chybě zůstane otevřený.</summary>
        private void Save()
        {
            Local.SharedSettingsPath = _txtPath.Text.Trim();
            Local.Debug = _chkDebug.Checked;
            Shared.Probes = _probes.ToList();
            Shared.Tolerances = _tolerances.ToList();
            try
            {
                AppSettings.SaveShared(Local, Shared);
                AppSettings.SaveLocal(Local);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Log.Error("Uložení nastavení selhalo", ex);
                MessageBox.Show(this, "Nastavení nelze uložit:\n" + ex.Message, "Nastavení",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Záložka s tabulkou seznamu a tlačítky pro přidání a odebrání položek.</summary>
        private static void AddListPage<T>(TabControl tabs, string title, BindingList<T> list) where T : new()
        {
            // Rows are added by the button, not by the grid's new row (which fails on Mono with a
            // bound list).
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                DataSource = list,
                AllowUserToAddRows = false
            };
            // Sized once the columns exist (an auto-size mode set up front fails on Mono while binding).
            grid.DataBindingComplete += delegate { grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells); };
            grid.DataError += delegate(object s, DataGridViewDataErrorEventArgs e)
            {
                MessageBox.Show(grid, "Neplatná hodnota.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            Button btnAdd = new Button { Text = "Přidat", Width = 100 };
            btnAdd.Click += delegate { list.Add(new T()); };
            Button btnRemove = new Button { Text = "Odebrat vybrané", AutoSize = true };
            btnRemove.Click += delegate
            {
                foreach (T item in grid.SelectedCells.Cast<DataGridViewCell>()
                             .Select(c => c.OwningRow.DataBoundItem).OfType<T>().Distinct().ToList())
                    list.Remove(item);
            };
            FlowLayoutPanel pnl = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
            pnl.Controls.Add(btnAdd);
            pnl.Controls.Add(btnRemove);
            TabPage page = new TabPage(title);
            page.Controls.Add(grid);
            page.Controls.Add(pnl);
            tabs.TabPages.Add(page);
        }

        private static T Copy<T>(T value)
        {
            XmlSerializer xs = new XmlSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream())
            {
                xs.Serialize(ms, value);
                ms.Position = 0;
                return (T)xs.Deserialize(ms);
            }
        }
    }
}
