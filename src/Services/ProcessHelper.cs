/*
 * Finds and closes running Revit processes by process name; the wizard uses this to block
 * installation while Revit is open.
 */
using System.Diagnostics;

namespace GalneTia.Setup.Services
{
    public static class ProcessHelper
    {
        public static bool IsRevitRunning()
        {
            try
            {
                var processes = Process.GetProcessesByName("revit");
                return processes != null && processes.Length > 0;
            }
            catch
            {
                // Any error here reads as "not running".
                return false;
            }
        }

        /// <summary>
        /// Without force, each process gets a close request and three seconds before being killed;
        /// with force it is killed at once. Errors on one process are skipped, and the result comes
        /// from a fresh check.
        /// </summary>
        public static bool CloseRevit(bool force = false)
        {
            try
            {
                var processes = Process.GetProcessesByName("revit");
                foreach (var p in processes)
                {
                    try
                    {
                        if (!force)
                        {
                            p.CloseMainWindow();
                            if (!p.WaitForExit(3000))
                            {
                                p.Kill();
                                p.WaitForExit();
                            }
                        }
                        else
                        {
                            p.Kill();
                            p.WaitForExit();
                        }
                    }
                    catch { }
                }
                return !IsRevitRunning();
            }
            catch
            {
                return false;
            }
        }
    }
}
