/*
 * Serves as first-run setup or as sign-in, chosen once in the constructor from UserStore.IsSetUp
 * and fixed for the form's life. In setup mode every field and the acknowledgement are checked
 * locally, and the licence is activated over the network. Only after that are the organisation and
 * Admin created, audited and signed in. In sign-in mode credentials go to UserStore.SignIn, with a
 * failure counter that closes the dialog after five misses and a forced password change for
 * temporary passwords. Success always sets SignedInUser before DialogResult.OK.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using DirectPay.Services;

namespace DirectPay.Forms;

/// <summary>
/// Two modes. First run has no accounts, so it doubles as setup - a licence key, then the
/// organisation name and the Admin - and then signs that account straight in. Every run
/// after that is sign-in.
///
/// Screens after sign-in show UserStore.OrganisationName, never what was typed here.
/// </summary>
internal sealed class LoginForm : Form
{
    /// <summary>
    /// Counted per open form in _failedAttempts, and reaching it closes the dialog with Cancel.
    /// Example: after the third miss the message says 2 attempt(s) left.
    /// </summary>
    private const int MaxAttempts = 5;

    /// <summary>
    /// The same text is shown beside the checkbox and written to the audit log, so the log records
    /// exactly the wording that was confirmed.
    /// </summary>
    private const string ProviderTermsAcknowledgement = Vendor.SetupAcknowledgement;

    /// <summary>
    /// Captured once, so later changes to UserStore during this form's life do not switch the
    /// layout or the submit path.
    /// </summary>
    private readonly bool _firstRun;

    /// <summary>
    /// _organisation and _confirm are only placed on the form in first-run mode; in sign-in mode
    /// they stay empty and unused.
    /// </summary>
    private readonly TextBox _organisation, _username, _password, _confirm;
    private readonly TextBox _licenceKey;
    private readonly CheckBox _acknowledge;
    private Button _ok = null!;           // assigned in the constructor
    /// <summary>
    /// Never reset while this form is open, so the count runs across every attempt until the dialog
    /// closes.
    /// </summary>
    private int _failedAttempts;

    /// <summary>Set when sign-in succeeds.</summary>
    public AppUser? SignedInUser { get; private set; }

    public LoginForm()
    {
        _firstRun = !UserStore.IsSetUp;

        _organisation = new TextBox { MaxLength = 100 };
        _username = new TextBox { MaxLength = 50 };
        _password = new TextBox { UseSystemPasswordChar = true };
        _confirm = new TextBox { UseSystemPasswordChar = true };
        _licenceKey = new TextBox { CharacterCasing = CharacterCasing.Upper, MaxLength = 40 };
        _acknowledge = new CheckBox
        {
            Text = "I confirm:",
            AutoSize = true,
            Margin = new Padding(3, 10, 6, 4),
        };

        // Before setup there is no organisation name to show, so both the title and the header use
        // setup wording instead.
        Text = _firstRun ? "DirectPay - Set up" : $"DirectPay - {UserStore.OrganisationName}";
        Font = Ui.BaseFont;
        if (Ui.AppIcon is { } icon) Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(20);

        var grid = Ui.Grid(150, 270);
        grid.Dock = DockStyle.None;
        Ui.Span(grid, new Label
        {
            Text = _firstRun ? "Set up your organisation" : $"Sign in to {UserStore.OrganisationName}",
            Font = Ui.HeaderFont,
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(3, 0, 3, 4),
        });

        // In first-run mode the licence key and organisation rows come before the username and
        // password rows that both modes share.
        if (_firstRun)
        {
            Ui.Span(grid, Ui.Hint("You'll be the Admin for this organisation. You can add other users in Settings."));
            Ui.Row(grid, "Licence key", _licenceKey);
            Ui.Row(grid, "", Ui.Hint($"From {Vendor.Name}. Looks like KBL-XXXXX-XXXXX-XXXXX-XXXXX"));
            Ui.Row(grid, "Organisation name", _organisation);
        }
        Ui.Row(grid, _firstRun ? "Admin username" : "Username", _username);
        Ui.Row(grid, "Password", _password);
        if (_firstRun)
        {
            Ui.Row(grid, "Confirm password", _confirm);
            Ui.Span(grid, new Label
            {
                Text = Vendor.ProviderRoleStatement + "\n\n" + Vendor.RegulatedProviderStatement,
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Font = Ui.HintFont,
                Margin = new Padding(3, 12, 3, 0),
            });

            var apply = new LinkLabel
            {
                Text = "No Fire account yet? Apply at fire.com",
                AutoSize = true,
                Font = Ui.HintFont,
            };
            apply.LinkClicked += (_, _) => OpenUrl(Vendor.ProviderWebsite);
            Ui.Span(grid, apply);

            // Click on the wording toggles the box, so the box doesn't have to be the only
            // way to get it right.
            var acknowledgement = new Label
            {
                Text = ProviderTermsAcknowledgement,
                AutoSize = true,
                MaximumSize = new Size(310, 0),   // narrower, so it sits beside the checkbox
                Margin = new Padding(0, 12, 3, 4),
                Cursor = Cursors.Hand,
            };
            acknowledgement.Click += (_, _) => _acknowledge.Checked = !_acknowledge.Checked;

            var acknowledgementRow = Ui.Flow(_acknowledge, acknowledgement);
            // With wrapping off, the checkbox and its wording stay on one line instead of the
            // label dropping below the box.
            acknowledgementRow.WrapContents = false;
            Ui.Span(grid, acknowledgementRow);
        }

        _ok = Ui.Button(_firstRun ? "Create organisation" : "Sign in", OnSubmit, 170);
        var cancel = Ui.Button("Cancel", (_, _) => { DialogResult = DialogResult.Cancel; }, 100);
        var buttons = Ui.Flow(_ok, cancel);
        buttons.Anchor = AnchorStyles.Right;
        Ui.Span(grid, buttons);
        var notice = Ui.Hint(Vendor.ShortStatement + $"\nThe app is licensed and managed by {Vendor.Name}; users, activity and payment requests are shared with them.");
        notice.MaximumSize = new Size(420, 0);
        notice.Margin = new Padding(3, 12, 3, 0);
        Ui.Span(grid, notice);

        Controls.Add(grid);

        AcceptButton = _ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Dispatches by the mode fixed at construction; the sign-in path is synchronous.
    /// </summary>
    private async void OnSubmit(object? sender, EventArgs e)
    {
        if (_firstRun) await CreateOrganisationAsync();
        else SignIn();
    }

    // ---------- First run: licence key, then organisation + Admin ----------

    private async Task CreateOrganisationAsync()
    {
        var key = _licenceKey.Text.Trim();
        var org = _organisation.Text.Trim();
        var user = _username.Text.Trim();

        // Everything is checked before the network call: nothing happens if anything is wrong.
        if (key.Length < 10) { Ui.Error(this, $"Enter the licence key you received from {Vendor.Name}."); return; }
        if (org.Length == 0) { Ui.Error(this, "Enter your organisation's name."); return; }
        if (user.Length == 0) { Ui.Error(this, "Enter a username for the Admin."); return; }
        // PasswordPolicy.Check returns null when the password and confirmation pass, otherwise the
        // message to show.
        var problem = PasswordPolicy.Check(_password.Text, _confirm.Text);
        if (problem is not null) { Ui.Error(this, problem); return; }
        if (!_acknowledge.Checked)
        {
            Ui.Error(this, "Please confirm that your organisation has its own Fire business account. " +
                $"{Vendor.Name} only provides the software; payments are handled by Fire.");
            return;
        }

        _ok.Enabled = false;
        UseWaitCursor = true;

        try
        {
            // Activation runs before anything is stored locally. A refused key or a lost
            // connection therefore leaves the machine unset and the form ready for another try.
            await SyncService.ActivateAsync(key, org);
        }
        catch (Exception ex) when (ex is OwnerApiException or HttpRequestException or TaskCanceledException)
        {
            Ui.Error(this, ex is OwnerApiException
                ? ex.Message
                : $"Couldn't reach the {Vendor.Name} licence server. Check the internet connection and try again.");
            // Returning inside try still runs finally, so the button and the cursor are restored
            // before this error path exits.
            return;
        }
        finally
        {
            _ok.Enabled = true;
            UseWaitCursor = false;
        }

        // Reached only after activation succeeded. The organisation name typed here becomes the
        // stored one, and the password is taken untrimmed.
        var admin = UserStore.CreateOrganisation(org, user, _password.Text);

        // Four entries are written in order: the activation under the vendor's audit name, then
        // the organisation creation, the acknowledgement and the sign-in under the new Admin.
        AuditLog.Write(Vendor.AuditName, "Licence activated", $"Licence {SyncService.State.KeyHint} on {Environment.MachineName}");
        AuditLog.Write(admin.Username, "Organisation created", $"Organisation \"{org}\", Admin \"{admin.Username}\"");
        AuditLog.Write(admin.Username, "Provider terms acknowledged", ProviderTermsAcknowledgement);
        AuditLog.Write(admin.Username, "Signed in", "Admin");

        SignedInUser = admin;
        DialogResult = DialogResult.OK;
    }

    // ---------- Ordinary sign-in ----------

    private void SignIn()
    {
        // The username is trimmed, but the password is used exactly as typed.
        var username = _username.Text.Trim();
        if (username.Length == 0 || _password.Text.Length == 0)
        {
            Ui.Error(this, "Enter your username and password.");
            return;
        }

        var result = UserStore.SignIn(username, _password.Text, out var user);
        // Cleared straight after the check on every outcome, so each retry starts with an empty
        // box.
        _password.Clear();

        switch (result)
        {
            case SignInResult.InvalidCredentials:
                _failedAttempts++;
                // Failures are logged under "-" because no one is signed in yet; the typed
                // username is recorded with the attempt number.
                AuditLog.Write("-", "Sign-in failed", $"Username \"{username}\", attempt {_failedAttempts}");
                if (_failedAttempts >= MaxAttempts)
                {
                    Ui.Error(this, "Too many failed attempts. The app will close.");
                    // Setting DialogResult closes the modal dialog, and the caller sees Cancel,
                    // the same as pressing Cancel.
                    DialogResult = DialogResult.Cancel;
                }
                else
                {
                    Ui.Error(this, $"Incorrect username or password. {MaxAttempts - _failedAttempts} attempt(s) left.");
                    _password.Focus();
                }
                return;

            case SignInResult.Disabled:
                // A different branch on purpose: a disabled account has to say so plainly
                // rather than reading as "wrong password".
                AuditLog.Write("-", "Sign-in blocked", $"Disabled account \"{username}\"");
                Ui.Error(this, "This account has been disabled. Ask your Admin to re-enable it.");
                return;
        }

        // Results other than the two handled above fall through to this point and are treated as
        // success, with user as SignIn set it.
        if (user.MustChangePassword)
        {
            var chosen = Dialogs.NewPassword(this, "Choose a new password",
                $"Welcome, {user.Username}. Choose your own password to continue.", allowCancel: true);
            // Cancelling the new-password dialog leaves the form open with no one signed in; the
            // password box is already cleared.
            if (chosen is null) return;
            UserStore.SetPassword(user, chosen, mustChangePassword: false);
            AuditLog.Write(user.Username, "Password changed", "Replaced temporary password at sign-in");
        }

        // Recorded with the role name, so the log shows which access the session started with.
        AuditLog.Write(user.Username, "Signed in", user.RoleName);
        SignedInUser = user;
        DialogResult = DialogResult.OK;
    }

    /// <summary>Open a URL in the default browser.</summary>
    private static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
