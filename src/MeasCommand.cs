/*
 * A COM-visible command that the host creates and queries. The constructor copies the local debug
 * setting into Log. Execute either re-shows the one existing form or connects to the session and
 * opens a new one. The other methods return fixed labels and flags for menu, toolbar and ribbon
 * placement. The form lives in a static field that its FormClosed handler clears.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using interop.CimBaseAPI;
using MeasPoints.Cimatron;
using MeasPoints.Settings;
using MeasPoints.UI;

namespace MeasPoints
{
    /// <summary>
    /// The fixed Guid and ProgId let the host find and create the class through COM;
    /// ClassInterfaceType.None exposes only the implemented interfaces.
    /// </summary>
    [ComVisible(true)]
    [Guid("79BD1C28-1CB7-43A5-8B8A-8C19E363E6A0")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("MeasPoints.MeasCommand")]
    public class MeasCommand : ICimCommand, ICreateCommand, ICimCommandRibbonSupport
    {
        /// <summary>
        /// Static, so every command instance sees the window opened by an earlier click.
        /// </summary>
        private static MeasPointsForm _form;

        // Jeden název pro vše (Ribbon Tab, Menu i Tooltip) - nesmí být null.
        private const string DisplayName = "t-cmm";

        public MeasCommand()
        {
            // Set before the first Info call so that the constructor's own trace obeys the switch.
            Log.DebugEnabled = AppSettings.LoadLocal().Debug;
            Log.Info("MeasCommand vytvořen (verze " + typeof(MeasCommand).Assembly.GetName().Version +
                     ", " + typeof(MeasCommand).Assembly.Location + ")");
        }

        public void Execute()
        {
            try
            {
                Log.Info("Execute: start");

                // Druhé kliknutí na tlačítko nesmí otevřít další okno souběžně.
                if (_form != null && !_form.IsDisposed)
                {
                    // Show makes a hidden form visible again, and Activate brings it to the front.
                    _form.Show();
                    _form.Activate();
                    return;
                }

                // If connecting throws, the catch logs it and no window opens.
                CimatronSession session = CimatronSession.Connect();
                Log.Info("Cimatron verze: " + session.Version);
                _form = new MeasPointsForm(session);

                // Vlastníkem je okno Cimatronu = lze pracovat dál v Cimatronu.
                // Uvolnění odkazu až po zavření okna.
                _form.FormClosed += (s, e) => _form = null;
                // The handler is attached before Show, so closing always clears the reference. The
                // modeless form stays above its owner.
                _form.Show(session.MainWindow);
            }
            catch (Exception ex)
            {
                // Keeps every exception from reaching the COM host; Error logs even with Debug
                // off.
                Log.Error("Execute selhal", ex);
            }
        }

        public int Enable()
        {
            // Always 1: the command is never disabled.
            return 1;
        }

        public string GetTooltip()
        {
            return DisplayName;
        }

        public string GetDescription()
        {
            return "Příprava měřicích bodů a export XML pro CMM";
        }

        public string GetPrompt()
        {
            return DisplayName;
        }

        public string GetMenuPath()
        {
            return "";      // Řetězec! (Nesmí to být null)
        }

        public string GetToolbarName()
        {
            return DisplayName;
        }

        public string GetCategoryName()
        {
            return DisplayName;
        }

        public string GetCommandName()
        {
            return DisplayName;
        }

        public int ShowInMenu()
        {
            return 1;
        }

        public int ShowInToolbar()
        {
            return 1;
        }

        public int IsBelongToDoc(ECommandCategory iType)
        {
            // DRAWING i 2D_DOC (hodnoty 4 a 5) musí projít, jinak je tlačítko
            // v kartách 3D i 2D dokumentu šedé.
            if (iType == ECommandCategory.DRAWING || iType == ECommandCategory.ECC_2D ||
                iType == ECommandCategory._2D_DOC /* = 5 */)
                return 1;
            // Any other category returns 0.
            return 0;
        }

        public string GetRibbonTabName()
        {
            return DisplayName;
        }

        public string GetRibbonGroupName()
        {
            // The only label that differs from DisplayName.
            return "CMM";
        }
    }
}
