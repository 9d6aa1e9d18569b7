/*
 * Starts the tray application as a single instance. A named mutex keyed on the entry type's GUID
 * stops a second copy. Then any earlier installation is offered for copying and removed before the
 * application context runs its message loop. An exception thrown during that setup or the loop is
 * shown in a message box, and the application exits.
 */
using Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TachoShareAgentManager.AppForms;
using TachoShareLibrary;
using TachoShareLibrary.Utils;
using System;
using System.Reflection;
using System.Windows.Forms;

namespace TachoShareAgentManager
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            bool createdNew = false;
            // The mutex name comes from the GUID of this program's own entry type, so only another
            // instance of this program shares it.
            string mutexName = typeof(Program).GUID.ToString();

            // Localized strings follow the current thread's culture, and it is set before any
            // message box below reads them.
            Localization.Strings.Culture = new System.Globalization.CultureInfo(System.Threading.Thread.CurrentThread.CurrentCulture.Name);

            // The mutex handle stays open while the message loop runs. createdNew comes back false
            // when another process already has a mutex of this name open.
            using (var mutex = new System.Threading.Mutex(false, mutexName, out createdNew))
            {
                // Check that the application is not already running. If it is, exit
                if (!createdNew)
                {
                    // A second launch returns quietly, without any message.
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    // Runs before the application context, so it runs before the manager and agent
                    // are created.
                    CheckPreviousInstallation();
                    Application.Run(new STAApplicationContext());
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, Localization.Strings.error_popup_title);
                    Application.Exit();
                }
            }
        }

        private static void CheckPreviousInstallation()
        {
            // Acts only when there is no current installation but an earlier one exists. The user
            // decides whether its data is copied, and the earlier installation is deleted in
            // either case.
            if (!TachoShareDbContext.IsInstalled() && TachoShareDbContext.WasPreviouslyInstalled())
            {
                if (MessageBox.Show(Localization.Strings.dialog_previous_installation,
                                    Localization.Strings.dialog_previous_installation_title,
                                    MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    TachoShareDbContext.CopyPreviousInstallation();
                }
                try
                {
                    // Deletion failures are swallowed so that startup continues.
                    TachoShareDbContext.DeletePreviousInstallation();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
