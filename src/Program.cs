/*
 * Each start takes exactly one path and runs it to the end: uninstall and return, hand over to the
 * launcher in an installed folder and return, or run the update window in the install folder.
 * Setup decides which folder counts as an install. The install dialog passes its chosen target
 * back through a captured local. LauncherForm runs Updater on a background thread, posts every
 * control change back through BeginInvoke, and enables play only after a run that ended up to
 * date.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// Start: /uninstall, the installed copy or the install dialog, else the update window with play.
static class Program {
    [STAThread]
    static void Main(string[] args) {
        // Normalised to an absolute folder, which every later branch works from.
        string dir = Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath));
        // Only the first argument is compared, ignoring case, so "/UNINSTALL" also uninstalls; any
        // further arguments are ignored.
        if (args.Length > 0 && string.Equals(args[0], "/uninstall", StringComparison.OrdinalIgnoreCase)) {
            Setup.Uninstall(dir);
            return;
        }
        Application.EnableVisualStyles();
        if (!Setup.IsInstallFolder(dir)) {
            // An installed folder found by Setup wins over asking the user. Null from both means
            // the dialog was closed without installing, and the program exits without starting
            // anything.
            string installed = Setup.FindInstalledFolder() ?? InstallDialog();
            if (installed != null) Start(Path.Combine(installed, Setup.EXE_NAME));
            return;
        }
        // Runs before the window opens, in the folder being updated, so a copy left behind by an
        // earlier self-update is removed on the next start.
        Updater.CleanupOldLauncher(dir);
        Application.Run(new LauncherForm(dir));
    }

    // Runs a program with its own folder as working directory.
    public static void Start(string exe) {
        // Without WorkingDirectory the child would inherit this process's current directory
        // instead of its own folder.
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    // The folder Libra was installed into, or null when the dialog was closed.
    static string InstallDialog() {
        // Set only by a successful click on install. Closing the window any other way leaves it
        // null, which Main treats as cancel.
        string installed = null;
        Form form = new Form { Text = "Instalare Libra", ClientSize = new Size(440, 130),
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
        Label label = new Label { Text = "Unde instalez Libra?", Bounds = new Rectangle(12, 12, 416, 20) };
        TextBox folder = new TextBox { Text = Setup.DefaultFolder(), Bounds = new Rectangle(12, 36, 416, 24) };
        CheckBox desktop = new CheckBox { Text = "Scurtatura pe desktop", Bounds = new Rectangle(12, 66, 260, 24) };
        Button install = new Button { Text = "Instaleaza", Bounds = new Rectangle(318, 94, 110, 28) };
        // An invalid target shows a warning and keeps the dialog open. Only after Install returns
        // is the target recorded and the form closed, which ends the Application.Run below.
        install.Click += delegate {
            // The tests show that a folder gets "Libra" appended, while one already named LIBRA,
            // given with surrounding spaces, comes back trimmed and unchanged.
            string target = Setup.ResolveTarget(folder.Text);
            string error = Setup.CheckTarget(target);
            if (error != null) {
                MessageBox.Show(error, "Instalare Libra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Setup.Install(target, desktop.Checked);
            installed = target;
            form.Close();
        };
        form.Controls.AddRange(new Control[] { label, folder, desktop, install });
        // Pressing Enter in the folder box acts as a click on install.
        form.AcceptButton = install;
        // Runs a message loop that returns only when the form closes, so InstallDialog blocks
        // until then.
        Application.Run(form);
        return installed;
    }
}

// The launcher window: Updater.Run's progress on a background thread, then the play button.
class LauncherForm : Form {
    readonly string m_dir;
    readonly Label m_text = new Label { Bounds = new Rectangle(12, 12, 456, 36) };
    /// <summary>
    /// A Maximum of 1000 lets the 0 to 1 progress value show in steps of a tenth of a percent.
    /// </summary>
    readonly ProgressBar m_bar = new ProgressBar { Bounds = new Rectangle(12, 52, 456, 20), Maximum = 1000 };
    readonly Label m_detail = new Label { Bounds = new Rectangle(12, 78, 456, 20) };
    readonly Button m_play = new Button { Text = "Joaca", Bounds = new Rectangle(358, 104, 110, 28), Enabled = false };

    public LauncherForm(string dir) {
        m_dir = dir;
        Text = "Libra";
        ClientSize = new Size(480, 144);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.AddRange(new Control[] { m_text, m_bar, m_detail, m_play });
        m_play.Click += delegate {
            Program.Start(Path.Combine(m_dir, Updater.GAME_EXE));
            Close();
        };
        // The thread starts only once the window is shown, so its handle exists when RunUpdate
        // calls BeginInvoke. IsBackground lets the process end if the window closes mid-update.
        Shown += delegate { new Thread(RunUpdate) { IsBackground = true }.Start(); };
    }

    /// <summary>
    /// Called from the update thread; BeginInvoke queues the changes on the UI thread without
    /// waiting. For example, 0.4567 gives (int)456.7 = 456, and 1.2 is clamped to 1000.
    /// </summary>
    void ShowProgress(string text, double progress, string detail) {
        BeginInvoke((MethodInvoker)delegate {
            m_text.Text = text;
            m_bar.Value = Math.Min(m_bar.Maximum, (int)(progress * m_bar.Maximum));
            m_detail.Text = detail;
        });
    }

    void RunUpdate() {
        Updater updater = new Updater(m_dir) { Progress = ShowProgress };
        string text;
        bool upToDate = false;
        try {
            // Passing true allows the launcher to replace itself, which Run reports as
            // SelfUpdated.
            switch (updater.Run(true)) {
            case Updater.Result.SelfUpdated:
                // The new launcher now stands at our path; it takes over.
                Program.Start(Application.ExecutablePath);
                // Closing has to go through the UI thread because this code runs on the update
                // thread.
                BeginInvoke((MethodInvoker)Close);
                return;
            case Updater.Result.GameRunning:
                text = "Jocul e deschis. Inchide-l si porneste din nou launcherul ca sa-l actualizez.";
                break;
            default:
                // The registry size is refreshed only after a complete run, not when the game
                // blocked the update or Run threw.
                Setup.UpdateEstimatedSize(m_dir);
                text = "Jocul e la zi.";
                upToDate = true;
                break;
            }
        } catch (Exception ex) {
            // Any exception from the run ends here, with the bar reset to 0 and play left
            // disabled.
            text = "Actualizarea a esuat: " + ex.Message;
        }
        ShowProgress(text, upToDate ? 1 : 0, "");
        // Queued after the final ShowProgress, so the button changes after the last message is
        // shown.
        BeginInvoke((MethodInvoker)delegate { m_play.Enabled = upToDate; });
    }
}
