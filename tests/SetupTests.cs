using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace EvlaZo
{
    // Runs on the stand-ins (stubs/bin on PATH), with ProgramFiles and MONO_REGISTRY_PATH set to new folders.
    public class SetupTests
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        static readonly string Package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rustdesk-1.5.3-x86_64.msi");
        static readonly string Client = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "RustDesk", "rustdesk.exe");

        static string[] Entries()
        {
            // CreateSubKey, not OpenSubKey, so that the key exists in a fresh registry folder and
            // GetSubKeyNames always has a key to read.
            using (RegistryKey uninstall = Registry.LocalMachine.CreateSubKey(UninstallKey)) return uninstall.GetSubKeyNames();
        }

        [Fact]
        public void ValidatePasswordAsksForTwelveToHundredTwentyEightCharactersTypedTwice()
        {
            // These calls cover the bounds. "za-krótkie" has 10 characters, below twelve, and 129
            // is one above the limit. A mismatched pair is rejected, while exactly 128 passes.
            // Approval mode accepts an empty password with a null confirmation.
            Assert.Throws<ArgumentException>(() => Setup.ValidatePassword(AccessMode.Unattended, "za-krótkie", "za-krótkie"));
            Assert.Throws<ArgumentException>(() => Setup.ValidatePassword(AccessMode.Unattended, new string('x', 129), new string('x', 129)));
            Assert.Throws<ArgumentException>(() => Setup.ValidatePassword(AccessMode.Unattended, "dobre hasło 12", "dobre hasło 13"));
            Setup.ValidatePassword(AccessMode.Unattended, new string('x', 128), new string('x', 128));
            Setup.ValidatePassword(AccessMode.Approval, "", null);
        }

        [Fact]
        public void InstallWithProgressRefusesPackageWhoseHashIsNotTheRelease()
        {
            string[] before = Entries();
            Exception refusal = Assert.Throws<InvalidDataException>(() => Setup.InstallWithProgress(AccessMode.Approval, null, delegate { }));
            Assert.Contains("SHA-256", refusal.Message);
            // Assert.Equal compares the arrays element by element, so a refused hash must leave no
            // Uninstall entry added or removed, which means the check runs before anything is
            // installed.
            Assert.Equal(before, Entries());
        }

        [Fact]
        public void InstallInApprovalModeReplacesEarlierClientAndConfiguresIt()
        {
            string earlier = Path.Combine(Path.GetTempPath(), "RustDesk-" + Guid.NewGuid());
            Directory.CreateDirectory(earlier);
            File.Copy(Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "rustdesk.exe")).First(File.Exists), Path.Combine(earlier, "rustdesk.exe"));
            // This is a fake 1.2.6 registration under the key name RustDesk, pointing at the
            // temporary folder, so Install has an earlier client to find and replace.
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UninstallKey + @"\RustDesk"))
            {
                entry.SetValue("DisplayName", "RustDesk");
                entry.SetValue("DisplayVersion", "1.2.6");
                entry.SetValue("InstallLocation", earlier);
            }
            List<SetupProgress> steps = new List<SetupProgress>();
            string message = Setup.Install(AccessMode.Approval, null, Package, steps.Add);
            // The earlier folder and its entry are gone only if the earlier copy's uninstall ran.
            Assert.False(Directory.Exists(earlier));
            Assert.DoesNotContain("RustDesk", Entries());
            // The package's ProductCode names this key, and DisplayVersion comes from the
            // package's ProductVersion.
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\{8D2F4A61-3C9B-4E07-A5D1-6F2B9C0E7A34}")) Assert.Equal("1.5.3", entry.GetValue("DisplayVersion"));
            Assert.Equal(Release.IdServer, Setup.Run(Client, "--option custom-rendezvous-server").Trim());
            Assert.Equal("click", Setup.Run(Client, "--option approve-mode").Trim());
            Assert.Contains("ID: " + Setup.Run(Client, "--get-id").Trim(), message);
            Assert.Equal(100, steps.Last().Percent);
        }

        [Fact]
        public void InstallInUnattendedModeSetsThePasswordAsGiven()
        {
            string password = "Hasło z \"cudzysłowem\" i spacją";
            Setup.Install(AccessMode.Unattended, password, Package, delegate { });
            Assert.Equal("use-permanent-password", Setup.Run(Client, "--option verification-method").Trim());
            Assert.Contains("password=" + password, File.ReadAllLines(Path.Combine(Path.GetDirectoryName(Client), "rustdesk.settings")));
        }

        [Fact]
        public void PackageThatMsiexecCannotOpenFailsTheInstallStage()
        {
            List<SetupProgress> steps = new List<SetupProgress>();
            Exception failure = Assert.Throws<InvalidOperationException>(() => Setup.Install(AccessMode.Approval, null, Path.GetTempFileName(), steps.Add));
            // The stand-in msiexec ends with 1619; Unix keeps only an exit code's low byte.
            Assert.EndsWith("kodem " + 1619 % 256 + ".", failure.Message);
            // The last progress report before the failure must belong to the installing stage.
            Assert.StartsWith("Instalowanie", steps.Last().Message);
        }
    }
}
