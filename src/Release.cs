/*
 * Holds the build-wide constants read by the setup form: the RustDesk version, the package number,
 * the server endpoints and key, and the Unattended flag that decides the access mode.
 */
namespace EvlaZo {
    public static class Release {
        public const string Version = "1.5.3";
        public const string PackageVersion = "5";
        public const string Sha256 = "523ba0efbf62a21739961b62c7daaffb44d3da86139c546b364fd4e1333ed249";
        public const string IdServer = "rustdesk.evlazo.example:21116";
        public const string RelayServer = "rustdesk.evlazo.example:21117";
        public const string PublicKey = "+hof2k94aikhPaSGc80WUz0Ba04ZkvRSTfvNCIM64Rk=";
        /// <summary>
        /// SetupForm turns this into an AccessMode value. It also uses it to decide whether the
        /// password fields and the taller layout appear.
        /// </summary>
        public static readonly bool Unattended;
    }
    public enum AccessMode { Approval, Unattended }
    public class OptionBackup { public string Name; public string Value; }
}
