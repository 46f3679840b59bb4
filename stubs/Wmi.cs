// Stand-in for WMI (System.Management): Mono's System.Management throws NotImplementedException.
// It holds only what HardwareScanner calls, and answers "SELECT ... FROM Class" from this machine's
// /proc and /sys; what it cannot read gives no instance or no value, as a failed WMI read would.

using System.Collections;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _className;

    public ManagementObjectSearcher(string queryString) =>
        _className = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;

    public ManagementObjectCollection Get() => new(_className.ToLowerInvariant() switch
    {
        "win32_processor" => One(("Name", ProcLine("/proc/cpuinfo", "model name"))),
        "win32_physicalmemory" => One(("Capacity",
            ulong.TryParse(ProcLine("/proc/meminfo", "MemTotal")?.Split(' ')[0], out var kb) ? kb * 1024 : (ulong?)null)),
        "win32_diskdrive" => Disks(),
        "win32_baseboard" => One(("Manufacturer", Dmi("board_vendor")), ("Product", Dmi("board_name"))),
        "win32_bios" => One(("SMBIOSBIOSVersion", Dmi("bios_version"))),
        _ => new List<ManagementObject>(),
    });

    public void Dispose() { }

    private static List<ManagementObject> One(params (string Name, object? Value)[] properties) =>
        new() { new ManagementObject(properties.ToDictionary(p => p.Name, p => p.Value)) };

    /// <summary>The value after "key:" on the first line of the file that starts with key.</summary>
    private static string? ProcLine(string path, string key) =>
        ReadText(path)?.Split('\n')
            .FirstOrDefault(l => l.StartsWith(key) && l.Contains(':'))
            ?.Split(new[] { ':' }, 2)[1].Trim();

    private static string? Dmi(string name) => ReadText("/sys/class/dmi/id/" + name)?.Trim();

    private static List<ManagementObject> Disks() =>
        (Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block") : new string[0])
        .Select(Path.GetFileName)
        .Where(n => !n.StartsWith("loop") && !n.StartsWith("ram") && !n.StartsWith("zram"))
        .Select(n => new ManagementObject(new Dictionary<string, object?>
        {
            ["Model"] = ReadText($"/sys/block/{n}/device/model")?.Trim() is { Length: > 0 } model ? model : n,
            ["Size"] = ulong.TryParse(ReadText($"/sys/block/{n}/size")?.Trim(), out var sectors) ? sectors * 512 : null,
        }))
        .ToList();

    private static string? ReadText(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}

public class ManagementObjectCollection : IEnumerable
{
    private readonly List<ManagementObject> _objects;

    internal ManagementObjectCollection(List<ManagementObject> objects) => _objects = objects;

    public IEnumerator GetEnumerator() => _objects.GetEnumerator();
}

public class ManagementObject
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementObject(Dictionary<string, object?> properties) => _properties = properties;

    public object? this[string propertyName] =>
        _properties.TryGetValue(propertyName, out var value) ? value : null;
}
