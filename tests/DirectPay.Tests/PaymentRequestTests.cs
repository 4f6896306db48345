/*
 * Tests for payment requests against the stub Fire service that UseStubCredentials and StubUrl
 * point at. The first test goes through each validation message in turn, then generates a request
 * and checks the link, QR image, history row, audit entry, copy-to-clipboard and the remembered
 * account. The second test creates requests directly through FireClient and then acts as the payer
 * against the stub's pay endpoint. After each "Check payments" click it waits for the history
 * row's status to move from Not found or Not opened to Opened and then Paid.
 */
using System.Net.Http;
using DirectPay.Forms;
using DirectPay.Services;
using Xunit;

namespace DirectPay.Tests;

public class PaymentRequestTests : AppTest
{
    /// <summary>
    /// Waits until a FireAccount is selected, so callers never read the combo box before its
    /// accounts are in place.
    /// </summary>
    private static ComboBox Accounts(Control tab)
    {
        var accounts = All(tab).OfType<ComboBox>().Single();
        WaitFor(() => accounts.SelectedItem is FireAccount);
        return accounts;
    }

    [Fact]
    public void GeneratesARequestWithLinkQrHistoryAndAudit() => OnUiThread(() =>
    {
        SignedIn();
        UseStubCredentials();
        var tab = Host(new GeneratePaymentTab());
        var accounts = Accounts(tab);
        // Each account shows as name (currency) - ICAN number.
        Assert.Equal(["Main account (EUR) - ICAN 52001", "UK sales (GBP) - ICAN 52002"], accounts.Items.Cast<object>().Select(a => a.ToString()));

        // Index 1 picks the GBP account, which is why GBP and ICAN 52002 appear in the history and
        // audit checks below.
        accounts.SelectedIndex = 1;
        Field<NumericUpDown>(tab, "Amount").Value = 12.34m;
        Type(tab, "Description for payer", "Invoice 1");
        // With a description filled in but no reference, the reference check is the one that fails
        // first.
        Assert.Equal("Enter your reference.", NextMessage(() => Click(tab, "Generate payment request")));
        Type(tab, "Your reference", "INV-1");
        Type(tab, "Description for payer", "Invoice #1");
        // "#" is outside the allowed letters, numbers, spaces and full stops.
        Assert.Equal("The payer description can only contain letters, numbers, spaces and full stops.", NextMessage(() => Click(tab, "Generate payment request")));
        Type(tab, "Description for payer", "Invoice 1");
        Type(tab, "Return URL", "http://example.com/thanks");
        // Plain http is rejected, while https or an empty value are accepted.
        Assert.Equal("The return URL must be a full https:// address, or leave it empty.", NextMessage(() => Click(tab, "Generate payment request")));
        Type(tab, "Return URL", "https://example.com/thanks");
        Click(tab, "Generate payment request");

        // The link field is a panel whose first child is the TextBox that holds the link.
        var link = (TextBox)Field<FlowLayoutPanel>(tab, "Payment link").Controls[0];
        WaitFor(() => link.Text.Length > 0);
        var item = HistoryStore.Load().Single();
        Assert.Equal(FireClient.LinkFor(item.Code), link.Text);
        Assert.NotNull(Field<PictureBox>(tab, "QR code").Image);
        // The history row keeps the typed amount, the selected account's currency and the
        // reference, and it starts as "Not opened".
        Assert.Equal((12.34m, "GBP", "INV-1", "Not opened"), (item.Amount, item.Currency, item.MyRef, item.Status));
        // Worked example: 12.34 to the GBP account with ref INV-1 gives "12.34 GBP into ICAN
        // 52002, ref "INV-1", code …".
        Assert.Equal($"12.34 GBP into ICAN 52002, ref \"INV-1\", code {item.Code}", AuditLog.ReadAll().Single(e => e.Action == "Payment request created").Details);

        Assert.Equal("Payment link copied. Paste it into an email, WhatsApp or SMS to your customer.", NextMessage(() => Click(tab, "Copy")));
        Assert.Equal(link.Text, Clipboard.GetText());
        // A new tab preselects the account used last, here the GBP one.
        Assert.Equal("UK sales (GBP) - ICAN 52002", Accounts(Host(new GeneratePaymentTab())).SelectedItem.ToString());
    });

    [Fact]
    public void CheckPaymentsFollowsThePayer() => OnUiThread(() =>
    {
        SignedIn();
        UseStubCredentials();
        var fire = new FireClient(SettingsStore.Load());
        // Running the async call on the thread pool and blocking on Result keeps its continuations
        // off the UI thread, which is blocked meanwhile.
        var code = Task.Run(() => fire.CreatePaymentRequestAsync(new NewPaymentRequest
        {
            IcanTo = 52001, Currency = "EUR", Amount = 2500, MyRef = "R1", Description = "Desk", MaxNumberPayments = 1,
        })).Result;
        // NOSUCHCODE is unknown to the stub and is added first. The list then shows the real code
        // in row 0 and NOSUCHCODE in row 1.
        foreach (var c in new[] { "NOSUCHCODE", code })
            HistoryStore.Add(new HistoryItem { CreatedAt = DateTime.Now, Code = c, Link = FireClient.LinkFor(c), Currency = "EUR", MyRef = "R1", Amount = 25m, Status = "Not opened" });
        using var payer = new HttpClient();
        var tab = Host(new HistoryTab());
        var list = All(tab).OfType<ListView>().Single();
        // Column 3 of a row holds its status text.
        string Status(int row) => list.Items[row].SubItems[3].Text;
        WaitFor(() => Status(1) == "Not found");

        // A GET on the stub's pay page stands for the payer opening the link, and the next check
        // reports "Opened".
        payer.GetAsync(StubUrl + "pay/" + code).Wait();
        Click(tab, "Check payments");
        WaitFor(() => Status(0) == "Opened");

        // A POST to the same page stands for the payment, and the next check reports "Paid" and
        // fills column 4.
        payer.PostAsync(StubUrl + "pay/" + code, null).Wait();
        Click(tab, "Check payments");
        WaitFor(() => Status(0) == "Paid");

        Assert.Equal("25.00", list.Items[0].SubItems[4].Text);
        Assert.Equal($"25.00 EUR for ref \"R1\", code {code}", AuditLog.ReadAll().Single(e => e.Action == "Payment received").Details);
        // A third check with nothing new on the stub reports that there were no changes.
        Assert.Equal("Checked with Fire. No changes.", NextMessage(() => Click(tab, "Check payments")));
    });
}
