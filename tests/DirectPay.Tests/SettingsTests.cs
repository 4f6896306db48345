using DirectPay.Forms;
using DirectPay.Services;
using Xunit;

namespace DirectPay.Tests;

public class SettingsTests : AppTest
{
    [Fact]
    public void RenamingTheOrganisationUpdatesTheTitle() => OnUiThread(() =>
    {
        Activated();
        SignedIn();
        var main = Show(new MainForm());
        WaitFor(() => All(main).OfType<TabControl>().Single().SelectedTab.Text == "Settings");

        Type(main, "Organisation name", "  ");
        Assert.Equal("Enter a name.", NextMessage(() => Click(main, "Save name")));
        Type(main, "Organisation name", " Acme Two ");
        Assert.Equal("Organisation name saved.", NextMessage(() => Click(main, "Save name")));

        Assert.Equal("DirectPay - Acme Two", main.Text);
        Assert.Equal("From \"Acme\" to \"Acme Two\"", AuditLog.ReadAll().Single(e => e.Action == "Organisation renamed").Details);
    });

    [Fact]
    public void ChangesOwnPasswordAfterCheckingTheCurrentOne() => OnUiThread(() =>
    {
        var user = SignedIn("bob", UserRole.User);
        var tab = Host(new SettingsTab());
        string Change(string current, string password, string confirm)
        {
            Type(tab, "Current password", current);
            Type(tab, "New password", password);
            Type(tab, "Confirm password", confirm);
            return NextMessage(() => Click(tab, "Change password"));
        }

        Assert.Equal("Your current password is incorrect.", Change("wrong-one", "new-password", "new-password"));
        Assert.Equal("Use a password of at least 8 characters.", Change("password1", "short", "short"));
        Assert.Equal("The passwords don't match.", Change("password1", "new-password", "new-passw0rd"));
        Assert.Equal("Password changed.", Change("password1", "new-password", "new-password"));

        Assert.True(UserStore.CheckPassword(user, "new-password"));
        Assert.Equal("", Field<TextBox>(tab, "Current password").Text);
        Assert.Equal(("bob", "Password changed", "Own password"), AuditLog.ReadAll().Select(e => (e.User, e.Action, e.Details)).Single());
    });
}
