/*
 * Separates event detection from uploading. Enqueue writes entries into an unbounded channel, and
 * a single background task started by the constructor uploads them one at a time through
 * FirestoreUploader. Each outcome is recorded in AgentStats as an upload, a duplicate skip or a
 * failure. DisposeAsync closes the channel and gives the worker up to ten seconds to drain before
 * cancelling it.
 */
using System.Threading.Channels;

internal sealed class UploadQueue : IAsyncDisposable
{
    private readonly FirestoreUploader  _uploader;
    private readonly AgentStats         _stats;
    private readonly Channel<ErrorLogEntry> _channel =
        Channel.CreateUnbounded<ErrorLogEntry>();
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _worker;

    public UploadQueue(FirestoreUploader uploader, AgentStats stats)
    {
        _uploader = uploader;
        _stats    = stats;
        _worker   = Task.Run(ProcessAsync);
    }

    /// <summary>
    /// On an unbounded channel TryWrite succeeds until the writer is completed; after DisposeAsync
    /// it returns false and the entry is dropped without notice.
    /// </summary>
    public void Enqueue(ErrorLogEntry entry) =>
        _channel.Writer.TryWrite(entry);

    private async Task ProcessAsync()
    {
        await foreach (var entry in _channel.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
        {
            _cts.Token.ThrowIfCancellationRequested();
            try
            {
                bool uploaded = await _uploader.UploadAsync(entry, _cts.Token).ConfigureAwait(false);
                if (uploaded)
                {
                    _stats.RecordUpload(entry.ErrorCode, entry.CreatedAt);
                    AppLogger.Ok($"업로드:    [{entry.Severity,-6}] {entry.ErrorCode,-28} RecordId={entry.EventRecordId}");
                }
                else
                {
                    _stats.RecordSkip();
                    AppLogger.Skip($"중복 스킵: {entry.ErrorCode,-28} RecordId={entry.EventRecordId}");
                }
            }
            catch (Exception ex)
            {
                _stats.RecordFail();
                AppLogger.Error($"업로드 실패: {entry.ErrorCode} — {ex.Message}");
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _channel.Writer.Complete();
        // Completing the writer lets the loop finish once the queue is empty; if that takes more
        // than ten seconds, the token cancels the current read and upload, and entries still
        // queued are not uploaded.
        _cts.CancelAfter(TimeSpan.FromSeconds(10));
        try   { await _worker.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _cts.Dispose();
    }
}
