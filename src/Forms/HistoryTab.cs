/*
 * Shows the payment requests from the history store as a searchable list and keeps their statuses
 * current by asking PaymentStatusService to refresh them. The loaded items sit in one list that
 * Fill filters and draws; each reload or refresh replaces that list from the store and redraws. A
 * refresh runs when the user clicks Check payments, or silently from Reload at most every two
 * minutes. It raises PaymentsUpdated when anything changed. Rows can also be copied, opened or
 * exported to CSV.
 */
using DirectPay.Services;

namespace DirectPay.Forms;

sealed class HistoryTab : UserControl
{
    public event EventHandler? PaymentsUpdated;

    readonly TextBox _search = new()
    {
        PlaceholderText = "Search by reference, description, user, amount or code",
        Width = 420,
    };

    readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false,
    };

    readonly Label _count = new() { AutoSize = true, Margin = new Padding(12, 9, 3, 3) };
    readonly Button _checkButton;

    /// <summary>
    /// Always the full stored list; the search filter only affects what Fill displays.
    /// </summary>
    List<HistoryItem> _items = [];
    /// <summary>
    /// Created lazily on the first check and kept until ResetClient clears it.
    /// </summary>
    FireClient? _client;
    /// <summary>
    /// Stops a manual and an automatic check from running at the same time.
    /// </summary>
    bool _checking;
    DateTime _lastAutoCheck = DateTime.MinValue;

    public HistoryTab()
    {
        _list.Columns.Add("Created", 135);
        _list.Columns.Add("Created by", 95);
        _list.Columns.Add("Amount", 100, HorizontalAlignment.Right);
        _list.Columns.Add("Status", 100);
        _list.Columns.Add("Paid", 90, HorizontalAlignment.Right);
        _list.Columns.Add("Your reference", 140);
        _list.Columns.Add("Payer description", 130);
        _list.Columns.Add("Link", 220);
        _list.DoubleClick += (_, _) => CopySelected();
        _search.TextChanged += (_, _) => Fill();

        _checkButton = Ui.Button("Check payments", async (_, _) => await CheckPaymentsAsync(showErrors: true), 140);

        var bar = Ui.Flow(
            _search,
            _checkButton,
            Ui.Button("Copy link", (_, _) => CopySelected(), 100),
            Ui.Button("Open link", (_, _) => { var h = Selected(); if (h != null) GeneratePaymentTab.OpenLink(h.Link); }, 100),
            Ui.Button("Export CSV", OnExport, 110),
            _count);
        bar.Dock = DockStyle.Top;
        bar.Padding = new Padding(0, 0, 0, 6);

        var hint = Ui.Hint("Payment requests created in this app. Status comes from your Fire account: " +
                           "Not opened → Opened → Authorised (bank approved, money on its way) → Paid.");
        hint.Dock = DockStyle.Top;

        Controls.Add(_list);
        Controls.Add(bar);
        Controls.Add(hint);
        Reload();
    }

    public void Reload()
    {
        _items = HistoryStore.Load();
        Fill();

        // Check on the side for anything that changed while the app was closed.
        if (DateTime.Now - _lastAutoCheck > TimeSpan.FromMinutes(2))
        {
            _lastAutoCheck = DateTime.Now;
            _ = CheckPaymentsAsync(showErrors: false);
        }
    }

    /// <summary>
    /// The next check builds a fresh client from the settings loaded at that time.
    /// </summary>
    public void ResetClient() => _client = null;

    /// <summary>
    /// When showErrors is false, as for the automatic check, missing credentials and network
    /// failures are ignored silently.
    /// </summary>
    async Task CheckPaymentsAsync(bool showErrors)
    {
        if (_checking) return;

        var settings = SettingsStore.Load();
        if (!settings.IsComplete)
        {
            if (showErrors) Ui.Error(FindForm(), "The Fire API credentials haven't been set up yet.");
            return;
        }
        _client ??= new FireClient(settings);

        _checking = true;
        _checkButton.Enabled = false;
        _checkButton.Text = "Checking...";
        try
        {
            var updated = await PaymentStatusService.RefreshAsync(_client);
            // The list is reread from the store after the refresh rather than patched in place.
            _items = HistoryStore.Load();
            Fill();

            if (updated > 0) PaymentsUpdated?.Invoke(this, EventArgs.Empty);
            else if (showErrors) Ui.Info(FindForm(), "Checked with Fire. No changes.");
        }
        catch (Exception ex) when (ex is FireApiException or HttpRequestException or TaskCanceledException)
        {
            if (showErrors)
                Ui.Error(FindForm(), GeneratePaymentTab.FriendlyMessage(ex) +
                                     "\n\nChecking needs the Fire API permission to get payment request details.");
        }
        finally
        {
            _checking = false;
            // The tab may have been disposed while awaiting, so the button is touched only if it
            // still exists.
            if (!IsDisposed)
            {
                _checkButton.Enabled = true;
                _checkButton.Text = "Check payments";
            }
        }
    }

    /// <summary>
    /// Filters case-insensitively on reference, description, creator, code, status and amount. The
    /// amount is matched as its N2 text in the current culture, e.g. 1,234.50 where a comma groups
    /// thousands. Searching 1234 then does not find it, but 1,234 does.
    /// </summary>
    void Fill()
    {
        var query = _search.Text.Trim();
        var rows = query.Length == 0
            ? _items
            : _items.Where(h =>
                    h.MyRef.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    h.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    h.CreatedBy.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    h.Code.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    h.Status.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    h.Amount.ToString("N2").Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var h in rows)
        {
            var item = new ListViewItem(h.CreatedAt.ToString("dd MMM yyyy HH:mm")) { Tag = h };
            item.SubItems.Add(h.CreatedBy);
            item.SubItems.Add($"{h.Amount:N2} {h.Currency}");
            item.SubItems.Add(h.Status.Length == 0 ? "-" : h.Status);
            item.SubItems.Add(h.PaidAmount > 0 ? $"{h.PaidAmount:N2}" : "");
            item.SubItems.Add(h.MyRef);
            item.SubItems.Add(h.Description);
            item.SubItems.Add(h.Link);
            // Needed for the Status sub-item to keep its own colour; index 3 is the Status column
            // added in the constructor.
            item.UseItemStyleForSubItems = false;
            item.SubItems[3].ForeColor = h.Status switch
            {
                _ when PaymentStatus.IsPaid(h.Status) => Color.ForestGreen,
                "Authorised" => Color.DarkGoldenrod,
                "Closed" => SystemColors.GrayText,
                _ => _list.ForeColor,
            };
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        // Shows visible rows against the total, e.g. 3 of 40.
        _count.Text = $"{rows.Count} of {_items.Count}";
    }

    /// <summary>
    /// Returns null unless exactly one row is selected.
    /// </summary>
    HistoryItem? Selected() =>
        _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as HistoryItem : null;

    void CopySelected()
    {
        var h = Selected();
        if (h == null) return;
        Clipboard.SetText(h.Link);
        Ui.Info(FindForm(), "Payment link copied.");
    }

    /// <summary>
    /// Exports every loaded item, not only the rows the search shows. UTF8Encoding(true) writes a
    /// byte order mark. The audit entry records only the file name and is written only after a
    /// successful save.
    /// </summary>
    void OnExport(object? sender, EventArgs e)
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "CSV file (*.csv)|*.csv",
            FileName = $"payment-requests-{DateTime.Now:yyyy-MM-dd}.csv",
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        var csv = new System.Text.StringBuilder();
        csv.AppendLine(Csv.Row("Created", "Created by", "Amount", "Currency", "Status", "Paid",
            "Your reference", "Payer description", "Code", "Link"));
        foreach (var h in _items)
            csv.AppendLine(Csv.Row(
                h.CreatedAt.ToString("yyyy-MM-dd HH:mm"), h.CreatedBy, h.Amount.ToString("0.00"), h.Currency,
                h.Status, h.PaidAmount.ToString("0.00"), h.MyRef, h.Description, h.Code, h.Link));
        try { File.WriteAllText(dlg.FileName, csv.ToString(), new System.Text.UTF8Encoding(true)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.Error(FindForm(), "The file couldn't be saved.\n\n" + ex.Message);
            return;
        }
        AuditLog.Write("History exported", $"{_items.Count} rows to {Path.GetFileName(dlg.FileName)}");
        Ui.Info(FindForm(), $"Exported {_items.Count} payment requests.");
    }
}
