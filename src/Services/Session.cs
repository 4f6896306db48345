/*
 * Keeps the signed-in user in process-wide static state and checks self-chosen passwords. IsAdmin
 * and Username fall back to false and "-" when nobody is signed in.
 */
namespace DirectPay.Services;

internal static class Session
{
    public static AppUser? Current { get; private set; }

    public static bool IsAdmin => Current?.IsAdmin ?? false;

    public static string Username => Current?.Username ?? "-";

    public static void Start(AppUser user) => Current = user;

    public static void End() => Current = null;
}

/// <summary>Local rules for a password a user chooses themselves.</summary>
internal static class PasswordPolicy
{
    public const int MinLength = 8;

    /// <summary>
    /// Returns a user-facing error or null when acceptable. Length is checked first, so a short
    /// mismatched pair reports length.
    /// </summary>
    public static string? Check(string password, string confirm)
    {
        if (password.Length < MinLength)
            return $"Use a password of at least {MinLength} characters.";
        if (password != confirm)
            return "The passwords don't match.";
        return null;
    }
}
