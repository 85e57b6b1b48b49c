using System;
using System.Collections.Generic;
using System.IO;
using GalneTia.Setup.Models;

namespace GalneTia.Setup.Services
{
    /// <summary>
    /// Copies the add-in payload into Revit's add-in folders and removes it again. Failures are
    /// reported through the progress callback with a progress of -1 and a false result.
    /// </summary>
    public static class InstallerEngine
    {
        private const string ADDIN_MANIFEST = "GalneTia.addin";
        private const string ADDIN_FOLDER = "GalneTia";

        /// <summary>
        /// Copies the payload folder named after each version's TargetRuntime, found beside
        /// Setup.exe, into that year's add-in folder, overwriting what is there.
        /// </summary>
        public static bool Install(List<RevitVersionInfo> versions, Action<string, int> progress)
        {
            try
            {
                for (int i = 0; i < versions.Count; i++)
                {
                    var version = versions[i];
                    progress?.Invoke($"Installing for {version.DisplayName} ({version.TargetRuntime})...", i * 100 / versions.Count);
                    string payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, version.TargetRuntime);
                    CopyDirectory(payload, GetAddinFolder(version.Year));
                }

                progress?.Invoke("Installation complete.", 100);
                return true;
            }
            catch (Exception ex)
            {
                progress?.Invoke("Installation failed: " + ex.Message, -1);
                return false;
            }
        }

        /// <summary>
        /// Removes the manifest and add-in folder from every known year's add-in folder, then
        /// clears the stored license.
        /// </summary>
        public static bool Uninstall(Action<string, int> progress)
        {
            try
            {
                var versions = RevitDetector.DetectInstalledVersions();
                for (int i = 0; i < versions.Count; i++)
                {
                    progress?.Invoke($"Removing from {versions[i].DisplayName}...", i * 100 / versions.Count);
                    string addinFolder = GetAddinFolder(versions[i].Year);

                    string manifest = Path.Combine(addinFolder, ADDIN_MANIFEST);
                    if (File.Exists(manifest))
                    {
                        File.Delete(manifest);
                    }

                    string folder = Path.Combine(addinFolder, ADDIN_FOLDER);
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }

                LicenseHelper.DeactivateLicense();
                progress?.Invoke("Uninstall complete.", 100);
                return true;
            }
            catch (Exception ex)
            {
                progress?.Invoke("Uninstall failed: " + ex.Message, -1);
                return false;
            }
        }

        /// <summary>
        /// %ProgramData%\Autodesk\Revit\Addins\{Year}, the folder RevitDetector also reads.
        /// </summary>
        private static string GetAddinFolder(int year)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                $"Autodesk\\Revit\\Addins\\{year}");
        }

        /// <summary>
        /// Throws DirectoryNotFoundException when the source folder is missing, before the target
        /// is created.
        /// </summary>
        private static void CopyDirectory(string source, string target)
        {
            string[] files = Directory.GetFiles(source);
            Directory.CreateDirectory(target);
            foreach (string file in files)
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }
    }
}
