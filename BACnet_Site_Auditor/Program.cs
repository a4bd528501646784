/*
 * Starts the Windows Forms auditor. It installs an unhandled-exception handler and, on NT systems
 * with major version 6 or later, makes the process DPI aware. A named mutex keeps a second
 * instance from running. While the mutex is held, it sets the GUI library's link fields, runs
 * startup against the connections file and shows the main form until it closes. An exception from
 * startup or the form goes to the panic reporter.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Reporters;
using GUILibrary;
using CommonSiteAnalyzers;

namespace BACnet_Site_Auditor
{
    static class Program
    {
        /// <summary>
        /// Sits in the shared settings directory and is computed once, when the type initializes.
        /// </summary>
        internal static readonly string btcConnectionFileName =
            Path.Combine(Reports.settingsFileDirectory, "Connections.xls");

        [DllImport("user32.dll")]
        // ReSharper disable once InconsistentNaming
        private static extern bool SetProcessDPIAware();

        // ReSharper disable once InconsistentNaming
        [STAThread]
        static void Main()
        {
            Reports.AddUnhandledExceptionHandler();
            Reports.developerMode = true;
            // Must be done very early in the process because this tells the GUIness to use the DPI of this program.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6)
                SetProcessDPIAware();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Reports.applicationID = ApplicationID.BSA;
            using (var mutex = new Mutex(false, Application.ProductName))
            {
                // A zero timeout checks ownership without waiting; false means another process
                // owns the product-named mutex, so this one exits.
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show(@"An instance of " + Application.ProductName + @" is already running");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                staticsForGUILib.helpLinkNeat = "support.example";
                staticsForGUILib.helpLinkNeat = "Support.example";
                staticsForGUILib.helpLink = "https://support.example/anonymous_requests/new";
                staticsForGUILib.updateLinkNeat = "downloads.example/test-client-download";
                staticsForGUILib.updateLink = "http://www.downloads.example/test-client-download/";
                try
                {
                    // Runs before the form is created, so its exceptions also reach the catch
                    // below.
                    CommonSiteAnalyzerUtilities.Startup(btcConnectionFileName);
                    Application.Run(new FormSiteAuditor());
                }
                catch (Exception err)
                {
                    Reports.MessagePanic("m2165", err);
                }
            }
        }
    }
}
