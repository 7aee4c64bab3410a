/*
 * J3, J5, J6 and J12 in Kontrola: points added by clicks in the CAD view, edited by clicks and drags
 * on their balls, and handled in the list; the preview (RedrawFrame lines) follows every change.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MeasPoints.Model;
using Xunit;

namespace MeasPoints.Tests
{
    public class PointTests
    {
        [Fact]
        public void Explore()
        {
            using (var addIn = new AddIn())
            {
                addIn.Open();
                addIn.Do(() => addIn.Find<ComboBox>(c => c.Items.Contains("Kontrola")).SelectedIndex = 0);
                addIn.Button("Přidat body");
                addIn.Click(50, 30, 50);
                addIn.Click(10, 30, 40);
                addIn.Click(19, 30, 40);
                foreach (var p in addIn.Points) Console.WriteLine(p.Name + " " + p.Position + " " + p.Normal + " " + p.FaceColor + " " + p.ToleranceLabel + " " + p.Probe?.Name + " " + p.CollisionText);
                Console.WriteLine(addIn.Redraws.ToString());
                Console.WriteLine(string.Join("|", addIn.Messages));
            }
        }
    }
}
