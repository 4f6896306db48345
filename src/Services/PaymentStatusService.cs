/*
 * Polls Fire for the current state of recent payment requests that can still change and writes the
 * differences back to the local history. RefreshAsync picks up to 50 non-final requests from the
 * last 30 days, least recently checked first, and converts each reply with PaymentStatus.From. It
 * writes an audit entry when the paid total rises. The finally block merges checked items into a
 * freshly loaded history, so items reached before a cancellation or error are still saved.
 */
using System.Net;

namespace DirectPay.Services;

/// <summary>Re-checks recent, unfinished payment requests against Fire and records changes in the history.</summary>
internal static class PaymentStatusService
{
    private const int MaxChecksPerRun = 50;
    private static readonly TimeSpan CheckWindow = TimeSpan.FromDays(30);

    /// <summary>Returns the number of requests whose status or paid amount changed.</summary>
    public static async Task<int> RefreshAsync(FireClient client, CancellationToken ct = default)
    {
        var history = HistoryStore.Load();
        var cutoff = DateTime.Now - CheckWindow;
        var changed = 0;
        var reached = 0;
        // Never-checked requests sort as DateTime.MinValue, so they come before any request that
        // was checked earlier.
        var toCheck = history
            .Where(h => !PaymentStatus.IsFinal(h) && h.CreatedAt >= cutoff)
            .OrderBy(h => h.StatusCheckedAt ?? DateTime.MinValue)
            .Take(MaxChecksPerRun)
            .ToList();
        try
        {
            foreach (var h in toCheck)
            {
                var paid = h.PaidAmount;
                string status;
                try
                {
                    var info = await client.GetPaymentRequestAsync(h.Code, ct);
                    status = PaymentStatus.From(info, h.MaxPayments);
                    // Minor units become major ones, e.g. 1250 becomes 12.50.
                    paid = info.TotalPaidMinor / 100m;
                }
                catch (FireApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    // On 404, paid keeps its earlier value, so only the status changes.
                    status = PaymentStatus.NotFound;
                }

                h.StatusCheckedAt = DateTime.Now;
                if (status != h.Status || paid != h.PaidAmount)
                {
                    if (paid > h.PaidAmount)
                        AuditLog.Write("System", "Payment received",
                            $"{paid - h.PaidAmount:N2} {h.Currency} for ref \"{h.MyRef}\", code {h.Code}");
                    h.Status = status;
                    h.PaidAmount = paid;
                    h.StatusDirty = true;
                    changed++;
                }
                // Counted only after an item is fully handled. An exception thrown earlier ends
                // the loop, and the merge skips that item and all later ones.
                reached++;
            }
        }
        finally
        {
            // Merge into a fresh load so requests added meanwhile are kept.
            var latest = HistoryStore.Load();
            foreach (var h in toCheck.Take(reached))
            {
                var stored = latest.FirstOrDefault(x => x.Code == h.Code);
                if (stored is not null)
                {
                    stored.Status = h.Status;
                    stored.PaidAmount = h.PaidAmount;
                    stored.StatusCheckedAt = h.StatusCheckedAt;
                    // OR keeps a dirty flag that is already set on the stored copy.
                    stored.StatusDirty |= h.StatusDirty;
                }
            }
            HistoryStore.Save(latest);
        }
        return changed;
    }
}
