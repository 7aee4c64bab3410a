/*
 * J4, J5 (preset points), J7 and J12 (redraws): the top face gives the line points and starts the
 * Z-plane pick, preset points move only on a face with their normal, and UCS, type, approach, Z
 * clearance, transparency and probe-shape changes clear, ask, re-check or redraw; Kontrola points
 * keep their place on the part when the UCS changes.
 */
using System.Linq;
using System.Windows.Forms;
using MeasPoints.Model;
using Xunit;

namespace MeasPoints.Tests
{
    public class PresetTests
    {
        /// <summary>Top face = plate top; Z-plane point (40,25,50) = UCS (-5, 10, 10).</summary>
        private static void MakePreset(AddIn addIn)
        {
            addIn.Press("Horní plocha");
            addIn.Click(50, 30, 50);
            addIn.Click(40, 25, 50);
        }

        [Fact]
        public void TopFaceGivesLinePointsThenZPlanePickStartsItself()
        {
            using (var addIn = new AddIn())
            {
                addIn.Open();
                addIn.Press("Horní plocha");
                addIn.Click(50, 30, 50);
                var p = addIn.Points;
                // Plate top in UCS: X -15..15, Y -30..30, Z 10; edge offset 5, depth 3.
                Assert.Equal(8, p.Count);
                Assert.Equal(new[] { 1, 1, 2, 2, 3, 3, 4, 4 }.Select(i => PresetGenerator.LineLabel(i)), p.Select(x => x.Feature));
                DialogUser.Near(-10, -30, 7, p[0].Position);
                DialogUser.Near(0, -1, 0, p[0].Normal);
                DialogUser.Near(15, 25, 7, p[3].Position);
                Assert.All(p, x => Assert.Equal(CollisionStatus.Ok, x.Collision.Status));

                // No button press: the Z-plane pick has started by itself.
                addIn.Click(40, 25, 50);
                var plane = p.Where(x => x.Feature == "Rovina Z").ToList();
                Assert.Equal(new[] { "B1", "B2", "B3", "B4" }, plane.Select(x => x.Name));
                DialogUser.Near(-5, 10, 10, plane[0].Position);
                DialogUser.Near(5, 10, 10, plane[1].Position);
                DialogUser.Near(5, -10, 10, plane[2].Position);
                DialogUser.Near(-5, -10, 10, plane[3].Position);
                Assert.All(plane, x => DialogUser.Near(0, 0, 1, x.Normal));
                Assert.Equal(12, p.Count);
                Assert.Empty(addIn.Messages);

                // A wall is not a horizontal face; a Z-plane point off the plate mirrors outside it.
                addIn.Press("Horní plocha");
                addIn.Click(50, 0, 20);
                Assert.Contains("není rovinná a vodorovná", Assert.Single(addIn.Messages));
                Assert.Equal(12, p.Count);
                addIn.Press("Bod roviny Z");
                addIn.Click(10, 30, 40);
                Assert.Contains("leží mimo horní plochu", addIn.Messages.Last());
            }
        }

        [Fact]
        public void PresetPointMovesOnlyOnFaceWithItsNormal()
        {
            using (var addIn = new AddIn())
            {
                addIn.Open();
                MakePreset(addIn);
                var b1 = addIn.Points[0];
                addIn.Press("Upravit body");
                // B1's ball (1.5 above the plate top) selects it; the plate's +X wall has another normal.
                addIn.Click(40, 25, 51.5);
                addIn.Click(80, 30, 45);
                Assert.Equal("Bod B1 (Rovina Z) lze přesunout jen po horní ploše.", Assert.Single(addIn.Messages));
                DialogUser.Near(-5, 10, 10, b1.Position);
                addIn.Click(45, 25, 50);
                DialogUser.Near(-5, 5, 10, b1.Position);
                Assert.Single(addIn.Messages);
            }
        }

        [Fact]
        public void UcsAndTypeChangesClearPointsAndValuesRecheckOrRedraw()
        {
            using (var addIn = new AddIn())
            {
                addIn.Open();
                MakePreset(addIn);
                addIn.Choose(c => c.Items.Count == 2 && c.Items[1].ToString() == "Top_1", 1);
                Assert.Equal("Po změně UCS je nutné znovu vybrat horní plochu a bod roviny Z.", Assert.Single(addIn.Messages));
                Assert.Empty(addIn.Points);

                MakePreset(addIn);
                addIn.Choose(c => c.Items.Contains("Kontrola"), 0, DialogResult.No);
                Assert.Equal("Změna typu měření smaže všechny body. Pokračovat?", addIn.Messages.Last());
                Assert.Equal(1, addIn.Get(() => addIn.Find<ComboBox>(c => c.Items.Contains("Kontrola")).SelectedIndex));
                Assert.Equal(12, addIn.Points.Count);
                addIn.Choose(c => c.Items.Contains("Kontrola"), 0, DialogResult.Yes);
                Assert.Empty(addIn.Points);

                // Approach and Z clearance each leave the checked points to be checked again.
                addIn.Kontrola(new double[] { 10, 30, 40 });
                Assert.Equal(CollisionStatus.Ok, addIn.Points[0].Collision.Status);
                addIn.Do(() => addIn.Find<NumericUpDown>(n => n.Minimum == -10000m).Value = 30m);
                Assert.Equal(CollisionStatus.Unknown, addIn.Points[0].Collision.Status);
                addIn.Press("Přidat body");
                addIn.Click(90, 10, 40);
                addIn.Do(() => addIn.App.Escape());
                Assert.Equal(CollisionStatus.Ok, addIn.Points[1].Collision.Status);
                addIn.Do(() => addIn.Find<NumericUpDown>(n => n.Maximum == 1000m).Value = 5m);
                Assert.Equal(CollisionStatus.Unknown, addIn.Points[1].Collision.Status);
                // J12: transparency redraws; the probe shape adds the silver stylus and cone.
                int seen = addIn.RedrawLines().Length;
                addIn.Do(() => addIn.Find<NumericUpDown>(n => n.Maximum == 100m).Value = 70m);
                Assert.Equal(seen + 1, addIn.RedrawLines().Length);
                addIn.Do(() => addIn.Find<CheckBox>().Checked = true);
                Assert.Equal("RedrawFrame: figures 2, sphere #32CD32 x2, cylinder #1E90FF x2, cylinder #FFA500 x2, cylinder #C0C0C0 x2, cone #C0C0C0 x2",
                    addIn.RedrawLines().Last());

                // Kontrola points stay on the part: Top_1 (origin 0,0,40) → Zakladni (50,30,40, X along model Y) and back.
                addIn.Press("Přidat body");
                addIn.Click(80, 30, 45);
                addIn.Do(() => addIn.App.Escape());
                DialogUser.Near(80, 30, 5, addIn.Points[2].Position);
                addIn.Choose(c => c.Items.Count == 2 && c.Items[1].ToString() == "Top_1", 0);
                DialogUser.Near(0, 40, 0, addIn.Points[0].Position);
                DialogUser.Near(0, -30, 5, addIn.Points[2].Position);
                DialogUser.Near(0, -1, 0, addIn.Points[2].Normal);
                addIn.Choose(c => c.Items.Count == 2 && c.Items[1].ToString() == "Top_1", 1);
                DialogUser.Near(80, 30, 5, addIn.Points[2].Position);
                DialogUser.Near(1, 0, 0, addIn.Points[2].Normal);
            }
        }
    }
}
