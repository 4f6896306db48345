/*
 * Collects a licence key and activates this machine before any user account exists. Pressing
 * Activate trims and length-checks the key, then calls SyncService.ActivateAsync with the
 * organisation name already held by UserStore. It then writes an audit entry, runs one sync and
 * closes with DialogResult.OK, while Close app closes with Cancel. Server refusals and connection
 * failures leave the dialog open with a message, so the key can be tried again.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using DirectPay.Services;

namespace DirectPay.Forms;

/// <summary>
/// Entering (or replacing) the licence key on a machine that isn't activated yet. No login -
/// this runs BEFORE a user account exists.
/// </summary>
internal sealed class LicenceForm : Form
{
    private readonly TextBox _key;
    private readonly Button _activate;

    /// <summary>
    /// reason is the caller's explanation of why activation is needed; it is shown under the header
    /// and wraps at 430 pixels.
    /// </summary>
    public LicenceForm(string reason)
    {
        _key = new TextBox { CharacterCasing = CharacterCasing.Upper, MaxLength = 40 };

        Text = "DirectPay - Licence";
        Font = Ui.BaseFont;
        if (Ui.AppIcon is { } icon) Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(20);

        var grid = Ui.Grid(130, 300);
        grid.Dock = DockStyle.None;
        Ui.Span(grid, new Label { Text = "Activate this PC", Font = Ui.HeaderFont, AutoSize = true });
        Ui.Span(grid, new Label
        {
            Text = reason,
            AutoSize = true,
            MaximumSize = new Size(430, 0),
            Margin = new Padding(3, 4, 3, 10),
        });
        Ui.Row(grid, "Licence key", _key);
        Ui.Row(grid, "", Ui.Hint("Looks like KBL-XXXXX-XXXXX-XXXXX-XXXXX"));

        _activate = Ui.Button("Activate", OnActivate, 120);
        var cancel = Ui.Button("Close app", (_, _) => { DialogResult = DialogResult.Cancel; }, 110);
        var buttons = Ui.Flow(_activate, cancel);
        buttons.Anchor = AnchorStyles.Right;
        Ui.Span(grid, buttons);
        var notice = Ui.Hint(Vendor.ShortStatement + $"\nThe software is licensed and managed by {Vendor.Name}; users, activity and payment requests are shared with them.");
        notice.MaximumSize = new Size(430, 0);
        Ui.Span(grid, notice);

        Controls.Add(grid);

        // Enter presses Activate and Esc presses Close app.
        AcceptButton = _activate;
        CancelButton = cancel;
    }

    /// <summary>
    /// The button stays disabled for the whole await, so a second click cannot start a parallel
    /// activation, and finally re-enables it on every path.
    /// </summary>
    private async void OnActivate(object? sender, EventArgs e)
    {
        var key = _key.Text.Trim();
        // Keys shorter than 10 characters after trimming are refused before any network call.
        if (key.Length < 10) { Ui.Error(this, "Enter the licence key."); return; }

        _activate.Enabled = false;
        UseWaitCursor = true;
        try
        {
            await SyncService.ActivateAsync(key, UserStore.OrganisationName);
            AuditLog.Write(Vendor.AuditName, "Licence activated", $"Licence {SyncService.State.KeyHint} on {Environment.MachineName}");
            // Reached only when ActivateAsync did not throw. A throw of one of the filtered types
            // from either call keeps the dialog open.
            await SyncService.SyncAsync();
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is OwnerApiException or HttpRequestException or TaskCanceledException)
        {
            // OwnerApiException messages are shown as they are, and transport failures and
            // timeouts get a generic connection message. Other exception types are not caught by
            // this filter.
            Ui.Error(this, ex is OwnerApiException
                ? ex.Message
                : $"Couldn't reach the {Vendor.Name} licence server. Check the internet connection.");
        }
        finally
        {
            _activate.Enabled = true;
            UseWaitCursor = false;
        }
    }
}
