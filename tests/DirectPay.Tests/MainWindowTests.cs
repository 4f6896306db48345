/*
 * Tests for the main window that check which tabs each role sees, the owner's notice banner, the
 * status strip, and the two ways the window signs the user out. Each test runs inside OnUiThread
 * and sets the starting state before it shows a MainForm: activation, the signed-in user, the sync
 * state and any console response. The sign-out cases wait until the form is disposed or hidden,
 * then check SignOutRequested and the messages that were shown.
 */
using DirectPay.Forms;
using DirectPay.Services;
using Xunit;

namespace DirectPay.Tests;

public class MainWindowTests : AppTest
{
    /// <summary>
    /// Returns the tab captions in display order from the form's single TabControl, so the
    /// assertions check both the set of tabs and their order.
    /// </summary>
    private static string[] Tabs(Form main) => All(main).OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Text).ToArray();

    [Fact]
    public void ShowsTabsByRoleAndTheOwnersNotice() => OnUiThread(() =>
    {
        Activated();
        SyncService.State.Notice = "Maintenance tonight.";
        SignedIn("alice");
        var admin = Show(new MainForm());
        var tabs = All(admin).OfType<TabControl>().Single();
        // The test waits until the admin window has selected the Settings tab before it reads tabs
        // or labels.
        WaitFor(() => tabs.SelectedTab.Text == "Settings");
        // The admin role gets four tabs including Audit Log, and the User role below gets three
        // without it.
        Assert.Equal(["Generate Payment", "History", "Audit Log", "Settings"], Tabs(admin));
        Assert.Contains(All(admin).OfType<Label>(), l => l.Visible && l.Text == $"Message from {Vendor.Name}: Maintenance tonight.");
        admin.Close();

        Session.Start(UserStore.AddUser("bob", UserRole.User, "password1"));
        var user = Show(new MainForm());
        Assert.Equal(["Generate Payment", "History", "Settings"], Tabs(user));
        Assert.Equal("Signed in as bob (User)", All(user).OfType<StatusStrip>().Single().Items[0].Text);
    });

    [Fact]
    public void ANotActivatedCopyClosesItAndAsksForAKey() => OnUiThread(() =>
    {
        SignedIn();
        var main = Show(new MainForm());
        // Activated() is not called here, so the window closes or hides itself on its own.
        WaitFor(() => main.IsDisposed || !main.Visible);

        Assert.True(main.SignOutRequested);
        Assert.True(SyncService.NeedsLicenceKey);
        // The key request is signalled through NeedsLicenceKey instead of a message box.
        Assert.Empty(Messages);
    });

    [Fact]
    public void AUserDisabledByTheOwnerIsSignedOut() => OnUiThread(() =>
    {
        var alice = SignedIn("alice");
        Activated();
        // The $$ raw string keeps the JSON braces literal while {{alice.Id}} inserts the user's
        // id, so the one DisableUser command targets the signed-in user.
        using var console = new ConsoleResponder(_ => $$"""{"status":"Active","commands":[{"id":1,"type":"DisableUser","userId":"{{alice.Id}}"}]}""");

        var main = Show(new MainForm());
        WaitFor(() => main.IsDisposed || !main.Visible);

        Assert.True(main.SignOutRequested);
        Assert.Equal($"Your account has been disabled by {Vendor.Name}. You'll be signed out.", Messages.Single());
    });
}
