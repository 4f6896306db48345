/*
 * Lists audit log entries, filters them by free text and by action, checks the log with
 * AuditLog.Verify and saves the filtered rows as CSV. Reload reads every entry into _entries and
 * rebuilds the action choices. Fill redraws the list from Filtered, which applies both filters
 * over _entries. Changing a filter calls only Fill, while Refresh and a successful export call
 * Reload.
 */
namespace DirectPay.Forms;

using System.Text;
using DirectPay.Services;

/// <summary>Searchable, filterable, export-as-CSV view of the audit log for the Admin portal.</summary>
internal sealed class AuditTab : UserControl
{
    private readonly TextBox _search = new() { PlaceholderText = "Search by user, action or details", Width = 340 };
    private readonly ComboBox _actionFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly ListView _list = new() { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false };
    private readonly Label _count = new() { AutoSize = true, Margin = new Padding(12, 9, 3, 3) };
    /// <summary>
    /// Entries from the last Reload in reversed read order; filtering never changes this list, so
    /// its count is the total shown in the count label.
    /// </summary>
    private List<AuditEntry> _entries = [];

    public AuditTab()
    {
        _list.Columns.Add("Time", 150);
        _list.Columns.Add("User", 110);
        _list.Columns.Add("Action", 180);
        _list.Columns.Add("Details", 420);

        _search.TextChanged += (_, _) => Fill();
        _actionFilter.SelectedIndexChanged += (_, _) => Fill();

        var toolbar = Ui.Flow(_search, _actionFilter, Ui.Button("Refresh", (_, _) => Reload(), 90), Ui.Button("Verify", OnVerify, 80), Ui.Button("Export CSV", OnExport, 110), _count);
        toolbar.Dock = DockStyle.Top;
        toolbar.Padding = new Padding(0, 0, 0, 6);
        var hint = Ui.Hint("Newest first. Each entry is chained to the one before it, so \"Verify\" can tell if the log file was edited.");
        hint.Dock = DockStyle.Top;
        Controls.Add(_list);
        Controls.Add(toolbar);
        Controls.Add(hint);

        Reload();
    }

    public void Reload()
    {
        _entries = AuditLog.ReadAll();
        // The list is reversed in place, and Filtered and Fill keep this order, which the hint
        // describes as newest first.
        _entries.Reverse();
        // The chosen action is kept before the items are cleared and restored only if that action
        // still occurs in the reloaded entries; otherwise the filter falls back to "All actions".
        var previous = _actionFilter.SelectedItem as string;
        _actionFilter.Items.Clear();
        _actionFilter.Items.Add("All actions");
        // Only distinct action names that occur in the loaded entries are offered, sorted
        // alphabetically.
        foreach (var action in _entries.Select(e => e.Action).Distinct().OrderBy(a => a))
        {
            _actionFilter.Items.Add(action);
        }

        _actionFilter.SelectedItem = previous != null && _actionFilter.Items.Contains(previous) ? previous : "All actions";
        Fill();
    }

    private IEnumerable<AuditEntry> Filtered()
    {
        var q = _search.Text.Trim();
        // Index 0 is the "All actions" item, so selecting it, or having no selection (-1), means
        // there is no action filter.
        var action = _actionFilter.SelectedIndex > 0 ? _actionFilter.SelectedItem as string : null;
        // This query is deferred, so callers materialise it with ToList. Both conditions must
        // hold. An empty trimmed search matches every entry; otherwise a case-insensitive
        // substring hit in user, action or details is enough, so "sign" matches "Sign-in failed".
        return _entries.Where(e =>
            (action == null || e.Action == action) &&
            (q.Length == 0 || e.User.Contains(q, StringComparison.OrdinalIgnoreCase) || e.Action.Contains(q, StringComparison.OrdinalIgnoreCase) || e.Details.Contains(q, StringComparison.OrdinalIgnoreCase))
        );
    }

    private void Fill()
    {
        var rows = Filtered().ToList();
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var e in rows)
        {
            var item = new ListViewItem(e.LocalTime.ToString("dd MMM yyyy HH:mm:ss"));
            item.SubItems.Add(e.User);
            item.SubItems.Add(e.Action);
            item.SubItems.Add(e.Details);
            // Failed or blocked sign-ins and failed payment requests are drawn in dark red.
            if (e.Action is "Sign-in failed" or "Sign-in blocked" or "Payment request failed")
            {
                item.ForeColor = Color.DarkRed;
            }

            _list.Items.Add(item);
        }

        _list.EndUpdate();
        // For example "3 of 40" means 3 rows match the filters out of 40 loaded entries.
        _count.Text = $"{rows.Count} of {_entries.Count}";
    }

    private void OnVerify(object? sender, EventArgs e)
    {
        var problem = AuditLog.Verify();
        if (problem == null)
        {
            // The entry count comes from the last Reload, not from the verification.
            Ui.Info(FindForm(), $"The audit log is intact ({_entries.Count} entries).");
        }
        else
        {
            Ui.Error(FindForm(), "The audit log has been tampered with.\n\n" + problem);
        }
    }

    private void OnExport(object? sender, EventArgs e)
    {
        using var dialog = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv", FileName = $"audit-log-{DateTime.Now:yyyy-MM-dd}.csv" };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }

        // Only the rows that match the current search and action filter are exported, in list
        // order.
        var rows = Filtered().ToList();
        var csv = new StringBuilder();
        csv.AppendLine(Csv.Row("Time", "User", "Action", "Details"));
        foreach (var r in rows)
        {
            // The time uses a year-first format here, unlike the day-first format shown in the
            // list.
            csv.AppendLine(Csv.Row(r.LocalTime.ToString("yyyy-MM-dd HH:mm:ss"), r.User, r.Action, r.Details));
        }

        try
        {
            // The UTF-8 encoder writes a byte order mark, which spreadsheet programs use to
            // recognise the file as UTF-8.
            File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.Error(FindForm(), "The file couldn't be saved.\n\n" + ex.Message);
            return;
        }
        // This runs only after a successful write. The export is itself audited, and Reload then
        // shows that new entry.
        AuditLog.Write("Audit log exported", $"{rows.Count} entries to {Path.GetFileName(dialog.FileName)}");
        Ui.Info(FindForm(), $"Exported {rows.Count} entries.");
        Reload();
    }
}
