using System;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvlaZo
{
    public sealed class SetupProgress
    {
        /// <summary>
        /// Stored as given; nothing clamps it to 0–100.
        /// </summary>
        public int Percent;
        public string Message;
        public SetupProgress(int percent, string message) { Percent = percent; Message = message; }
    }

    public sealed class InstalledClient
    {
        public string Executable;
        public string Version;
        public string ProductCode;
        public string RegistryPath;
        /// <summary>
        /// RegistryPath is relative to this hive and view; opening it under another view can miss
        /// the entry.
        /// </summary>
        public RegistryHive Hive;
        public RegistryView View;
    }
}
