namespace DirectPay.Services;

/// <summary>
/// Status values stored in the history and shown in the app and CSV.
/// </summary>
internal static class PaymentStatus
{
    public const string NotOpened = "Not opened";  // nothing viewed, authorised or paid yet
    public const string Opened = "Opened";         // viewed the payment pages, never authorised or paid
    public const string Authorised = "Authorised"; // a consent was given
    public const string Paid = "Paid";             // at least one payment made
    public const string Closed = "Closed";         // Fire status other than ACTIVE, not paid
    public const string NotFound = "Not found";    // Fire returned 404

    /// <summary>
    /// Status to show for a payment request read back from Fire.
    /// </summary>
    public static string From(PaymentRequestInfo info, int maxPayments)
    {
        // Paid takes priority over every other state; multi-use links show a count, e.g. "Paid
        // ×3".
        if (info.TimesPaid > 0)
            return maxPayments > 1 ? $"{Paid} ×{info.TimesPaid}" : Paid;
        if (info.TimesAuthorised > 0)
            return Authorised;
        // An empty Fire status counts as active, so it never leads to Closed.
        if (info.FireStatus.Length > 0 && !info.FireStatus.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase))
            return Closed;
        return info.TimesViewed > 0 ? Opened : NotOpened;
    }

    /// <summary>True for Paid, including the multi-payment form "Paid ×n".</summary>
    public static bool IsPaid(string status) => status.StartsWith(Paid, StringComparison.Ordinal);

    /// <summary>A request that can no longer change; not worth re-checking.</summary>
    public static bool IsFinal(HistoryItem h) =>
        h.Status is Closed or NotFound
        || (h.Status == Paid && h.MaxPayments <= 1); // multi-use links may still take payments
}
