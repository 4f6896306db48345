/*
 * Writes entries through AuditLog, shows them in an AuditTab on a host form, and checks listing
 * order, search, the action filter, verification and CSV export. A second test edits one line of
 * the audit file by hand and checks that Verify names the entry. Export goes through the Save
 * dialog, which SaveAs answers with a temporary path.
 */
using DirectPay.Forms;
using DirectPay.Services;
using Xunit;

namespace DirectPay.Tests;

public class AuditLogTests : AppTest
{
    private readonly string _csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");

    [Fact]
    public void ListsNewestFirstSearchesFiltersVerifiesAndExports() => OnUiThread(() =>
    {
        SignedIn();
        AuditLog.Write("Signed in", "Admin");
        AuditLog.Write("User added", "\"bob\" as User");
        AuditLog.Write("Signed out", "=cmd");
        var tab = Host(new AuditTab());
        var list = All(tab).OfType<ListView>().Single();
        // SubItems[2] is the Action column; the entry written last is listed first.
        Assert.Equal(["Signed out", "User added", "Signed in"], list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));

        // "BOB" still matches the details text "bob", so the search ignores case.
        All(tab).OfType<TextBox>().Single().Text = "BOB";
        // The first 23 characters, the time column and its " | " separator, are dropped because
        // the time is when the test ran.
        Assert.Equal("admin | User added | \"bob\" as User", Rows(list).Single().Substring(23));
        All(tab).OfType<TextBox>().Single().Text = "";
        All(tab).OfType<ComboBox>().Single().SelectedItem = "Signed out";
        Assert.Single(list.Items);
        // Find throws unless a label with exactly this text exists, so finding it is the check.
        Assert.Equal("1 of 3", Find<Label>(tab, "1 of 3").Text);

        Assert.Equal("The audit log is intact (3 entries).", NextMessage(() => Click(tab, "Verify")));

        SaveAs(_csv);
        Assert.Equal("Exported 1 entries.", NextMessage(() => Click(tab, "Export CSV")));
        var lines = File.ReadAllLines(_csv);
        Assert.Equal("\"Time\",\"User\",\"Action\",\"Details\"", lines[0]);
        // The details "=cmd" are written with a leading apostrophe.
        Assert.EndsWith("\"admin\",\"Signed out\",\"'=cmd\"", lines[1]);
        // A header and one row: only the entry that passes the filter is exported.
        Assert.Equal(2, lines.Length);
        // The export writes an entry of its own, which is why it is the last one read back.
        Assert.Equal(("Audit log exported", "1 entries to " + Path.GetFileName(_csv)), (AuditLog.ReadAll().Last().Action, AuditLog.ReadAll().Last().Details));
    });

    [Fact]
    public void VerifyFindsAnEditedEntry() => OnUiThread(() =>
    {
        SignedIn();
        AuditLog.Write("Signed in", "Admin");
        AuditLog.Write("Payment request created", "10.00 EUR");
        AuditLog.Write("Signed out", "Signed out");
        var lines = File.ReadAllLines(AppPaths.AuditFile);
        // lines[1] is the second entry, which the message below reports as entry 2.
        lines[1] = lines[1].Replace("10.00 EUR", "1.00 EUR");
        File.WriteAllLines(AppPaths.AuditFile, lines);

        var tab = Host(new AuditTab());
        var message = NextMessage(() => Click(tab, "Verify"));

        Assert.StartsWith("The audit log has been tampered with.\n\nEntry 2 (", message);
        Assert.EndsWith("\"Payment request created\") was changed, or an entry before it was removed.", message);
    });
}
