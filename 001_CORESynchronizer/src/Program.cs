/*
 * Starts the synchronizer form only when no other process is running the same executable file, so
 * a second launch exits before any window is created.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using LWP.Business;

namespace CORE.Synchronizer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (PriorProcess() != null)
            {
                //another instance exists
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks on the form's message loop until the form closes.
            Application.Run(new formSync());
            
        }
        public static Process PriorProcess()
        // Returns a System.Diagnostics.Process pointing to
        // a pre-existing process with the same name as the
        // current one, if any; or null if the current process
        // is unique.
        {

            Process curr = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(curr.ProcessName);
            foreach (Process p in procs)
            {
                // A match needs a different process id and the same main-module path, so a
                // same-named program started from another folder does not block startup.
                if ((p.Id != curr.Id) &&
                (p.MainModule.FileName == curr.MainModule.FileName))
                    return p;
            }
            return null;
        }
    }
}
