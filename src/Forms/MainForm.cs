/*
 * Hosts the signed-in user's tabs and keeps this machine in step with the licence server. A
 * WinForms timer, the Shown event and tab events all lead to SyncNowAsync. SyncNowAsync refreshes
 * the status bar and the vendor notice, then calls Enforce to close the form if the account is
 * disabled or SyncService reports a blocking reason. Tabs affect each other only through events
 * wired here; for example, a new payment reloads history and starts a sync. SignOutRequested tells
 * the caller whether closing meant sign-out or quitting.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DirectPay.Services;

namespace DirectPay.Forms;

/// <summary>
/// Everything this organisation can do once signed in, on tabs.
/// The Audit log tab only exists for an Admin.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Starts hidden at zero height; ShowSyncState sizes it and shows it only when the server sends
    /// a notice.
    /// </summary>
    private readonly Label _notice = new()
    {
        Dock = DockStyle.Top,
        AutoSize = false,
        Height = 0,
        Padding = new Padding(12, 8, 12, 8),
        BackColor = Color.FromArgb(255, 244, 206),
        ForeColor = Color.FromArgb(80, 60, 0),
        Visible = false,
    };
    private readonly ToolStripStatusLabel _syncStatus = new();
    /// <summary>
    /// SyncInterval is a static field declared at the end of the class. Static initialisers run
    /// before any instance exists, so its value is ready here.
    /// </summary>
    private readonly System.Windows.Forms.Timer _syncTimer = new() { Interval = (int)SyncInterval.TotalMilliseconds };
    /// <summary>
    /// Set once Enforce starts closing the form, so syncs that finish during the close cannot show
    /// a second message or close again.
    /// </summary>
    private bool _closingForReason;

    // Set when the form closes to sign the user out rather than to quit the app.
    public bool SignOutRequested { get; private set; }

    public MainForm()
    {
        // Session.Current must be set before this form is built; otherwise construction throws.
        var user = Session.Current ?? throw new InvalidOperationException("No one is signed in.");

        Font = Ui.BaseFont;
        if (Ui.AppIcon is { } icon) Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(940, 820);
        MinimumSize = new Size(780, 600);
        UpdateTitle();

        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(16, 6) };

        var generateTab = new GeneratePaymentTab { Dock = DockStyle.Fill };
        var historyTab = new HistoryTab { Dock = DockStyle.Fill };
        var settingsTab = new SettingsTab { Dock = DockStyle.Fill };
        // Only an Admin gets the audit tab, and it is added before Settings so that Settings stays
        // last.
        AuditTab? auditTab = user.IsAdmin ? new AuditTab { Dock = DockStyle.Fill } : null;

        tabs.TabPages.Add(Page("Generate Payment", generateTab));
        tabs.TabPages.Add(Page("History", historyTab));
        if (auditTab is not null) tabs.TabPages.Add(Page("Audit Log", auditTab));
        var settingsPage = Page("Settings", settingsTab);
        tabs.TabPages.Add(settingsPage);

        // The discard starts a sync without waiting for it, so the handler returns at once.
        generateTab.PaymentCreated += (_, _) => { historyTab.Reload(); _ = SyncNowAsync(); };
        settingsTab.SettingsSaved += (_, _) => { generateTab.ReloadSettings(); historyTab.ResetClient(); };
        historyTab.PaymentsUpdated += (_, _) => _ = SyncNowAsync();
        settingsTab.OrganisationRenamed += (_, _) => UpdateTitle();
        settingsTab.SyncRequested += async (_, _) => await SyncNowAsync();

        // Reload the history and the audit log when their tab comes forward.
        tabs.SelectedIndexChanged += (_, _) =>
        {
            // Each tab page holds exactly one control, added by Page, so Controls[0] is the tab's
            // content.
            if (tabs.SelectedTab?.Controls[0] is HistoryTab h) h.Reload();
            if (tabs.SelectedTab?.Controls[0] is AuditTab a) a.Reload();
        };

        var status = new StatusStrip();
        status.Items.Add(new ToolStripStatusLabel($"Signed in as {user.Username} ({user.RoleName})"));
        status.Items.Add(new ToolStripStatusLabel { Spring = true });
        status.Items.Add(_syncStatus);
        var signOut = new ToolStripStatusLabel("Sign out") { IsLink = true, Margin = new Padding(12, 3, 0, 2) };
        signOut.Click += (_, _) => { SignOutRequested = true; Close(); };
        status.Items.Add(signOut);
        status.Items.Add(new ToolStripStatusLabel($"v{Vendor.AppVersion}"));

        // Added in Z-order: the notice sits above whatever fills the rest, the status bar below it.
        Controls.Add(tabs);
        Controls.Add(_notice);
        Controls.Add(status);

        _syncTimer.Tick += async (_, _) => await SyncNowAsync();
        _syncTimer.Start();

        Shown += async (_, _) =>
        {
            ShowSyncState();
            // An Admin whose generate tab has no credentials lands on Settings first.
            if (user.IsAdmin && !generateTab.HasCredentials) tabs.SelectedTab = settingsPage;
            await SyncNowAsync();
        };

        FormClosed += (_, _) =>
        {
            _syncTimer.Stop();
            AuditLog.Write("Signed out", SignOutRequested ? "Signed out" : "Closed the app");
            // Runs one last sync on a pool thread, bounded by a 5-second cancellation token and a
            // 6-second wait.
            if (SyncService.State.IsActivated) Task.Run(() => SyncService.SyncAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token)).Wait(6000);
        };
    }

    private async Task SyncNowAsync()
    {
        _syncStatus.Text = "Syncing...";
        await SyncService.SyncAsync();
        // The form may have closed during the await, so controls are not touched after disposal.
        if (IsDisposed) return;
        ShowSyncState();
        Enforce();
    }

    private void ShowSyncState()
    {
        var state = SyncService.State;
        // Shows "Synced HH:mm" only when the last sync left no error and a success time exists.
        // Otherwise it shows "Offline", with the last success time if there ever was one.
        _syncStatus.Text = SyncService.LastError is null && state.LastSuccessfulSyncUtc is { } last
            ? $"Synced {last.ToLocalTime():HH:mm}"
            : "Offline" + (state.LastSuccessfulSyncUtc is { } stale ? $" (last sync {stale.ToLocalTime():dd MMM HH:mm})" : "");

        var hasNotice = !string.IsNullOrWhiteSpace(state.Notice);
        _notice.Text = hasNotice ? $"Message from {Vendor.Name}: {state.Notice}" : "";
        _notice.Visible = hasNotice;
        // Height is measured with word wrap at the client width minus the 12-pixel side paddings
        // (at least 200), plus 18 for the vertical padding. Example: a client width of 924 wraps
        // the text at 900.
        if (hasNotice) _notice.Height = TextRenderer.MeasureText(_notice.Text, _notice.Font, new Size(Math.Max(200, ClientSize.Width - 24), 0), TextFormatFlags.WordBreak).Height + 18;
    }

    /// <summary>
    /// Close the form if this user's account has been disabled, or if the app may no longer
    /// run. Only once (closing pumps another sync as it goes) and only while this form is
    /// still open. A disabled account only signs this user out.
    /// </summary>
    private void Enforce()
    {
        if (_closingForReason) return;

        var user = Session.Current;
        if (user is not null && user.Disabled)
        {
            _closingForReason = true;
            Ui.Error(this, user.DisabledByOwner
                ? $"Your account has been disabled by {Vendor.Name}. You'll be signed out."
                : "Your account has been disabled. You'll be signed out.");
            SignOutRequested = true;
            Close();
            return;
        }

        // A null BlockingReason means the app may keep running.
        if (SyncService.BlockingReason() is null) return;

        _closingForReason = true;
        // A machine that needs a licence key goes back to the activation screen instead of closing outright.
        SignOutRequested = SyncService.NeedsLicenceKey;
        // Called only when no licence key is needed, just before the form closes.
        if (!SignOutRequested) Program.AllowedToRun();
        Close();
    }

    /// <summary>The title shows the organisation's current name.</summary>
    private void UpdateTitle()
    {
        Text = $"DirectPay - {UserStore.OrganisationName}";
    }

    private static TabPage Page(string title, Control content)
    {
        var page = new TabPage(title) { Padding = new Padding(12) };
        page.Controls.Add(content);
        return page;
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is a field and not a child control, so it is disposed here.
        if (disposing) _syncTimer.Dispose();
        base.Dispose(disposing);
    }

    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(5);
}
