using System.Text.Json;

namespace DirectPay.Services;

/// <summary>One created payment request, newest first in the history file.</summary>
internal sealed class HistoryItem
{
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";
    public string Code { get; set; } = "";
    public string Link { get; set; } = "";
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "";
    public string MyRef { get; set; } = "";
    public string Description { get; set; } = "";
    public int MaxPayments { get; set; } = 1;
    public string Status { get; set; } = "";

    /// <summary>Actual amount paid so far (0 until paid).</summary>
    public decimal PaidAmount { get; set; }

    /// <summary>When this request's status was last checked against Fire, or null if never.</summary>
    public DateTime? StatusCheckedAt { get; set; }

    /// <summary>True once a status change still needs syncing to the owner console.</summary>
    public bool StatusDirty { get; set; }
}

internal static class HistoryStore
{
    private const int MaxItems = 1000;

    public static List<HistoryItem> Load()
    {
        try
        {
            // Reads the whole file on every load; a file whose JSON is null gives an empty list.
            return File.Exists(AppPaths.HistoryFile)
                ? JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(AppPaths.HistoryFile)) ?? []
                : [];
        }
        catch (JsonException)
        {
            // Only JSON errors are caught here; IO errors such as a locked file still reach the
            // caller.
            return []; // a damaged history file starts fresh rather than blocking the app
        }
    }

    public static void Add(HistoryItem item)
    {
        var items = Load();
        // Newest first, so the trim in Save drops the oldest entries.
        items.Insert(0, item);
        Save(items);
    }

    public static void Save(List<HistoryItem> items)
    {
        // Keeps only the first 1000 entries and changes the list the caller passed in.
        if (items.Count > MaxItems)
            items.RemoveRange(MaxItems, items.Count - MaxItems);
        File.WriteAllText(AppPaths.HistoryFile, JsonSerializer.Serialize(items));
    }
}

/// <summary>CSV cell escaping for Excel, with formula-injection defence.</summary>
internal static class Csv
{
    /// <summary>
    /// Each field is wrapped in double quotes, with inner quotes doubled, so commas and line breaks
    /// stay inside one cell.
    /// </summary>
    public static string Row(params string[] fields) =>
        string.Join(",", fields.Select(f =>
        {
            // A leading =, +, - or @ would make Excel evaluate the cell.
            if (f.Length > 0 && "=+-@".Contains(f[0]))
                f = "'" + f;
            return $"\"{f.Replace("\"", "\"\"")}\"";
        }));
}
