/*
 * Stand-in for the Cimatron program: loads the part file named on the command line into the API
 * stand-in, shows a main window with the add-in command's ribbon button (created like the CAD
 * system does, by its ProgId) and reads the user's actions in the view from standard input, one a
 * line, handing them to the stand-in on the UI thread:
 *   click X Y Z                 click at a model point
 *   drag X1 Y1 Z1 X2 Y2 Z2      drag from one model point to another
 *   esc                         Esc (ends picking)
 *   button                      click the command's button
 * End of input closes the window. RedrawFrame lines of the view go to standard output.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CimatronStandIn;
using interop.CimBaseAPI;

namespace Host
{
    internal static class Program
    {
        private const string ProgId = "MeasPoints.MeasCommand";

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Použití: Host.exe <díl.elt>");
                return 1;
            }
            var app = StandInApp.Load(args[0]);
            Application.EnableVisualStyles();

            // The CAD system creates the command once by its ProgId and asks it for its texts.
            var type = Assembly.Load("MeasPoints").GetTypes()
                .First(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == ProgId);
            var command = Activator.CreateInstance(type);
            var ribbon = (ICimCommandRibbonSupport)command;
            var texts = (ICreateCommand)command;

            var button = new Button { Text = texts.GetCommandName(), AutoSize = true, Location = new Point(8, 20) };
            new ToolTip().SetToolTip(button, texts.GetTooltip());
            button.Click += delegate { ((ICimCommand)command).Execute(); };
            var group = new GroupBox { Text = ribbon.GetRibbonGroupName(), Size = new Size(160, 64), Location = new Point(4, 4) };
            group.Controls.Add(button);
            var tab = new TabPage(ribbon.GetRibbonTabName());
            tab.Controls.Add(group);
            var ribbonTabs = new TabControl { Dock = DockStyle.Top, Height = 100 };
            ribbonTabs.TabPages.Add(tab);
            var form = new Form { Text = "Cimatron (zástupce) – " + app.Part.Title, Size = new Size(800, 600) };
            form.Controls.Add(ribbonTabs);
            form.Shown += delegate
            {
                app.MainWindow = form.Handle;
                new Thread(() => ReadActions(form, app, button)) { IsBackground = true }.Start();
            };
            Application.Run(form);
            return 0;
        }

        private static void ReadActions(Form form, StandInApp app, Button button)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length > 0)
                    form.BeginInvoke(new Action(() => Perform(t, app, button)));
            }
            form.BeginInvoke(new Action(form.Close));
        }

        private static void Perform(string[] t, StandInApp app, Button button)
        {
            try
            {
                double[] n = t.Skip(1).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                switch (t[0] + "/" + n.Length)
                {
                    case "click/3": app.Click(n); break;
                    case "drag/6": app.Drag(n.Take(3).ToArray(), n.Skip(3).ToArray()); break;
                    case "esc/0": app.Escape(); break;
                    case "button/0": button.PerformClick(); break;
                    default: Console.Error.WriteLine("Neznámý příkaz: " + string.Join(" ", t)); break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(string.Join(" ", t) + ": " + ex);
            }
        }
    }
}
