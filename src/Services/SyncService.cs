using System.Text.Json;

namespace DirectPay.Services;

/// <summary>
/// Talks to the console: activation ("Connect") and the periodic sync
/// ("Check for updates": activation status, audit log, change to the
/// licence status, version notices, and any account fixes the owner made, re-applied
/// here). Sync responses are authoritative: suspended, invalid and
/// version-blocked states apply immediately (no offline grace).
///
/// Only one sync runs at a time; a second call while one is running is skipped.
/// </summary>
static class SyncService
{
    private const int BatchSize = 500;        // rows per sync request
    private const int MaxRounds = 50;         // ~25k audit + 25k payments per call, then loop until caught up
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static LicenceState State { get; private set; } = LicenceStore.Load();

    /// <summary>Last human-readable failure, quoted in the "can't check for updates" message when the grace window runs out.</summary>
    public static string? LastError { get; private set; }

    /// <summary>Raised after every sync attempt (on the background thread) so the UI can refresh.</summary>
    public static event EventHandler? Synced;

    public static async Task<ActivateResponse> ActivateAsync(string licenceKey, string organisationName,
        CancellationToken ct = default)
    {
        // Keys are compared in trimmed upper case, so " abc-1 " and "ABC-1" count as the same
        // licence.
        var key = licenceKey.Trim().ToUpperInvariant();
        // A new installation id is issued only when an already activated copy switches to a
        // different key; reactivating with the same key keeps the old id.
        var installationId = State.IsActivated && State.LicenceKey != key
            ? Guid.NewGuid().ToString("N")
            : State.InstallationId;

        var response = await OwnerApi.ActivateAsync(key, new ActivateRequest
        {
            InstallationId = installationId,
            MachineName = Environment.MachineName,
            AppVersion = Vendor.AppVersion,
            OrganisationName = organisationName,
        }, ct);

        // State changes only after the server call succeeds; if it throws, the previous activation
        // stays as it was.
        State.InstallationId = installationId;
        var keyChanged = State.LicenceKey != key;
        State.LicenceKey = key;
        State.Status = response.Status;
        State.LastSuccessfulSyncUtc = DateTime.UtcNow;
        // A new key starts a fresh record on the console, so audit and payment progress is reset
        // and everything is resent from the start.
        if (keyChanged) { State.AuditSentCount = 0; State.PaymentsSentUntil = DateTime.MinValue; }
        LicenceStore.Save(State);
        return response;
    }

    /// <summary>Best-effort sync; safe to call from any thread, skips when another sync is already running.</summary>
    public static async Task<bool> SyncAsync(CancellationToken ct = default)
    {
        if (!State.IsActivated) return false;
        // A zero timeout makes a concurrent caller return false at once instead of queueing behind
        // the running sync.
        if (!await Gate.WaitAsync(0, ct)) return false;
        try
        {
            for (var round = 0; round < MaxRounds; round++)
            {
                var allAudit = AuditLog.ReadAll();
                // If the log now has fewer rows than already sent, the counter restarts at zero so
                // the whole log is resent rather than skipping rows.
                if (State.AuditSentCount > allAudit.Count) State.AuditSentCount = 0; // log was reset/rotated

                var auditBatch = allAudit.Skip(State.AuditSentCount).Take(BatchSize).ToList();

                // Payments newer than the last one sent, plus any whose status
                // changed since it was sent, oldest first.
                var paymentBatch = HistoryStore.Load()
                    .Where(h => h.CreatedAt > State.PaymentsSentUntil || h.StatusDirty)
                    .OrderBy(h => h.CreatedAt)
                    .Take(BatchSize)
                    .ToList();

                // A snapshot is taken so results queued while the request is in flight are not
                // dropped by the removal below.
                var results = State.PendingResults.ToList();

                var response = await OwnerApi.SyncAsync(State.LicenceKey, new SyncRequest
                {
                    InstallationId = State.InstallationId,
                    MachineName = Environment.MachineName,
                    AppVersion = Vendor.AppVersion,
                    OrganisationName = UserStore.OrganisationName,
                    Users = UserStore.Users.Select(u => new SyncUser
                    {
                        Id = u.Id,
                        Username = u.Username,
                        Role = u.RoleName,
                        Disabled = u.Disabled,
                        DisabledByOwner = u.DisabledByOwner,
                        MustChangePassword = u.MustChangePassword,
                        CreatedAt = u.CreatedAt.ToUniversalTime(),
                        LastSignIn = u.LastSignIn?.ToUniversalTime(),
                    }).ToList(),
                    // Sent in batches (not everything at once) so no single
                    // request grows without bound on a large or slow account;
                    // anything not yet sent is picked up on the next round.
                    Audit = auditBatch.Select(a => new SyncAudit
                    {
                        Time = a.Time, User = a.User, Action = a.Action,
                        Details = a.Details, PrevHash = a.PrevHash, Hash = a.Hash,
                    }).ToList(),
                    Payments = paymentBatch.Select(h => new SyncPayment
                    {
                        CreatedAt = h.CreatedAt.ToUniversalTime(), CreatedBy = h.CreatedBy, Code = h.Code,
                        Link = h.Link, Amount = h.Amount, Currency = h.Currency,
                        MyRef = h.MyRef, Description = h.Description, Status = h.Status,
                        PaidAmount = h.PaidAmount,
                    }).ToList(),
                    CommandResults = results,
                }, ct);

                // Progress is advanced only after the server accepted the request; a failure
                // leaves the counters alone and the same batch is resent next time.
                State.AuditSentCount += auditBatch.Count;
                if (paymentBatch.Count > 0)
                {
                    // Only the newest CreatedAt moves the watermark; payments with an equal
                    // CreatedAt beyond the batch would not be picked up again unless status-dirty.
                    var maxSent = paymentBatch.Max(h => h.CreatedAt);
                    if (maxSent > State.PaymentsSentUntil) State.PaymentsSentUntil = maxSent;
                    ClearStatusDirty(paymentBatch.Where(h => h.StatusDirty).ToList());
                }

                // Drop only the results included in this request; new ones may
                // have been queued while the request was in flight.
                State.PendingResults.RemoveAll(r => results.Any(x => x.Id == r.Id));

                // Apply may queue new command results, which keeps the loop going so they are
                // posted in this same call.
                Apply(response);
                State.LastSuccessfulSyncUtc = DateTime.UtcNow;
                LicenceStore.Save(State);

                // Loop while there is still a full batch or unsent results to send,
                // so far-behind accounts catch up within this call instead of
                // taking one interval per batch.
                var moreToSend = auditBatch.Count == BatchSize
                                 || paymentBatch.Count == BatchSize
                                 || State.PendingResults.Count > 0;
                // With 500 rows per batch and 50 rounds, one call sends at most about 25,000 audit
                // rows and 25,000 payments; the rest wait for the next call.
                if (!moreToSend) break;
            }

            LastError = null;
            return true;
        }
        catch (OwnerApiException ex) when (ex.Kind == OwnerErrorKind.LicenceInvalid)
        {
            SetStatus("Invalid");
            LastError = ex.Message;
            return false;
        }
        catch (OwnerApiException ex) when (ex.Kind == OwnerErrorKind.Deactivated)
        {
            SetStatus("Deactivated");
            LastError = ex.Message;
            return false;
        }
        catch (Exception ex) when (ex is OwnerApiException or HttpRequestException or TaskCanceledException)
        {
            // Cancellation or timeout leaves the last successful sync time untouched, so the
            // offline grace window keeps running down.
            LastError = ex is TaskCanceledException ? "The licence server didn't respond in time." : ex.Message;
            return false;
        }
        finally
        {
            Gate.Release();
            // Raised after releasing the gate, so a handler that starts another sync is not
            // skipped.
            Synced?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Clears the flag only where the stored status and paid amount are still the ones sent, so a
    /// change made while the request was in flight is sent next time.
    /// </summary>
    private static void ClearStatusDirty(List<HistoryItem> sent)
    {
        if (sent.Count == 0) return;
        var list = HistoryStore.Load();
        foreach (var h in list.Where(h => sent.Any(s => s.Code == h.Code && s.Status == h.Status && s.PaidAmount == h.PaidAmount)))
            h.StatusDirty = false;
        HistoryStore.Save(list);
    }

    private static void SetStatus(string status)
    {
        // No save or audit entry when the status is unchanged, so repeated failures don't flood
        // the log.
        if (State.Status == status) return;
        State.Status = status;
        LicenceStore.Save(State);
        AuditLog.Write(Vendor.AuditName, "Licence status changed", status);
    }

    private static void Apply(SyncResponse r)
    {
        if (r.Status != State.Status)
        {
            var details = r.Status == "Suspended" && r.SuspendedMessage.Length > 0
                ? $"{r.Status}: {r.SuspendedMessage}" : r.Status;
            AuditLog.Write(Vendor.AuditName, "Licence status changed", details);
        }
        State.Status = r.Status;
        State.SuspendedMessage = r.SuspendedMessage;
        State.Notice = r.Notice;
        State.MinVersion = r.MinVersion;
        State.DownloadUrl = r.DownloadUrl;
        // A zero or negative grace from the server falls back to 72 hours.
        State.OfflineGraceHours = r.OfflineGraceHours > 0 ? r.OfflineGraceHours : 72;

        foreach (var cmd in r.Commands)
        {
            // A command id already answered is not run again, so a redelivered command takes
            // effect once.
            if (State.PendingResults.Any(x => x.Id == cmd.Id)) continue; // keep the first run's result until its POST succeeds
            State.PendingResults.Add(RunCommand(cmd));
        }
    }

    /// <summary>
    /// Applies a console account command. Unknown types are answered with a
    /// definite Success=false rather than left unacknowledged: leaving them
    /// pending forever would jam the command queue behind the first one.
    /// </summary>
    private static CommandResult RunCommand(RemoteCommandDto cmd)
    {
        // Commands match users by id, not name, so a renamed user is still found.
        var user = UserStore.Users.FirstOrDefault(u => u.Id == cmd.UserId);
        if (user == null)
            return new CommandResult { Id = cmd.Id, Success = false, Message = $"User \"{cmd.Username}\" no longer exists on this PC." };

        switch (cmd.Type)
        {
            case "DisableUser":
                UserStore.SetDisabled(user, true, byOwner: true);
                AuditLog.Write(Vendor.AuditName, "User disabled by technology provider", $"\"{user.Username}\"");
                return Ok(cmd, $"Disabled {user.Username}");
            case "EnableUser":
                UserStore.SetDisabled(user, false, byOwner: true);
                AuditLog.Write(Vendor.AuditName, "User enabled by technology provider", $"\"{user.Username}\"");
                return Ok(cmd, $"Enabled {user.Username}");
            case "ForcePasswordReset":
                UserStore.RequirePasswordChange(user);
                AuditLog.Write(Vendor.AuditName, "Password reset forced by technology provider", $"\"{user.Username}\"");
                return Ok(cmd, $"{user.Username} must choose a new password at next sign-in");
            default:
                return new CommandResult { Id = cmd.Id, Success = false,
                    Message = $"This app version doesn't support \"{cmd.Type}\"." };
        }
    }

    private static CommandResult Ok(RemoteCommandDto cmd, string message) =>
        new() { Id = cmd.Id, Success = true, Message = message };

    /// <summary>
    /// Unparseable version strings never block the app.
    /// </summary>
    public static bool UpdateRequired =>
        Version.TryParse(State.MinVersion, out var min) &&
        Version.TryParse(Vendor.AppVersion, out var current) &&
        current < min;

    /// <summary>Full-screen reason when the app must not be used, for any operator; null when usable.</summary>
    public static string? BlockingReason()
    {
        var s = State;
        if (!s.IsActivated) return $"This copy of the app isn't activated. Enter the licence key from {Vendor.Name}.";

        switch (s.Status)
        {
            case "Suspended":
                var why = s.SuspendedMessage.Length > 0 ? $"\n\n{s.SuspendedMessage}" : "";
                return $"This app has been suspended by {Vendor.Name}.{why}\n\nPlease contact {Vendor.Name}.";
            case "Invalid":
                return $"This licence is no longer valid. Please contact {Vendor.Name} for a new licence key.";
            case "Deactivated":
                return $"This PC has been deactivated by {Vendor.Name}. Enter a licence key to activate it again.";
        }

        if (UpdateRequired)
        {
            var message = $"This version ({Vendor.AppVersion}) is no longer supported. Please install version {s.MinVersion} or later.";
            return s.DownloadUrl.Length > 0 ? $"{message}\n\nDownload: {s.DownloadUrl}" : message;
        }

        // Never having synced counts as beyond grace.
        var beyondGrace = s.LastSuccessfulSyncUtc == null ||
                          DateTime.UtcNow - s.LastSuccessfulSyncUtc > TimeSpan.FromHours(s.OfflineGraceHours);
        if (beyondGrace)
        {
            return $"The app hasn't been able to reach the {Vendor.Name} licence server for more than {s.OfflineGraceHours} hours.\n\n" +
                   $"Connect this PC to the internet and open the app again." +
                   (LastError != null ? $"\n\nLast error: {LastError}" : "");
        }

        return null;
    }

    /// <summary>
    /// Suspended is not listed, so a suspended copy blocks without asking for a new key.
    /// </summary>
    public static bool NeedsLicenceKey =>
        !State.IsActivated || State.Status is "Deactivated" or "Invalid";
}
