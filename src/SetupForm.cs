/*
 * Builds a fixed-size dialog that installs and configures RustDesk in a mode taken from
 * Release.Unattended. The constructor lays out the labels, the optional password fields, the
 * status line, the progress bar and the activity log, shifting the lower rows by whether a typed
 * password is needed. Clicking the button validates the password, then runs
 * Setup.InstallWithProgress on a worker thread. Its progress callback appends each stage to a run
 * log file and marshals the display updates back through BeginInvoke. The running flag blocks
 * closing during a run, and finished turns the button into a close action once the run is over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvlaZo {
    public sealed class SetupForm : Form {
        readonly AccessMode mode;
        readonly TextBox password = new TextBox();
        readonly TextBox confirmation = new TextBox();
        readonly Button install = new Button();
        readonly Label status = new Label();
        readonly ProgressBar progressBar = new ProgressBar();
        readonly RichTextBox activity = new RichTextBox();
        readonly Label elapsed = new Label();
        readonly Timer clock = new Timer();
        readonly Stopwatch duration = new Stopwatch();
        /// <summary>
        /// While running is set, FormClosing is cancelled. Once finished is set, the next click
        /// closes the form.
        /// </summary>
        bool running;
        bool finished;
        /// <summary>
        /// Set from the worker thread by each progress update and quoted in the failure message.
        /// The initial text names the stage if the run fails before any update arrives.
        /// </summary>
        string currentStage = "Przygotowanie";
        public AccessMode FixedMode { get { return mode; } }
        public SetupForm() {
            mode = Release.Unattended ? AccessMode.Unattended : AccessMode.Approval;
            Text = "EvlaZo · " + Setup.ModeLabel(mode) + " · pakiet " + Release.PackageVersion;
            // The window is 770 pixels tall instead of 630 when the two password rows are shown.
            ClientSize = new System.Drawing.Size(760, Release.Unattended && !Setup.UsesEmbeddedPassword ? 770 : 630);
            Font = new System.Drawing.Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            AddLabel("RustDesk dla EvlaZo", 24, 18, 550, 35, true);
            AddLabel("Windows 10/11 x64 · RustDesk " + Release.Version + " · wersja OSS", 24, 59, 550, 25, false);
            AddLabel("Serwer: rustdesk.evlazo.example", 24, 88, 550, 25, false);
            AddLabel("Autostart Windows: zawsze włączony", 24, 112, 550, 22, false);
            AddLabel("Tryb: " + Setup.ModeLabel(mode), 26, 135, 548, 28, false);
            AddLabel(Release.Unattended
                     ? (Setup.UsesEmbeddedPassword ? "Hasło dostępu zostanie ustawione automatycznie.\r\nTen pakiet używa ustalonego hasła firmowego." : "Połączenia będą wymagały wpisanego tutaj hasła.\r\nUżyj indywidualnego hasła dla tego komputera.")
                     : "Każde połączenie wymaga akceptacji użytkownika komputera.\r\nDostęp przez hasło będzie wyłączony także na ekranie logowania.",
                 26, 168, 548, 48, false);
            // Without this branch the password text boxes are never added to Controls, but
            // OnInstall still clears and toggles them.
            if (Release.Unattended && !Setup.UsesEmbeddedPassword) {
                AddLabel("Hasło dostępu (12–128 znaków)", 26, 225, 550, 25, false);
                password.Name = "accessPassword"; password.SetBounds(26, 252, 548, 29); password.UseSystemPasswordChar = true; password.MaxLength = 128; Controls.Add(password);
                AddLabel("Powtórz hasło", 26, 290, 550, 25, false);
                confirmation.SetBounds(26, 317, 548, 29); confirmation.UseSystemPasswordChar = true; confirmation.MaxLength = 128; Controls.Add(confirmation);
            }
            // The lower block starts below the password rows, which end at 317+29=346, or else
            // below the mode text, which ends at 168+48=216.
            int rowTop = Release.Unattended && !Setup.UsesEmbeddedPassword ? 360 : 220;
            AddLabel("Poprzedni RustDesk zostanie najpierw odinstalowany.\r\nOperacja przerwie trwające sesje. Konfiguracja po potwierdzeniu gotowości.", 26, rowTop, 708, 48, false);
            status.SetBounds(26, rowTop + 52, 708, 42);
            status.Text = "Gotowy do instalacji. Wymagane uprawnienia administratora.";
            Controls.Add(status);
            progressBar.Name = "stageProgress"; progressBar.SetBounds(26, rowTop + 98, 708, 22); Controls.Add(progressBar);
            activity.Name = "activityLog"; activity.SetBounds(26, rowTop + 132, 708, 185); activity.ReadOnly = true; activity.BackColor = System.Drawing.Color.White; activity.Font = new System.Drawing.Font("Consolas", 9F); Controls.Add(activity);
            elapsed.SetBounds(26, rowTop + 324, 708, 25); elapsed.Text = "Postęp etapów · gotowość: maks. 20 sprawdzeń w 180 s"; Controls.Add(elapsed);
            // The tick runs on the UI thread every 500 ms and shows the stopwatch time with the
            // current bar percentage.
            clock.Interval = 500; clock.Tick += delegate { elapsed.Text = "Czas pracy: " + duration.Elapsed.ToString("mm\\:ss") + " · postęp etapów: " + progressBar.Value + "%"; }; FormClosed += delegate { clock.Dispose(); };
            install.Text = "Zainstaluj i skonfiguruj"; install.SetBounds(487, rowTop + 355, 247, 34); Controls.Add(install);
            install.Click += OnInstall;
            // Keeps the window alive while the background task can still post updates to its
            // controls.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) e.Cancel = true; };
        }
        void AddLabel(string text, int x, int y, int width, int height, bool title) {
            Label label = new Label { Text = text, AutoSize = false };
            label.SetBounds(x, y, width, height);
            if (title) label.Font = new System.Drawing.Font("Segoe UI", 17F, System.Drawing.FontStyle.Bold);
            Controls.Add(label);
        }
        async void OnInstall(object sender, EventArgs e) {
            // After any run, successful or not, the button only closes the form.
            if (finished) { Close(); return; }
            string secret;
            try {
                // An embedded password is passed as its own confirmation. On a validation error
                // nothing has started yet, so the user can correct the input and retry.
                secret = Setup.UsesEmbeddedPassword ? Setup.ReadEmbeddedPassword() : password.Text;
                Setup.ValidatePassword(mode, secret, Setup.UsesEmbeddedPassword ? secret : confirmation.Text);
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Sprawdź hasło"); return; }
            // The boxes are cleared once their text has been read into secret.
            password.Clear(); confirmation.Clear();
            running = true; install.Enabled = false; duration.Restart(); clock.Start(); activity.Clear();
            progressBar.Value = 0;
            // logLock serializes log writes between the worker's progress callback and the error
            // path on the UI thread.
            password.Enabled = confirmation.Enabled = false; bool ok = false; string runLog = null; StreamWriter runLogWriter = null; object logLock = new object();
            try {
                runLog = Setup.CreateRunLogPath();
                // No BOM is written. AutoFlush puts each line on disk even if the run aborts
                // midway.
                runLogWriter = new StreamWriter(runLog, false, new UTF8Encoding(false)) { AutoFlush = true };
                // Runs on the Task.Run thread. It writes the file directly under the lock, but
                // touches controls only through BeginInvoke on the UI thread.
                Action<SetupProgress> progress = delegate(SetupProgress update) {
                    currentStage = update.Message;
                    string line = DateTime.Now.ToString("HH:mm:ss") + "  " + update.Message;
                    lock (logLock) runLogWriter.WriteLine(line);
                    BeginInvoke(new Action(delegate {
                        status.Text = update.Message;
                        // Math.Max keeps the bar from moving backwards: a bar at 40 stays at 40
                        // when an update reports 30.
                        progressBar.Value = Math.Max(progressBar.Value, update.Percent);
                        activity.AppendText(line + Environment.NewLine); activity.ScrollToCaret();
                    }));
                };
                // The await resumes on the UI thread, so the following lines use the controls
                // directly.
                string message = await Task.Run(delegate { return Setup.InstallWithProgress(mode, secret, progress); });
                status.Text = "Gotowe. Ustawienia zapisane i odczytane z klienta.";
                MessageBox.Show(this, message + "\r\nDziennik etapów: " + runLog, "EvlaZo · gotowe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ok = true;
            } catch (Exception ex) {
                status.Text = "Instalacja lub weryfikacja nie została zakończona.";
                string detail = "Etap: " + currentStage + "\r\n" + ex.Message;
                if (runLogWriter != null) lock (logLock) runLogWriter.WriteLine("BŁĄD: " + detail);
                activity.AppendText("BŁĄD: " + detail + Environment.NewLine);
                MessageBox.Show(this, detail + "\r\nNie zgłoszono gotowej instalacji. Nie uruchamiaj równolegle kolejnego instalatora." + (runLog == null ? "" : "\r\nDziennik: " + runLog), "EvlaZo · przerwano", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // finished is set whatever the outcome. The writer is disposed here after the last
                // error line has been written.
                secret = null; running = false; clock.Stop(); duration.Stop(); finished = true; if (runLogWriter != null) runLogWriter.Dispose();
                // The password fields are re-enabled only in the layout that shows them.
                install.Enabled = true; install.Text = "Zamknij instalator"; password.Enabled = confirmation.Enabled = Release.Unattended && !Setup.UsesEmbeddedPassword;
                // A successful run closes at once. A failed run leaves the log and the error
                // visible in the open form.
                if (ok) Close();
            }
        }
    }
}
