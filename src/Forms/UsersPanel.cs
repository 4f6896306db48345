/*
 * Shows every stored user in a single-selection list and runs the admin actions on the selected
 * row. Each button handler asks for input or confirmation, then passes the store change and its
 * audit entry to Try. Try shows any InvalidOperationException message and then rebuilds the list
 * through Reload. Reload keeps the selection by user Id and calls UpdateButtons, which enables
 * actions only for a selected user other than the signed-in one and sets the toggle captions.
 */
using DirectPay.Services;

namespace DirectPay.Forms;

using System.Windows.Forms;

/// <summary>
/// The user list and its management actions.
/// Every action works on the row selected in the list.
///
/// Reset password sets a temporary password; the person chooses their own at their next sign-in.
/// </summary>
internal sealed class UsersPanel : Panel
{
    /// <summary>
    /// MultiSelect is off and HideSelection is false, so at most one row is selected and it stays
    /// highlighted while a dialog has focus.
    /// </summary>
    private readonly ListView _list = new()
    {
        View = View.Details,
        FullRowSelect = true,
        Dock = DockStyle.Fill,
        HideSelection = false,
        MultiSelect = false
    };
    private readonly Button _reset;
    private readonly Button _role;
    private readonly Button _disable;
    private readonly Button _delete;

    public UsersPanel()
    {
        Height = 280;
        _list.Columns.Add("Username", 150);
        _list.Columns.Add("Role", 80);
        _list.Columns.Add("Status", 160);
        _list.Columns.Add("Last sign-in", 140);
        _list.Columns.Add("Created", 110);
        // Selection changes re-run UpdateButtons, so captions and enabled states follow the
        // current row.
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();

        _reset = Ui.Button("Reset password", (_, _) => OnResetPassword(), 140);
        _role = Ui.Button("Make Admin", (_, _) => OnToggleRole(), 120);
        _disable = Ui.Button("Disable", (_, _) => OnToggleDisabled(), 100);
        _delete = Ui.Button("Delete", (_, _) => OnDelete(), 90);

        FlowLayoutPanel actions = Ui.Flow(Ui.Button("Add user", (_, _) => OnAdd(), 110),
            _reset, _role, _disable, _delete);
        actions.Dock = DockStyle.Bottom;
        actions.Padding = new Padding(0, 6, 0, 0);

        Controls.Add(_list);
        Controls.Add(actions);
        // Fills the list straight away, so the panel shows users as soon as it is built.
        Reload();
    }

    private void Reload()
    {
        // Takes the selected user's Id before clearing, because new items are created below and
        // only the Id lets the same account be reselected.
        string? keep = Selected()?.Id;
        _list.BeginUpdate();
        _list.Items.Clear();
        // UserRole declares Admin before User, so ordering by Role lists admins first and then
        // sorts each group by username; for example, admin "bob" and user "alice" appear as bob,
        // then alice.
        foreach (AppUser user in UserStore.Users.OrderBy(u => u.Role).ThenBy(u => u.Username))
        {
            // Disabled outranks the password flag: a disabled account that must also change its
            // password shows only a Disabled status, naming the vendor when the owner disabled it.
            string status = user.Disabled
                ? (user.DisabledByOwner ? $"Disabled by {Vendor.Name}" : "Disabled")
                : (user.MustChangePassword ? "Must change password" : "Active");
            if (user == Session.Current) status += " (you)";

            // Tag keeps the user object so Selected can recover it from the row.
            var item = new ListViewItem(user.Username) { Tag = user, Selected = user.Id == keep };
            item.SubItems.Add(user.RoleName);
            item.SubItems.Add(status);
            item.SubItems.Add(user.LastSignIn?.ToString("dd MMM yyyy HH:mm") ?? "Never");
            item.SubItems.Add(user.CreatedAt.ToString("dd MMM yyyy"));
            if (user.Disabled)
                item.ForeColor = System.Drawing.SystemColors.GrayText;
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        UpdateButtons();
    }

    private AppUser? Selected()
        => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as AppUser : null;

    private void UpdateButtons()
    {
        AppUser? user = Selected();
        bool self = user != null && user == Session.Current;
        // Every action except Add needs a selected user, and none of them can be used on the
        // signed-in account.
        _reset.Enabled = user != null && !self;
        _role.Enabled = _disable.Enabled = _delete.Enabled = user != null && !self;

        // An owner-disabled account cannot be enabled or disabled here.
        if (user?.DisabledByOwner == true)
            _disable.Enabled = false;

        // Captions name what the next click will do, based on the selected user's current state;
        // with no selection they fall back to Make Admin and Disable.
        _role.Text = user?.IsAdmin == true ? "Make User" : "Make Admin";
        _disable.Text = user?.Disabled == true ? "Enable" : "Disable";
    }

    /// <summary>
    /// Dialogs need an owner window; when the panel is not inside a form, the panel itself serves.
    /// </summary>
    private IWin32Window Owner => (IWin32Window?)FindForm() ?? this;

    /// <summary>
    /// Only InvalidOperationException is caught and shown; any other exception propagates and skips
    /// Reload. Reload runs after both success and a handled failure, so the list reflects whatever
    /// state the store reached.
    /// </summary>
    private void Try(Action change)
    {
        try { change(); }
        catch (InvalidOperationException ex)
        {
            Ui.Error(Owner, ex.Message);
        }
        Reload();
    }

    private void OnAdd()
    {
        Dialogs.NewUserInput? input = Dialogs.NewUser(Owner);
        if (input == null) return;
        // The audit entry is written only after AddUser returns, so a rejected add leaves no log
        // entry.
        Try(() =>
        {
            AppUser user = UserStore.AddUser(input.Username, input.Role, input.Password);
            AuditLog.Write(AuditAction.UserAdded, $"\"{user.Username}\" as {user.RoleName}");
        });
    }

    private void OnResetPassword()
    {
        AppUser? user = Selected();
        if (user == null) return;

        string? password = Dialogs.NewPassword(Owner, "Reset password",
            $"Set a temporary password for {user.Username}. They'll be asked to choose their own at next sign-in.");
        if (password == null) return;

        // The info message is inside Try, so it appears only if SetPassword and the audit write
        // both succeed.
        Try(() =>
        {
            UserStore.SetPassword(user, password, mustChangePassword: true);
            AuditLog.Write(AuditAction.PasswordReset, $"For \"{user.Username}\"");
            Ui.Info(Owner, $"Password reset. Give {user.Username} the temporary password in person or by phone, not by email.");
        });
    }

    private void OnToggleRole()
    {
        AppUser? user = Selected();
        if (user == null) return;

        // Only a promotion asks for confirmation; demoting an admin to User goes ahead directly.
        var newRole = user.IsAdmin ? UserRole.User : UserRole.Admin;
        if (newRole == UserRole.Admin && MessageBox.Show(Owner,
                $"Make {user.Username} an Admin?\n\nAdmins can manage users, change the Fire API credentials and see the audit log.",
                "Change role", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        Try(() =>
        {
            // The old role name is read before SetRole, so the audit detail can record both the
            // old and the new role.
            string old = user.RoleName;
            UserStore.SetRole(user, newRole);
            AuditLog.Write(AuditAction.UserRoleChanged, $"\"{user.Username}\" from {old} to {user.RoleName}");
        });
    }

    private void OnToggleDisabled()
    {
        AppUser? user = Selected();
        if (user == null) return;
        // The target state is fixed before Try, from the Disabled flag the user had when the
        // button was clicked.
        bool disable = !user.Disabled;

        Try(() =>
        {
            UserStore.SetDisabled(user, disable, false);
            AuditLog.Write(disable ? AuditAction.UserDisabled : AuditAction.UserEnabled, $"\"{user.Username}\"");
        });
    }

    private void OnDelete()
    {
        AppUser? user = Selected();
        if (user == null) return;
        if (MessageBox.Show(Owner,
                $"Delete {user.Username}?\n\nTheir past payment requests and audit entries are kept. To block access but keep the account, use Disable instead.",
                "Delete user", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        Try(() =>
        {
            UserStore.Delete(user);
            // The audit detail reads the name and role from the user object this method still
            // holds after Delete.
            AuditLog.Write(AuditAction.UserDeleted, $"\"{user.Username}\" ({user.RoleName})");
        });
    }
}
