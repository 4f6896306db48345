/*
 * Sets SyncService.State directly and checks which state blocks the app, whether a new key is
 * needed and whether an update is required. It then checks that Program.AllowedToRun shows one
 * message per block and how it answers the update prompt, and that a running MainForm closes once
 * the licence is suspended.
 */
using DirectPay.Forms;
using DirectPay.Services;
using Xunit;

namespace DirectPay.Tests;

public class LicenceBlockingTests : AppTest
{
    /// <summary>
    /// A sync 73 hours ago blocks but 71 hours ago does not, so the limit lies between them. Only
    /// "Unknown", "Invalid" and "Deactivated" need a new key; only MinVersion "99.0" requires an
    /// update, and "0.1" does not.
    /// </summary>
    [Theory]
    [InlineData("", "Unknown", "", 0, "This copy of the app isn't activated.", true)]
    [InlineData("KEY-1234567", "Suspended", "", 0, "This app has been suspended by", false)]
    [InlineData("KEY-1234567", "Invalid", "", 0, "This licence is no longer valid.", true)]
    [InlineData("KEY-1234567", "Deactivated", "", 0, "This PC has been deactivated by", true)]
    [InlineData("KEY-1234567", "Active", "99.0", 0, "This version (", false)]
    [InlineData("KEY-1234567", "Active", "", 73, "The app hasn't been able to reach the", false)]
    [InlineData("KEY-1234567", "Active", "0.1", 71, null, false)]
    public void BlocksForEachReason(string key, string status, string minVersion, int hoursSinceSync, string? reason, bool needsKey)
    {
        var state = SyncService.State;
        state.LicenceKey = key;
        state.Status = status;
        state.MinVersion = minVersion;
        state.LastSuccessfulSyncUtc = DateTime.UtcNow.AddHours(-hoursSinceSync);

        if (reason == null) Assert.Null(SyncService.BlockingReason());
        else Assert.StartsWith(reason, SyncService.BlockingReason());
        Assert.Equal(needsKey, SyncService.NeedsLicenceKey);
        Assert.Equal(minVersion == "99.0", SyncService.UpdateRequired);
    }

    [Fact]
    public void AllowedToRunTellsWhyAndOffersTheDownloadPage() => OnUiThread(() =>
    {
        Activated();
        // An active licence that synced just now runs without any message box, so the Single below
        // sees only the suspension message.
        Assert.True(Program.AllowedToRun());

        SyncService.State.Status = LicenceStatus.Suspended;
        SyncService.State.SuspendedMessage = "Invoice overdue.";
        Assert.False(Program.AllowedToRun());
        // The suspension text carries SuspendedMessage between blank lines.
        Assert.Contains("\n\nInvoice overdue.\n\n", Messages.Single());

        SyncService.State.Status = LicenceStatus.Active;
        SyncService.State.MinVersion = "99.0";
        SyncService.State.DownloadUrl = "https://example.invalid/download";
        YesNoAnswer = DialogResult.No;
        // Answering No to opening the download page still keeps the app from running.
        Assert.False(Program.AllowedToRun());
        Assert.EndsWith("Download: https://example.invalid/download\n\nOpen the download page now?", Messages.Last());
    });

    [Fact]
    public void TheMainWindowClosesWhenTheLicenceIsSuspended() => OnUiThread(() =>
    {
        Activated();
        SignedIn();
        SyncService.State.Status = LicenceStatus.Suspended;
        SyncService.State.SuspendedMessage = "Invoice overdue.";

        // Run as Program.Main runs it; the guard's throw ends Application.Run if closing the window does not.
        var main = new MainForm();
        using var guard = new System.Windows.Forms.Timer { Interval = 20000 };
        guard.Tick += (_, _) => throw new TimeoutException("Application.Run did not return when the window closed.");
        guard.Start();
        Application.Run(main);

        // Closing for a suspended licence is not counted as a sign-out request.
        Assert.False(main.SignOutRequested);
        Assert.StartsWith("This app has been suspended by", Messages.Single());
        Assert.Contains("Invoice overdue.", Messages.Single());
    });
}
