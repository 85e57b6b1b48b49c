/*
 * Runs InstallerEngine against the real CommonApplicationData add-in folders and the current
 * user's registry. It needs net48 and net8 payload folders in the test run's base directory,
 * because Install looks for payloads there. Each test cleans up in finally, so folders and the
 * GalneTia key are removed even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalneTia.Setup.Models;
using GalneTia.Setup.Services;
using Microsoft.Win32;
using Xunit;

namespace GalneTia.Setup.Tests
{
    public class InstallerEngineTests
    {
        private static List<RevitVersionInfo> Revit2024And2025()
        {
            return new List<RevitVersionInfo>
            {
                new RevitVersionInfo { Year = 2024, DisplayName = "Autodesk Revit 2024", TargetRuntime = "net48" },
                new RevitVersionInfo { Year = 2025, DisplayName = "Autodesk Revit 2025", TargetRuntime = "net8" }
            };
        }

        private static void CleanUp()
        {
            foreach (int year in new[] { 2020, 2024, 2025 })
            {
                RevitDetectorTests.DeleteAddinFolder(year);
            }
            // Removes the key that DeactivateLicense writes during Uninstall; false keeps this
            // from throwing when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\GalneTia", false);
        }

        [Fact]
        public void InstallCopiesEachVersionsRuntimePayload()
        {
            try
            {
                // Starts at -2, which neither a step report nor the -1 failure report produces, so
                // ending at 100 proves the final report arrived.
                int lastProgress = -2;
                Assert.True(InstallerEngine.Install(Revit2024And2025(), (status, progress) => lastProgress = progress));

                Assert.Equal(100, lastProgress);
                foreach (var version in Revit2024And2025())
                {
                    string folder = RevitDetectorTests.AddinFolder(version.Year);
                    // The expected manifest is read from the same payload that Install copies, for
                    // example net8\GalneTia.addin for 2025.
                    string payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, version.TargetRuntime, "GalneTia.addin");
                    Assert.Equal(File.ReadAllText(payload), File.ReadAllText(Path.Combine(folder, "GalneTia.addin")));
                    Assert.True(File.Exists(Path.Combine(folder, "GalneTia", "GalneTia.dll")));
                }
            }
            finally
            {
                CleanUp();
            }
        }

        [Fact]
        public void InstallWithoutPayloadFails()
        {
            try
            {
                var reported = new List<int>();
                var versions = new List<RevitVersionInfo>
                {
                    new RevitVersionInfo { Year = 2020, DisplayName = "Autodesk Revit 2020", TargetRuntime = "net99" }
                };

                // No net99 folder sits beside the test binaries, so Directory.GetFiles in
                // CopyDirectory throws and Install returns false.
                Assert.False(InstallerEngine.Install(versions, (status, progress) => reported.Add(progress)));
                // Contains is used rather than the last value because the 0 report for the version
                // comes before the failure.
                Assert.Contains(-1, reported);
            }
            finally
            {
                CleanUp();
            }
        }

        [Fact]
        public void UninstallRemovesAddinAndDeactivatesLicense()
        {
            try
            {
                Assert.True(InstallerEngine.Install(Revit2024And2025(), null));

                // Uninstall gets its years from RevitDetector, which lists 2020 to 2027 even with
                // no Revit installed, so the 2024 and 2025 folders are visited.
                Assert.True(InstallerEngine.Uninstall(null));

                foreach (int year in new[] { 2024, 2025 })
                {
                    string folder = RevitDetectorTests.AddinFolder(year);
                    Assert.False(File.Exists(Path.Combine(folder, "GalneTia.addin")));
                    Assert.False(Directory.Exists(Path.Combine(folder, "GalneTia")));
                }
                // The key exists here only because DeactivateLicense writes the _deactivated
                // marker; a null key would make GetValue throw.
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\GalneTia"))
                {
                    Assert.Equal("1", key.GetValue("_deactivated"));
                    Assert.Null(key.GetValue("LicenseKey"));
                }
            }
            finally
            {
                CleanUp();
            }
        }
    }
}
