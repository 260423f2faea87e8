/*
 * Lets the user sign in against the license service with a user name, password and a hardware ID
 * computed from this machine. On success it builds a LicenseSession and hands control to
 * MainWindow. The remember flag, user, password and language are kept in a JSON file. The password
 * is stored DPAPI-encrypted and held as plain text in memory. Choosing a language swaps the merged
 * resource dictionaries and saves the choice at once. UI strings are read back from those
 * dictionaries, with Spanish fallbacks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MuCompilador.Instalador.Models;
using MuCompilador.Instalador.Services;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace MuCompilador.Instalador
{
    public partial class LoginWindow : Window
    {
        private readonly LicenseService _licenseService = new LicenseService();
        private LoginSettings _settings = new LoginSettings();
        /// <summary>
        /// A relative path, so it resolves against the current working directory, unlike the log
        /// files, which use the executable's base directory.
        /// </summary>
        private const string LoginSettingsFile = "installer_compiler_login.json";
        private class LoginSettings
        {
            public bool Remember { get; set; }
            public string User { get; set; } = "";
            public string Password { get; set; } = "";
            public string Language { get; set; } = "es";
        }

        /// <summary>
        /// The order matters: settings must be loaded before the language is applied and the saved
        /// credentials are copied into the fields.
        /// </summary>
        public LoginWindow()
        {
            InitializeComponent();
            TxtHardwareId.Text = GenerateHardwareId();
            LoadLoginSettings();
            ApplyLanguage(_settings.Language);
            SetLanguageSelection(_settings.Language);
            if (_settings.Remember)
            {
                TxtUser.Text = _settings.User;
                TxtPass.Password = _settings.Password;
                ChkRemember.IsChecked = true;
            }
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            string user = TxtUser.Text.Trim();
            string pass = TxtPass.Password.Trim();
            string hwid = TxtHardwareId.Text.Trim();

            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                TxtStatus.Text = GetResourceText("LoginStatusEmpty", "Completa usuario y contraseña.");
                TxtStatus.Foreground = Brushes.Red;
                return;
            }

            // The ID must be 64 hex characters, which is the length of GenerateHardwareId's
            // SHA-256 output.
            if (!IsValidHardwareId(hwid))
            {
                TxtStatus.Text = "Hardware ID inválido o vacío.";
                TxtStatus.Foreground = Brushes.Red;
                return;
            }

            TxtStatus.Text = GetResourceText("LoginStatusChecking", "Validando licencia...");
            TxtStatus.Foreground = Brushes.Blue;
            // Disabled so validation cannot start twice. Every path after this point re-enables
            // it: the connection error, the rejected license, and the finally block.
            BtnLogin.IsEnabled = false;

            (bool success, string message, string expDate, string licenseDomain, string updatesFolder) result;
            try
            {
                result = await _licenseService.ValidateAsync(user, pass, hwid);
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error de conexión.";
                TxtStatus.Foreground = Brushes.Red;
                BtnLogin.IsEnabled = true;
                MessageBox.Show("Error al conectar con el servidor de licencias:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!result.success)
            {
                TxtStatus.Text = result.message;
                TxtStatus.Foreground = Brushes.Red;
                BtnLogin.IsEnabled = true;
                MessageBox.Show(result.message, "Error de Licencia", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Settings are saved before MainWindow is created, so a failure while opening the
            // compiler still leaves the remember choice on disk. That failure is logged, and the
            // login window stays open.
            try
            {
                if (ChkRemember.IsChecked == true)
                {
                    _settings.User = user;
                    _settings.Password = pass;
                    _settings.Remember = true;
                }
                else
                {
                    _settings.User = "";
                    _settings.Password = "";
                    _settings.Remember = false;
                }
                SaveLoginSettings();
                var session = new LicenseSession
                {
                    User = user,
                    Password = pass,
                    HardwareId = hwid,
                    LicenseDomain = result.licenseDomain,
                    UpdatesFolder = result.updatesFolder,
                    ExpirationDate = result.expDate
                };

                var main = new MainWindow(session);
                // Set before Close so that, under the OnMainWindowClose mode chosen at startup,
                // closing the login window does not end the application.
                Application.Current.MainWindow = main;
                main.Show();
                Close();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error iniciando compilador.";
                TxtStatus.Foreground = Brushes.Red;
                TryLogError(ex);
                MessageBox.Show("La licencia fue validada, pero falló la apertura del compilador:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnLogin.IsEnabled = true;
            }
        }
        private static string GetResourceText(string key, string fallback)
        {
            try
            {
                // Missing keys, non-string values and blank strings all fall back, and so does any
                // exception thrown while reading resources.
                return Application.Current?.Resources[key] is string s && !string.IsNullOrWhiteSpace(s)
                    ? s
                    : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static void TryLogError(Exception ex)
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer_compiler_login_error.log");
                File.AppendAllText(path,
                    DateTime.Now + Environment.NewLine + ex + Environment.NewLine + "----------------" + Environment.NewLine);
            }
            catch
            {
            }
        }


        private void LoadLoginSettings()
        {
            try
            {
                if (File.Exists(LoginSettingsFile))
                {
                    var json = File.ReadAllText(LoginSettingsFile);
                    var loaded = JsonConvert.DeserializeObject<LoginSettings>(json);
                    if (loaded != null)
                    {
                        // The password is decrypted right after loading, so _settings always holds
                        // plain text in memory.
                        loaded.Password = UnprotectPassword(loaded.Password);
                        _settings = loaded;
                    }
                }
            }
            catch
            {
                // Ignorar errores de lectura
            }
        }

        private void SaveLoginSettings()
        {
            try
            {
                // The settings are copied into a new object so that encrypting the password for
                // disk does not overwrite the plain-text value still held in _settings.
                var stored = new LoginSettings
                {
                    Remember = _settings.Remember,
                    User = _settings.User,
                    Password = ProtectPassword(_settings.Password),
                    Language = _settings.Language
                };
                var json = JsonConvert.SerializeObject(stored, Formatting.Indented);
                File.WriteAllText(LoginSettingsFile, json);
            }
            catch
            {
                // Ignorar errores de escritura
            }
        }

        private static string ProtectPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return "";
            // CurrentUser scope means only the same Windows account can decrypt it, and there is
            // no extra entropy. Base64 turns the ciphertext bytes into a JSON-safe string.
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored))
                return "";
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                // If base64 decoding or decryption fails, the stored text is returned unchanged
                // and used as the password.
                return stored;
            }
        }

        private void ApplyLanguage(string lang)
        {
            var dict = new ResourceDictionary();
            dict.Source = new Uri($"Resources/Strings.{lang}.xaml", UriKind.Relative);
            // Clearing removes every merged dictionary, including the styles, so they are re-added
            // below. Dictionaries added later win for duplicate keys.
            Application.Current.Resources.MergedDictionaries.Clear();
            Application.Current.Resources.MergedDictionaries.Add(dict);

            // re-add common resources so styled buttons remain intact after cleaning merged dictionaries
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Resources/ButtonStyles.xaml", UriKind.Relative) });
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Resources/ButtonStyles2.xaml", UriKind.Relative) });
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Resources/ProgressBarStyles.xaml", UriKind.Relative) });
        }

        private void SetLanguageSelection(string lang)
        {
            foreach (var item in CmbLoginLanguage.Items)
            {
                // Items match on their Tag, ignoring case, so "ES" selects the item tagged "es".
                // With no match, the current selection is left alone.
                if (item is ComboBoxItem cbi && cbi.Tag is string tag && string.Equals(tag, lang, StringComparison.OrdinalIgnoreCase))
                {
                    CmbLoginLanguage.SelectedItem = cbi;
                    break;
                }
            }
        }

        private void CmbLoginLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbLoginLanguage.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tag)
            {
                // The choice is saved right away, so it persists even if the user never logs in.
                _settings.Language = tag;
                ApplyLanguage(tag);
                SaveLoginSettings();
            }
        }

        private static bool IsValidHardwareId(string hwid)
        {
            if (string.IsNullOrWhiteSpace(hwid) || hwid.Length != 64)
                return false;

            foreach (var c in hwid)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }

            return true;
        }

        private static string GenerateHardwareId()
        {
            try
            {
                string machineGuid = "";

                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // GetValue returns "" when the value is absent, and a missing key makes key
                    // null. Both fall through to the machine name below.
                    machineGuid = key?.GetValue("MachineGuid", "")?.ToString() ?? "";

                    if (string.IsNullOrWhiteSpace(machineGuid))
                        machineGuid = Environment.MachineName;

                    // The hash input joins machine GUID, Windows user name and OS version string,
                    // so the ID changes if any of them changes, for example under a different user
                    // account.
                    string raw = machineGuid + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString;

                    using (var sha = SHA256.Create())
                    {
                        var bytes = Encoding.UTF8.GetBytes(raw);
                        var hash = sha.ComputeHash(bytes);
                        var sb = new StringBuilder();
                        foreach (var b in hash)
                            sb.Append(b.ToString("x2"));
                        return sb.ToString();
                    }
                }
            }
            catch
            {
                // Any exception, such as being denied registry access, returns the plain machine
                // name.
                return Environment.MachineName;
            }
        }

        private void BtnCopyHardwareId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(TxtHardwareId.Text))
                    Clipboard.SetText(TxtHardwareId.Text);
            }
            catch
            {
            }
        }

        private void BtnOpenLicensePanel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the panel address to the Windows shell, which picks the
                // handler that opens it. Any launch failure is ignored.
                var psi = new ProcessStartInfo
                {
                    FileName = LicenseService.LicensePanelUrl,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            catch
            {
            }
        }
    }
}
