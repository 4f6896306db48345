/*
 * Defines the data exchanged with the Fire client: an account, the counters read back for a
 * payment request, the body sent to create one, and an exception carrying the HTTP status.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DirectPay.Services;

internal sealed record FireAccount(long Ican, string Name, string Currency)
{
    public override string ToString() => $"{Name} ({Currency}) - ICAN {Ican}";
}

internal sealed record PaymentRequestInfo(
    string FireStatus, long AmountMinor, int TimesViewed, int TimesAuthorised,
    int TimesPaid, long TotalPaidMinor);

internal sealed class NewPaymentRequest
{
    public string Type { get; set; } = "OTHER";
    public long IcanTo { get; set; }
    /// <summary>
    /// The client's serializer skips nulls when writing, so a null Amount, like the other nullable
    /// properties, is left out of the request body.
    /// </summary>
    public long? Amount { get; set; }
    public string Currency { get; set; } = "EUR";
    public string MyRef { get; set; } = "";
    public string Description { get; set; } = "";
    public int? MaxNumberPayments { get; set; }
    public string? Expiry { get; set; }
    public string? ReturnUrl { get; set; }
}

internal sealed class FireApiException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = status;
}
