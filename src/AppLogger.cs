/*
 * Writes timestamped, level-tagged lines to the console and, once Init has opened it, to an
 * append-mode UTF-8 log file. All writes take one shared lock, so lines from different threads do
 * not interleave. Before Init runs, lines reach only the console and LogPath still points into the
 * temp folder. Dispose writes a closing banner and closes the file, after which logging goes back
 * to console only.
 */
using System;
using System.IO;
using System.Text;

internal static class AppLogger
{
    /// <summary>
    /// Used before Init runs, and kept if Init cannot create the application data folder.
    /// </summary>
    public static string LogPath { get; private set; } =
        Path.Combine(Path.GetTempPath(), "error_pulse_agent.log");

    private static StreamWriter? _file;
    private static readonly object _lock = new();

    public static void Init()
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ErrorPulseAgent");
            Directory.CreateDirectory(dir);
            LogPath = Path.Combine(dir, "error_pulse_agent.log");
        }
        catch { }

        try
        {
            // AutoFlush writes each line to disk immediately, so entries are not held in a buffer
            // when Dispose is never called.
            _file = new StreamWriter(LogPath, append: true, Encoding.UTF8) { AutoFlush = true };
        }
        catch (Exception e)
        {
            Console.WriteLine($"[WARN] 로그 파일 생성 실패: {e.Message} (콘솔 출력만 사용)");
        }

        Console.WriteLine("[INFO] Log: " + LogPath);
        WriteLine($"\n=== Agent 시작: {DateTime.Now:yyyy-MM-dd HH:mm:ss} " +
                  $"({Environment.MachineName}) ===");
    }

    /// <summary>
    /// Level tags are padded to five characters so the columns line up, e.g. "[12:03:45] [OK   ]
    /// message".
    /// </summary>
    public static void Info(string msg) => Write("INFO ", msg);
    public static void Ok(string msg) => Write("OK   ", msg);
    public static void Warn(string msg) => Write("WARN ", msg);
    public static void Error(string msg) => Write("ERROR", msg);
    public static void Skip(string msg) => Write("SKIP ", msg);
    public static void Event(string msg) => Write("EVENT", msg);

    public static void Dispose()
    {
        lock (_lock)
        {
            // A second call, or a call after the file failed to open, has nothing to close.
            if (_file is null) return;
            try
            {
                _file.WriteLine($"=== Agent 종료: {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n");
                _file.Flush();
                _file.Dispose();
            }
            catch { }
            finally { _file = null; }
        }
    }

    private static void Write(string level, string msg)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] [{level}] {msg}";
        lock (_lock)
        {
            try { Console.WriteLine(line); } catch { }
            try { _file?.WriteLine(line); } catch { }
        }
    }

    private static void WriteLine(string msg)
    {
        lock (_lock)
        {
            try { Console.WriteLine(msg); } catch { }
            try { _file?.WriteLine(msg); } catch { }
        }
    }
}
