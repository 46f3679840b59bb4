/*
 * Subscribes to new events in the System and Application logs, using the same Rules XPath filters
 * as the batch scan. Each incoming record is converted, passed to the optional callback and then
 * queued for upload. StartAll creates one EventLogWatcher per log that has a non-empty filter. A
 * log that fails to start is logged and skipped, so monitoring may run on only one log. Dispose
 * stops and releases every watcher it holds.
 */
using System.Diagnostics.Eventing.Reader;

internal sealed class RealtimeWatcher : IDisposable
{
    private readonly UploadQueue _queue;
    private readonly Action<ErrorLogEntry>? _onDetected;
    private readonly List<EventLogWatcher> _watchers = new();

    public RealtimeWatcher(UploadQueue queue, Action<ErrorLogEntry>? onDetected = null)
    {
        _queue = queue;
        _onDetected = onDetected;
    }

    public void StartAll()
    {
        foreach (var logName in new[] { "System", "Application" })
        {
            string xpath = Rules.BuildXPath(logName);
            if (string.IsNullOrEmpty(xpath)) continue;

            try
            {
                var query   = new EventLogQuery(logName, PathType.LogName, xpath);
                var watcher = new EventLogWatcher(query);
                watcher.EventRecordWritten += OnEventRecordWritten;
                // The watcher is added to the list before it is enabled, so Dispose still releases
                // it if enabling throws.
                _watchers.Add(watcher);
                watcher.Enabled = true;
                AppLogger.Info($"실시간 감시 시작: {logName}");
            }
            catch (UnauthorizedAccessException)
            {
                AppLogger.Warn($"'{logName}' 감시 실패 — 관리자 권한으로 실행하세요.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"'{logName}' 감시 오류: {ex.Message}");
            }
        }
    }

    private void OnEventRecordWritten(object? sender, EventRecordWrittenEventArgs e)
    {
        // Delivery errors arrive in EventException rather than as thrown exceptions; the event is
        // logged and dropped.
        if (e.EventException is not null)
        {
            AppLogger.Warn($"이벤트 수신 오류: {e.EventException.Message}");
            return;
        }

        if (e.EventRecord is null) return;

        // The record is disposed even when conversion returns null.
        using (e.EventRecord)
        {
            var entry = EventConverter.Convert(e.EventRecord);
            if (entry is null) return;

            AppLogger.Event($"새 이벤트: [{entry.Severity,-6}] {entry.ErrorCode,-28} {entry.CreatedAt}");

            // The callback runs before enqueueing, so an exception thrown by the callback keeps
            // the entry out of the upload queue.
            _onDetected?.Invoke(entry);

            _queue.Enqueue(entry);
        }
    }

    public void Dispose()
    {
        foreach (var w in _watchers)
        {
            w.Enabled = false;
            w.Dispose();
        }
        _watchers.Clear();
        AppLogger.Info("실시간 감시 중지됨.");
    }
}
