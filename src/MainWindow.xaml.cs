/*
 * Drives the setup wizard. In install mode it steps through Welcome (detected Revit versions),
 * License, Installing and Finished pages, tracked by _currentStep. In uninstall mode it shows only
 * a separate Uninstall page. Next moves on from Welcome only when at least one version is ticked
 * and no Revit process is found, and Back works only from License. Install and uninstall run on a
 * thread-pool task and send status and progress back through the Dispatcher, so controls are
 * touched only on the UI thread. On the License page a key can be typed or loaded from a file,
 * then validated and saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalneTia.Setup.Models;
using GalneTia.Setup.Services;

namespace GalneTia.Setup
{
    public partial class MainWindow : Window
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Darkens the native title bar through DWM. It needs a real window handle, so it runs from
        /// SourceInitialized, and any failure leaves the default frame in place.
        /// </summary>
        private void ApplyDarkTitleBar()
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                int darkMode = 1;
                DwmSetWindowAttribute(hwnd, 20, ref darkMode, 4); // DWMWA_USE_IMMERSIVE_DARK_MODE
                DwmSetWindowAttribute(hwnd, 19, ref darkMode, 4); // Fallback attribute
                // DWM colours are COLORREF values laid out as 0x00BBGGRR, so 0x00251818 is red
                // 0x18, green 0x18, blue 0x25.
                int captionColor = 0x00251818; // #181825
                DwmSetWindowAttribute(hwnd, 35, ref captionColor, 4); // DWMWA_CAPTION_COLOR
                int borderColor = 0x00443231; // #313244
                DwmSetWindowAttribute(hwnd, 34, ref borderColor, 4); // DWMWA_BORDER_COLOR
            }
            catch { }
        }

        /// <summary>
        /// Set once from the command line; it decides on load between the uninstall page and the
        /// install wizard.
        /// </summary>
        private readonly bool _isUninstallMode;
        /// <summary>
        /// Stays null in uninstall mode, where the Next button that reads it is collapsed.
        /// </summary>
        private List<RevitVersionInfo> _versions;
        /// <summary>
        /// Only BtnBack_Click, BtnNext_Click and StartInstallation change it; steps 3 and 4 take no
        /// branch in the navigation handlers.
        /// </summary>
        private int _currentStep = 1; // 1=Welcome, 2=License, 3=Installing, 4=Finished

        public MainWindow(bool isUninstallMode = false)
        {
            InitializeComponent();
            _isUninstallMode = isUninstallMode;
            // SourceInitialized fires once the native handle exists, which ApplyDarkTitleBar
            // needs.
            this.SourceInitialized += (s, e) => ApplyDarkTitleBar();
            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isUninstallMode)
            {
                ShowUninstallPage();
            }
            else
            {
                // Next stays disabled while a Revit process is found; the warning panel's refresh
                // and close buttons re-run this check.
                CheckRevitProcess();
                LoadRevitVersions();
                // Populate setup machine ID
                txtSetupMachineId.Text = LicenseHelper.GetMachineId();
            }
        }

        /// <summary>
        /// Hides every wizard page and navigation button so only the uninstall page shows, with
        /// Cancel relabelled Close to leave it.
        /// </summary>
        private void ShowUninstallPage()
        {
            pageWelcome.Visibility = Visibility.Collapsed;
            pageLicense.Visibility = Visibility.Collapsed;
            pageInstalling.Visibility = Visibility.Collapsed;
            pageFinished.Visibility = Visibility.Collapsed;
            pageUninstall.Visibility = Visibility.Visible;
            btnBack.Visibility = Visibility.Collapsed;
            btnNext.Visibility = Visibility.Collapsed;
            btnFinish.Visibility = Visibility.Collapsed;
            btnCancel.Content = "Close";
        }

        private void CheckRevitProcess()
        {
            // The warning and the Next button change together, so they always agree. An error
            // while listing processes counts as not running.
            bool running = ProcessHelper.IsRevitRunning();
            pnlRevitWarning.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            btnNext.IsEnabled = !running;
        }

        private void LoadRevitVersions()
        {
            // The detected objects themselves become the items source, and BtnNext_Click and
            // StartInstallation read IsSelected from this same list.
            _versions = RevitDetector.DetectInstalledVersions();
            icVersions.ItemsSource = _versions;
        }

        private void BtnRefreshRevit_Click(object sender, RoutedEventArgs e)
        {
            CheckRevitProcess();
        }

        private void BtnCloseRevit_Click(object sender, RoutedEventArgs e)
        {
            // Asks Revit to close and kills it after three seconds. The boolean result is ignored;
            // the warning state is re-read instead.
            ProcessHelper.CloseRevit(force: false);
            CheckRevitProcess();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Only the License page has a way back; on every other step Back is hidden or does
            // nothing.
            if (_currentStep == 2)
            {
                // Go back to Welcome
                _currentStep = 1;
                pageLicense.Visibility = Visibility.Collapsed;
                pageWelcome.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Collapsed;
                btnNext.Content = "Next >";
            }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep == 1)
            {
                // Step 1 needs at least one ticked version and no running Revit. The process is
                // checked again here because Revit may have started since the last refresh, and
                // the warning panel is updated to match.
                var selected = _versions.Where(v => v.IsSelected).ToList();
                if (selected.Count == 0)
                {
                    MessageBox.Show("Please select at least one Revit version to install the add-in for.", "GalneTia Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (ProcessHelper.IsRevitRunning())
                {
                    CheckRevitProcess();
                    MessageBox.Show("Please close all Autodesk Revit instances before proceeding.", "Revit Running", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _currentStep = 2;
                pageWelcome.Visibility = Visibility.Collapsed;
                pageLicense.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                // Next on the License page starts installation directly, hence the label.
                btnNext.Content = "Install >";
            }
            else if (_currentStep == 2)
            {
                // There are three outcomes. An empty key installs unlicensed. A valid key is
                // saved, then installs. An invalid key blocks unless Activate later is ticked, in
                // which case it installs without saving the key.
                string key = txtSetupLicenseKey.Text.Trim();
                if (!string.IsNullOrEmpty(key))
                {
                    var result = LicenseHelper.ValidateLicenseKey(key);
                    if (result.IsValid)
                    {
                        LicenseHelper.SaveLicense(key);
                    }
                    else
                    {
                        if (chkActivateLater.IsChecked != true)
                        {
                            MessageBox.Show($"The entered license key is invalid: {result.Message}\n\nYou can check 'Activate later' to continue installation without activating.", "License Invalid", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                }

                // Proceed to installation
                StartInstallation();
            }
        }

        /// <summary>
        /// Moves to the Installing page and locks navigation, including Cancel, while the
        /// background install runs. Cancel comes back only on failure.
        /// </summary>
        private void StartInstallation()
        {
            _currentStep = 3;
            pageLicense.Visibility = Visibility.Collapsed;
            pageInstalling.Visibility = Visibility.Visible;
            btnBack.Visibility = Visibility.Collapsed;
            btnNext.Visibility = Visibility.Collapsed;
            btnCancel.IsEnabled = false;

            // Built on the UI thread before the task starts, so the background work uses this
            // fixed list and the summary later names exactly these years.
            var selected = _versions.Where(v => v.IsSelected).ToList();

            System.Threading.Tasks.Task.Run(() =>
            {
                bool success = InstallerEngine.Install(selected, (status, progress) =>
                {
                    // Invoke blocks the worker until the UI has applied each update. A negative
                    // progress changes only the status text and leaves the bar where it was.
                    Dispatcher.Invoke(() =>
                    {
                        lblInstallStatus.Text = status;
                        if (progress >= 0)
                        {
                            pbProgress.Value = progress;
                        }
                    });
                });

                Dispatcher.Invoke(() =>
                {
                    // On success the Finished page shows; for example, years 2024 and 2025 give
                    // "Configured Revit Versions: 2024, 2025". On failure the window stays on the
                    // Installing page with Cancel re-enabled as Close.
                    if (success)
                    {
                        _currentStep = 4;
                        pageInstalling.Visibility = Visibility.Collapsed;
                        pageFinished.Visibility = Visibility.Visible;
                        btnCancel.Visibility = Visibility.Collapsed;
                        btnFinish.Visibility = Visibility.Visible;

                        string versions = string.Join(", ", selected.Select(s => s.Year.ToString()));
                        lblFinishedSummary.Text = $"Configured Revit Versions: {versions}";
                    }
                    else
                    {
                        btnCancel.IsEnabled = true;
                        btnCancel.Content = "Close";
                        MessageBox.Show("An error occurred during installation. Please check permissions.", "Installation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            });
        }

        private void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnCopySetupMachineId_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(txtSetupMachineId.Text);
            // This green marks success in the status label, while 243,139,168 marks errors.
            lblLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(166, 227, 161));
            lblLicenseStatus.Text = "Machine ID copied!";
        }

        private void BtnValidateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Validates without leaving the page. A valid key is saved at once, so a later Install
            // with the same key saves it again.
            string key = txtSetupLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                lblLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(243, 139, 168));
                lblLicenseStatus.Text = "Please enter a key.";
                return;
            }

            var res = LicenseHelper.ValidateLicenseKey(key);
            if (res.IsValid)
            {
                LicenseHelper.SaveLicense(key);
                lblLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(166, 227, 161));
                lblLicenseStatus.Text = "✔ " + res.Message + " (Saved)";
            }
            else
            {
                lblLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(243, 139, 168));
                lblLicenseStatus.Text = "❌ " + res.Message;
            }
        }

        private void BtnLoadLicSetup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Title = "Select GalneTia License File";
                dlg.Filter = "GalneTia License Files (*.lic;*.txt)|*.lic;*.txt|All Files (*.*)|*.*";
                dlg.Multiselect = false;

                if (dlg.ShowDialog() == true)
                {
                    // The whole file, trimmed, is taken as the key, and an empty file changes
                    // nothing. Dialog or read errors are shown in the status label.
                    string content = File.ReadAllText(dlg.FileName).Trim();
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        txtSetupLicenseKey.Text = content;
                        // Unticks Activate later so an invalid loaded key blocks installation,
                        // then reuses the validate handler to show the result.
                        chkActivateLater.IsChecked = false;
                        BtnValidateLicense_Click(sender, e);
                    }
                }
            }
            catch (Exception ex)
            {
                lblLicenseStatus.Foreground = new SolidColorBrush(Color.FromRgb(243, 139, 168));
                lblLicenseStatus.Text = "Error loading file: " + ex.Message;
            }
        }

        private void ChkActivateLater_Changed(object sender, RoutedEventArgs e)
        {
            // Ticking or unticking re-enables Next. The null check covers the event firing before
            // btnNext is connected during InitializeComponent.
            if (btnNext != null)
            {
                btnNext.IsEnabled = true;
            }
        }

        private void BtnConfirmUninstall_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the confirm button and Cancel means the uninstall runs once and the window
            // can't be closed mid-way. Progress reports follow the same pattern as installation.
            btnConfirmUninstall.IsEnabled = false;
            pbUninstall.Visibility = Visibility.Visible;
            btnCancel.IsEnabled = false;

            System.Threading.Tasks.Task.Run(() =>
            {
                bool success = InstallerEngine.Uninstall((status, progress) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        lblUninstallStatus.Text = status;
                        if (progress >= 0)
                        {
                            pbUninstall.Value = progress;
                        }
                    });
                });

                Dispatcher.Invoke(() =>
                {
                    // Cancel comes back as Finish either way. Only success shows a message and
                    // closes the window; a failure leaves the last status text on screen.
                    btnCancel.IsEnabled = true;
                    btnCancel.Content = "Finish";
                    if (success)
                    {
                        MessageBox.Show("GalneTia was successfully uninstalled from your system.", "Uninstalled", MessageBoxButton.OK, MessageBoxImage.Information);
                        this.Close();
                    }
                });
            });
        }
    }
}
