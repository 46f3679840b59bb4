// Stand-in for the Windows Event Log (System.Diagnostics.Eventing.Reader): Mono holds none of these
// types and there is no Windows Event Log here. It holds only the members BatchScanner,
// RealtimeWatcher and EventConverter use. Each log is the text file
// <LocalApplicationData>/eventlog/<LogName>.xml, one event a line, oldest first, in the Windows
// event XML without a namespace; the query's XPath is evaluated on each event.

using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
    LogName = 1,
}

public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        Query = query;
    }

    internal string Path { get; }
    internal string Query { get; }

    public bool ReverseDirection { get; set; }

    internal string FilePath => IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eventlog", Path + ".xml");

    /// <summary>
    /// The event on this line when it matches the query, else null; a line that is not an event
    /// throws EventLogException.
    /// </summary>
    internal EventRecord? Match(string line)
    {
        XPathNavigator? system;
        XPathNavigator root;
        try
        {
            root = new XPathDocument(new IO.StringReader(line)).CreateNavigator();
            system = root.SelectSingleNode("Event/System");
        }
        catch (XmlException e)
        {
            throw new EventLogException($"Not an event: {e.Message}");
        }
        if (system is null) throw new EventLogException($"Not an event: {line}");
        if (!root.Select(Query).MoveNext()) return null;

        return new EventRecord(
            system.SelectSingleNode("Provider/@Name")?.Value,
            int.Parse(system.SelectSingleNode("EventID")!.Value, CultureInfo.InvariantCulture),
            system.SelectSingleNode("TimeCreated/@SystemTime") is { } time
                ? DateTime.Parse(time.Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
                : null,
            system.SelectSingleNode("EventRecordID") is { } id
                ? long.Parse(id.Value, CultureInfo.InvariantCulture)
                : null);
    }
}

public class EventRecord : IDisposable
{
    internal EventRecord(string? providerName, int id, DateTime? timeCreated, long? recordId)
    {
        ProviderName = providerName;
        Id = id;
        TimeCreated = timeCreated;
        RecordId = recordId;
    }

    public string? ProviderName { get; }
    public int Id { get; }
    public DateTime? TimeCreated { get; }
    public long? RecordId { get; }

    public void Dispose() { }
}

public class EventLogReader : IDisposable
{
    private readonly EventLogQuery _query;
    private readonly Queue<string> _lines;

    public EventLogReader(EventLogQuery eventQuery)
    {
        if (!IO.File.Exists(eventQuery.FilePath))
            throw new EventLogNotFoundException($"The log '{eventQuery.Path}' does not exist.");
        _query = eventQuery;
        var lines = IO.File.ReadAllLines(eventQuery.FilePath).Where(l => l.Trim().Length > 0);
        _lines = new Queue<string>(eventQuery.ReverseDirection ? lines.Reverse() : lines);
    }

    public EventRecord? ReadEvent()
    {
        while (_lines.Count > 0)
        {
            // A line that is not an event is passed over, as a real log holds none.
            try
            {
                var record = _query.Match(_lines.Dequeue());
                if (record is not null) return record;
            }
            catch (EventLogException) { }
        }
        return null;
    }

    public void Dispose() { }
}

public sealed class EventRecordWrittenEventArgs : EventArgs
{
    internal EventRecordWrittenEventArgs(EventRecord? record, Exception? exception)
    {
        EventRecord = record;
        EventException = exception;
    }

    public EventRecord? EventRecord { get; }
    public Exception? EventException { get; }
}

/// <summary>Polls the log file once a second and raises each matching event appended since it was enabled.</summary>
public class EventLogWatcher : IDisposable
{
    private readonly EventLogQuery _query;
    private Threading.Thread? _thread;
    private Threading.ManualResetEvent? _stop;
    private long _offset;

    public EventLogWatcher(EventLogQuery eventQuery) => _query = eventQuery;

    public event EventHandler<EventRecordWrittenEventArgs>? EventRecordWritten;

    public bool Enabled
    {
        get => _thread is not null;
        set
        {
            if (value == Enabled) return;
            if (value)
            {
                var file = new IO.FileInfo(_query.FilePath);
                _offset = file.Exists ? file.Length : 0;
                var stop = _stop = new Threading.ManualResetEvent(false);
                _thread = new Threading.Thread(() => { while (!stop.WaitOne(1000)) Poll(); }) { IsBackground = true };
                _thread.Start();
            }
            else
            {
                _stop!.Set();
                _thread!.Join();
                _stop.Dispose();
                _thread = null;
            }
        }
    }

    private void Poll()
    {
        if (!IO.File.Exists(_query.FilePath)) return;
        byte[] added;
        using (var stream = new IO.FileStream(_query.FilePath, IO.FileMode.Open, IO.FileAccess.Read, IO.FileShare.ReadWrite))
        {
            if (stream.Length <= _offset) return;
            stream.Position = _offset;
            added = new byte[stream.Length - _offset];
            stream.Read(added, 0, added.Length);
        }
        // Only whole lines are taken; a line still being written waits for the next poll.
        int end = Array.LastIndexOf(added, (byte)'\n') + 1;
        _offset += end;
        foreach (var line in Encoding.UTF8.GetString(added, 0, end).Split('\n').Where(l => l.Trim().Length > 0))
        {
            EventRecordWrittenEventArgs args;
            try
            {
                var record = _query.Match(line);
                if (record is null) continue;
                args = new EventRecordWrittenEventArgs(record, null);
            }
            catch (EventLogException e)
            {
                args = new EventRecordWrittenEventArgs(null, e);
            }
            EventRecordWritten?.Invoke(this, args);
        }
    }

    public void Dispose() => Enabled = false;
}

public class EventLogException : Exception
{
    public EventLogException(string message) : base(message) { }
}

public class EventLogNotFoundException : EventLogException
{
    public EventLogNotFoundException(string message) : base(message) { }
}
