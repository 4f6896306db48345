// Working replacement for the part of the Fire Business API that DirectPay calls
// (src/Services/FireClient.cs): access tokens, accounts and payment requests, with its state
// kept in memory, and the payer's side of Fire's hosted payment page: open a request, pay it.
// The app's one client credential and its accounts are in fire-data.json.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DirectPay.Stubs;

public sealed class FireData
{
    public string ClientId { get; set; } = "";
    public string ClientKey { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public List<Account> Accounts { get; set; } = [];

    public sealed class Account
    {
        public long Ican { get; set; }
        public string Name { get; set; } = "";
        public string Currency { get; set; } = "";
    }

    public static FireData Load() => JsonSerializer.Deserialize<FireData>(
        File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fire-data.json")),
        new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
}

public sealed class FireApi(FireData data)
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(15);
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _tokens = [];
    private readonly Dictionary<string, PaymentRequest> _requests = [];
    private long _lastNonce;

    private sealed class PaymentRequest
    {
        public string Currency = "", MyRef = "", Description = "";
        public long Amount, TotalPaid;
        public int MaxNumberPayments, DetailsViews, SelectBankViews, ConsentViews, Authorised, Paid;
        public DateTimeOffset? Expiry;
        public string? ReturnUrl;

        public bool Closed => Paid >= MaxNumberPayments || Expiry <= DateTimeOffset.UtcNow;
    }

    public Reply Handle(string method, string path, string? authorization, string body)
    {
        lock (_gate)
        {
            try
            {
                return (method, path.Trim('/').Split('/')) switch
                {
                    ("POST", ["v1", "apps", "accesstokens"]) => AccessToken(body),
                    ("GET", ["v1", "accounts"]) => Unauthorised(authorization) ?? Accounts(),
                    ("POST", ["v1", "paymentrequests"]) => Unauthorised(authorization) ?? Create(body),
                    ("GET", ["v1", "paymentrequests", var code]) => Unauthorised(authorization) ?? Details(code),
                    ("GET", ["pay", var code]) => OpenPage(code),
                    ("POST", ["pay", var code]) => Pay(code),
                    _ => Error(404, 40400, "Not found."),
                };
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                return Error(400, 40000, "The request body is not valid JSON of the expected shape.");
            }
        }
    }

    private Reply AccessToken(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var nonce = root.GetProperty("nonce").GetInt64();
        if (Text(root, "clientId") != data.ClientId || Text(root, "refreshToken") != data.RefreshToken)
            return Error(401, 50001, "Unknown client ID or refresh token.");
        if (Text(root, "hash") != Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nonce + data.ClientKey))).ToLowerInvariant())
            return Error(401, 50002, "The hash does not match the client key.");
        if (nonce <= _lastNonce)
            return Error(401, 50003, "The nonce must be larger than the last one used.");
        _lastNonce = nonce;

        var token = Guid.NewGuid().ToString("N");
        var expiry = DateTimeOffset.UtcNow + TokenLifetime;
        _tokens[token] = expiry;
        return Ok(new { accessToken = token, expiry = expiry.ToString("o") });
    }

    private Reply? Unauthorised(string? authorization) =>
        authorization is { } header && header.StartsWith("Bearer ")
        && _tokens.TryGetValue(header.Substring(7), out var expiry) && expiry > DateTimeOffset.UtcNow
            ? null
            : Error(401, 50004, "The access token is missing, unknown or expired.");

    private Reply Accounts() =>
        Ok(new { accounts = data.Accounts.Select(a => new { ican = a.Ican, name = a.Name, currency = new { code = a.Currency } }) });

    private Reply Create(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var account = data.Accounts.FirstOrDefault(a => a.Ican == Number(root, "icanTo"));
        if (account == null) return Error(400, 40001, "icanTo is not an account of this application.");
        if (Text(root, "currency") != account.Currency) return Error(400, 40002, $"The currency must be {account.Currency}, the account's own.");
        if (Number(root, "amount") is not > 0) return Error(400, 40003, "amount must be a positive number of minor units.");
        if (Text(root, "myRef") is not { Length: > 0 and <= 100 }) return Error(400, 40004, "myRef is required, up to 100 characters.");
        if (Text(root, "description") is not { Length: > 0 and <= 18 }) return Error(400, 40005, "description is required, up to 18 characters.");
        if (Number(root, "maxNumberPayments") is not > 0) return Error(400, 40006, "maxNumberPayments must be at least 1.");
        DateTimeOffset? expiry = null;
        if (Text(root, "expiry") is { } e)
        {
            if (!DateTimeOffset.TryParse(e, out var parsed) || parsed <= DateTimeOffset.UtcNow)
                return Error(400, 40007, "expiry must be a date and time in the future.");
            expiry = parsed;
        }
        var returnUrl = Text(root, "returnUrl");
        if (returnUrl != null && !Uri.IsWellFormedUriString(returnUrl, UriKind.Absolute))
            return Error(400, 40008, "returnUrl must be an absolute URL.");

        var code = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
        _requests[code] = new PaymentRequest
        {
            Currency = account.Currency, Amount = Number(root, "amount")!.Value, MyRef = Text(root, "myRef")!,
            Description = Text(root, "description")!, MaxNumberPayments = (int)Number(root, "maxNumberPayments")!.Value,
            Expiry = expiry, ReturnUrl = returnUrl,
        };
        return Ok(new { code });
    }

    private Reply Details(string code) =>
        !_requests.TryGetValue(code, out var r)
            ? Error(404, 40401, "No payment request has that code.")
            : Ok(new
            {
                code, status = r.Closed ? "CLOSED" : "ACTIVE", amount = r.Amount, currency = r.Currency,
                myRef = r.MyRef, description = r.Description, maxNumberPayments = r.MaxNumberPayments,
                countTimesViewedPaymentDetailsPage = r.DetailsViews, countTimesViewedSelectBankPage = r.SelectBankViews,
                countTimesViewedConsentPage = r.ConsentViews, countTimesAuthorised = r.Authorised,
                countTimesPaid = r.Paid, totalAmountPaid = r.TotalPaid,
            });

    /// <summary>The payer opens the request's page: one view of its payment details.</summary>
    private Reply OpenPage(string code)
    {
        if (!_requests.TryGetValue(code, out var r)) return Error(404, 40401, "No payment request has that code.");
        r.DetailsViews++;
        var form = r.Closed ? "<p>This payment request is closed.</p>" : "<form method=\"post\"><button>Pay</button></form>";
        return Page($"Pay {r.Amount / 100m:0.00} {r.Currency}: {r.Description}", form);
    }

    /// <summary>The payer picks a bank, consents and pays the request's amount.</summary>
    private Reply Pay(string code)
    {
        if (!_requests.TryGetValue(code, out var r)) return Error(404, 40401, "No payment request has that code.");
        if (r.Closed) return Error(400, 40009, "This payment request is closed.");
        // Fire reports a separate counter for each step of its hosted page; this stub raises all
        // of them and the payment in one POST, so here they always move together.
        r.SelectBankViews++;
        r.ConsentViews++;
        r.Authorised++;
        r.Paid++;
        r.TotalPaid += r.Amount;
        var back = r.ReturnUrl == null ? "" : $"<a href=\"{WebUtility.HtmlEncode(r.ReturnUrl)}\">Back</a>";
        return Page($"Paid {r.Amount / 100m:0.00} {r.Currency}.", back);
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;

    private static Reply Ok(object value) => new(200, JsonSerializer.Serialize(value));

    private static Reply Error(int status, int code, string message) =>
        new(status, JsonSerializer.Serialize(new { errors = new[] { new { code, message } } }));

    private static Reply Page(string text, string more) =>
        new(200, $"<!DOCTYPE html><html><body><p>{WebUtility.HtmlEncode(text)}</p>{more}</body></html>", "text/html");
}
