/*
 * Defines the fixed wording written into audit entries, with one string constant for each recorded
 * event. Callers pass a constant to AuditLog.Write together with a detail string. UsersPanel, for
 * example, logs UserAdded, PasswordReset, UserRoleChanged, UserDisabled, UserEnabled and
 * UserDeleted after its store calls return.
 */
namespace DirectPay.Services;

/// <summary>The wording of each audit entry's action.</summary>
internal static class AuditAction
{
    public const string OrganisationCreated = "Organisation created";
    public const string TermsAcknowledged = "Provider terms acknowledged";
    public const string OrganisationRenamed = "Organisation renamed";
    public const string SignedIn = "Signed in";
    public const string SignInFailed = "Sign-in failed";
    public const string SignInBlocked = "Sign-in blocked";
    public const string SignedOut = "Signed out";
    public const string PasswordChanged = "Password changed";
    public const string PasswordReset = "Password reset";
    public const string UserAdded = "User added";
    public const string UserRoleChanged = "User role changed";
    public const string UserDisabled = "User disabled";
    public const string UserEnabled = "User enabled";
    public const string UserDeleted = "User deleted";
    public const string CredentialsChanged = "API credentials changed";
    public const string ConnectionTested = "Connection tested";
    public const string PaymentRequestCreated = "Payment request created";
    public const string PaymentRequestFailed = "Payment request failed";
    public const string PaymentReceived = "Payment received";
    public const string HistoryExported = "History exported";
    public const string AuditExported = "Audit log exported";
    public const string LicenceActivated = "Licence activated";
    public const string LicenceStatusChanged = "Licence status changed";
    /// <summary>
    /// These three keep changes made by the technology provider apart from the matching admin
    /// changes, which UsersPanel logs as UserDisabled, UserEnabled and PasswordReset.
    /// </summary>
    public const string OwnerDisabledUser = "User disabled by technology provider";
    public const string OwnerEnabledUser = "User enabled by technology provider";
    public const string OwnerForcedPasswordReset = "Password reset forced by technology provider";
}
