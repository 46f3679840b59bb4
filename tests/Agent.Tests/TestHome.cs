using Google.Cloud.Firestore;
using Xunit;

// Every test points the process-wide XDG_DATA_HOME at its own folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME under Mono) at a fresh temp folder, so config, log,
/// documents and events never touch the user's.
/// </summary>
public abstract class TestHome : IDisposable
{
    protected const string ProjectId = "test-project";
    protected readonly string Home = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    protected TestHome()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        try { Directory.Delete(Home, recursive: true); } catch (IOException) { }
    }

    protected static FirestoreDb Db => FirestoreDb.Create(ProjectId);

    /// <summary>Writes a document as a person would, in Firestore's typed-value JSON.</summary>
    protected void WriteDoc(string path, string json)
    {
        var file = Path.Combine(Home, "firestore", ProjectId, path + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, json);
    }

    /// <summary>The document's fields, or null when there is none.</summary>
    protected static Dictionary<string, object>? ReadDoc(string path)
    {
        var parts = path.Split('/');
        var doc = Db.Collection(parts[0]).Document(parts[1]);
        for (int i = 2; i < parts.Length; i += 2) doc = doc.Collection(parts[i]).Document(parts[i + 1]);
        var snap = doc.GetSnapshotAsync().GetAwaiter().GetResult();
        return snap.Exists ? snap.ToDictionary() : null;
    }

    private protected AgentConfig Pair()
    {
        WriteDoc("pairing_codes/ABCD-1234", """{"userId": {"stringValue": "user-1"}}""");
        return PairingHelper.ValidateAndPairAsync(Db, "ABCD-1234").GetAwaiter().GetResult();
    }

    protected void AppendEvent(string log, string line)
    {
        var file = Path.Combine(Home, "eventlog", log + ".xml");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.AppendAllText(file, line + "\n");
    }

    protected static string Event(string provider, int id, long recordId, DateTime utc) =>
        $"<Event><System><Provider Name=\"{provider}\"/><EventID>{id}</EventID>" +
        $"<TimeCreated SystemTime=\"{utc:yyyy-MM-dd'T'HH:mm:ss'Z'}\"/><EventRecordID>{recordId}</EventRecordID></System></Event>";
}
