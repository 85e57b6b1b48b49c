/*
 * Tests RevitDetector against the machine's real HKLM and add-in folders. The first test assumes
 * no Revit is installed; the second creates its own registry key and folder and removes them
 * afterwards. InstallerEngineTests reuses AddinFolder and DeleteAddinFolder for setup and cleanup.
 */
using System;
using System.IO;
using System.Linq;
using GalneTia.Setup.Services;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, CommonApplicationData and the process list.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalneTia.Setup.Tests
{
    public class RevitDetectorTests
    {
        /// <summary>
        /// %ProgramData%\Autodesk\Revit\Addins\{Year}, where Revit and the installer keep add-ins.
        /// </summary>
        internal static string AddinFolder(int year)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins", year.ToString());
        }

        /// <summary>
        /// Deletes the year's add-in folder, then its Addins, Revit and Autodesk parents once empty.
        /// </summary>
        internal static void DeleteAddinFolder(int year)
        {
            var dir = new DirectoryInfo(AddinFolder(year));
            if (dir.Exists)
            {
                dir.Delete(true);
            }
            // Three steps up from Autodesk\Revit\Addins\2026 reach Addins, Revit and Autodesk;
            // each is deleted only if it exists and is empty, so folders holding other content
            // stay.
            for (int i = 0; i < 3; i++)
            {
                dir = dir.Parent;
                if (dir.Exists && !dir.EnumerateFileSystemInfos().Any())
                {
                    dir.Delete();
                }
            }
        }

        [Fact]
        public void NoRevitListsEveryYearAndTicksTheDefaults()
        {
            var versions = RevitDetector.DetectInstalledVersions();

            // Every year from 2020 to 2027 is listed even when none is installed.
            Assert.Equal(new[] { 2020, 2021, 2022, 2023, 2024, 2025, 2026, 2027 }, versions.Select(v => v.Year));
            Assert.DoesNotContain(versions, v => v.IsInstalled);
            // With nothing installed, 2023, 2024 and 2025 are ticked by default.
            Assert.Equal(new[] { 2023, 2024, 2025 }, versions.Where(v => v.IsSelected).Select(v => v.Year));
            // Runtime by year: 2020 to 2024 use net48, 2025 and 2026 use net8, and 2027 uses
            // net10.
            Assert.Equal(new[] { "net48", "net48", "net48", "net48", "net48", "net8", "net8", "net10" },
                versions.Select(v => v.TargetRuntime));
        }

        [Fact]
        public void RevitFoundThroughRegistryAndAddinFolderIsInstalledAndTicked()
        {
            string regPath = @"SOFTWARE\Autodesk\Revit\2021";
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(regPath))
                {
                    key.SetValue("InstallationLocation", @"C:\Program Files\Autodesk\Revit 2021\");
                }
                // 2026 has no registry key, only an add-in folder, and that folder alone must
                // count as installed.
                Directory.CreateDirectory(AddinFolder(2026));

                var versions = RevitDetector.DetectInstalledVersions();

                Assert.Equal(new[] { 2021, 2026 }, versions.Where(v => v.IsInstalled).Select(v => v.Year));
                // Once any year is installed, only the installed years are ticked and the 2023 to
                // 2025 defaults are dropped.
                Assert.Equal(new[] { 2021, 2026 }, versions.Where(v => v.IsSelected).Select(v => v.Year));
                Assert.Equal(@"C:\Program Files\Autodesk\Revit 2021\", versions.Single(v => v.Year == 2021).InstallPath);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(regPath, false);
                // Walks up from Revit to Autodesk, deleting each key only while it is empty. It
                // stops at the first key that is missing or still holds values or subkeys.
                foreach (string parent in new[] { @"SOFTWARE\Autodesk\Revit", @"SOFTWARE\Autodesk" })
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(parent))
                    {
                        if (key == null || key.SubKeyCount > 0 || key.ValueCount > 0)
                        {
                            break;
                        }
                    }
                    // Runs after the using block has closed the handle.
                    Registry.LocalMachine.DeleteSubKey(parent);
                }
                DeleteAddinFolder(2026);
            }
        }
    }
}
