namespace DirectPay.Services;

/// <summary>
/// Kinds of error reported by the owner service when it refuses a licence or request.
/// </summary>
internal enum OwnerErrorKind { LicenceInvalid, Deactivated, Rejected }

/// <summary>The states a licence can be in.</summary>
internal static class LicenceStatus
{
    public const string Unknown = "Unknown";
    public const string Active = "Active";
    public const string Suspended = "Suspended";
    public const string Invalid = "Invalid";
    public const string Deactivated = "Deactivated";
}
