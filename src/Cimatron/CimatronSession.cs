/*
 * Connects to the running Cimatron application and exposes what the add-in reads from it: the
 * version, the main window handle and the active document's title, path and type. Connect tries
 * each known access route in turn and builds a session only when one of them returns an
 * IApplication. All later calls go through that one stored reference.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using interop.CimatronE;

namespace MeasPoints.Cimatron
{
    /// <summary>
    /// Plain snapshot of the active document; its strings do not follow later changes in the host.
    /// </summary>
    public sealed class DocumentInfo
    {
        public string Title { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }
    }

    // Tenký obal nad IApplication.
    public sealed class CimatronSession
    {
        private readonly IApplication _app;

        private CimatronSession(IApplication app)
        {
            _app = app;
        }

        public static string ProgramDir
        {
            // Folder of the current process's executable, which Connect and RunInContext pass as
            // the Cimatron program folder.
            get { return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName); }
        }
        /// <summary>
        /// Vyzkouší známé metody připojení k Cimatronu.
        /// </summary>
        public static CimatronSession Connect()
        {
            Log.Info("Proces: " + ProgramDir);
            // The AppAccess route runs inside the activation context; the ApiShell route is tried
            // only when the first route returns null or fails.
            var app = TryConnect("AppAccess v aktivačním kontextu", () =>
                CimActivationContext.Run(ProgramDir, () =>
                    ((interop.CimAppAccess.IAppAccess)
                     new interop.CimAppAccess.AppAccessClass()).GetApplication()))
                    ?? TryConnect("ApiShellApp.GetCimApp", () =>
                        ApiShell.ApiShellApp.Instance.GetCimApp());
            if (app == null)
                throw new InvalidOperationException(
                    "Nepodařilo se získat instanci Cimatronu žádným způsobem.");
            return new CimatronSession(app);
        }
        /// <summary>
        /// Never throws: both an exception and a result that is not an IApplication yield null, and
        /// each outcome is logged with the method label.
        /// </summary>
        private static IApplication TryConnect(string method, Func<object> create)
        {
            try
            {
                var app = create() as IApplication;
                Log.Info("Připojení přes " + method + ": " +
                         (app != null ? "OK" : "null"));
                return app;
            }
            catch (Exception ex)
            {
                Log.Info("Připojení přes " + method + " selhalo: " +
                         ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Read from the host each time the property is used.
        /// </summary>
        public string Version => _app.Version;
        internal IApplication App => _app; 

        /// <summary>
        /// Spustí akci v SxS aktivačním kontextu Cimatronu (viz CimActivationContext).
        /// </summary>
        internal T RunInContext<T>(Func<T> action)
        {
            // Passes the same ProgramDir as Connect, so it activates the same cached context.
            return CimActivationContext.Run(ProgramDir, action); 
        }
        /// <summary>
        /// Builds a new wrapper around the host's main window handle on every read, usable as the
        /// owner of Windows Forms dialogs.
        /// </summary>
        public IWin32Window MainWindow =>
            new WindowHandle(new IntPtr(_app.GetMainHWND()));
        public DocumentInfo GetActiveDocument()
        {
            // Returns null when no document is active.
            var doc = _app.GetActiveDoc();
            if (doc == null)
                return null;
            return new DocumentInfo
            {
                Title = doc.Title,
                Path = doc.GetPath(),
                Type = doc.Type.ToString(),
            };
        }
        /// <summary>
        /// Minimal IWin32Window holding a fixed handle; it neither owns nor releases the window.
        /// </summary>
        private sealed class WindowHandle : IWin32Window
        {
            public WindowHandle(IntPtr handle)
            {
                Handle = handle;
            }
            public IntPtr Handle { get; }
        }
    }
}
