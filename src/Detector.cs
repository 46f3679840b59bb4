// Event Log 기반 오류 탐지 로직.

using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;

/// <summary>
/// One detected error, built by EventConverter from the matching rule plus the event record's
/// provider, id, time and record number.
/// </summary>
internal sealed class ErrorLogEntry
{
    /// <summary>
    /// Zero when the record carries no record id.
    /// </summary>
    public long EventRecordId { get; set; }
    public string DeviceName { get; set; } = "";
    public string ErrorType { get; set; } = "";
    public string ErrorCode { get; set; } = "";
    public string Source { get; set; } = "";
    public string EstimatedCause { get; set; } = "";
    public string Severity { get; set; } = "";
    /// <summary>
    /// Local time formatted as "yyyy-MM-dd HH:mm", or empty when the record has no creation time.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public List<string> SolutionTips { get; set; } = new();
}

/// <summary>
/// Maps one Windows event (log, provider, event id) to the code, type, cause, severity and tips
/// reported for it.
/// </summary>
internal sealed class DetectionRule
{
    public string LogName { get; }
    public string ProviderName { get; }
    public int EventId { get; }
    public string ErrorCode { get; }
    public string ErrorType { get; }
    public string EstimatedCause { get; }
    public string Severity { get; }
    /// <summary>
    /// Convert hands this same list instance to every ErrorLogEntry built from the rule, so
    /// changing one entry's tips changes the rule and every other entry built from it.
    /// </summary>
    public List<string> SolutionTips { get; }

    public DetectionRule(
        string logName, string providerName, int eventId,
        string errorCode, string errorType, string estimatedCause,
        string severity, List<string> solutionTips)
    {
        LogName = logName;
        ProviderName = providerName;
        EventId = eventId;
        ErrorCode = errorCode;
        ErrorType = errorType;
        EstimatedCause = estimatedCause;
        Severity = severity;
        SolutionTips = solutionTips;
    }
}

internal static class Rules
{
    /// <summary>
    /// Every rule is in the "System" log. Two rules share event id 4101 and differ only by
    /// provider, and two rules share the provider "disk" but have different ids, so both the
    /// provider and the id are needed to tell rules apart.
    /// </summary>
    public static readonly List<DetectionRule> All = new()
    {
        new DetectionRule("System", "Microsoft-Windows-Kernel-Power", 41,
            "Kernel-Power 41", "전원 문제",
            "전원 공급 문제 또는 강제 종료 가능성", "HIGH",
            new List<string>
            {
                "파워 케이블 연결 상태를 확인하세요.",
                "멀티탭 또는 전원 공급 장치를 점검하세요.",
                "고사양 게임 중 재부팅된다면 파워 용량을 확인하세요.",
                "이벤트 뷰어에서 41 이전 로그를 확인하세요."
            }),
        new DetectionRule("System", "Microsoft-Windows-WER-SystemErrorReporting", 1001,
            "0x00000050", "블루스크린",
            "드라이버 충돌 또는 메모리 문제 가능성", "HIGH",
            new List<string>
            {
                "RAM 오버클럭/XMP 설정을 확인하세요.",
                "Windows 메모리 진단을 실행하세요.",
                "최근 설치한 드라이버를 제거하거나 업데이트하세요.",
                "블루스크린 반복 시 메모리 테스트를 권장합니다."
            }),
        new DetectionRule("System", "Microsoft-Windows-WHEA-Logger", 18,
            "WHEA-Logger 18", "하드웨어 오류",
            "CPU/메모리 등 핵심 하드웨어 오류 가능성", "HIGH",
            new List<string>
            {
                "CPU 오버클럭 설정을 기본값으로 되돌리세요.",
                "메인보드 BIOS를 최신 버전으로 업데이트하세요.",
                "CPU 쿨러 장착 상태와 서멀 패이스트를 확인하세요.",
                "RAM 슬롯을 교차 장착해보세요."
            }),
        new DetectionRule("System", "disk", 7,
            "Disk Error 7", "저장장치 오류",
            "하드 드라이브 불량 섹터 또는 연결 불량 가능성", "HIGH",
            new List<string>
            {
                "SMART 상태를 확인하세요 (CrystalDiskInfo 등).",
                "즉시 중요 데이터를 백업하세요.",
                "SATA/NVMe 케이블 연결 상태를 확인하세요.",
                "chkdsk /f /r 명령으로 디스크 오류를 검사하세요."
            }),
        new DetectionRule("System", "disk", 51,
            "Disk Error 51", "저장장치 오류",
            "저장장치 페이징 오류 가능성", "MEDIUM",
            new List<string>
            {
                "디스크 연결 케이블을 점검하세요.",
                "SMART 상태를 확인하세요.",
                "중요 파일을 백업하세요."
            }),
        new DetectionRule("System", "nvlddmkm", 4101,
            "Display Driver Crash", "그래픽 드라이버 크래시",
            "그래픽 드라이버 응답 없음 (TDR) 가능성", "MEDIUM",
            new List<string>
            {
                "NVIDIA 드라이버를 최신 버전으로 업데이트하세요.",
                "GPU 온도를 점검하세요 (MSI Afterburner 등).",
                "GPU 오버클럭 설정을 제거하세요.",
                "게임 중 발생 시 그래픽 설정 품질을 낮춰보세요."
            }),
        new DetectionRule("System", "amdkmdag", 4101,
            "그래픽 드라이버 크래시 (AMD)", "그래픽 드라이버 크래시",
            "AMD 그래픽 드라이버 응답 없음 (TDR)", "MEDIUM",
            new List<string>
            {
                "AMD 드라이버를 최신 버전으로 업데이트하세요.",
                "GPU 온도를 점검하세요 (GPU-Z 등).",
                "GPU 오버클럭 설정을 제거하세요.",
                "전원 설정에서 '고성능' 모드로 변경해보세요."
            }),
    };

    /// <summary>XPath Query에 사용할 로그 이름별 통과 필터</summary>
    public static string BuildXPath(string logName)
    {
        // For "System", each rule becomes a clause such as "(Provider[@Name='disk'] and
        // EventID=7)". Distinct drops repeated provider/id pairs, and the clauses are then joined
        // with " or " inside "*[System[...]]". The log name is compared case-insensitively.
        var clauses = All
            .Where(r => string.Equals(r.LogName, logName, StringComparison.OrdinalIgnoreCase))
            .Select(r => $"(Provider[@Name='{r.ProviderName}'] and EventID={r.EventId})")
            .Distinct()
            .ToList();
        // A log name with no rules gives an empty string instead of a query.
        return clauses.Count == 0 ? "" : $"*[System[{string.Join(" or ", clauses)}]]";
    }

    /// <summary>
    /// Ignores the log name and matches on the provider name (case-insensitively) and the event id.
    /// The first rule in list order wins. An empty provider matches nothing, because every rule has
    /// a provider name.
    /// </summary>
    public static DetectionRule? Match(string providerName, int eventId) =>
        All.FirstOrDefault(r =>
            string.Equals(r.ProviderName, providerName, StringComparison.OrdinalIgnoreCase)
            && r.EventId == eventId);
}

internal static class EventConverter
{
    public static ErrorLogEntry? Convert(EventRecord record)
    {
        // Events that no rule covers give null, so records that get past the query filter but
        // match no rule are dropped here.
        var rule = Rules.Match(record.ProviderName ?? "", record.Id);
        if (rule is null) return null;

        // Source combines provider and id, e.g. "disk (EventID 7)". DeviceName is always the local
        // machine name, not a value read from the record.
        return new ErrorLogEntry
        {
            DeviceName = Environment.MachineName,
            ErrorType = rule.ErrorType,
            ErrorCode = rule.ErrorCode,
            Source = $"{record.ProviderName} (EventID {record.Id})",
            EstimatedCause = rule.EstimatedCause,
            Severity = rule.Severity,
            CreatedAt = record.TimeCreated?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "",
            SolutionTips = rule.SolutionTips,
            EventRecordId = record.RecordId ?? 0
        };
    }
}
