/*
 * J3, J5, J6 and J12 in Kontrola: points added by clicks in the CAD view, edited by clicks and drags
 * on their balls and faces, and handled in the list; the preview (RedrawFrame lines) follows.
 * Model points used: plate top (50,30,50) orange, block top (10,30,40) grey, block walls.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MeasPoints.Model;
using MeasPoints.Settings;
using Xunit;

namespace MeasPoints.Tests
{
    /// <summary>The user's actions on the dialog: a click on a control focuses it first.</summary>
    internal static class DialogUser
    {
        public static void Press(this AddIn a, string button, params DialogResult[] answers)
        {
            a.Do(() => a.Find<Button>(b => b.Text == button).Focus());
            a.Button(button, answers);
        }

        public static void Choose(this AddIn a, Func<ComboBox, bool> combo, int index, params DialogResult[] answers)
        {
            a.Messages.AddRange(a.Do(() => { var c = a.Find(combo); c.Focus(); c.SelectedIndex = index; }, answers));
        }

        public static void Kontrola(this AddIn a, params double[][] clicks)
        {
            a.Choose(c => c.Items.Contains("Kontrola"), 0);
            a.Press("Přidat body");
            foreach (var p in clicks) a.Click(p[0], p[1], p[2]);
            a.Do(() => a.App.Escape());
        }

        public static void Select(this AddIn a, params int[] rows)
        {
            a.Do(() => { a.Grid.ClearSelection(); foreach (int r in rows) a.Grid.Rows[r].Selected = true; });
        }

        public static string[] RedrawLines(this AddIn a) => a.Redraws.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        public static void Near(double x, double y, double z, Vec3 v) => Assert.True((v - new Vec3(x, y, z)).Length < 1e-6, v.ToString());
    }

    public class PointTests
    {
        private static readonly double[] PlateTop = { 50, 30, 50 }, BlockTop = { 10, 30, 40 };

        [Fact]
        public void ClicksAddPointsInUcsAndCollidingOneIsTriedFlipped()
        {
            int logStart = File.Exists(Log.FilePath) ? File.ReadAllLines(Log.FilePath).Length : 0;
            using (var addIn = new AddIn())
            {
                addIn.Open();
                // (19,30,40): block top 1 mm from the plate wall; the reversed normal goes into the block.
                addIn.Kontrola(PlateTop, BlockTop, new double[] { 19, 30, 40 }, new double[] { 50, 0, 20 });
                var p = addIn.Points;
                Assert.Equal(new[] { "B1", "B2", "B3", "B4" }, p.Select(x => x.Name));
                DialogUser.Near(0, 0, 10, p[0].Position);
                DialogUser.Near(0, 40, 0, p[1].Position);
                DialogUser.Near(-30, 0, -20, p[3].Position);
                Assert.All(p.Take(3), x => DialogUser.Near(0, 0, 1, x.Normal));
                DialogUser.Near(-1, 0, 0, p[3].Normal);
                Assert.Equal(new[] { "#FF8000", "#A0A0A0", "#A0A0A0", "#A0A0A0" }, p.Select(x => SharedSettings.ToHex(x.FaceColor)));
                Assert.Equal(new[] { "TOL_0.05", "TOL_0.1", "TOL_0.1", "TOL_0.1" }, p.Select(x => x.ToleranceLabel));
                Assert.All(p, x => Assert.Equal("T1", x.Probe.Name));
                Assert.All(p, x => Assert.False(x.OffSurface));
                Assert.Equal(CollisionStatus.Ok, p[1].Collision.Status);
                Assert.Equal(CollisionStatus.ContactCollision, p[2].Collision.Status);
                Assert.Contains(File.ReadAllLines(Log.FilePath).Skip(logStart), l => l.Contains("B3: kolize i s otočenou normálou"));
                // J12: a figure per point, green balls, the faulty one red, travel and approach cylinders.
                Assert.Equal("RedrawFrame: figures 4, sphere #32CD32 x3, cylinder #1E90FF x4, cylinder #FFA500 x4, sphere #FF0000 x1",
                    addIn.RedrawLines().Last());
            }
        }

        [Fact]
        public void EditSelectsBallAndMovesPointsOntoFaces()
        {
            using (var addIn = new AddIn())
            {
                addIn.Open();
                addIn.Kontrola(PlateTop, BlockTop);
                var p = addIn.Points;
                // J6: a tolerance chosen in the grid (B2 lies on grey, so it is no longer by colour).
                addIn.Do(() => addIn.Grid.Rows[1].Cells.Cast<DataGridViewCell>().Single(c => c.OwningColumn.HeaderText == "Tolerance").Value = "TOL_0.05");
                Assert.Equal("TOL_0.05", p[1].ToleranceLabel);
                int seen = addIn.RedrawLines().Length;
                addIn.Press("Upravit body");
                // J12: the preview is cleared when picking starts, then drawn again.
                Assert.Equal("RedrawFrame: figures 0", addIn.RedrawLines()[seen]);
                Assert.StartsWith("RedrawFrame: figures 2,", addIn.RedrawLines().Last());

                // The ball of B1 sits one probe radius (1.5) above the plate top.
                addIn.Click(50, 30, 51.5);
                Assert.Equal(new[] { p[0] }, addIn.Get(() => addIn.Grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).ToArray()));
                Assert.Contains("sphere #FF00FF x1", addIn.RedrawLines().Last());

                // A click on the block's +X wall moves the selected point there; tolerance follows the colour.
                addIn.Click(100, 30, 20);
                DialogUser.Near(0, -50, -20, p[0].Position);
                DialogUser.Near(0, -1, 0, p[0].Normal);
                Assert.Equal("#A0A0A0", SharedSettings.ToHex(p[0].FaceColor));
                Assert.Equal("TOL_0.1", p[0].ToleranceLabel);
                Assert.NotEqual(CollisionStatus.Unknown, p[0].Collision.Status);

                // Dragging B2's ball onto the -X wall moves it; its tolerance chosen by hand stays.
                addIn.Do(() => addIn.App.Drag(new[] { 10, 30, 41.5 }, new double[] { 0, 30, 20 }));
                DialogUser.Near(0, 50, -20, p[1].Position);
                DialogUser.Near(0, 1, 0, p[1].Normal);
                Assert.Equal("TOL_0.05", p[1].ToleranceLabel);
                Assert.Empty(addIn.Messages);
                // J12: closing the dialog while picking is on leaves no preview.
                addIn.Dispose();
                Assert.Equal("RedrawFrame: figures 0", addIn.RedrawLines().Last());
            }
        }

        [Fact]
        public void ListButtonsAndKeysChangePointsAndRenumber()
        {
            using (var addIn = new AddIn())
            {
                // A second probe T2 in the shared settings.
                var local = new LocalSettings { Debug = true, SharedSettingsPath = Path.Combine(addIn.Dir, "shared.xml") };
                var shared = AppSettings.LoadShared(new LocalSettings(), out _, out _);
                shared.Probes.Add(new Probe { Name = "T2", Diameter = 2, StylusDiameter = 1.5, StylusLength = 30 });
                AppSettings.SaveShared(local, shared);
                addIn.SaveLocal(local);
                addIn.Open();
                addIn.Kontrola(PlateTop, BlockTop, new double[] { 90, 10, 40 });
                var p = addIn.Points;
                var (plate, block, corner) = (p[0], p[1], p[2]);

                addIn.Select(0);
                addIn.Press("Otočit normálu");
                DialogUser.Near(0, 0, -1, plate.Normal);
                Assert.Equal(CollisionStatus.Unknown, plate.Collision.Status);

                // T2 assigned to the middle point: points are grouped by probe, so it becomes B3.
                addIn.Choose(c => c.Items.OfType<Probe>().Any(), 1);
                addIn.Select(1);
                addIn.Press("Přiřadit dotyk");
                Assert.Equal("T2", block.Probe.Name);
                Assert.Equal(new[] { plate, corner, block }, p);
                Assert.Equal(new[] { "B1", "B2", "B3" }, p.Select(x => x.Name));

                addIn.Select(0);
                addIn.Press("Odebrat bod");
                Assert.Equal(new[] { corner, block }, p);
                Assert.Equal("B1", corner.Name);
                // The Delete key reaches the focused grid as a key message (no way to type into Xvfb without an active window).
                addIn.Do(() =>
                {
                    addIn.Grid.Focus();
                    addIn.Grid.Rows[0].Selected = true;
                    var m = Message.Create(addIn.Grid.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Delete, IntPtr.Zero);
                    typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(addIn.Grid, new object[] { m });
                });
                Assert.Equal(new[] { block }, p);
                Assert.Equal("B1", block.Name);

                // A click in the probe cell opens the probe menu instead of the combo; T1 is chosen there.
                addIn.Do(() =>
                {
                    var cell = addIn.Grid.GetCellDisplayRectangle(addIn.Grid.Columns.Cast<DataGridViewColumn>().First(c => c.HeaderText == "Dotyk").Index, 0, false);
                    typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(addIn.Grid, new object[] { new MouseEventArgs(MouseButtons.Left, 1, cell.X + 4, cell.Y + 4, 0) });
                });
                var strips = (System.Collections.IEnumerable)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var menu = addIn.Get(() => strips.Cast<object>().Select(o => (o as WeakReference)?.Target ?? o).OfType<ContextMenuStrip>().Last(m => m.Visible));
                addIn.Do(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text == "T1").PerformClick());
                Assert.Equal("T1", block.Probe.Name);

                addIn.Press("Smazat všechny body", DialogResult.No);
                Assert.Equal("Smazat všechny body (1)?", addIn.Messages.Last());
                Assert.Single(p);
                addIn.Press("Smazat všechny body", DialogResult.Yes);
                Assert.Empty(p);
            }
        }
    }
}
