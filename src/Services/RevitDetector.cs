/*
 * Builds one RevitVersionInfo per year from 2020 to 2027. A year is marked installed if its
 * Revit.exe, its Autodesk registry key or its add-in folder exists, checked in that order.
 * Installed years start selected; when none is found, 2023, 2024 and 2025 are preselected instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalneTia.Setup.Models;
using Microsoft.Win32;

namespace GalneTia.Setup.Services
{
    public static class RevitDetector
    {
        public static List<RevitVersionInfo> DetectInstalledVersions()
        {
            var result = new List<RevitVersionInfo>();
            int[] knownYears = { 2020, 2021, 2022, 2023, 2024, 2025, 2026, 2027 };

            foreach (int year in knownYears)
            {
                // Runtime by year: 2020–2024 map to net48, 2025–2026 to net8, and 2027 to net10.
                var version = new RevitVersionInfo
                {
                    Year = year,
                    DisplayName = $"Autodesk Revit {year}",
                    TargetRuntime = year >= 2027 ? "net10" : (year >= 2025 ? "net8" : "net48"),
                    IsInstalled = false,
                    IsSelected = false
                };

                // 1. Check standard install path: %ProgramFiles%\Autodesk\Revit {Year}\Revit.exe
                string programFilesPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    $"Autodesk\\Revit {year}\\Revit.exe");

                // The first check that succeeds sets InstallPath, so its meaning varies: the
                // Revit.exe path, the registry's InstallationLocation (empty if the value is
                // missing), or the add-in folder.
                if (File.Exists(programFilesPath))
                {
                    version.IsInstalled = true;
                    version.InstallPath = programFilesPath;
                }

                // 2. Check Registry
                if (!version.IsInstalled)
                {
                    // A registry read error is treated the same as a missing key.
                    try
                    {
                        using (var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\Revit\{year}"))
                        {
                            if (key != null)
                            {
                                version.IsInstalled = true;
                                version.InstallPath = key.GetValue("InstallationLocation")?.ToString() ?? "";
                            }
                        }
                    }
                    catch { }
                }

                // 3. Check Addin Folder existence: %ProgramData%\Autodesk\Revit\Addins\{Year}
                if (!version.IsInstalled)
                {
                    string addinFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        $"Autodesk\\Revit\\Addins\\{year}");

                    if (Directory.Exists(addinFolder))
                    {
                        version.IsInstalled = true;
                        version.InstallPath = addinFolder;
                    }
                }

                // Selection mirrors detection here. The fallback below may then select years that
                // stay marked not installed.
                version.IsSelected = version.IsInstalled;
                result.Add(version);
            }

            // If no versions detected, select 2023, 2024, 2025 by default for convenience
            bool anyInstalled = false;
            foreach (var v in result)
            {
                if (v.IsInstalled) { anyInstalled = true; break; }
            }

            if (!anyInstalled)
            {
                foreach (var v in result)
                {
                    // For example, on a machine where no Revit is found, the list holds eight
                    // entries, three of them selected and none installed.
                    if (v.Year == 2023 || v.Year == 2024 || v.Year == 2025)
                    {
                        v.IsSelected = true; // Pre-select by default
                    }
                }
            }

            return result;
        }
    }
}
