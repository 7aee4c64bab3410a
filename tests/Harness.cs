/*
 * Test harness: runs the add-in as the host program does. One UI thread with a host window owns every
 * form; each test loads a copy of the sample part into the Cimatron stand-in, points the settings
 * folder at its own temp folder and clicks the command's button (MeasCommand.Execute). Dialogs the
 * add-in opens (message boxes) are answered here and their texts returned to the test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CimatronStandIn;
using MeasPoints.Model;
using MeasPoints.Settings;
using MeasPoints.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeasPoints.Tests
{
    internal static class Ui
    {
        public static readonly Form HostWindow;

        static Ui()
        {
            var ready = new ManualResetEvent(false);
            Form host = null;
            var thread = new Thread(() =>
            {
                host = new Form { Text = "Cimatron", ShowInTaskbar = false };
                host.Load += delegate { ready.Set(); };
                Application.Run(host);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            HostWindow = host;
        }

        public static T Run<T>(Func<T> f) => (T)HostWindow.Invoke(f);

        public static void Run(Action a) => HostWindow.Invoke(a);

        /// <summary>
        /// Runs the action on the UI thread and answers each message box it opens (in turn from
        /// answers, OK when they run out), then lets what it posted run; returns the boxes' texts.
        /// </summary>
        public static List<string> Answering(Action a, params DialogResult[] answers)
        {
            var texts = new List<string>();
            Wait(HostWindow.BeginInvoke(a), answers, texts);
            for (int i = 0; i < 3; i++) Wait(HostWindow.BeginInvoke(new Action(Application.DoEvents)), answers, texts);
            return texts;
        }

        private static void Wait(IAsyncResult done, DialogResult[] answers, List<string> texts)
        {
            var end = DateTime.Now.AddSeconds(60);
            while (!done.IsCompleted)
            {
                Assert.True(DateTime.Now < end, "UI action timed out");
                Thread.Sleep(30);
                Run(delegate
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                    if (box == null) return;
                    texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.DialogResult = texts.Count <= answers.Length ? answers[texts.Count - 1] : DialogResult.OK;
                });
            }
            HostWindow.EndInvoke(done);
        }
    }

    /// <summary>One test's run of the add-in on a copy of the sample part.</summary>
    internal sealed class AddIn : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "measpoints-" + Guid.NewGuid().ToString("N"));
        public readonly string PartPath;
        public readonly StandInApp App;
        public readonly StringWriter Redraws = new StringWriter();
        public MeasPointsForm Form;
        public List<string> Messages = new List<string>();

        public AddIn(bool debug = true)
        {
            Directory.CreateDirectory(Dir);
            PartPath = Path.Combine(Dir, "sample.elt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.elt"), PartPath);
            AppSettings.Folder = Path.Combine(Dir, "appdata");
            if (debug) SaveLocal(new LocalSettings { Debug = true });
            App = StandInApp.Load(PartPath);
            App.Output = Redraws;
            App.MainWindow = Ui.Run(() => Ui.HostWindow.Handle);
        }

        public void SaveLocal(LocalSettings local) => AppSettings.SaveLocal(local);

        /// <summary>The host's button: MeasCommand.Execute; returns the dialog opened.</summary>
        public MeasPointsForm Open(params DialogResult[] answers)
        {
            Messages.AddRange(Ui.Answering(() => new MeasCommand().Execute(), answers));
            Form = Ui.Run(() => Application.OpenForms.OfType<MeasPointsForm>().FirstOrDefault());
            return Form;
        }

        public List<string> Do(Action a, params DialogResult[] answers) => Ui.Answering(a, answers);

        public T Get<T>(Func<T> f) => Ui.Run(f);

        public void Click(double x, double y, double z) => Messages.AddRange(Ui.Answering(() => App.Click(new[] { x, y, z })));

        public void Button(string text, params DialogResult[] answers)
        {
            Messages.AddRange(Ui.Answering(() => Find<Button>(b => b.Text == text).PerformClick(), answers));
        }

        public T Find<T>(Func<T, bool> match = null) where T : Control
        {
            return All(Form).OfType<T>().First(c => match == null || match(c));
        }

        private static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var d in All(child)) yield return d;
            }
        }

        public PointsGridView Grid => Find<PointsGridView>();

        public BindingList<MeasPoint> Points => (BindingList<MeasPoint>)Grid.DataSource;

        public void Dispose()
        {
            Ui.Answering(() => { if (Form != null && !Form.IsDisposed) Form.Close(); });
        }
    }
}
