/*
 * Tests for the settings area: renaming the organisation, changing one's own password, testing and
 * saving Fire credentials, manual licence sync, and the About box. Each test types into labelled
 * fields and clicks buttons by caption. It captures the next message shown and then checks the
 * saved stores, the window text and the audit log. The audit checks also confirm what is left out
 * of entries: failed password attempts and the secret credential values.
 */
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
        // The rename is done through the Settings tab of the full main window, so the title change
        // can be seen on the form.
        WaitFor(() => All(main).OfType<TabControl>().Single().SelectedTab.Text == "Settings");

        // A name made only of spaces counts as empty.
        Type(main, "Organisation name", "  ");
        Assert.Equal("Enter a name.", NextMessage(() => Click(main, "Save name")));
        // Surrounding spaces are trimmed, as both the title and the audit entry show "Acme Two".
        Type(main, "Organisation name", " Acme Two ");
        Assert.Equal("Organisation name saved.", NextMessage(() => Click(main, "Save name")));

        Assert.Equal("DirectPay - Acme Two", main.Text);
        // The audit entry records the old and the new name.
        Assert.Equal("From \"Acme\" to \"Acme Two\"", AuditLog.ReadAll().Single(e => e.Action == "Organisation renamed").Details);
    });

    [Fact]
    public void ChangesOwnPasswordAfterCheckingTheCurrentOne() => OnUiThread(() =>
    {
        var user = SignedIn("bob", UserRole.User);
        var tab = Host(new SettingsTab());
        // Fills the three password fields, clicks the button and returns the message shown, so
        // each call is one attempt.
        string Change(string current, string password, string confirm)
        {
            Type(tab, "Current password", current);
            Type(tab, "New password", password);
            Type(tab, "Confirm password", confirm);
            return NextMessage(() => Click(tab, "Change password"));
        }

        // The checks run in this order: current password first, then a length of at least 8
        // ("short" has 5 characters), then the two new passwords must match.
        Assert.Equal("Your current password is incorrect.", Change("wrong-one", "new-password", "new-password"));
        Assert.Equal("Use a password of at least 8 characters.", Change("password1", "short", "short"));
        Assert.Equal("The passwords don't match.", Change("password1", "new-password", "new-passw0rd"));
        Assert.Equal("Password changed.", Change("password1", "new-password", "new-password"));

        Assert.True(UserStore.CheckPassword(user, "new-password"));
        // A successful change clears the password fields.
        Assert.Equal("", Field<TextBox>(tab, "Current password").Text);
        // Single() proves that the three rejected attempts wrote no audit entries.
        Assert.Equal(("bob", "Password changed", "Own password"), AuditLog.ReadAll().Select(e => (e.User, e.Action, e.Details)).Single());
    });

    [Fact]
    public void TestsAndSavesTheFireCredentials() => OnUiThread(() =>
    {
        SignedIn();
        var tab = Host(new SettingsTab());
        Type(tab, "Client ID", StubCredentials.ClientId);
        Type(tab, "Client Key", "not-the-key");
        Type(tab, "Refresh Token", StubCredentials.RefreshToken);
        Type(tab, "API base URL", "http://example.com");
        // The URL's scheme is checked before any connection is tried.
        Assert.Equal("The API base URL must be a full https:// address.", NextMessage(() => Click(tab, "Test connection")));

        Type(tab, "API base URL", StubUrl);
        // With the wrong key, the failure message includes the stub's error text and code.
        Assert.StartsWith("Could not sign in to Fire.", NextMessage(() => Click(tab, "Test connection")));
        Assert.Contains("The hash does not match the client key. (code 50002)", Messages.Last());
        Type(tab, "Client Key", StubCredentials.ClientKey);
        // A successful test lists each account as a bullet and only reminds the user to save, so
        // nothing is stored yet.
        Assert.Equal("Connected to Fire.\n\n  • Main account (EUR) - ICAN 52001\n  • UK sales (GBP) - ICAN 52002\n\nRemember to click Save.",
            NextMessage(() => Click(tab, "Test connection")));

        Assert.Equal("Credentials saved.", NextMessage(() => Click(tab, "Save")));
        // Saving the same values again reports no changes.
        Assert.Equal("No changes to save.", NextMessage(() => Click(tab, "Save")));
        Assert.Equal(StubCredentials.ClientKey, SettingsStore.Load().ClientKey);
        // The audit entry names the changed fields and shows only the URL's value.
        Assert.Equal($"Client ID, Client Key, Refresh Token, API base URL ({StubUrl})", AuditLog.ReadAll().Single(e => e.Action == "API credentials changed").Details);
        // Neither the client key nor the refresh token appears in any audit entry.
        Assert.DoesNotContain(AuditLog.ReadAll(), e => e.Details.Contains(StubCredentials.ClientKey) || e.Details.Contains(StubCredentials.RefreshToken));

        // Secret fields are masked until "Show secrets" is checked.
        Assert.True(Field<TextBox>(tab, "Client Key").UseSystemPasswordChar);
        All(tab).OfType<CheckBox>().Single(c => c.Text == "Show secrets").Checked = true;
        Assert.False(Field<TextBox>(tab, "Client Key").UseSystemPasswordChar);
    });

    [Fact]
    public void SyncNowUpdatesTheLicenceStatusLine() => OnUiThread(() =>
    {
        SignedIn();
        Activated();
        // Resetting the status to Unknown means the status line can only show Active after a sync.
        SyncService.State.Status = LicenceStatus.Unknown;
        // The responder gets the round number, so "Round 0" marks the sync on opening and "Round
        // 1" marks the one from "Sync now".
        using var console = new ConsoleResponder(round => $$"""{"status":"Active","notice":"Round {{round}}"}""");
        var main = Show(new MainForm());
        bool Notice(string text) => All(main).OfType<Label>().Any(l => l.Visible && l.Text.EndsWith(": " + text));
        WaitFor(() => Notice("Round 0"));

        Click(main, "Sync now");
        WaitFor(() => Notice("Round 1"));

        var status = Field<Label>(main, "Status").Text;
        // The status line starts with the licence and its status, then the date of the last sync,
        // and ends with the PC ID.
        Assert.StartsWith("Licence ...00001  ·  Active\nLast sync: " + DateTime.Now.ToString("dd MMM yyyy"), status);
        Assert.EndsWith("PC ID: " + SyncService.State.InstallationId, status);
    });

    [Fact]
    public void AboutShowsTheVersionTheVendorsStatementsAndLinks() => OnUiThread(() =>
    {
        SignedIn("bob", UserRole.User);
        var tab = Host(new SettingsTab());
        var about = All(tab).OfType<GroupBox>().Single(g => g.Text == "About");
        var labels = All(about).Select(c => c.Text).ToArray();

        Assert.Equal($"DirectPay  v{Vendor.AppVersion}\n© {DateTime.Now.Year} {Vendor.Name}", labels[1]);
        Assert.Equal([Vendor.ProviderRoleStatement, Vendor.RegulatedProviderStatement], labels.Skip(2).Take(2));
        // The three links appear in this order.
        Assert.Equal(["Terms of use", $"{Vendor.Name} website", "Fire (fire.com)"], All(about).OfType<LinkLabel>().Select(l => l.Text));
    });
}
