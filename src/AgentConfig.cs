/*
 * Stores the agent's pairing identity (user, device, device name and project) as indented UTF-8
 * JSON in the local application data folder, and reads it back on later runs. Load returns null
 * when the file is absent, cannot be read or parsed, or lacks a user or device id, so callers can
 * treat all of those cases as unpaired. Save rewrites the whole file and Delete removes it.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class AgentConfig
{
    [JsonPropertyName("userId")]    public string UserId     { get; set; } = "";
    [JsonPropertyName("deviceId")]  public string DeviceId   { get; set; } = "";
    [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";
    [JsonPropertyName("projectId")]  public string ProjectId  { get; set; } = "";

    public static string FilePath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ErrorPulseAgent");
            // A failure to create the folder is swallowed and the path is still returned, so the
            // problem shows up later: as an exception in Save, or as a missing file in Load.
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "agent-config.json");
        }
    }

    public static AgentConfig? Load()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            var json = File.ReadAllText(FilePath, Encoding.UTF8);
            var cfg = JsonSerializer.Deserialize<AgentConfig>(json);
            // Only the two ids decide whether the config is valid; an empty project id or device
            // name still loads.
            return cfg is not null && !string.IsNullOrEmpty(cfg.UserId) && !string.IsNullOrEmpty(cfg.DeviceId) ? cfg : null;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"설정 파일 읽기 실패: {ex.Message}");
            return null;
        }
    }

    public void Save()
    {
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json, Encoding.UTF8);
    }

    public static void Delete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
