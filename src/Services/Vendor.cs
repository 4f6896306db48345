namespace DirectPay.Services;

/// <summary>
/// Where installed copies of this app send their sync requests, and the
/// details behind the login and about screens.
///
/// The console address can be set at build time through the "ConsoleUrl"
/// assembly metadata and overridden by an environment variable; otherwise
/// the default below is used.
/// </summary>
static class Vendor
{
    public const string Name = "Contoso Ltd";
    public const string ProductName = "DirectPay";
    public const string Website = "https://www.yourdomain.com";
    public const string TermsUrl = "https://www.yourdomain.com/terms";

    public const string DefaultConsoleUrl = "https://directpay.contoso.example";

    /// <summary>The Fire entity that handles payments. The app never decides on its
    /// own that a payment has gone through, it only reports what this
    /// entity says and what the console later confirms.</summary>
    public const string ProviderName = "Fire";
    public const string ProviderLegalName = "Fire Financial Services Limited";
    public const string ProviderWebsite = "https://www.fire.com";

    public const string ShortStatement =
        "Software by Contoso Ltd, a technology provider only. Payments are processed by your organisation's own Fire account, not by Contoso Ltd.";

    public const string ProviderRoleStatement =
        "Contoso Ltd is a technology provider only. It is not a bank, payment institution or electronic money institution, is not authorised or regulated by the Central Bank of Ireland or the Financial Conduct Authority, and never holds, receives, transfers or has access to your funds or your customers' funds.";

    public const string RegulatedProviderStatement =
        "To use this software your organisation must have its own business account with Fire Financial Services Limited (Fire), a regulated payment provider, and must complete Fire's onboarding directly with them. Payment requests are created through your Fire account using your own API credentials, and payments are made by your customers through Fire's open banking service, settling directly into your Fire account. Contoso Ltd is not affiliated with, endorsed by, or acting on behalf of Fire.";

    public const string SetupAcknowledgement =
        "My organisation has its own business account with Fire (a regulated payment provider), and I understand that Contoso Ltd only provides this software and does not process or hold any payments.";

    /// <summary>
    /// Blank metadata values are ignored, so an empty ConsoleUrl falls back to the default.
    /// </summary>
    private static string BuiltConsoleUrl =>
        typeof(Vendor).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ConsoleUrl" && !string.IsNullOrWhiteSpace(a.Value))?.Value
        ?? DefaultConsoleUrl;

    /// <summary>
    /// The environment variable wins over build metadata; a trailing slash is trimmed so paths can
    /// be appended with "/".
    /// </summary>
    public static string ConsoleUrl =>
        (Environment.GetEnvironmentVariable("MERCURY_CONSOLE_URL") is { Length: > 0 } o ? o : BuiltConsoleUrl).TrimEnd('/');

    /// <summary>
    /// Text after "+" is dropped, so "1.4.2+abc123" becomes "1.4.2", which Version.TryParse can
    /// read for the minimum-version check.
    /// </summary>
    public static string AppVersion =>
        System.Windows.Forms.Application.ProductVersion.Split('+')[0];

    /// <summary>Who performed an owner-driven change, in the audit log.</summary>
    public static string AuditName => $"{Name} (technology provider)";
}
