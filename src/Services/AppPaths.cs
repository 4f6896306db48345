/*
 * Builds paths for the app's data files under the user's roaming application-data folder,
 * recomputing each from DataDir on every access; the static constructor creates that folder the
 * first time the class is used.
 */
namespace DirectPay.Services;

/// <summary>
/// Where DirectPay keeps its files.
/// </summary>
internal static class AppPaths
{
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Contoso Apps", "DirectPay");

    public static string UsersFile    => Path.Combine(DataDir, "users.json");
    public static string LegacyUserFile => Path.Combine(DataDir, "user.json");
    public static string SettingsFile => Path.Combine(DataDir, "settings.dat");
    public static string HistoryFile  => Path.Combine(DataDir, "history.json");
    public static string AuditFile    => Path.Combine(DataDir, "audit.log");

    static AppPaths() => Directory.CreateDirectory(DataDir);
}
