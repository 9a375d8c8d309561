/*
 * Runs the agent's main window on the UI thread. Any exception that escapes startup or the message
 * loop ends up in an error dialog.
 */
using System;
using System.Windows.Forms;

namespace ZkSyncAgent
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                // The stack trace is shown with the message because this dialog is the only report
                // of the failure before the process exits.
                MessageBox.Show($"Critical Error: {ex.Message}\n\nStack Trace:\n{ex.StackTrace}", "Startup Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
