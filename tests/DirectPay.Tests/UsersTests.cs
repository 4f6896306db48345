/*
 * Drives the Users panel and UserStore through adding, resetting, promoting, disabling and
 * deleting users. Each panel action is checked against the list rows, the enabled state of the
 * buttons and the audit log. The UserStore rules under test are: names are unique regardless of
 * case, at least one active Admin must remain, and a user disabled by the owner cannot be
 * re-enabled locally.
 */
using DirectPay.Forms;
using DirectPay.Services;
using Xunit;

namespace DirectPay.Tests;

public class UsersTests : AppTest
{
    /// <summary>
    /// Selects the row whose first column matches exactly; Single throws if there is no such row or
    /// more than one, so a bad name fails the test.
    /// </summary>
    private static void Select(ListView list, string username) =>
        list.Items.Cast<ListViewItem>().Single(i => i.Text == username).Selected = true;

    [Fact]
    public void AddsResetsPromotesDisablesAndDeletesUsers() => OnUiThread(() =>
    {
        SignedIn("alice");
        var panel = Host(new UsersPanel());
        var list = All(panel).OfType<ListView>().Single();

        // The padded name is saved trimmed as "bob", and the new row shows the User role, a
        // pending password change and no sign-in yet.
        AnswerDialog("Add user", ("Username", " bob "), ("Temporary password", "temporary1"), ("Confirm password", "temporary1"));
        Click(panel, "Add user");
        WaitFor(() => list.Items.Count == 2);
        Assert.StartsWith("bob | User | Must change password | Never", Rows(list)[1]);

        Select(list, "alice");
        // Delete stays disabled while alice is selected.
        Assert.False(Find<Button>(panel, "Delete").Enabled);
        Select(list, "bob");
        AnswerDialog("Save password", ("New password", "temporary2"), ("Confirm password", "temporary2"));
        Assert.StartsWith("Password reset. Give bob", NextMessage(() => Click(panel, "Reset password")));
        Assert.Equal(SignInResult.Success, UserStore.SignIn("bob", "temporary2", out var bob));
        // A reset gives bob a new temporary password and sets the change-password flag again.
        Assert.True(bob!.MustChangePassword);

        Click(panel, "Make Admin");
        // After promotion the role button reads "Make User", which is how the second click finds
        // it.
        Assert.Equal("Make User", Find<Button>(panel, "Make User").Text);
        Click(panel, "Make User");
        Click(panel, "Disable");
        Assert.StartsWith("bob | User | Disabled", Rows(list)[1]);
        Click(panel, "Enable");
        Click(panel, "Delete");
        Assert.Single(list.Items);

        Assert.Equal(
            ["User added", "Password reset", "User role changed", "User role changed", "User disabled", "User enabled", "User deleted"],
            AuditLog.ReadAll().Select(e => e.Action));
        // Index 3 is the second role change, the demotion; its details quote the name and give
        // both roles.
        Assert.Equal("\"bob\" from Admin to User", AuditLog.ReadAll()[3].Details);
    });

    [Fact]
    public void ADuplicateNameIsRefusedInTheDialog() => OnUiThread(() =>
    {
        SignedIn("alice");
        var panel = Host(new UsersPanel());
        OnDialog(form =>
        {
            Type(form, "Username", "ALICE");
            Type(form, "Temporary password", "temporary1");
            Type(form, "Confirm password", "temporary1");
            // The dialog refuses the duplicate with a message and stays open, so Cancel is needed
            // to close it.
            Click(form, "Add user");
            Click(form, "Cancel");
        });

        // The message quotes the name as typed, while the check against "alice" ignores case.
        Assert.Equal("A user called \"ALICE\" already exists.", NextMessage(() => Click(panel, "Add user")));
        Assert.Single(UserStore.Users);
    });

    [Fact]
    public void OneActiveAdminAlwaysStays()
    {
        var alice = SignedIn("alice");
        var bob = UserStore.AddUser("bob", UserRole.Admin, "password1");
        // With bob disabled, alice is the only active Admin, so demoting, disabling or deleting
        // her must each throw.
        UserStore.SetDisabled(bob, true);

        foreach (var change in new Action[] { () => UserStore.SetRole(alice, UserRole.User), () => UserStore.SetDisabled(alice, true), () => UserStore.Delete(alice) })
            Assert.Equal("There must always be at least one active Admin.", Assert.Throws<InvalidOperationException>(change).Message);

        UserStore.SetDisabled(bob, false);
        // After bob is enabled he counts as an active Admin, so alice can be demoted.
        UserStore.SetRole(alice, UserRole.User);
        Assert.False(alice.IsAdmin);
    }

    [Fact]
    public void AnOwnerDisabledUserCannotBeEnabledHere() => OnUiThread(() =>
    {
        SignedIn("alice");
        var bob = UserStore.AddUser("bob", UserRole.User, "password1");
        // byOwner marks the user as disabled by the technology provider rather than by a local
        // Admin.
        UserStore.SetDisabled(bob, true, byOwner: true);
        var panel = Host(new UsersPanel());
        var list = All(panel).OfType<ListView>().Single();

        Select(list, "bob");

        Assert.StartsWith($"bob | User | Disabled by {Vendor.Name} |", Rows(list)[1]);
        Assert.False(Find<Button>(panel, "Enable").Enabled);
        // The lock is enforced in UserStore as well as in the panel, so calling SetDisabled
        // directly also throws.
        Assert.StartsWith("bob was disabled by", Assert.Throws<InvalidOperationException>(() => UserStore.SetDisabled(bob, false)).Message);
    });
}
