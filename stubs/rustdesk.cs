// Stand-in for the RustDesk client (rustdesk.exe) off Windows: the calls the installer makes, with the client's ID,
// options and password kept in rustdesk.settings beside itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

static class RustDesk
{
    static int Main(string[] args)
    {
        // RustDesk keeps these values in its own TOML config files in a config folder, not in a
        // Key=Value file beside the executable.
        string folder = AppDomain.CurrentDomain.BaseDirectory, file = Path.Combine(folder, "rustdesk.settings");
        Dictionary<string, string> settings = new Dictionary<string, string>();
        if (File.Exists(file))
            foreach (string line in File.ReadAllLines(file)) settings[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
        string value;
        switch (args.Length == 0 ? "" : args[0])
        {
            case "--get-id":
                if (!settings.ContainsKey("id")) settings["id"] = new Random().Next(100000000, 1000000000).ToString();
                Console.WriteLine(settings["id"]);
                break;
            case "--option":
                if (args.Length == 2) { Console.WriteLine(settings.TryGetValue("option " + args[1], out value) ? value : ""); return 0; }
                settings["option " + args[1]] = args[2];
                break;
            case "--password":
                settings["password"] = args[1];
                break;
            case "--uninstall":
                using (RegistryKey uninstall = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey entry = uninstall.OpenSubKey(name)) value = entry.GetValue("InstallLocation") as string;
                        if (value != null && Path.GetFullPath(value).TrimEnd('/', '\\') == folder.TrimEnd('/', '\\')) uninstall.DeleteSubKeyTree(name);
                    }
                Directory.Delete(folder, true);
                return 0;
            default:
                return 1;
        }
        File.WriteAllLines(file, settings.Select(setting => setting.Key + "=" + setting.Value));
        return 0;
    }
}
