using System.Windows.Forms;
using Google.Cloud.Firestore;

/// <summary>
/// Pairs the PC when needed, checks its link, reports hardware, uploads recent and new error events
/// and sends a heartbeat every minute until Ctrl+C.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        AppLogger.Init();
        var projectId = Environment.GetEnvironmentVariable("GOOGLE_CLOUD_PROJECT") ?? "";

        FirestoreUploader? uploader = null;
        while (uploader is null)
        {
            var cfg = AgentConfig.Load() ?? Pair(projectId);
            if (cfg is null)
            {
                AppLogger.Dispose();
                return;
            }
            uploader = new FirestoreUploader(cfg.ProjectId, cfg.UserId, cfg.DeviceId);
            // A PC unlinked in the app loses its config and pairs again.
            if (!Run(() => uploader.CheckIsLinkedAsync()))
            {
                AppLogger.Warn("앱에서 연결이 해제된 PC입니다. 다시 연결하세요.");
                AgentConfig.Delete();
                uploader = null;
            }
        }

        Run(() => uploader.UpdateHardwareInfoAsync(HardwareScanner.Scan()));

        var stats = new AgentStats();
        var queue = new UploadQueue(uploader, stats);
        var entries = BatchScanner.ScanAll();
        AppLogger.Info($"최근 오류 이벤트 {entries.Count}건 발견");
        foreach (var entry in entries) queue.Enqueue(entry);

        var watcher = new RealtimeWatcher(queue);
        watcher.StartAll();
        stats.SetWatching(true);

        using var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        do Run(() => uploader.UpdateLastSeenAsync());
        while (!stop.WaitOne(TimeSpan.FromMinutes(1)));

        stats.SetWatching(false);
        watcher.Dispose();
        Run(() => queue.DisposeAsync().AsTask());
        AppLogger.Info($"종료: 업로드 {stats.UploadedCount}건, 스킵 {stats.SkippedCount}건, 실패 {stats.FailedCount}건");
        AppLogger.Dispose();
    }

    /// <summary>
    /// Shows the dialog until a code pairs; null when it is closed without one.
    /// </summary>
    private static AgentConfig? Pair(string projectId)
    {
        using var dialog = new PairingDialog();
        while (dialog.ShowDialog() == DialogResult.OK)
        {
            try
            {
                var cfg = Run(() => PairingHelper.ValidateAndPairAsync(FirestoreDb.Create(projectId), dialog.EnteredCode));
                cfg.ProjectId = projectId;
                cfg.Save();
                return cfg;
            }
            catch (InvalidOperationException ex)
            {
                AppLogger.Warn($"페어링 실패: {ex.Message}");
                dialog.ShowError(ex.Message);
            }
        }
        AppLogger.Info("연결 코드 입력이 취소되어 종료합니다.");
        return null;
    }

    // Async calls run on the thread pool, away from the WinForms SynchronizationContext the dialog
    // installs, so waiting on them cannot deadlock.
    private static T Run<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    private static void Run(Func<Task> call) => Task.Run(call).GetAwaiter().GetResult();
}
