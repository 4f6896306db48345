/*
 * Builds small modal input dialogs on one reusable form. SimpleDialog lays out a heading, the
 * fields the caller supplies and OK / Cancel buttons, and closes with OK only when the caller's
 * check returns true. Dialogs creates its text boxes before the form and hands them to
 * SimpleDialog through the field-building and OK callbacks. It reads their values after ShowDialog
 * returns and returns null on cancel.
 */
namespace DirectPay.Forms;

using DirectPay.Services;

/// <summary>A small modal form with a grid of fields and OK / Cancel. Used for everything that isn't worth its own window.</summary>
internal sealed class SimpleDialog : Form
{
    /// <summary>
    /// buildFields adds rows to the grid after the optional heading and before the buttons. onOk
    /// receives this form as the owner for error messages and decides whether the dialog closes.
    /// </summary>
    public SimpleDialog(string title, string heading, Action<TableLayoutPanel> buildFields, Func<IWin32Window, bool> onOk, string okText = "OK")
    {
        Text = title;
        Font = Ui.BaseFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        var grid = Ui.Grid(150, 270);
        grid.Dock = DockStyle.None;
        // An empty heading adds no label; a non-empty heading wraps at a width of 420 pixels.
        if (heading.Length > 0)
        {
            Ui.Span(grid, new Label { Text = heading, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(3, 0, 3, 10) });
        }

        buildFields(grid);

        // Setting DialogResult on a modal form closes it, so when onOk returns false the dialog
        // stays open for corrections.
        var ok = Ui.Button(okText, (_, _) => { if (onOk(this)) DialogResult = DialogResult.OK; }, 130);
        var cancel = Ui.Button("Cancel", (_, _) => DialogResult = DialogResult.Cancel, 100);
        var buttons = Ui.Flow(ok, cancel);
        buttons.Anchor = AnchorStyles.Right;
        Ui.Span(grid, buttons);

        Controls.Add(grid);
        // Enter triggers OK, including its validation, and Escape triggers Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
    }
}

/// <summary>Small dialogs for password changes and adding users.</summary>
internal static class Dialogs
{
    /// <summary>
    /// Returns the new password only if PasswordPolicy.Check accepted the pair, or null when the
    /// dialog is cancelled.
    /// </summary>
    public static string? NewPassword(IWin32Window? owner, string title, string heading, bool allowCancel = true)
    {
        var password = new TextBox { UseSystemPasswordChar = true };
        var confirm = new TextBox { UseSystemPasswordChar = true };
        using var form = new SimpleDialog(title, heading,
            grid =>
            {
                Ui.Row(grid, "New password", password);
                Ui.Row(grid, "Confirm password", confirm);
            },
            o =>
            {
                var problem = PasswordPolicy.Check(password.Text, confirm.Text);
                if (problem != null)
                {
                    Ui.Error(o, problem);
                    return false;
                }

                return true;
            },
            "Save password");
        // Without a control box, the title bar has no close button.
        if (!allowCancel)
        {
            form.ControlBox = false;
        }

        return form.ShowDialog(owner) == DialogResult.OK ? password.Text : null;
    }

    public sealed record NewUserInput(string Username, UserRole Role, string Password);

    public static NewUserInput? NewUser(IWin32Window? owner)
    {
        var username = new TextBox { MaxLength = 50 };
        var role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        // Item order matters, because index 1 is mapped to Admin when the result is built.
        role.Items.AddRange(["User", "Admin"]);
        role.SelectedIndex = 0;
        var password = new TextBox { UseSystemPasswordChar = true };
        var confirm = new TextBox { UseSystemPasswordChar = true };
        using var form = new SimpleDialog("Add user", "Users can generate payment requests and view history.\nAdmins can also manage users, change the Fire API credentials and see the audit log.",
            grid =>
            {
                Ui.Row(grid, "Username", username);
                Ui.Row(grid, "Role", role);
                Ui.Row(grid, "Temporary password", password);
                Ui.Row(grid, "Confirm password", confirm);
                Ui.Row(grid, "", Ui.Hint("They'll be asked to choose their own password at first sign-in."));
            },
            o =>
            {
                // Checks run in order and stop at the first problem: an empty username, then an
                // existing user found by UserStore.Find, then the password policy.
                var u = username.Text.Trim();
                if (u.Length == 0)
                {
                    Ui.Error(o, "Enter a username.");
                    return false;
                }

                if (UserStore.Find(u) != null)
                {
                    Ui.Error(o, $"A user called \"{u}\" already exists.");
                    return false;
                }

                var problem = PasswordPolicy.Check(password.Text, confirm.Text);
                if (problem != null)
                {
                    Ui.Error(o, problem);
                    return false;
                }

                return true;
            },
            "Add user");
        if (form.ShowDialog(owner) != DialogResult.OK)
        {
            return null;
        }

        // The username is trimmed the same way as during validation, so the name that was checked
        // is the one returned.
        return new NewUserInput(username.Text.Trim(), role.SelectedIndex == 1 ? UserRole.Admin : UserRole.User, password.Text);
    }
}
