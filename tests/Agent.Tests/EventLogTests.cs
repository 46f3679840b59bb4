using Xunit;

public class EventLogTests : TestHome
{
    private static readonly DateTime Start = new(2026, 12, 13, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ScanAll_ReturnsTheNewestTwentyMatchingEntries()
    {
        for (int i = 1; i <= 25; i++)
        {
            AppendEvent("System", Event(i % 2 == 0 ? "disk" : "Microsoft-Windows-Kernel-Power", i % 2 == 0 ? 7 : 41, i, Start.AddMinutes(i)));
            AppendEvent("System", Event("Service Control Manager", 7036, 100 + i, Start.AddMinutes(i)));
        }

        var entries = BatchScanner.ScanAll();

        Assert.Equal(Enumerable.Range(6, 20).Reverse().Select(i => (long)i), entries.Select(e => e.EventRecordId));
        var newest = entries[0];
        var rule = Rules.Match("Microsoft-Windows-Kernel-Power", 41)!;
        Assert.Equal((rule.ErrorCode, rule.ErrorType, rule.EstimatedCause, rule.Severity, rule.SolutionTips),
            (newest.ErrorCode, newest.ErrorType, newest.EstimatedCause, newest.Severity, newest.SolutionTips));
        Assert.Equal(Start.AddMinutes(25).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), newest.CreatedAt);
    }

    [Fact]
    public void ScanAll_WithoutLogs_ReturnsNothing() => Assert.Empty(BatchScanner.ScanAll());

    [Fact]
    public void Rules_FilterByLogAndMatchProviderInAnyCase()
    {
        Assert.Equal(7, System.Text.RegularExpressions.Regex.Matches(Rules.BuildXPath("System"), "Provider").Count);
        Assert.Equal("", Rules.BuildXPath("Application"));
        Assert.Equal("Disk Error 51", Rules.Match("DISK", 51)?.ErrorCode);
        // Windows logs a blue screen as event 1001 of the error-reporting provider.
        Assert.Equal("블루스크린", Rules.Match("Microsoft-Windows-WER-SystemErrorReporting", 1001)?.ErrorType);
        Assert.Null(Rules.Match("disk", 41));
    }

    [Fact]
    public async Task RealtimeWatcher_UploadsOnlyNewMatchingEvents()
    {
        AppendEvent("System", Event("disk", 7, 1, Start));
        var detected = new List<ErrorLogEntry>();
        var queue = new UploadQueue(new FirestoreUploader(ProjectId, "user-1", "device-1"), new AgentStats());
        using (var watcher = new RealtimeWatcher(queue, detected.Add))
        {
            watcher.StartAll();
            AppendEvent("System", "not an event");
            AppendEvent("System", Event("Service Control Manager", 7036, 2, Start));
            AppendEvent("System", Event("nvlddmkm", 4101, 3, Start));
            for (int i = 0; i < 100 && detected.Count == 0; i++) await Task.Delay(100);
        }
        await queue.DisposeAsync();

        Assert.Equal(3, Assert.Single(detected).EventRecordId);
        Assert.Equal("Display Driver Crash", ReadDoc("users/user-1/devices/device-1/error_logs/agent_3")!["errorCode"]);
    }

    [Fact]
    public async Task UploadQueue_CountsUploadsSkipsAndFailures()
    {
        var stats = new AgentStats();
        var queue = new UploadQueue(new FirestoreUploader(ProjectId, "user-1", "device-1"), stats);
        // A folder where the record's document belongs makes its write fail.
        Directory.CreateDirectory(Path.Combine(Home, "firestore", ProjectId, "users/user-1/devices/device-1/error_logs/agent_9.json"));

        queue.Enqueue(new ErrorLogEntry { EventRecordId = 1, ErrorCode = "Disk Error 7", CreatedAt = "2026-12-13 09:30" });
        queue.Enqueue(new ErrorLogEntry { EventRecordId = 1, ErrorCode = "Disk Error 7" });
        queue.Enqueue(new ErrorLogEntry { EventRecordId = 9, ErrorCode = "Disk Error 51" });
        await queue.DisposeAsync();

        Assert.Equal((1, 1, 1), (stats.UploadedCount, stats.SkippedCount, stats.FailedCount));
        Assert.Equal(("Disk Error 7", "2026-12-13 09:30"), (stats.LastErrorCode, stats.LastErrorTime));
    }
}
