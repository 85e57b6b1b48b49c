using System;
using System.Linq;
using System.Windows;
using GalneTia.Setup.Services;

namespace GalneTia.Setup
{
    public partial class App : Application
    {
        /// <summary>
        /// Declared with SetLastError so a failed call could be read back with
        /// Marshal.GetLastWin32Error; the result is not checked here.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Copies the embedded GalneTia.Shield.dll to a new temp folder of random name and adds
        /// that folder to the native DLL search path. Any failure is swallowed, so startup
        /// continues without it.
        /// </summary>
        private static void InitializeShield()
        {
            try
            {
                string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GalneTia_Shield_" + System.IO.Path.GetRandomFileName().Replace(".", ""));
                System.IO.Directory.CreateDirectory(tempDir);
                string tempDll = System.IO.Path.Combine(tempDir, "GalneTia.Shield.dll");

                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var resName = "GalneTia.Setup.Resources.GalneTia.Shield.dll";
                // GetManifestResourceStream returns null when no resource has this exact name, in
                // which case nothing is written and the search path is left unchanged.
                using (var stream = asm.GetManifestResourceStream(resName))
                {
                    if (stream != null)
                    {
                        var bytes = new byte[stream.Length];
                        // A single Read call is trusted to fill the whole buffer; the return count
                        // is not checked.
                        stream.Read(bytes, 0, bytes.Length);
                        // The folder is this run's own, so no copy or library left by another
                        // process lies beside the file on disk.
                        System.IO.File.WriteAllBytes(tempDll, bytes);
                        
                        // Add temp directory to DLL search path
                        SetDllDirectory(tempDir);
                    }
                }
            }
            catch { }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Runs before either mode so the DLL path is in place for silent and GUI installs
            // alike.
            InitializeShield();

            // Check for CLI or headless modes
            bool isSilent = e.Args != null && e.Args.Any(a => string.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase) 
                                                                || string.Equals(a, "-silent", StringComparison.OrdinalIgnoreCase)
                                                                || string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase));
            // Flags are matched case-insensitively with any of the --, - or / prefixes.
            bool isUninstallMode = e.Args != null && e.Args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase) 
                                                                    || string.Equals(a, "-uninstall", StringComparison.OrdinalIgnoreCase)
                                                                    || string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase));

            // Silent wins over uninstall: with both flags present, this branch installs and exits.
            if (isSilent)
            {
                var detectedVersions = RevitDetector.DetectInstalledVersions();
                // Installs for every version the detector returned, selected or not, with a null
                // progress callback.
                InstallerEngine.Install(detectedVersions, null);
                // Exit code is 0 whatever Install returned.
                Shutdown(0);
                return;
            }

            // Standard GUI mode
            var mainWindow = new MainWindow(isUninstallMode);
            mainWindow.Show();
        }
    }
}
