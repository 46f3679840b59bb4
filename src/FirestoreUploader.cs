/*
 * Writes agent data to Firestore under users/{userId}/devices/{deviceId}. Error entries go into
 * that device's error_logs subcollection, while lastSeenAt, hardware fields and link status are
 * stored on the device document itself. UploadAsync is the only method that lets exceptions
 * escape, so its caller decides how a failure is counted. The other methods catch every exception,
 * log a warning and carry on. CheckIsLinkedAsync reads the device document so the agent can decide
 * at startup whether to keep running.
 */
using Google.Cloud.Firestore;

internal sealed class FirestoreUploader
{
    private readonly FirestoreDb _db;
    private readonly string      _userId;
    private readonly string      _deviceId;

    public FirestoreUploader(string projectId, string userId, string deviceId)
    {
        _db       = FirestoreDb.Create(projectId);
        _userId   = userId;
        _deviceId = deviceId;
    }

    private CollectionReference ErrorLogsCol =>
        _db.Collection("users")
           .Document(_userId)
           .Collection("devices")
           .Document(_deviceId)
           .Collection("error_logs");

    // users/{uid}/devices/{did} 문서 참조
    private DocumentReference DeviceDoc =>
        _db.Collection("users")
           .Document(_userId)
           .Collection("devices")
           .Document(_deviceId);

    /// <summary>
    /// EventRecordId를 문서 ID로 사용해 중복을 차단한다.
    /// 이미 존재하면 false 반환, 신규 업로드 시 true 반환.
    /// </summary>
    public async Task<bool> UploadAsync(ErrorLogEntry entry, CancellationToken cancellationToken = default)
    {
        // The ID depends only on the record ID, so record 1234 always becomes agent_1234 and
        // uploading the same event again targets the same document.
        var docId = $"agent_{entry.EventRecordId}";
        var docRef = ErrorLogsCol.Document(docId);

        // When the document already exists, the method returns false without writing, and
        // UploadQueue records that as a skip.
        var existing = await docRef.GetSnapshotAsync(cancellationToken);
        if (existing.Exists)
            return false;

        var data = new Dictionary<string, object>
        {
            ["deviceName"]     = entry.DeviceName,
            ["errorType"]      = entry.ErrorType,
            ["errorCode"]      = entry.ErrorCode,
            ["source"]         = entry.Source,
            ["estimatedCause"] = entry.EstimatedCause,
            ["severity"]       = entry.Severity,
            ["createdAt"]      = entry.CreatedAt,
            ["solutionTips"]   = entry.SolutionTips,
            ["eventRecordId"]  = entry.EventRecordId
        };

        // Without merge options, SetAsync writes the whole dictionary as the document's content.
        await docRef.SetAsync(data, cancellationToken: cancellationToken);
        return true;
    }

    /// <summary>
    /// devices/{deviceId}.lastSeenAt 을 현재 시각(UTC)으로 갱신한다.
    /// </summary>
    public async Task UpdateLastSeenAsync()
    {
        try
        {
            var updates = new Dictionary<string, object>
            {
                ["lastSeenAt"] = Timestamp.FromDateTime(DateTime.UtcNow)
            };
            // UpdateAsync changes only the listed fields and fails if the device document does not
            // exist; that failure ends in the warning below.
            await DeviceDoc.UpdateAsync(updates);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"lastSeenAt 갱신 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// devices/{deviceId}에 PC 하드웨어 정보를 기록한다.
    /// </summary>
    public async Task UpdateHardwareInfoAsync(HardwareInfo hw)
    {
        try
        {
            var updates = new Dictionary<string, object>
            {
                ["osName"]             = hw.OsName,
                ["osVersion"]          = hw.OsVersion,
                ["cpuName"]            = hw.CpuName,
                ["gpuName"]            = hw.GpuName,
                ["ramTotalGb"]         = hw.RamTotalGb,
                ["motherboard"]        = hw.Motherboard,
                ["biosVersion"]        = hw.BiosVersion,
                ["storageSummary"]     = hw.StorageSummary,
                ["agentVersion"]       = hw.AgentVersion,
                ["lastHardwareScanAt"] = Timestamp.FromDateTime(DateTime.UtcNow)
            };
            // Only these fields are overwritten; other device fields, such as lastSeenAt or
            // isLinked, are left as they are.
            await DeviceDoc.UpdateAsync(updates);
            AppLogger.Ok("하드웨어 정보 Firestore 업데이트 완료");
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"하드웨어 정보 업데이트 실패 (계속 실행): {ex.Message}");
        }
    }

    /// <summary>
    /// 에이전트 시작 시 Firestore에서 연결 상태를 확인한다.
    /// isLinked가 false 또는 status가 "disconnected"이면 false 반환.
    /// status 필드가 없으면 true 반환.
    /// </summary>
    public async Task<bool> CheckIsLinkedAsync()
    {
        try
        {
            var snap = await DeviceDoc.GetSnapshotAsync();
            // A missing device document counts as unlinked, unlike a failed read, which counts as
            // linked.
            if (!snap.Exists) return false;

            var data = snap.ToDictionary();

            // A boolean isLinked takes precedence over status, so isLinked=true with status
            // "disconnected" returns true; an isLinked value that is not a bool is ignored.
            if (data.TryGetValue("isLinked", out var isLinkedVal) && isLinkedVal is bool isLinkedBool)
                return isLinkedBool;

            if (data.TryGetValue("status", out var statusVal) && statusVal is string statusStr)
                return statusStr != "disconnected";

            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"연결 상태 확인 실패 (계속 실행): {ex.Message}");
            // A read error such as a network problem returns true, so it does not stop the agent.
            return true;
        }
    }

    public FirestoreDb Db => _db;
}
