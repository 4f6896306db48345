/*
 * Builds the settings tab from titled groups: Fire API credentials, users, organisation name and
 * licence for admins only, then own password change and an about section for everyone. Each group
 * is a two-column grid from Ui whose buttons validate the fields, save through the stores, write
 * an audit entry and show a message box. Credential, rename and sync actions raise events so the
 * owning form can react. The tab also listens to SyncService.Synced to refresh the licence status
 * and unsubscribes when disposed.
 */
using System.Diagnostics;

using DirectPay.Services;

namespace DirectPay.Forms;

/// <summary>
/// Fire credentials, administration (admin only) and password changes.
/// </summary>
internal sealed class SettingsTab : UserControl
{
    /// <summary>
    /// Raised after Save is clicked and the credentials pass validation, even when nothing differed
    /// from what was stored.
    /// </summary>
    public event EventHandler? SettingsSaved;

    /// <summary>Fired after the organisation name is changed.</summary>
    public event EventHandler? OrganisationRenamed;

    /// <summary>
    /// Built in the constructor for every user but placed on the tab only by the admin-only groups,
    /// so for other users they stay detached and unused.
    /// </summary>
    private readonly TextBox _clientId;
    private readonly TextBox _clientKey;
    private readonly TextBox _refreshToken;
    private readonly TextBox _apiBaseUrl;
    private readonly CheckBox _showSecrets;
    private readonly Button _testButton;

    private readonly TextBox _organisation;

    /// <summary>
    /// Every field is created before any Build method runs, because those methods place and fill
    /// the same instances.
    /// </summary>
    public SettingsTab()
    {
        _clientId = new TextBox();
        _clientKey = new TextBox { UseSystemPasswordChar = true };
        _refreshToken = new TextBox { UseSystemPasswordChar = true };
        _apiBaseUrl = new TextBox();
        _showSecrets = new CheckBox { Text = "Show secrets", AutoSize = true };
        // The button starts with a no-op handler; OnTest is attached in BuildCredentials, so a
        // test action exists only when the admin credentials group is built.
        _testButton = Ui.Button("Test connection", (_, _) => { }, 150);
        _organisation = new TextBox { MaxLength = 100 };
        _currentPassword = new TextBox { UseSystemPasswordChar = true };
        _newPassword = new TextBox { UseSystemPasswordChar = true };
        _confirmPassword = new TextBox { UseSystemPasswordChar = true };
        _licenceInfo = new Label { AutoSize = true, Margin = new Padding(3, 4, 3, 4) };

        AutoScroll = true;

        // Admin status is read once here, so the set of groups is fixed for the life of this tab.
        var user = Session.Current;
        var sections = new List<Control>();

        if (user.IsAdmin)
        {
            sections.Add(Ui.Group("Your Fire account (API credentials)", BuildCredentials()));
            sections.Add(Ui.Group("Users", new UsersPanel()));
            sections.Add(Ui.Group("Organisation", BuildOrganisation()));
            sections.Add(Ui.Group("Licence", BuildLicence()));
        }

        sections.Add(Ui.Group("My account", BuildMyAccount(user)));
        sections.Add(Ui.Group("About", BuildAbout()));

        // Docked-top controls stack with the last added at the top, so adding in reverse makes
        // sections[0] the topmost group and keeps the list order on screen.
        for (var i = sections.Count - 1; i >= 0; i--) Controls.Add(sections[i]);

        // Detaching on Disposed stops SyncService.Synced from calling back into a disposed tab.
        SyncService.Synced += OnSynced;
        Disposed += (_, _) => SyncService.Synced -= OnSynced;
    }

    // --- Licence ---

    private readonly TextBox _currentPassword;
    private readonly TextBox _newPassword;
    private readonly TextBox _confirmPassword;
    private readonly Label _licenceInfo;

    private Control BuildLicence()
    {
        var grid = Ui.Grid(170);

        Ui.Span(grid, Ui.Hint(
            $"This software is licensed and managed by {Vendor.Name}. Users, the audit log and payment requests are " +
            "shared with them, and they can suspend the software, disable users or require a password change. Their actions " +
            "appear in your audit log. Your Fire API credentials are never shared with them."));

        Ui.Row(grid, "Status", _licenceInfo);
        // The tab does not sync itself; it only raises SyncRequested, and the label refreshes when
        // OnSynced later fires.
        Ui.Row(grid, "", Ui.Flow(Ui.Button("Sync now", (_, _) => SyncRequested?.Invoke(this, EventArgs.Empty), 110)));

        UpdateLicenceInfo();
        return grid;
    }

    /// <summary>Raised when the user asks to sync the licence now.</summary>
    public event EventHandler? SyncRequested;

    /// <summary>
    /// The sync event can arrive on a non-UI thread, so the label update is posted to the UI thread
    /// with BeginInvoke; the disposed check avoids touching a closed control.
    /// </summary>
    private void OnSynced(object? sender, EventArgs e)
    {
        if (IsDisposed) return;

        if (InvokeRequired) BeginInvoke(new Action(UpdateLicenceInfo));
        else UpdateLicenceInfo();
    }

    /// <summary>
    /// Builds three lines: key hint and status, last successful sync in local time (or "never")
    /// with the last error appended after a dot separator when there is one, and the installation
    /// ID.
    /// </summary>
    private void UpdateLicenceInfo()
    {
        var state = SyncService.State;

        var last = state.LastSuccessfulSyncUtc is { } t ? t.ToLocalTime().ToString("dd MMM yyyy HH:mm") : "never";

        _licenceInfo.Text =
            $"Licence {state.KeyHint}  ·  {state.Status}\n" +
            $"Last sync: {last}" + (SyncService.LastError is null ? "" : "  ·  " + SyncService.LastError) + "\n" +
            $"PC ID: {state.InstallationId}";
    }

    // --- Fire credentials ---

    private Control BuildCredentials()
    {
        var grid = Ui.Grid();

        Ui.Span(grid, Ui.Hint(
            "These are your organisation's own credentials from your Fire business account. " +
            $"{Vendor.Name} doesn't provide, see or store them.\n" +
            "In Fire (Settings > API), create an API application with the permissions \"Create a Payment Request\", " +
            "\"Get Payment Request\" (for payment status), \"Get Payment Details\" and \"List all accounts\", then copy its " +
            "Client ID, Client Key and Refresh Token here. Only Admins can see or change these."));

        var apply = new LinkLabel
        {
            Text = "No Fire business account? Apply directly with Fire at fire.com",
            AutoSize = true,
            Font = Ui.HintFont,
            Margin = new Padding(3, 0, 3, 6),
        };
        apply.LinkClicked += (_, _) => OpenUrl(Vendor.ProviderWebsite);

        Ui.Span(grid, apply);

        Ui.Row(grid, "Client ID", _clientId);
        Ui.Row(grid, "Client Key", _clientKey);
        Ui.Row(grid, "Refresh Token", _refreshToken);
        Ui.Row(grid, "API base URL", _apiBaseUrl);
        Ui.Row(grid, "", _showSecrets);

        _testButton.Click += OnTest;

        Ui.Row(
            grid,
            "",
            Ui.Flow(
                Ui.Button("Save", OnSaveCredentials, 120),
                _testButton));

        Ui.Span(grid, Ui.Hint(
            $"Credentials are encrypted for this Windows user and stored only on this PC, in {AppPaths.DataDir}."));

        _showSecrets.CheckedChanged += (_, _) =>
        {
            _clientKey.UseSystemPasswordChar = !_showSecrets.Checked;
            _refreshToken.UseSystemPasswordChar = !_showSecrets.Checked;
        };

        var settings = SettingsStore.Load();
        _clientId.Text = settings.ClientId;
        _clientKey.Text = settings.ClientKey;
        _refreshToken.Text = settings.RefreshToken;
        _apiBaseUrl.Text = settings.ApiBaseUrl;

        return grid;
    }

    /// <summary>
    /// Returns null after showing an error, so callers simply stop; on success it returns the
    /// stored settings with the four fields replaced by the trimmed form values.
    /// </summary>
    private FireSettings? ReadCredentials()
    {
        var apiBase = _apiBaseUrl.Text.Trim();

        // A blank box falls back to the default Fire business endpoint rather than failing.
        if (apiBase.Length == 0) apiBase = "https://api.fire.com/business";

        if (!Uri.TryCreate(apiBase, UriKind.Absolute, out var apiUri)
            || (apiUri.Scheme != Uri.UriSchemeHttps
                && !(apiUri.Scheme == Uri.UriSchemeHttp && apiUri.IsLoopback)))
        {
            Ui.Error(FindForm(), "The API base URL must be a full https:// address.");
            return null;
        }

        var settings = SettingsStore.Load();
        settings.ClientId = _clientId.Text.Trim();
        settings.ClientKey = _clientKey.Text.Trim();
        settings.RefreshToken = _refreshToken.Text.Trim();
        settings.ApiBaseUrl = apiBase;

        // IsComplete is checked after the URL, so a bad URL is reported before missing fields.
        if (!settings.IsComplete)
        {
            Ui.Error(FindForm(), "Fill in the Client ID, Client Key and Refresh Token.");
            return null;
        }

        return settings;
    }

    private void OnSaveCredentials(object? sender, EventArgs e)
    {
        // The admin check is repeated here as well as in the layout, so this handler does nothing
        // for a non-admin session.
        if (!Session.IsAdmin) return;

        var settings = ReadCredentials();
        if (settings is null) return;

        // The stored values are compared field by field to name what changed; if only the key was
        // edited the audit detail is "Client Key", and the URL entry includes its new value.
        var previous = SettingsStore.Load();
        var changed = new List<string>();
        if (previous.ClientId != settings.ClientId) changed.Add("Client ID");
        if (previous.ClientKey != settings.ClientKey) changed.Add("Client Key");
        if (previous.RefreshToken != settings.RefreshToken) changed.Add("Refresh Token");
        if (previous.ApiBaseUrl != settings.ApiBaseUrl) changed.Add($"API base URL ({settings.ApiBaseUrl})");

        // Settings are saved even when nothing changed; only the audit entry and the message
        // depend on the change list.
        SettingsStore.Save(settings);

        if (changed.Count > 0) AuditLog.Write("API credentials changed", string.Join(", ", changed));
        SettingsSaved?.Invoke(this, EventArgs.Empty);
        Ui.Info(FindForm(), changed.Count > 0 ? "Credentials saved." : "No changes to save.");
    }

    /// <summary>
    /// Tests the form values without saving them; the button is disabled and the wait cursor shown
    /// until the call ends, and the finally block restores both on success and on the caught
    /// failures.
    /// </summary>
    private async void OnTest(object? sender, EventArgs e)
    {
        var settings = ReadCredentials();
        if (settings is null) return;

        _testButton.Enabled = false;
        UseWaitCursor = true;

        try
        {
            var accounts = await new FireClient(settings).GetAccountsAsync();
            AuditLog.Write("Connection tested", $"Succeeded, {accounts.Count} account(s)");

            var list = accounts.Count == 0
                ? "No EUR or GBP accounts were found."
                : string.Join("\n", System.Linq.Enumerable.Select(accounts, a => $"  • {a}"));

            Ui.Info(FindForm(), $"Connected to Fire.\n\n{list}\n\nRemember to click Save.");
        }
        catch (Exception ex) when (ex is FireApiException or HttpRequestException or TaskCanceledException)
        {
            var message = GeneratePaymentTab.FriendlyMessage(ex);
            // The audit entry keeps just the first line of the friendly message, while the dialog
            // shows all of it.
            AuditLog.Write("Connection tested", "Failed: " + message.Split('\n')[0]);
            Ui.Error(FindForm(), message);
        }
        finally
        {
            _testButton.Enabled = true;
            UseWaitCursor = false;
        }
    }

    // --- Organisation ---

    private Control BuildOrganisation()
    {
        var grid = Ui.Grid();

        _organisation.Text = UserStore.OrganisationName;
        Ui.Row(grid, "Organisation name", _organisation);
        Ui.Row(grid, "", Ui.Flow(Ui.Button("Save name", OnRenameOrganisation, 120)));

        return grid;
    }

    private void OnRenameOrganisation(object? sender, EventArgs e)
    {
        var name = _organisation.Text.Trim();

        if (name.Length == 0)
        {
            Ui.Error(FindForm(), "Enter a name.");
            return;
        }

        // An unchanged name returns silently with no audit entry or event; the old name is
        // captured before renaming so the audit entry can show both.
        if (name == UserStore.OrganisationName) return;

        var previous = UserStore.OrganisationName;
        UserStore.RenameOrganisation(name);

        AuditLog.Write("Organisation renamed", $"From \"{previous}\" to \"{name}\"");
        OrganisationRenamed?.Invoke(this, EventArgs.Empty);
        Ui.Info(FindForm(), "Organisation name saved.");
    }

    // --- My account ---

    private Control BuildMyAccount(AppUser user)
    {
        var grid = Ui.Grid();

        Ui.Span(grid, Ui.Hint(
            $"Signed in as {user.Username} ({user.RoleName}). " +
            $"This app is managed by {Vendor.Name}, who can see users, activity and payment requests."));

        Ui.Row(grid, "Current password", _currentPassword);
        Ui.Row(grid, "New password", _newPassword);
        Ui.Row(grid, "Confirm password", _confirmPassword);
        Ui.Row(grid, "", Ui.Flow(Ui.Button("Change password", OnChangePassword, 160)));

        return grid;
    }

    private void OnChangePassword(object? sender, EventArgs e)
    {
        var user = Session.Current;

        // The current password is checked before the policy, so a wrong current password is
        // reported even when the new one would also fail.
        if (!UserStore.CheckPassword(user, _currentPassword.Text))
        {
            Ui.Error(FindForm(), "Your current password is incorrect.");
            return;
        }

        // PasswordPolicy.Check returns null when the new and confirm values are acceptable,
        // otherwise the message to show.
        var problem = PasswordPolicy.Check(_newPassword.Text, _confirmPassword.Text);
        if (problem is not null)
        {
            Ui.Error(FindForm(), problem);
            return;
        }

        UserStore.SetPassword(user, _newPassword.Text, false);
        AuditLog.Write("Password changed", "Own password");

        // The boxes are cleared only after a successful change; on any error their contents stay
        // for correction.
        _currentPassword.Clear();
        _newPassword.Clear();
        _confirmPassword.Clear();
        Ui.Info(FindForm(), "Password changed.");
    }

    // --- About ---

    private Control BuildAbout()
    {
        var grid = Ui.Grid();

        Ui.Span(grid, new Label
        {
            Text =
                $"DirectPay  v{Vendor.AppVersion}\n" +
                $"© {DateTime.Now.Year} {Vendor.Name}",
            AutoSize = true,
            Margin = new Padding(3, 0, 3, 8),
        });

        foreach (var notice in new[]
        {
            Vendor.ProviderRoleStatement,
            Vendor.RegulatedProviderStatement,
        })
        {
            var label = Ui.Hint(notice);
            // A zero height with width 640 makes the hint wrap at 640 pixels and grow as tall as
            // needed.
            label.MaximumSize = new Size(640, 0);
            Ui.Span(grid, label);
        }

        var links = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Margin = Padding.Empty,
        };

        foreach (var (text, url) in new[]
        {
            ("Terms of use", Vendor.TermsUrl),
            ($"{Vendor.Name} website", Vendor.Website),
            ("Fire (fire.com)", Vendor.ProviderWebsite),
        })
        {
            var link = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(3, 0, 16, 0) };
            // Each lambda captures its own url from the deconstructed loop variables, so every
            // link opens its own address.
            link.LinkClicked += (_, _) => OpenUrl(url);
            links.Controls.Add(link);
        }

        Ui.Span(grid, links);

        return grid;
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute is needed so the URL is handed to the shell and opens in the default
        // browser instead of being started as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
