/// <summary>
/// Counts uploaded, skipped and failed events, keeps the error code and time of the most recent
/// upload, and tracks a watching flag. It raises StatsChanged after every change so a listener can
/// refresh. The counters are raised with Interlocked increments, but the last code and time are two
/// separate writes, so a reader can see one updated before the other. Handlers run synchronously on
/// the thread that recorded the change.
/// </summary>
internal sealed class AgentStats
{
    private int _uploadedCount;
    private int _skippedCount;
    private int _failedCount;
    private string _lastErrorCode = "-";
    private string _lastErrorTime = "-";
    private volatile bool _isWatching;

    public int UploadedCount => _uploadedCount;
    public int SkippedCount  => _skippedCount;
    public int FailedCount   => _failedCount;
    public string LastErrorCode => _lastErrorCode;
    public string LastErrorTime => _lastErrorTime;
    public bool IsWatching => _isWatching;

    public event System.Action? StatsChanged;

    public void RecordUpload(string code, string time)
    {
        System.Threading.Interlocked.Increment(ref _uploadedCount);
        _lastErrorCode = code;
        _lastErrorTime = time;
        StatsChanged?.Invoke();
    }

    public void RecordSkip()
    {
        System.Threading.Interlocked.Increment(ref _skippedCount);
        StatsChanged?.Invoke();
    }

    public void RecordFail()
    {
        System.Threading.Interlocked.Increment(ref _failedCount);
        StatsChanged?.Invoke();
    }

    public void SetWatching(bool watching)
    {
        _isWatching = watching;
        StatsChanged?.Invoke();
    }
}
