using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DirectPay.Services;

/// <summary>
/// An append-only trail of what was done, and by whom.
/// Each entry carries a SHA-256 of itself and the one before it: edit, remove or reorder
/// any line and every hash from that point on stops matching what the next entry holds.
/// </summary>
internal sealed class AuditEntry
{
    /// <summary>UTC ISO-8601.</summary>
    public string Time { get; set; } = "";
    public string User { get; set; } = "";
    public string Action { get; set; } = "";
    public string Details { get; set; } = "";

    public string PrevHash { get; set; } = "";
    public string Hash { get; set; } = "";

    [JsonIgnore]
    public DateTime LocalTime => DateTime.TryParse(Time, CultureInfo.InvariantCulture,
        DateTimeStyles.RoundtripKind, out var d) ? d.ToLocalTime() : DateTime.MinValue;
}

internal static class AuditLog
{
    private static readonly object Gate = new();
    private static string? _lastHash;

    public static void Write(string action, string details = "")
        => Write(Session.Username, action, details);

    public static void Write(string user, string action, string details)
    {
        lock (Gate)
        {
            // Read from the file once per run and then kept in memory; a file written by another
            // process after that is not seen.
            _lastHash ??= ReadAll().LastOrDefault()?.Hash ?? "";

            var e = new AuditEntry
            {
                Time = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                User = user, Action = action, Details = details, PrevHash = _lastHash,
            };
            // The hash is computed before Hash is set, and ComputeHash does not include Hash, so
            // the value is stable.
            e.Hash = ComputeHash(e);

            // One JSON object per line; ReadAll relies on this, so serialised fields must not
            // contain raw line breaks.
            File.AppendAllText(AppPaths.AuditFile, JsonSerializer.Serialize(e) + Environment.NewLine);
            // Updated only after the append succeeds, so a failed write leaves the chain pointing
            // at the last entry on disk.
            _lastHash = e.Hash;
        }
    }

    public static List<AuditEntry> ReadAll()
    {
        var list = new List<AuditEntry>();
        if (!File.Exists(AppPaths.AuditFile)) return list;
        foreach (var line in File.ReadLines(AppPaths.AuditFile))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Unreadable lines are kept as placeholders rather than dropped, so Verify still
            // reports them as broken links.
            try { list.Add(JsonSerializer.Deserialize<AuditEntry>(line) ?? new AuditEntry { Action = "(unreadable entry)" }); }
            catch (JsonException) { list.Add(new AuditEntry { Action = "(unreadable entry)", Details = line }); }
        }
        return list;
    }

    /// <summary>Null if the trail is intact, otherwise a sentence to show the user.</summary>
    public static string? Verify()
    {
        // The first entry must carry an empty PrevHash, matching what Write uses for an empty
        // file.
        var prev = "";
        var n = 0;
        foreach (var e in ReadAll())
        {
            n++;
            if (e.PrevHash != prev || e.Hash != ComputeHash(e))
                return $"Entry {n} ({e.LocalTime:dd MMM yyyy HH:mm:ss}, \"{e.Action}\") was changed, or an entry before it was removed.";
            prev = e.Hash;
        }
        return null;
    }

    private static string ComputeHash(AuditEntry e)
    {
        // The unit separator keeps fields apart, so "ab"+"c" and "a"+"bc" hash differently.
        var s = string.Join('\u001f', e.PrevHash, e.Time, e.User, e.Action, e.Details);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    }
}
