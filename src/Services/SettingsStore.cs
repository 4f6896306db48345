using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DirectPay.Services;

/// <summary>
/// The organisation's own Fire business-account credentials. Each organisation
/// has its own Fire account and issues its own payment links (the Fire
/// business API has no reseller model and no per-request creditor override);
/// Fire settles payments straight into that organisation's account, so
/// the software maker never handles the funds. Encrypted for the current Windows user.
/// </summary>
sealed class FireSettings
{
    public const string DefaultApiBaseUrl = "https://api.fire.com/business";

    public string ClientId { get; set; } = "";
    public string ClientKey { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string ApiBaseUrl { get; set; } = DefaultApiBaseUrl;

    /// <summary>
    /// Largest ICAN (Unix timestamp) seen in Fire's event stream since the
    /// account was connected. Null until polled at least once.
    /// </summary>
    public long? LastIcan { get; set; }

    /// <summary>True when this device has everything needed to create and read
    /// payment links against its own Fire account.</summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(ClientKey) &&
        !string.IsNullOrWhiteSpace(RefreshToken);
}

static class SettingsStore
{
    /// <summary>
    /// The entropy is mixed into the DPAPI protection, so changing this string makes every existing
    /// settings file unreadable and Load falls back to empty settings.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DirectPay.v1");

    public static FireSettings Load()
    {
        try
        {
            if (!File.Exists(AppPaths.SettingsFile)) return new FireSettings();
            var protectedBytes = File.ReadAllBytes(AppPaths.SettingsFile);
            // CurrentUser scope means a file copied to another Windows account or machine fails to
            // decrypt here.
            var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<FireSettings>(json) ?? new FireSettings();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // An unreadable or corrupt file is treated as no settings rather than an error; the
            // next Save overwrites it.
            return new FireSettings();
        }
    }

    /// <summary>
    /// The whole object, secrets included, is written in one go; there is no merge with what is on
    /// disk.
    /// </summary>
    public static void Save(FireSettings settings)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(settings);
        var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(AppPaths.SettingsFile, protectedBytes);
    }
}
