/*
 * Fills HistoryStore with two payment requests, shows them in a HistoryTab and checks the listed
 * row, search and CSV export, including quoting and the export's audit entry. A theory then checks
 * how PaymentStatus.From turns Fire's counters into the status text.
 */
using DirectPay.Forms;
using DirectPay.Services;
using Xunit;

namespace DirectPay.Tests;

public class HistoryTests : AppTest
{
    private readonly string _csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");

    /// <summary>
    /// A fixed creation time keeps the Created column the same on every run.
    /// </summary>
    private static HistoryItem Item(string code, string myRef, decimal amount) => new()
    {
        CreatedAt = new DateTime(2026, 12, 1, 9, 30, 0), CreatedBy = "alice", Code = code, Link = FireClient.LinkFor(code),
        Amount = amount, Currency = "EUR", MyRef = myRef, Description = "Thanks", Status = PaymentStatus.NotOpened,
    };

    [Fact]
    public void ListsSearchesAndExportsThePaymentRequests() => OnUiThread(() =>
    {
        SignedIn("alice");
        HistoryStore.Add(Item("CODE1", "Rent \"May\"", 1250m));
        HistoryStore.Add(Item("CODE2", "=HYPERLINK(1)", 9.5m));
        var tab = Host(new HistoryTab());
        var list = All(tab).OfType<ListView>().Single();
        Assert.Equal(2, list.Items.Count);

        // "1,250" matches the amount as the list formats it, "1,250.00".
        All(tab).OfType<TextBox>().Single().Text = "1,250";
        Assert.Equal("01 Dec 2026 09:30 | alice | 1,250.00 EUR | Not opened |  | Rent \"May\" | Thanks | https://payments.fire.com/CODE1", Rows(list).Single());
        Assert.Equal("1 of 2", Find<Label>(tab, "1 of 2").Text);

        SaveAs(_csv);
        Assert.Equal("Exported 2 payment requests.", NextMessage(() => Click(tab, "Export CSV")));
        // The request added later comes first; quotes in a value are doubled and "=HYPERLINK(1)"
        // gains a leading apostrophe. Paid is "0.00" here though the list shows it blank.
        Assert.Equal(
            [
                "\"Created\",\"Created by\",\"Amount\",\"Currency\",\"Status\",\"Paid\",\"Your reference\",\"Payer description\",\"Code\",\"Link\"",
                "\"2026-12-01 09:30\",\"alice\",\"9.50\",\"EUR\",\"Not opened\",\"0.00\",\"'=HYPERLINK(1)\",\"Thanks\",\"CODE2\",\"https://payments.fire.com/CODE2\"",
                "\"2026-12-01 09:30\",\"alice\",\"1250.00\",\"EUR\",\"Not opened\",\"0.00\",\"Rent \"\"May\"\"\",\"Thanks\",\"CODE1\",\"https://payments.fire.com/CODE1\"",
            ],
            File.ReadAllLines(_csv));
        Assert.Equal("2 rows to " + Path.GetFileName(_csv), AuditLog.ReadAll().Single(e => e.Action == "History exported").Details);
    });

    /// <summary>
    /// Each row passes amount 1000 with total paid = paid × 1000. Two payments against a maximum of
    /// 5 give "Paid ×2"; one of 1 gives plain "Paid". Status "CLOSED" with nothing authorised gives
    /// "Closed"; an empty status with 2 views gives "Opened"; no views gives "Not opened".
    /// </summary>
    [Theory]
    [InlineData("ACTIVE", 3, 1, 2, 5, "Paid ×2")]
    [InlineData("CLOSED", 3, 1, 1, 1, "Paid")]
    [InlineData("ACTIVE", 3, 1, 0, 1, "Authorised")]
    [InlineData("CLOSED", 3, 0, 0, 1, "Closed")]
    [InlineData("", 2, 0, 0, 1, "Opened")]
    [InlineData("ACTIVE", 0, 0, 0, 1, "Not opened")]
    public void StatusFollowsWhatFireReports(string fireStatus, int viewed, int authorised, int paid, int maxPayments, string expected) =>
        Assert.Equal(expected, PaymentStatus.From(new PaymentRequestInfo(fireStatus, 1000, viewed, authorised, paid, paid * 1000), maxPayments));
}
