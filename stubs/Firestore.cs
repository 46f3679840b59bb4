// Stand-in for Google.Cloud.Firestore and its server: the package is not served here and no
// Firestore server can be had. It holds only the members PairingHelper and FirestoreUploader call.
// Each document is a JSON file of Firestore's typed values under
// <LocalApplicationData>/firestore/<projectId>/<collection>/<document>.json; a document's
// subcollections lie in the folder <document>/ beside its file.

using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Google.Cloud.Firestore;

public sealed class FirestoreDb
{
    private readonly string _root;

    private FirestoreDb(string root) => _root = root;

    public static FirestoreDb Create(string projectId) =>
        new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "firestore", projectId));

    public CollectionReference Collection(string path) => new(Path.Combine(_root, path));
}

public sealed class CollectionReference
{
    private readonly string _dir;

    internal CollectionReference(string dir) => _dir = dir;

    public DocumentReference Document(string path) => new(Path.Combine(_dir, path));
}

public sealed class DocumentReference
{
    private readonly string _path;

    internal DocumentReference(string path) => _path = path;

    private string FilePath => _path + ".json";

    public CollectionReference Collection(string path) => new(Path.Combine(_path, path));

    public Task<DocumentSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new DocumentSnapshot(File.Exists(FilePath) ? Read() : null));
    }

    /// <summary>Replaces the whole document.</summary>
    public Task SetAsync(object documentData, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Write((IDictionary<string, object>)documentData);
        return Task.CompletedTask;
    }

    /// <summary>Merges the fields into the document; throws when there is no document, as Firestore does.</summary>
    public Task UpdateAsync(IDictionary<string, object> updates)
    {
        if (!File.Exists(FilePath))
            throw new InvalidOperationException($"No document to update: {FilePath}");
        var fields = Read();
        foreach (var kv in updates) fields[kv.Key] = kv.Value;
        Write(fields);
        return Task.CompletedTask;
    }

    private Dictionary<string, object> Read()
    {
        var node = JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject();
        return node.ToDictionary(kv => kv.Key, kv => Decode(kv.Value!));
    }

    private void Write(IDictionary<string, object> fields)
    {
        var node = new JsonObject();
        foreach (var kv in fields) node[kv.Key] = Encode(kv.Value);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, node.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }));
    }

    private static JsonObject Encode(object value) => value switch
    {
        string s => new JsonObject { ["stringValue"] = s },
        bool b => new JsonObject { ["booleanValue"] = b },
        long l => new JsonObject { ["integerValue"] = l.ToString(CultureInfo.InvariantCulture) },
        double d => new JsonObject { ["doubleValue"] = d },
        Timestamp t => new JsonObject { ["timestampValue"] = t.ToString() },
        System.Collections.IEnumerable list => new JsonObject
        {
            ["arrayValue"] = new JsonObject
            {
                ["values"] = new JsonArray(list.Cast<object>().Select(v => (JsonNode)Encode(v)).ToArray())
            }
        },
        _ => throw new ArgumentException($"Unsupported field type: {value.GetType()}"),
    };

    private static object Decode(JsonNode typed)
    {
        var field = typed.AsObject().Single();
        var value = field.Value;
        return field.Key switch
        {
            "stringValue" => value!.GetValue<string>(),
            "booleanValue" => value!.GetValue<bool>(),
            "integerValue" => long.Parse(value!.GetValue<string>(), CultureInfo.InvariantCulture),
            "doubleValue" => value!.GetValue<double>(),
            "timestampValue" => Timestamp.Parse(value!.GetValue<string>()),
            "arrayValue" => value!["values"]?.AsArray().Select(v => Decode(v!)).ToList() ?? new List<object>(),
            _ => throw new FormatException($"Unsupported Firestore value: {field.Key}"),
        };
    }
}

public sealed class DocumentSnapshot
{
    private readonly Dictionary<string, object>? _fields;

    internal DocumentSnapshot(Dictionary<string, object>? fields) => _fields = fields;

    public bool Exists => _fields is not null;

    public Dictionary<string, object> ToDictionary() => new(_fields ?? new Dictionary<string, object>());
}

public readonly struct Timestamp
{
    private readonly DateTime _utc;

    private Timestamp(DateTime utc) => _utc = utc;

    public static Timestamp FromDateTime(DateTime dateTime) => new(dateTime.ToUniversalTime());

    internal static Timestamp Parse(string rfc3339) =>
        new(DateTime.Parse(rfc3339, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));

    public DateTime ToDateTime() => _utc;

    public override string ToString() =>
        _utc.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
}
