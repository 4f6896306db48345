using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DirectPay.Services;

/// <summary>
/// Thin client for the authenticated part of the Fire Business API:
/// /v1/apps/accesstokens, /v1/accounts and /v1/paymentrequests. The access
/// token request carries a nonce and hash = SHA256(nonce + clientKey); the
/// token is cached here with its server-side expiry and renewed automatically.
/// </summary>
internal sealed class FireClient
{
    /// <summary>
    /// Appending a payment request code to this base gives the hosted payment page, so it must end
    /// with a slash.
    /// </summary>
    public const string PaymentLinkBase = "https://payments.fire.com/";

    /// <summary>
    /// Shared by every FireClient instance so connections are reused; any request slower than 30
    /// seconds is cancelled with an exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly FireSettings _settings;
    private string? _accessToken;
    private DateTimeOffset _tokenExpiry;

    // Last nonce used. Nonces are kept strictly increasing, even within the
    // same millisecond.
    private static long _lastNonce;

    public FireClient(FireSettings settings) => _settings = settings;

    /// <summary>
    /// Trims spaces and a trailing slash so that paths starting with "/" never produce a double
    /// slash.
    /// </summary>
    private string BaseUrl => _settings.ApiBaseUrl.Trim().TrimEnd('/');

    /// <summary>
    /// Returns a valid access token, requesting a new one from Fire when the
    /// cached token is missing or close to expiry. Throws FireApiException
    /// when Fire refuses the request.
    /// </summary>
    private async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        // Renews one minute before the stated expiry, so a token never runs out in the middle of a
        // request.
        if (_accessToken is not null && DateTimeOffset.UtcNow < _tokenExpiry.AddMinutes(-1))
            return _accessToken;

        // The nonce must be strictly larger than any earlier one; the hash below is built from
        // this exact value.
        var nonce = NextNonce();
        var request = new
        {
            clientId = _settings.ClientId.Trim(),
            refreshToken = _settings.RefreshToken.Trim(),
            nonce,
            hash = Sha256Hex(nonce + _settings.ClientKey.Trim()),
            description = "AccessToken",
        };

        using var response = await Http.PostAsync(
            BaseUrl + "/v1/apps/accesstokens", Json(request), ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw BuildError(response.StatusCode, body,
                "Could not sign in to Fire. Check the Client ID, Client Key and Refresh Token in Settings.");

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        _accessToken = root.GetProperty("accessToken").GetString()
            ?? throw new FireApiException(response.StatusCode, "Fire returned no access token.");
        // With no usable expiry in the reply, the token is assumed to last 14 minutes from now, so
        // with the one-minute margin it is renewed after about 13.
        _tokenExpiry = root.TryGetProperty("expiry", out var expiry)
                       && expiry.ValueKind == JsonValueKind.String
                       && expiry.TryGetDateTimeOffset(out var parsedExpiry)
            ? parsedExpiry
            : DateTimeOffset.UtcNow.AddMinutes(14);
        return _accessToken;
    }

    /// <summary>
    /// Returns a nonce strictly greater than the previous one, using a
    /// lock-free compare-exchange loop.
    /// </summary>
    private static long NextNonce()
    {
        // Milliseconds since the Unix epoch; a call in the same millisecond as the previous one
        // gets last + 1 instead.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        while (true)
        {
            var last = Interlocked.Read(ref _lastNonce);
            // If the clock steps backwards, this still returns a value above the last nonce, e.g.
            // last 1000 and now 990 gives 1001.
            var next = Math.Max(now, last + 1);
            // The write only succeeds if no other thread changed the value since it was read;
            // otherwise the loop reads again and retries.
            var seen = Interlocked.CompareExchange(ref _lastNonce, next, last);
            if (seen == last) return next;
        }
    }

    /// <summary>
    /// Serialises by runtime type, so anonymous objects keep all their properties, and null
    /// properties are left out.
    /// </summary>
    private static StringContent Json(object value) =>
        new(JsonSerializer.Serialize(value, value.GetType(), JsonOptions), Encoding.UTF8, "application/json");

    /// <summary>Lower-case hex SHA-256 of the UTF-8 bytes of the string.</summary>
    private static string Sha256Hex(string input) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    /// <summary>
    /// Fetching the token first means a request may trigger a token renewal, and sign-in errors are
    /// thrown here before the request is sent.
    /// </summary>
    private async Task<HttpRequestMessage> AuthorisedRequestAsync(HttpMethod method, string path, CancellationToken ct) =>
        new(method, BaseUrl + path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync(ct)) },
        };

    /// <summary>Personal and business accounts of the authorised user.</summary>
    public async Task<List<FireAccount>> GetAccountsAsync(CancellationToken ct = default)
    {
        using var request = await AuthorisedRequestAsync(HttpMethod.Get, "/v1/accounts", ct);
        using var response = await Http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw BuildError(response.StatusCode, body, "Could not load your Fire accounts.");

        var accounts = new List<FireAccount>();
        using var doc = JsonDocument.Parse(body);
        // A reply with no "accounts" property gives an empty list, not an error.
        if (!doc.RootElement.TryGetProperty("accounts", out var array))
            return accounts;
        foreach (var item in array.EnumerateArray())
        {
            var ican = item.GetProperty("ican").GetInt64();
            // A missing or null name becomes "Account {ican}".
            var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? $"Account {ican}" : $"Account {ican}";
            var currency = "";
            // The currency is read either as an object with a "code" or as a plain string; any
            // other shape counts as no currency.
            if (item.TryGetProperty("currency", out var c))
                currency = c.ValueKind == JsonValueKind.Object && c.TryGetProperty("code", out var code)
                    ? code.GetString() ?? ""
                    : c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
            // Only EUR and GBP accounts are returned; all others, and those with no currency, are
            // skipped.
            if (currency is "EUR" or "GBP")
                accounts.Add(new FireAccount(ican, name, currency));
        }
        return accounts;
    }

    /// <summary>
    /// Reads back a payment request: its Fire status, amount, how often its
    /// pages were viewed, and how often it was authorised and paid.
    /// </summary>
    public async Task<PaymentRequestInfo> GetPaymentRequestAsync(string code, CancellationToken ct = default)
    {
        using var request = await AuthorisedRequestAsync(
            HttpMethod.Get, "/v1/paymentrequests/" + Uri.EscapeDataString(code), ct);
        using var response = await Http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw BuildError(response.StatusCode, body, $"Could not check payment request {code}.");

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // Views are the sum of the three page counters; any counter that is missing counts as 0.
        var viewed = (int)(Num(root, "countTimesViewedPaymentDetailsPage")
                        + Num(root, "countTimesViewedSelectBankPage")
                        + Num(root, "countTimesViewedConsentPage"));
        return new PaymentRequestInfo(
            root.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString() ?? ""
                : "",
            Num(root, "amount"),
            viewed,
            (int)Num(root, "countTimesAuthorised"),
            (int)Num(root, "countTimesPaid"),
            Num(root, "totalAmountPaid"));
    }

    /// <summary>JSON-number reader that defaults to 0 when the field is missing or not a number.</summary>
    internal static long Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64()
            : 0;

    /// <summary>Creates a payment request and returns its code.</summary>
    public async Task<string> CreatePaymentRequestAsync(NewPaymentRequest payment, CancellationToken ct = default)
    {
        using var request = await AuthorisedRequestAsync(HttpMethod.Post, "/v1/paymentrequests", ct);
        // Null fields of the payment are left out of the body.
        request.Content = Json(payment);
        using var response = await Http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw BuildError(response.StatusCode, body, "Fire rejected the payment request.");

        using var doc = JsonDocument.Parse(body);
        // Throws KeyNotFoundException, not FireApiException, if the success reply has no "code"
        // property.
        return doc.RootElement.GetProperty("code").GetString()
               ?? throw new FireApiException(response.StatusCode, "Fire returned no payment request code.");
    }

    /// <summary>The hosted Fire payment page for a payment request code.</summary>
    public static string LinkFor(string code) => PaymentLinkBase + code;

    // ---- error handling ----

    private static FireApiException BuildError(System.Net.HttpStatusCode status, string? json, string fallback)
    {
        var details = new List<string>();
        try
        {
            // An empty or null body does not parse, so it goes to the HTTP-status fallback below.
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array)
                foreach (var err in errors.EnumerateArray())
                {
                    var message = err.TryGetProperty("message", out var m) ? m.GetString() : null;
                    // Uses ToString so that both numeric and string error codes are shown.
                    var code = err.TryGetProperty("code", out var c) ? c.ToString() : null;
                    // Errors with no message are dropped, even when they have a code.
                    if (message is not null)
                        details.Add(code is null ? message : $"{message} (code {code})");
                }
        }
        catch (JsonException)
        {
            // Non-JSON error body; fall back to the HTTP status.
        }

        // Each Fire error goes on its own line; with none, the text is e.g. "HTTP 500
        // InternalServerError".
        var detail = details.Count > 0 ? string.Join("\n", details) : $"HTTP {(int)status} {status}";
        var hint = status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
            ? "\n\nCheck your credentials and that the Fire API application has the needed permissions."
            : "";
        return new FireApiException(status, $"{fallback}\n\n{detail}{hint}");
    }
}
