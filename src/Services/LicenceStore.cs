using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DirectPay.Services;

/// <summary>
/// Everything the app persists about its licence to <c>licence.dat</c> in the
/// data folder, encrypted by DPAPI.
/// </summary>
internal sealed class LicenceState
{
    public string LicenceKey { get; set; } = "";
    /// <summary>
    /// A new installation ID is generated only when no state is loaded; once saved, it persists
    /// with the file.
    /// </summary>
    public string InstallationId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Any non-empty key counts as activated; this says nothing about the server Status.
    /// </summary>
    public bool IsActivated => LicenceKey.Length > 0;

    /// <summary>Last five characters of the key, e.g. "...Ab3x9".</summary>
    public string KeyHint =>
        LicenceKey.Length < 5 ? "" : "..." + LicenceKey[^5..];

    /// <summary>Active / Suspended / Revoked (on the server) or Unknown before the first activation reply.</summary>
    public string Status { get; set; } = "Unknown";

    /// <summary>The owner's suspension message, as received from the API.</summary>
    public string SuspendedMessage { get; set; } = "";

    /// <summary>The announcement last sent by the owner.</summary>
    public string Notice { get; set; } = "";

    public string MinVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";

    /// <summary>72 until a sync says otherwise.</summary>
    public int OfflineGraceHours { get; set; } = 72;

    public DateTime? LastSuccessfulSyncUtc { get; set; }
    public int AuditSentCount { get; set; }

    /// <summary>
    /// MinValue means no payments have been reported yet.
    /// </summary>
    public DateTime PaymentsSentUntil { get; set; } = DateTime.MinValue;

    /// <summary>Command results waiting to be sent with the next sync.</summary>
    public List<CommandResult> PendingResults { get; set; } = [];
}

internal static class LicenceStore
{
    /// <summary>
    /// Changing this value makes existing licence files unreadable, and they load as unactivated.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DirectPay.Licence.v1");

    private static string FilePath => Path.Combine(AppPaths.DataDir, "licence.dat");

    public static LicenceState Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new LicenceState();
            var protectedData = File.ReadAllBytes(FilePath);
            // CurrentUser scope: only the same Windows user can decrypt the file, so another user
            // or machine gets a fresh, unactivated state.
            var json = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenceState>(json) ?? new LicenceState();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // IO errors are not caught here and still reach the caller.
            return new LicenceState(); // damaged file: start unactivated rather than crash
        }
    }

    public static void Save(LicenceState state)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        // The whole state is rewritten on each save; a failed write can leave a partial file,
        // which then loads as unactivated.
        File.WriteAllBytes(FilePath, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
    }
}
