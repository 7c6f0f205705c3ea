// Stand-in for Windows Installer (msiexec.exe) off Windows: installs the stand-in MSI's product (the stand-in
// rustdesk.exe beside it, copied to %ProgramFiles%\RustDesk, and its HKLM Uninstall entry) and removes it again.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

static class MsiExec
{
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    static int Main(string[] args)
    {
        if (args.Length > 1 && args[0] == "/i")
        {
            Dictionary<string, string> package = new Dictionary<string, string>();
            try
            {
                // Reads the package as plain Key=Value text lines, unlike Windows Installer, which
                // opens an MSI database. An unreadable file leaves the map empty and ends in 1619.
                foreach (string line in File.ReadAllLines(args[1]))
                    if (line.IndexOf('=') > 0) package[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            catch (IOException) { }
            if (!package.ContainsKey("ProductCode") || !package.ContainsKey("ProductVersion")) return 1619;
            string folder = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "RustDesk");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rustdesk.exe"), Path.Combine(folder, "rustdesk.exe"), true);
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UninstallKey + package["ProductCode"]))
            {
                entry.SetValue("DisplayName", "RustDesk");
                entry.SetValue("DisplayVersion", package["ProductVersion"]);
                entry.SetValue("InstallLocation", folder);
            }
            return 0;
        }
        if (args.Length > 1 && args[0] == "/x")
        {
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(UninstallKey + args[1]))
            {
                if (entry == null) return 1605;
                string folder = entry.GetValue("InstallLocation") as string;
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + args[1]);
            return 0;
        }
        return 1639;
    }
}
