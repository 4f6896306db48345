namespace DirectPay.Services;

/// <summary>The states a licence can be in.</summary>
internal static class LicenceStatus
{
    public const string Unknown = "Unknown";
    public const string Active = "Active";
    public const string Suspended = "Suspended";
    public const string Invalid = "Invalid";
    public const string Deactivated = "Deactivated";
}
