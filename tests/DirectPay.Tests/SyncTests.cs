/*
 * Runs SyncService against a ConsoleResponder, which returns the reply for each request round and
 * records the JSON request bodies. The tests check what each round uploads, how commands and
 * status in the replies are applied, how a long audit log is spread over requests, and how a
 * refusal turns into an invalid licence.
 */
using DirectPay.Services;
using DirectPay.Stubs;
using Xunit;

namespace DirectPay.Tests;

public class SyncTests : AppTest
{
    [Fact]
    public void SendsUsersAuditAndPaymentsAndAppliesTheOwnersCommands()
    {
        SignedIn("alice");
        var bob = UserStore.AddUser("bob", UserRole.User, "password1");
        AuditLog.Write("Signed in", "Admin");
        HistoryStore.Add(new HistoryItem { CreatedAt = DateTime.Now, Code = "C1", Amount = 5m, Currency = "EUR", Status = "Not opened" });
        Activated();
        // Only round 0 carries commands: 7 disables bob and 8 has a type the app does not handle.
        // Later rounds give the same status without commands, which lets the loop stop.
        using var console = new ConsoleResponder(round => round == 0
            ? $$"""{"status":"Suspended","suspendedMessage":"Unpaid invoice","notice":"Hello","commands":[{"id":7,"type":"DisableUser","userId":"{{bob.Id}}","username":"bob"},{"id":8,"type":"Reboot","userId":"{{bob.Id}}"}]}"""
            : """{"status":"Suspended","suspendedMessage":"Unpaid invoice","notice":"Hello"}""");

        Assert.True(SyncService.SyncAsync().GetAwaiter().GetResult());

        // A second request is made so that the command results, and the audit entries created
        // while handling the first reply, are delivered before SyncAsync returns.
        Assert.Equal(2, console.Requests.Count);
        var (first, second) = (console.Requests[0], console.Requests[1]);
        Assert.Equal(["alice", "bob"], first.GetProperty("users").EnumerateArray().Select(u => u.GetProperty("username").GetString()));
        Assert.Equal(["Signed in"], first.GetProperty("audit").EnumerateArray().Select(a => a.GetProperty("action").GetString()));
        Assert.Equal("C1", first.GetProperty("payments")[0].GetProperty("code").GetString());
        // The payment already sent in the first round is not sent again.
        Assert.Equal(0, second.GetProperty("payments").GetArrayLength());
        Assert.Equal(["Licence status changed", "User disabled by technology provider"], second.GetProperty("audit").EnumerateArray().Select(a => a.GetProperty("action").GetString()));
        // Command 8 fails without stopping command 7, and each result echoes its id.
        Assert.Equal(["7 True Disabled bob", "8 False This app version doesn't support \"Reboot\"."],
            second.GetProperty("commandResults").EnumerateArray().Select(r => $"{r.GetProperty("id")} {r.GetProperty("success")} {r.GetProperty("message").GetString()}"));

        Assert.True(bob.Disabled && bob.DisabledByOwner);
        // Once the second request has delivered the results, nothing is left waiting to be sent.
        Assert.Empty(SyncService.State.PendingResults);
        Assert.Equal("Hello", SyncService.State.Notice);
        // The suspended message from the reply is placed inside a fixed text, and BlockingReason
        // returns that text.
        Assert.Equal("This app has been suspended by Contoso Ltd.\n\nUnpaid invoice\n\nPlease contact Contoso Ltd.", SyncService.BlockingReason());
    }

    [Fact]
    public void SendsALongAuditLogInBatches()
    {
        SignedIn();
        for (var i = 0; i < 500; i++) AuditLog.Write("Signed in", $"#{i}");
        Activated();
        using var console = new ConsoleResponder(_ => """{"status":"Active"}""");

        Assert.True(SyncService.SyncAsync().GetAwaiter().GetResult());

        // All 500 entries go in the first request and a second request carries none, after which
        // syncing stops; AuditSentCount records how far the log has been sent.
        Assert.Equal([500, 0], console.Requests.Select(r => r.GetProperty("audit").GetArrayLength()));
        Assert.Equal(500, SyncService.State.AuditSentCount);
    }

    [Fact]
    public void TheConsolesRefusalMarksTheLicenceInvalid()
    {
        SignedIn();
        Activated();
        // The stub address makes the console refuse the request, so SyncAsync returns false and
        // the licence becomes Invalid.
        UseLicenceConsole(StubUrl);

        Assert.False(SyncService.SyncAsync().GetAwaiter().GetResult());

        Assert.Equal(LicenceStatus.Invalid, SyncService.State.Status);
        Assert.Equal(LicenceConsole.Refusal, SyncService.LastError);
        // An Invalid status sets NeedsLicenceKey, so the licence form is asked for again.
        Assert.True(SyncService.NeedsLicenceKey);
        Assert.Equal(("Licence status changed", "Invalid"), AuditLog.ReadAll().Select(e => (e.Action, e.Details)).Last());
    }
}
