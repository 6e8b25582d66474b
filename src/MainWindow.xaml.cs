using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Text.Json;

namespace EvvaRio
{
    public partial class MainWindow : Window
    {
        private string appName = "Blue Screen Shooter";
        private string targetDir;
        private string fileFormatsBase64 = "";

        public MainWindow()
        {
            InitializeComponent();
            // The uninstaller runs from the install folder, so its own base directory is what gets
            // removed.
            targetDir = AppDomain.CurrentDomain.BaseDirectory;
            LblDetails.Text = $"Application Name: {appName}\nInstallation Folder: {targetDir}\n\nAll files, shortcuts, and registry keys associated with this software will be permanently deleted.";
        }

        private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
        {
            PnlConfirm.Visibility = Visibility.Collapsed;
            PnlProgress.Visibility = Visibility.Visible;
            string batPath = Path.Combine(Path.GetTempPath(), "blue_remove.bat");
            bool failed = false;

            await Task.Run(() => {
                try {
                    // Admin runs clean HKLM, others HKCU; this must match the hive the installer
                    // wrote to, or the entries are left behind.
                    bool isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                    RegistryKey rootKey = isAdmin ? Registry.LocalMachine : Registry.CurrentUser;

                    // 1. Remove Uninstall registry entry
                    rootKey.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + appName, false);

                    // 2. Remove file associations
                    if (!string.IsNullOrEmpty(fileFormatsBase64))
                    {
                        try
                        {
                            // fileFormatsBase64 holds base64 UTF-8 JSON; an empty value skips association
                            // cleanup entirely, and any decode or parse failure is swallowed so
                            // the remaining steps still run.
                            var jsonBytes = Convert.FromBase64String(fileFormatsBase64);
                            var jsonString = System.Text.Encoding.UTF8.GetString(jsonBytes);
                            using var doc = JsonDocument.Parse(jsonString);
                            if (doc.RootElement.TryGetProperty("file_formats", out var formats))
                            {
                                foreach (var format in formats.EnumerateArray())
                                {
                                    if (format.TryGetProperty("extension", out var ext))
                                    {
                                        var extStr = ext.GetString();
                                        if (!string.IsNullOrEmpty(extStr))
                                        {
                                            // Extensions may be stored with or without the leading
                                            // dot; normalising means "txt" and ".txt" both map to
                                            // the Classes\.txt key.
                                            if (!extStr.StartsWith(".")) extStr = "." + extStr;
                                            
                                            // Delete extension key
                                            // The throwOnMissingSubKey flag is false, so a missing
                                            // key is not an error.
                                            rootKey.DeleteSubKeyTree(@"SOFTWARE\Classes\" + extStr, false);

                                            // Delete custom ProgID
                                            rootKey.DeleteSubKeyTree(@"SOFTWARE\Classes\" + appName + extStr, false);
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // 3. Remove Start Menu files
                    string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Blue Software");
                    string shortcutPath = Path.Combine(startMenuDir, appName + ".lnk");
                    // Deleting the shortcut first lets the empty-folder check below succeed.
                    if (File.Exists(shortcutPath)) File.Delete(shortcutPath);
                    // Remove directory if empty
                    if (Directory.Exists(startMenuDir) && Directory.GetFiles(startMenuDir).Length == 0 && Directory.GetDirectories(startMenuDir).Length == 0)
                    {
                        // The shared folder is removed only when nothing else remains in it; a
                        // failure here is ignored.
                        try { Directory.Delete(startMenuDir); } catch { }
                    }

                    // 4. Remove Desktop shortcut if it exists
                    string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), appName + ".lnk");
                    if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);

                    // 5. Remove App Files and Self using temporary batch file
                    // The batch is only written here; it is started after the completion message
                    // is closed, right before this process shuts down.
                    // The batch script pings localhost twice to wait about a second so this
                    // process can exit and release its files before rmdir runs; without the delay
                    // the folder may still be locked. Percent signs are doubled so cmd does not
                    // expand them as variables, and %~f0 makes the script delete itself last.
                    // chcp 65001 makes cmd read the following lines as the UTF-8 that WriteAllText
                    // writes, so a folder name with non-ASCII letters reaches rmdir unchanged.
                    string batContent = $"chcp 65001 > nul\nping 127.0.0.1 -n 2 > nul\nrmdir /s /q \"{targetDir.Replace("%", "%%")}\"\ndel \"%~f0\"";
                    File.WriteAllText(batPath, batContent);
                }
                catch { failed = true; }
            });

            // A step that failed ends the task early, so the message then says the removal is incomplete.
            MessageBox.Show(failed ? appName + " could not be completely removed." : appName + " was successfully removed.", "Uninstall Complete", MessageBoxButton.OK, failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
            // A failure to start the batch (for instance when it was never written) is swallowed.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = batPath,
                    // The batch runs in the temp folder, since cmd cannot remove the folder it
                    // stands in, and this process may have been started from the install folder.
                    WorkingDirectory = Path.GetTempPath(),
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                });
            }
            catch { }
            Application.Current.Shutdown();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
