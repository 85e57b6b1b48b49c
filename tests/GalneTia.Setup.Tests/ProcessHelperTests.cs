/*
 * Starts a real process whose executable is named revit, then checks that ProcessHelper detects it
 * and, with force false, closes it so that it is no longer detected.
 */
using System.Diagnostics;
using System.IO;
using GalneTia.Setup.Services;
using Xunit;

namespace GalneTia.Setup.Tests
{
    public class ProcessHelperTests
    {
        [Fact]
        public void RunningRevitIsSeenAndClosed()
        {
            // A copy of the system's sleep program named revit stands in for a running Revit.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string revit = Path.Combine(dir, "revit");
            Directory.CreateDirectory(dir);
            File.Copy("/bin/sleep", revit);
            // The argument 60 keeps the process alive through both checks.
            var process = Process.Start(new ProcessStartInfo(revit, "60") { UseShellExecute = false });
            try
            {
                Assert.True(ProcessHelper.IsRevitRunning());
                Assert.True(ProcessHelper.CloseRevit(force: false));
                Assert.False(ProcessHelper.IsRevitRunning());
            }
            finally
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                // Waits in every case, so the process has ended before its folder is deleted.
                process.WaitForExit();
                Directory.Delete(dir, true);
            }
        }
    }
}
