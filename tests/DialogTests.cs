/*
 * J1 and J2: the host's button opens the dialog owned by the host window, a second click brings the
 * same one back, and Load fills settings, UCS list, type, Z clearance and the info line.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MeasPoints.Tests
{
    public class DialogTests
    {
        [Fact]
        public void CommandOpensDialogOnceAndLoadFillsIt()
        {
            using (var addIn = new AddIn())
            {
                var form = addIn.Open();
                Assert.NotNull(form);
                Assert.Same(Ui.HostWindow, addIn.Get(() => form.Owner));
                Assert.Same(form, addIn.Open());

                var ucs = addIn.Get(() => addIn.Find<ComboBox>(c => c.Items.Count > 0 && c.Items[0].ToString().Contains("Zakladni")));
                Assert.Equal(new[] { "Zakladni (aktivní)", "Top_1" }, addIn.Get(() => ucs.Items.Cast<object>().Select(o => o.ToString()).ToArray()));
                var info = addIn.Get(() => addIn.Find<Label>(l => l.Text.StartsWith("Cimatron")).Text);
                Assert.Contains("Cimatron 1.0 (stand-in) | cmPart | " + addIn.PartPath, info);
                Assert.Equal("Horní plocha", addIn.Get(() => addIn.Find<Button>(b => b.Name == "" && b.Text == "Horní plocha").Text));
                // Model top in Zakladni is the plate at Z 10, plus ZClearOffset 10.
                Assert.Equal(20m, addIn.Get(() => addIn.Find<NumericUpDown>(n => n.Minimum == -10000m).Value));
            }
        }
    }
}
