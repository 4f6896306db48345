/*
 * Starts the app through Program's private Main and answers each dialog Main opens. The answers
 * are queued in advance with OnDialog and are handled in the order they were queued. The tests
 * check which forms appear, in what order, and how sign-out and closing the window are recorded.
 */
using System.Reflection;
using DirectPay.Forms;
using DirectPay.Services;
using Xunit;

namespace DirectPay.Tests;

public class StartTests : AppTest
{
    /// <summary>
    /// Main is non-public, so it is found by reflection and invoked with no arguments.
    /// </summary>
    private static void Main() =>
        typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);

    [Fact]
    public void AsksForALicenceKeyBeforeSignIn() => OnUiThread(() =>
    {
        SignedIn();
        // Ending the session leaves a user in place but no activation, so Main has to ask for a
        // licence key before sign-in.
        Session.End();
        var shown = new List<string>();
        OnDialog(form =>
        {
            shown.Add(form.GetType().Name);
            // Only labels beginning "This copy" are collected, which picks out the reason the
            // licence form gives for blocking the app.
            shown.AddRange(All(form).OfType<Label>().Select(l => l.Text).Where(t => t.StartsWith("This copy")));
            Click(form, "Close app");
        });

        Main();

        Assert.Equal(["LicenceForm", SyncService.BlockingReason()!], shown);
    });

    [Fact]
    public void SignOutReturnsToSignInAndClosingTheWindowEndsTheApp() => OnUiThread(() =>
    {
        SignedIn("alice");
        Session.End();
        // Activating first skips the licence form, so the first dialog Main shows is the sign-in
        // form.
        Activated();
        var shown = new List<string>();
        void SignIn() => OnDialog(form =>
        {
            shown.Add(form.GetType().Name);
            Type(form, "Username", "alice");
            Type(form, "Password", "password1");
            Click(form, "Sign in");
        });
        void InMainWindow(Action<Form> act) => OnDialog(form => { shown.Add(form.GetType().Name); act(form); });

        SignIn();
        InMainWindow(form => All(form).OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == "Sign out").PerformClick());
        SignIn();
        InMainWindow(form => form.Close());
        // Main returns only after the second main window is closed, which shows that closing the
        // window ends the app and does not return to sign-in.
        Main();

        Assert.Equal(["LoginForm", "MainForm", "LoginForm", "MainForm"], shown);
        // Both ways of leaving write a "Signed out" entry; only the details tell a sign-out apart
        // from closing the app.
        Assert.Equal(["Signed out", "Closed the app"], AuditLog.ReadAll().Where(e => e.Action == "Signed out").Select(e => e.Details));
    });
}
