/*
 * Drives the two screens that send a licence key to the console, first-run setup in LoginForm and
 * the LicenceForm dialog, on AppTest's UI thread, reading each message box they show. Both runs
 * end at the stub console's fixed refusal, and the tests then check that nothing was set up or
 * activated and that the form is still usable.
 */
using DirectPay.Forms;
using DirectPay.Services;
using DirectPay.Stubs;
using Xunit;

namespace DirectPay.Tests;

public class ActivationTests : AppTest
{
    [Fact]
    public void FirstRunSetupChecksEachFieldThenShowsTheConsolesRefusal() => OnUiThread(() =>
    {
        // AppTest's constructor points the console at a port with nothing behind it, so the stub
        // must be chosen here for the last submit to reach it and get LicenceConsole.Refusal back.
        UseLicenceConsole(StubUrl);
        var login = Show(new LoginForm());
        // Each submit must show exactly one message box; NextMessage waits for it and returns its
        // text.
        string Submit() => NextMessage(() => Click(login, "Create organisation"));

        Assert.StartsWith("Enter the licence key you received from ", Submit());
        Type(login, "Licence key", "ABC-12345-67890");
        Assert.Equal("Enter your organisation's name.", Submit());
        Type(login, "Organisation name", "Acme");
        Assert.Equal("Enter a username for the Admin.", Submit());
        Type(login, "Admin username", "alice");
        Type(login, "Password", "password1");
        Type(login, "Confirm password", "password2");
        Assert.Equal("The passwords don't match.", Submit());
        Type(login, "Confirm password", "password1");
        Assert.StartsWith("Please confirm that your organisation has its own Fire business account.", Submit());
        All(login).OfType<CheckBox>().Single().Checked = true;
        Assert.Equal(LicenceConsole.Refusal, Submit());

        Assert.False(UserStore.IsSetUp);
        Assert.False(SyncService.State.IsActivated);
        Assert.True(Find<Button>(login, "Create organisation").Enabled);
    });

    [Fact]
    public void LicenceKeyEntryShowsTheConsolesRefusal() => OnUiThread(() =>
    {
        SignedIn();
        var form = Show(new LicenceForm("Enter your licence key."));
        Assert.Equal("Enter the licence key.", NextMessage(() => Click(form, "Activate")));
        Type(form, "Licence key", "abc-12345-67890");
        // The console URL is still the empty loopback port from AppTest's constructor at this
        // point, so this click can only fail to connect.
        Assert.StartsWith("Couldn't reach the ", NextMessage(() => Click(form, "Activate")));

        UseLicenceConsole(StubUrl);
        Assert.Equal(LicenceConsole.Refusal, NextMessage(() => Click(form, "Activate")));
        // DialogResult stays None, so the dialog is still open after the refusal.
        Assert.Equal(DialogResult.None, form.DialogResult);
        Assert.False(SyncService.State.IsActivated);
    });
}
