/*
 * Starts the app and installs crash message boxes. If activated, it first runs a blocking sync,
 * then loops: a licence key if needed, the run check, login, the check again, and then the main
 * window between Session.Start and Session.End. The loop repeats only when the main form asks to
 * sign out.
 */
using System.Diagnostics;
using DirectPay.Forms;
using DirectPay.Services;

namespace DirectPay;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();

        Application.ThreadException += (_, e) => ShowCrash(e.Exception);
        // ExceptionObject need not be an Exception, so the cast can give null, which ShowCrash
        // shows as "Unknown error".
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ShowCrash(e.ExceptionObject as Exception);

        if (SyncService.State.IsActivated)
        {
            // The sync finishes or is cancelled after 15 seconds before any form is shown.
            Task.Run(() => SyncService.SyncAsync(new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token))
                .GetAwaiter().GetResult();
        }

        while (true)
        {
            // A licence key must be entered before signing in.
            if (UserStore.IsSetUp && SyncService.NeedsLicenceKey)
            {
                using var licence = new LicenceForm(SyncService.BlockingReason() ?? "Enter your licence key.");
                if (licence.ShowDialog() != DialogResult.OK) return;
            }
            if (UserStore.IsSetUp && !AllowedToRun()) return;

            AppUser user;
            using (var login = new LoginForm())
            {
                if (login.ShowDialog() != DialogResult.OK || login.SignedInUser == null) return;
                user = login.SignedInUser;
            }

            // This also covers first-time setup, where the check before login is skipped.
            if (!AllowedToRun()) return;

            Session.Start(user);
            using var main = new MainForm();
            Application.Run(main);
            Session.End();

            // Closing the main form any other way ends the program.
            if (!main.SignOutRequested) break;
        }
    }

    /// <summary>Returns false, and tells the user why, if we must not run.</summary>
    public static bool AllowedToRun()
    {
        var blocked = SyncService.BlockingReason();
        if (blocked == null) return true;

        // A download page is offered only for an https URL; anything else gets a plain warning.
        if (SyncService.UpdateRequired
            && SyncService.State.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (MessageBox.Show(blocked + "\n\nOpen the download page now?", "Update required",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                Process.Start(new ProcessStartInfo(SyncService.State.DownloadUrl) { UseShellExecute = true });
            }
        }
        else
        {
            MessageBox.Show(blocked, "DirectPay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        return false;
    }

    private static void ShowCrash(Exception? ex)
    {
        MessageBox.Show("Something went wrong:\n\n" + (ex?.Message ?? "Unknown error"),
            "DirectPay", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
