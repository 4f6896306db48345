/*
 * Sends the app's licence activation and periodic sync calls to the owner console as JSON POSTs
 * and turns error replies into typed exceptions. ActivateAsync and SyncAsync both go through
 * PostAsync. PostAsync authenticates with the licence key, deserialises a success body into the
 * reply type and otherwise maps the HTTP status to an OwnerErrorKind, with a message from the
 * reply's error field. The remaining classes are the wire shapes: SyncRequest carries users, audit
 * entries, payments and command results up, and SyncResponse brings licence state and remote
 * commands back.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DirectPay.Services;

/// <summary>Failures the sync flow distinguishes; the message is already user-ready.</summary>
internal enum OwnerErrorKind { LicenceInvalid, Deactivated, Rejected, Network }

internal sealed class OwnerApiException : Exception
{
    public OwnerErrorKind Kind { get; }

    public OwnerApiException(OwnerErrorKind kind, string message) : base(message) => Kind = kind;
}

/// <summary>
/// HTTP client for the DirectPay owner console licence API. Authentication is
/// the licence key as a bearer token. Error replies are <c>{ "error": "..." }</c>.
/// </summary>
internal static class OwnerApi
{
    /// <summary>
    /// One client is shared by every call so connections can be reused. SendAsync is not wrapped,
    /// so a timeout or connection failure leaves PostAsync as the HttpClient's own exception rather
    /// than as an OwnerApiException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so InstallationId travels as
    /// installationId both ways.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static Task<ActivateResponse> ActivateAsync(string licenceKey, ActivateRequest request, CancellationToken ct = default) =>
        PostAsync<ActivateResponse>("/api/v1/activate", licenceKey, request, ct);

    public static Task<SyncResponse> SyncAsync(string licenceKey, SyncRequest request, CancellationToken ct = default) =>
        PostAsync<SyncResponse>("/api/v1/sync", licenceKey, request, ct);

    private static async Task<T> PostAsync<T>(string path, string licenceKey, object body, CancellationToken ct)
    {
        // The URL is plain concatenation, so paths are passed with their leading slash, such as
        // "/api/v1/sync".
        using var message = new HttpRequestMessage(HttpMethod.Post, Vendor.ConsoleUrl + path)
        {
            Content = JsonContent.Create(body, options: JsonOptions),
        };
        // Trimming drops spaces or line breaks pasted around the key before it becomes the bearer
        // token.
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenceKey.Trim());

        using var response = await Http.SendAsync(message, ct);
        // The body is read before the status check so an error reply's JSON can supply the
        // message.
        var json = await response.Content.ReadAsStringAsync(ct);
        // A 2xx reply whose body is the JSON literal null becomes a Rejected error. A 2xx body
        // that is not valid JSON throws JsonException out of this method.
        if (response.IsSuccessStatusCode)
            return JsonSerializer.Deserialize<T>(json, JsonOptions)
                   ?? throw new OwnerApiException(OwnerErrorKind.Rejected, "The licence server sent an empty reply.");

        // For example, a 502 with an HTML body has no readable error field, so the message is "The
        // licence server returned HTTP 502."
        var error = ReadError(json) ?? $"The licence server returned HTTP {(int)response.StatusCode}.";
        // 401 means the key itself is refused. 403 counts as Deactivated only on the sync path, so
        // a 403 from activate falls through to Rejected, like every other status.
        throw response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => new OwnerApiException(OwnerErrorKind.LicenceInvalid, error),
            System.Net.HttpStatusCode.Forbidden when path.EndsWith("/sync") => new OwnerApiException(OwnerErrorKind.Deactivated, error),
            _ => new OwnerApiException(OwnerErrorKind.Rejected, error),
        };
    }

    private static string? ReadError(string json)
    {
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, which yields null so the
            // caller uses the HTTP-status message.
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>One payment request as reported to the owner console; money in decimal major units.</summary>
internal sealed class SyncPayment
{
    public DateTime CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";
    public string Code { get; set; } = "";
    public string Link { get; set; } = "";
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "";
    public string MyRef { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "";
    public decimal PaidAmount { get; set; }
}

internal sealed class ActivateRequest
{
    public string InstallationId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string OrganisationName { get; set; } = "";
}

internal sealed class ActivateResponse
{
    public string OrganisationName { get; set; } = "";
    public string Status { get; set; } = "";
}

internal sealed class SyncRequest
{
    public string InstallationId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string OrganisationName { get; set; } = "";
    public List<SyncUser> Users { get; set; } = [];
    public List<SyncAudit> Audit { get; set; } = [];
    public List<SyncPayment> Payments { get; set; } = [];
    public List<CommandResult> CommandResults { get; set; } = [];
}

/// <summary>One app user account, as sent to the owner console.</summary>
internal sealed class SyncUser
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Role { get; set; } = "";
    public bool Disabled { get; set; }
    public bool DisabledByOwner { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastSignIn { get; set; }
}

/// <summary>One audit log entry, hash-chained to the previous one.</summary>
internal sealed class SyncAudit
{
    public string Time { get; set; } = "";
    public string User { get; set; } = "";
    public string Action { get; set; } = "";
    public string Details { get; set; } = "";
    public string PrevHash { get; set; } = "";
    public string Hash { get; set; } = "";
}

/// <summary>The outcome of a remote instruction, echoed back on the next sync.</summary>
internal sealed class CommandResult
{
    /// <summary>
    /// The Id of the RemoteCommandDto this result answers.
    /// </summary>
    public long Id { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

internal sealed class SyncResponse
{
    public string Status { get; set; } = "";
    public string SuspendedMessage { get; set; } = "";
    public string Notice { get; set; } = "";
    public string MinVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    /// <summary>
    /// If the reply omits the field, it reads as 0, the int default.
    /// </summary>
    public int OfflineGraceHours { get; set; }
    public List<RemoteCommandDto> Commands { get; set; } = [];
}

/// <summary>An instruction from the owner console.</summary>
internal sealed class RemoteCommandDto
{
    public long Id { get; set; }
    public string Type { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
}
