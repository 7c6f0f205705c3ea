/*
 * Installs a RustDesk client from an MSI that sits next to the program, then configures it. The
 * package's SHA-256 must match Release.Sha256 first. Install removes every registered RustDesk
 * found under the uninstall registry keys and installs the new package. It then polls until the
 * new client reports an ID, writes the server, key and access-mode options, and reads each option
 * back to confirm it. Progress goes through a callback as a percentage and a Polish message. Every
 * external step runs through Run, which throws on an unexpected exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvlaZo
{
    /// <summary>
    /// One progress report, a percentage and a message, passed to the callback given to
    /// InstallWithProgress and Install.
    /// </summary>
    public sealed class SetupProgress
    {
        public int Percent;
        public string Message;
        public SetupProgress(int percent, string message) { Percent = percent; Message = message; }
    }

    /// <summary>
    /// One RustDesk uninstall entry; Hive, View and RegistryPath let IsRegistered reopen exactly
    /// the key it was read from.
    /// </summary>
    public sealed class InstalledClient
    {
        public string Executable;
        public string Version;
        public string ProductCode;
        public string RegistryPath;
        public RegistryHive Hive;
        public RegistryView View;
    }

    public static class Setup
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", PasswordResource = "EvlaZo.password.txt";

        [STAThread]
        static void Main() { Application.EnableVisualStyles(); Application.Run(new SetupForm()); }

        /// <summary>
        /// Any mode other than Unattended gets the approval label.
        /// </summary>
        public static string ModeLabel(AccessMode mode) { return mode == AccessMode.Unattended ? "Dostęp bez nadzoru" : "Akceptacja połączeń"; }

        public static bool UsesEmbeddedPassword { get { return typeof(Setup).Assembly.GetManifestResourceInfo(PasswordResource) != null; } }

        public static string ReadEmbeddedPassword()
        {
            // Call only when UsesEmbeddedPassword is true: a missing resource yields a null stream
            // and StreamReader throws. Only trailing CR and LF are stripped; other whitespace
            // stays in the password.
            using (StreamReader reader = new StreamReader(typeof(Setup).Assembly.GetManifestResourceStream(PasswordResource))) return reader.ReadToEnd().TrimEnd('\r', '\n');
        }

        public static void ValidatePassword(AccessMode mode, string password, string confirmation)
        {
            // Approval mode needs no password; every other mode requires 12 to 128 characters and
            // an exact match with the confirmation.
            if (mode == AccessMode.Approval) return;
            if (password == null || password.Length < 12 || password.Length > 128) throw new ArgumentException("Hasło musi mieć od 12 do 128 znaków.");
            if (password != confirmation) throw new ArgumentException("Hasło i jego powtórzenie różnią się.");
        }

        public static string CreateRunLogPath()
        {
            // CreateDirectory also succeeds when the folder already exists and returns its path
            // under the common application data folder.
            string folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvlaZo", "Logs")).FullName;
            // The timestamp goes down to milliseconds, so runs started in the same second still
            // get separate files.
            return Path.Combine(folder, "instalacja-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
        }

        public static string InstallWithProgress(AccessMode mode, string password, Action<SetupProgress> progress)
        {
            progress(new SetupProgress(2, "Sprawdzanie uprawnień administratora"));
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("Uruchom instalator jako administrator.");
            string name = "rustdesk-" + Release.Version + "-x86_64.msi", package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), hash;
            progress(new SetupProgress(5, "Sprawdzanie sumy SHA-256 pakietu " + name));
            if (!File.Exists(package)) throw new FileNotFoundException("Brak pakietu " + name + " obok instalatora.");
            // The hash becomes uppercase hex with the dashes removed, then it is compared
            // case-insensitively with the expected value.
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(package)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!hash.Equals(Release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Suma SHA-256 pakietu " + name + " jest niezgodna.");
            return Install(mode, password, package, progress);
        }

        internal static string Install(AccessMode mode, string password, string package, Action<SetupProgress> progress)
        {
            progress(new SetupProgress(10, "Wyszukiwanie zainstalowanych wersji RustDesk"));
            // A client may be listed under several registry places, so each entry is checked again
            // before it is uninstalled.
            foreach (InstalledClient old in FindClients())
            {
                // An earlier uninstall in this loop may already have removed this entry.
                if (!IsRegistered(old)) continue;
                progress(new SetupProgress(20, "Odinstalowywanie RustDesk " + old.Version));
                // Exit code 3010 from msiexec is accepted as success. Entries whose key name is
                // not a product GUID are removed by the client's own uninstall switch.
                if (old.ProductCode != null) Run("msiexec.exe", "/x " + old.ProductCode + " /qn /norestart", 3010); else Run(old.Executable, "--uninstall");
                if (IsRegistered(old)) throw new InvalidOperationException("RustDesk " + old.Version + " nadal jest zarejestrowany.");
            }
            progress(new SetupProgress(30, "Instalowanie RustDesk " + Release.Version));
            // The package path is quoted because the program's folder may contain spaces.
            Run("msiexec.exe", "/i " + Quote(package) + " /qn /norestart", 3010);
            InstalledClient client;
            string id = "";
            // Up to 20 checks, 9 seconds apart, so at most 19 sleeps (171 s), with progress
            // running from 41 to 60.
            for (int check = 1; ; check++)
            {
                progress(new SetupProgress(40 + check, "Sprawdzanie gotowości klienta (" + check + "/20)"));
                client = FindClients().Find(found => found.Version == Release.Version);
                // A missing client or a failed --get-id call counts as not ready yet; id stays
                // empty and the loop goes on.
                try { if (client != null) id = Run(client.Executable, "--get-id").Trim(); } catch (Exception) { }
                if (id != "") break;
                if (check == 20) throw new InvalidOperationException("Klient RustDesk " + Release.Version + " nie jest gotowy po 20 sprawdzeniach.");
                Thread.Sleep(9000);
            }
            bool unattended = mode == AccessMode.Unattended;
            // Flat key/value pairs. Unattended sets approve-mode to password and
            // verification-method to use-permanent-password. Approval sets click and turns
            // allow-logon-screen-password to N.
            string[] options = { "custom-rendezvous-server", Release.IdServer, "relay-server", Release.RelayServer, "key", Release.PublicKey, "approve-mode", unattended ? "password" : "click",
                                 unattended ? "verification-method" : "allow-logon-screen-password", unattended ? "use-permanent-password" : "N" };
            for (int i = 0; i < options.Length; i += 2)
            {
                // Five pairs give i = 0, 2, 4, 6, 8, so progress runs from 65 to 73.
                progress(new SetupProgress(65 + i, "Zapisywanie ustawienia " + options[i]));
                Run(client.Executable, "--option " + options[i] + " " + Quote(options[i + 1]));
            }
            // The password is set only after the options have been written.
            if (unattended) { progress(new SetupProgress(76, "Ustawianie hasła dostępu")); Run(client.Executable, "--password " + Quote(password)); }
            for (int i = 0; i < options.Length; i += 2)
            {
                progress(new SetupProgress(80 + i, "Odczyt ustawienia " + options[i]));
                // The client's output is trimmed, then compared exactly with the value that was
                // written; any difference throws.
                string value = Run(client.Executable, "--option " + options[i]).Trim();
                if (value != options[i + 1]) throw new InvalidOperationException("Ustawienie " + options[i] + " ma wartość \"" + value + "\" zamiast \"" + options[i + 1] + "\".");
            }
            progress(new SetupProgress(100, "Gotowe. ID klienta: " + id));
            return "Zainstalowano RustDesk " + Release.Version + ".\r\nSerwer: " + Release.IdServer + "\r\nID: " + id + "\r\nTryb: " + ModeLabel(mode);
        }

        /// <summary>
        /// Searches 64-bit HKLM, 32-bit HKLM and HKCU for uninstall entries whose DisplayName is
        /// exactly "RustDesk". A missing InstallLocation leaves Executable as the bare
        /// "rustdesk.exe". ProductCode is set only when the subkey name is a braced 36-character
        /// GUID.
        /// </summary>
        static List<InstalledClient> FindClients()
        {
            List<InstalledClient> clients = new List<InstalledClient>();
            // hives and views are parallel arrays indexed by place.
            RegistryHive[] hives = { RegistryHive.LocalMachine, RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32, RegistryView.Default };
            for (int place = 0; place < hives.Length; place++)
                using (RegistryKey root = RegistryKey.OpenBaseKey(hives[place], views[place]), uninstall = root.OpenSubKey(UninstallKey))
                    foreach (string name in uninstall == null ? new string[0] : uninstall.GetSubKeyNames())
                        using (RegistryKey entry = uninstall.OpenSubKey(name))
                            if (entry != null && entry.GetValue("DisplayName") as string == "RustDesk")
                                clients.Add(new InstalledClient { Executable = Path.Combine(entry.GetValue("InstallLocation") as string ?? "", "rustdesk.exe"), Version = entry.GetValue("DisplayVersion") as string,
                                    ProductCode = Regex.IsMatch(name, @"^\{[0-9A-Fa-f-]{36}\}$") ? name : null, RegistryPath = UninstallKey + "\\" + name, Hive = hives[place], View = views[place] });
            return clients;
        }

        static bool IsRegistered(InstalledClient client)
        {
            // True while the original uninstall key still exists.
            using (RegistryKey root = RegistryKey.OpenBaseKey(client.Hive, client.View), entry = root.OpenSubKey(client.RegistryPath)) return entry != null;
        }

        // Quotes one argument for the Windows command line: backslashes before a quote or the end are doubled.
        static string Quote(string value) { return "\"" + Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""; }

        // Starts a program, waits for it and returns its output; an exit code other than 0 and the given ones throws.
        internal static string Run(string file, string arguments, params int[] alsoSuccess)
        {
            // Only standard output is redirected; standard error is not captured.
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // For example, msiexec returning 3010 with alsoSuccess {3010} passes, while any
                // other nonzero code throws.
                if (process.ExitCode != 0 && Array.IndexOf(alsoSuccess, process.ExitCode) < 0) throw new InvalidOperationException(Path.GetFileName(file) + " zakończył się kodem " + process.ExitCode + ".");
                return output;
            }
        }
    }
}
