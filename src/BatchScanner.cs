/*
 * Reads recent error events from the System and Application event logs, filtered by the XPath that
 * Rules builds for each log, and turns each record into an entry with EventConverter. Scan reads
 * one log from newest to oldest and stops after MaxPerLog converted entries. ScanAll joins both
 * lists, sorts them newest first and keeps 20. A query failure is logged as a warning, and Scan
 * returns whatever entries it had already collected.
 */
using System.Diagnostics.Eventing.Reader;

internal static class BatchScanner
{
    /// <summary>
    /// Only records that EventConverter turns into an entry count toward this limit, so records it
    /// rejects don't use it up.
    /// </summary>
    private const int MaxPerLog = 50;

    /// <summary>
    /// System + Application 로그에서 로그별 최근 오류 이벤트를 MaxPerLog건까지 읽고, 최신 20건을 반환한다.
    /// </summary>
    public static List<ErrorLogEntry> ScanAll()
    {
        var results = new List<ErrorLogEntry>();
        results.AddRange(Scan("System"));
        results.AddRange(Scan("Application"));
        // With 50 entries from each log there are 100 candidates sorted together, so one log can
        // supply all 20 results.
        return results.OrderByDescending(e => e.CreatedAt).Take(20).ToList();
    }

    private static List<ErrorLogEntry> Scan(string logName)
    {
        var entries = new List<ErrorLogEntry>();
        string xpath = Rules.BuildXPath(logName);

        if (string.IsNullOrEmpty(xpath))
        {
            // XPath가 없으면 건너뜀
            return entries;
        }

        try
        {
            var query = new EventLogQuery(logName, PathType.LogName, xpath)
            {
                ReverseDirection = true
            };

            using var reader = new EventLogReader(query);
            int count = 0;

            EventRecord? record;
            // The count is checked before ReadEvent, so no extra record is read once the limit is
            // reached.
            while (count < MaxPerLog && (record = reader.ReadEvent()) != null)
            {
                // Each record is disposed after conversion, whether or not it produced an entry.
                using (record)
                {
                    var entry = EventConverter.Convert(record);
                    if (entry is not null)
                    {
                        entries.Add(entry);
                        count++;
                    }
                }
            }
        }
        catch (EventLogNotFoundException)
        {
            AppLogger.Warn($"'{logName}' 로그를 찾을 수 없습니다.");
        }
        catch (UnauthorizedAccessException)
        {
            AppLogger.Warn($"'{logName}' 접근 권한 없음 — 관리자 권한으로 실행하세요.");
        }
        catch (EventLogException ex)
        {
            AppLogger.Warn($"'{logName}' 쿼리 오류: {ex.Message}");
        }

        return entries;
    }

}
