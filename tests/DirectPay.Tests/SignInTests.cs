/*
 * Drives the sign-in form through the AppTest helpers, which type into fields by their label,
 * click buttons by their text and capture message boxes and dialogs. The tests cover name
 * matching, the five-attempt limit, disabled accounts, forced password replacement and loading an
 * older single-user file. Each checks what the form returns and what was written to the audit log.
 */
using System.Text.Json;
using DirectPay.Forms;
using DirectPay.Services;
using Xunit;

namespace DirectPay.Tests;

public class SignInTests : AppTest
{
    [Fact]
    public void SignsInWithATrimmedCaseInsensitiveName() => OnUiThread(() =>
    {
        // The form's title is expected to carry the name given to CreateOrganisation.
        UserStore.CreateOrganisation("Acme", "Alice", "password1");
        var login = Show(new LoginForm());
        Assert.Equal("DirectPay - Acme", login.Text);

        // The padding and upper case show that the lookup trims the typed name and ignores case,
        // while SignedInUser and the audit entry keep the stored spelling "Alice".
        Type(login, "Username", "  ALICE ");
        Type(login, "Password", "password1");
        Click(login, "Sign in");

        Assert.Equal(DialogResult.OK, login.DialogResult);
        Assert.Equal("Alice", login.SignedInUser!.Username);
        Assert.Equal(("Alice", "Signed in", "Admin"), AuditLog.ReadAll().Select(e => (e.User, e.Action, e.Details)).Last());
    });

    [Fact]
    public void FiveFailedAttemptsCloseTheForm() => OnUiThread(() =>
    {
        UserStore.CreateOrganisation("Acme", "Alice", "password1");
        var login = Show(new LoginForm());

        // The first attempt uses an unknown name and the rest use a real name with a wrong
        // password, so both kinds of failure count towards the same limit.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            Type(login, "Username", attempt == 1 ? "nobody" : "alice");
            Type(login, "Password", "wrong-password");
            Click(login, "Sign in");
            // Each failure shows exactly one message, so waiting for the count to reach the
            // attempt number keeps the check below in step with the form.
            WaitFor(() => Messages.Count == attempt);
            Assert.Equal(attempt < 5 ? DialogResult.None : DialogResult.Cancel, login.DialogResult);
        }

        // The first message reports 4 left, which means five attempts are allowed; the fifth shows
        // the closing message and sets Cancel instead.
        Assert.Equal("Incorrect username or password. 4 attempt(s) left.", Messages[0]);
        Assert.Equal("Too many failed attempts. The app will close.", Messages[4]);
        // The failure audit records the name as typed together with the attempt number.
        Assert.Equal("Username \"nobody\", attempt 1", AuditLog.ReadAll().First(e => e.Action == "Sign-in failed").Details);
    });

    [Fact]
    public void ADisabledAccountIsToldSo() => OnUiThread(() =>
    {
        SignedIn("alice");
        // Users added through AddUser start flagged to change their password, which the Users
        // tests show in the list.
        var bob = UserStore.AddUser("bob", UserRole.User, "password2");
        UserStore.SetDisabled(bob, true);
        var login = Show(new LoginForm());

        Type(login, "Username", "bob");
        Type(login, "Password", "password2");
        // NextMessage returns the message box raised while the click runs; the form stays open and
        // no user is set.
        Assert.Equal("This account has been disabled. Ask your Admin to re-enable it.", NextMessage(() => Click(login, "Sign in")));

        Assert.Null(login.SignedInUser);
        Assert.Equal("Sign-in blocked", AuditLog.ReadAll().Last().Action);
    });

    [Fact]
    public void ATemporaryPasswordMustBeReplaced() => OnUiThread(() =>
    {
        SignedIn("alice");
        UserStore.AddUser("bob", UserRole.User, "temporary1");
        var login = Show(new LoginForm());
        // The answer is queued before the click, so the password dialog opened during sign-in is
        // filled and saved without any further test step.
        AnswerDialog("Save password", ("New password", "my-own-pass"), ("Confirm password", "my-own-pass"));

        Type(login, "Username", "bob");
        Type(login, "Password", "temporary1");
        Click(login, "Sign in");
        // Sign-in finishes only after the password dialog closes, so the test waits for OK rather
        // than asserting straight after the click.
        WaitFor(() => login.DialogResult == DialogResult.OK);

        Assert.False(login.SignedInUser!.MustChangePassword);
        // The new password now signs bob in, and the flag is cleared.
        Assert.Equal(SignInResult.Success, UserStore.SignIn("bob", "my-own-pass", out _));
        Assert.Contains(AuditLog.ReadAll(), e => e.Action == "Password changed" && e.User == "bob");
    });

    [Fact]
    public void AVersionOneUserFileIsMigrated() => OnUiThread(() =>
    {
        UserStore.CreateOrganisation("Acme", "alice", "password1");
        // Builds the legacy file from the first user record in the current format, with the role
        // text switched from Admin to User.
        using (var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.UsersFile)))
            File.WriteAllText(AppPaths.LegacyUserFile, doc.RootElement.GetProperty("Users")[0].GetRawText().Replace("\"Admin\"", "\"User\""));
        File.Delete(AppPaths.UsersFile);
        // Clearing the cached _data through reflection forces UserStore to reload from disk, where
        // only the legacy file now exists.
        SetStatic(typeof(UserStore), "_data", null);

        var login = Show(new LoginForm());
        Type(login, "Username", "alice");
        Type(login, "Password", "password1");
        Click(login, "Sign in");

        // A migrated file carries no organisation name, so the form falls back to "My
        // Organisation", and the lone user still comes out as an Admin.
        Assert.Equal("Sign in to My Organisation", All(login).OfType<Label>().First().Text);
        Assert.True(login.SignedInUser!.IsAdmin);
        Assert.False(File.Exists(AppPaths.LegacyUserFile));
        Assert.True(File.Exists(AppPaths.UsersFile));
    });
}
