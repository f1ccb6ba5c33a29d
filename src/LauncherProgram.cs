/*
 * Decides on start-up, from the arguments and the host Windows build, whether to install an
 * update, verify files for a caller, or show the launcher window. The window runs a fixed sequence
 * once it is shown. First comes a mandatory update check that retries on failure. A found release
 * is downloaded, installed with consent and handed to the new versioned launcher. Otherwise the
 * installed files are checked with PayloadIntegrity.Verify, a compatibility flag is set for the
 * game executable, and the game is started. A shared updating flag stops the user closing the
 * window during the update phase.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Win32;

public sealed class LauncherWindow : Form
{
    readonly Label label = new Label { Dock = DockStyle.Top, Height = 72, Text = "Checking game files...", TextAlign = ContentAlignment.MiddleCenter };
    readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 20 };
    /// <summary>
    /// True from the start of the update check until the update phase ends, and cleared before each
    /// Close in that phase so the FormClosing handler does not cancel the launcher's own closes.
    /// </summary>
    bool updating;

    public LauncherWindow()
    {
        Text = "POOL LIVE GLOBAL"; ClientSize = new Size(430, 105); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        // If icon extraction fails, the window keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Controls.Add(label); Controls.Add(bar);
        // Launch starts only after the window is shown, so the window handle exists before
        // ReportProgress is first called.
        Shown += async (s, e) => await Launch();
        // Only user-initiated closes are blocked, and only while updating is set.
        FormClosing += (s, e) => { if (updating && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
    }

    async Task Launch()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string error = null;

        // Updates are required before play.
        VerifiedUpdate release = null;
        updating = true;
        // Each failed check offers Retry, which loops, or Cancel, which closes. A check that
        // returns no release breaks out to verification.
        while (true)
        {
            label.Text = "Checking for updates...";
            try
            {
                release = await Task.Run(() => OnlineUpdates.Check(root));
                if (release != null)
                {
                    // Shown in megabytes with one decimal; for example, 5,242,880 bytes gives "5.0
                    // MB".
                    long estimated = OnlineUpdates.EstimateDownload(root, release.Manifest);
                    MessageBox.Show(
                        "A required game update is available (" + release.Manifest.version + ").\n" +
                        "Download size: " + (estimated / 1048576.0).ToString("0.0") + " MB.\n\n" +
                        "The update will be installed now. You cannot play the old version.",
                        "POOL LIVE GLOBAL - Update required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    label.Text = "Downloading update files...";
                    // Runs on a worker thread. ReportProgress marshals each value back to the UI
                    // thread.
                    string cache = await Task.Run(() => OnlineUpdates.Download(root, release, OnlineUpdates.OpenBlob, ReportProgress));
                    label.Text = "Installing update... approve the Windows prompt.";
                    int result = await Task.Run(() => OnlineUpdates.ApplyWithConsent(cache));
                    // A non-zero result means the update was not installed, so the game is never
                    // started from the old version.
                    if (result != 0)
                    {
                        MessageBox.Show("The update was not installed, so the game cannot start.\nOpen the game again and allow the Windows prompt to install the update.", "POOL LIVE GLOBAL - Update required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        updating = false; Close(); return;
                    }
                    // Start the new launcher from the version directory.
                    string versionLauncher = Path.Combine(OnlineUpdates.InstallRoot, "Versions", release.Manifest.version, "PoolLiveGlobalLauncher.exe");
                    // This process then closes without verifying or starting anything, and the
                    // launcher in the version directory takes over.
                    var restarted = new System.Diagnostics.ProcessStartInfo(versionLauncher) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(versionLauncher) };
                    System.Diagnostics.Process.Start(restarted);
                    updating = false; Close(); return;
                }
                break;
            }
            catch (Exception exception)
            {
                if (MessageBox.Show(
                    "Could not check for game updates. An internet connection is required to play.\n\n" + exception.Message + "\n\nRetry?",
                    "POOL LIVE GLOBAL - Update required", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                { updating = false; Close(); return; }
            }
        }
        updating = false;

        label.Text = "Checking game files...";
        // Verify runs off the UI thread. The captured error local receives its out value.
        bool ok = await Task.Run(() => PayloadIntegrity.Verify(root, ReportProgress, out error));
        // The window may have been closed while verification ran, so no further UI work is done
        // after disposal.
        if (IsDisposed) return;
        if (!ok)
        {
            MessageBox.Show("Game files could not be verified. Reinstall using the official installer.\n\n" + error, "POOL LIVE GLOBAL", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close(); return;
        }
        try
        {
            string exe = Path.Combine(root, "Game", "PoolLiveGlobal.exe");
            try
            {
                // The value name is the full executable path under the current user's
                // compatibility layers key. The key is created if absent.
                using (RegistryKey flags = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
                {
                    string p = Path.GetFullPath(exe), old = flags.GetValue(p) as string ?? "";
                    // The flag is added only when missing. An empty value becomes "~
                    // DISABLEDXMAXIMIZEDWINDOWEDMODE", while "HIGHDPIAWARE" becomes "HIGHDPIAWARE
                    // DISABLEDXMAXIMIZEDWINDOWEDMODE". Registry errors are ignored and the game
                    // still starts.
                    if (old.IndexOf("DISABLEDXMAXIMIZEDWINDOWEDMODE", StringComparison.OrdinalIgnoreCase) < 0)
                        flags.SetValue(p, (old.Trim().Length == 0 ? "~ " : old.Trim() + " ") + "DISABLEDXMAXIMIZEDWINDOWEDMODE");
                }
            }
            catch { }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
        }
        catch (Exception exception) { MessageBox.Show("Could not start the game.\n" + exception.Message, "POOL LIVE GLOBAL"); }
        // Reached after a successful start and after a start failure alike.
        Close();
    }

    /// <summary>
    /// Called from worker threads. The bar is only touched through BeginInvoke, with the value
    /// clamped to 0–100.
    /// </summary>
    void ReportProgress(int value)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke((Action)(() => { if (!IsDisposed) bar.Value = Math.Max(0, Math.Min(100, value)); })); }
        catch (InvalidOperationException) { }
    }
}

public static class LauncherProgram
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Exit code 0 means installed and 3 means failed.
        if (args.Length == 2 && args[0] == "--apply-update")
        {
            try { OnlineUpdates.Apply(args[1]); return 0; }
            catch (Exception exception) { MessageBox.Show("Update installation failed.\n" + exception.Message, "POOL LIVE GLOBAL"); return 3; }
        }
        // No progress callback is passed; any error goes to standard error and the exit code is 2.
        if (args.Length > 0 && args[0] == "--verify-only")
        {
            string error;
            bool ok = PayloadIntegrity.Verify(AppDomain.CurrentDomain.BaseDirectory, null, out error);
            if (!ok) Console.Error.WriteLine(error);
            return ok ? 0 : 2;
        }
        // Runs before any window is created. An unsupported or uncheckable system exits with code
        // 4.
        string unsupported = WindowsCompatibility.Check();
        if (unsupported != null)
        {
            MessageBox.Show(unsupported, "POOL LIVE GLOBAL - Windows requirements", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 4;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherWindow());
        return 0;
    }
}

public static class WindowsCompatibility
{
    /// <summary>
    /// For example, (true, 19043) passes, while (true, 19042) and (false, 22000) fail.
    /// </summary>
    public static bool Supported(bool x64, int build) { return x64 && build >= 19043; }

    public static string Check()
    {
        // Do not use Environment.OSVersion for gating: modern Windows may report
        // a compatibility build. The registry build number is the supported API.
        try
        {
            int build = 0;
            // The 64-bit registry view is read even from a 32-bit process. If the key or value is
            // missing or unparsable, build stays 0, which fails the check and is shown as build 0.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey current = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                if (current != null) int.TryParse(Convert.ToString(current.GetValue("CurrentBuildNumber")), out build);
            if (Supported(Environment.Is64BitOperatingSystem, build)) return null;
            return "This game requires 64-bit Windows 10 21H1 (build 19043) or newer.\n\n" +
                   "Installed Windows build: " + build + "\nUpdate Windows before running the game. The current game engine cannot load on older Windows.";
        }
        catch
        {
            return "Could not check Windows compatibility. Run winver and confirm Windows 10 build 19043 or newer (64-bit).";
        }
    }
}

/// <summary>
/// Element type of PayloadFile.chunks, filled in by manifest deserialization.
/// </summary>
public sealed class UpdateChunk
{
    public string sha256 { get; set; }
    public long length { get; set; }
    public long compressedLength { get; set; }
}

public sealed class UpdateEnvelope
{
    public string payload { get; set; }
    public string signature { get; set; }
}

/// <summary>
/// Returned by OnlineUpdates.Check. Manifest.version names the update in the prompt and selects the
/// version directory for the restart.
/// </summary>
public sealed class VerifiedUpdate { public PayloadManifest Manifest; public byte[] Body; public byte[] Signature; }
