/*
 * Redeems a pairing code against Firestore. It reads the code document and rejects codes that are
 * missing, expired, already used or lack a userId, then marks the code used and creates the device
 * document. Rejections are thrown as InvalidOperationException with a message meant for the user.
 * Errors from the Firestore calls themselves propagate unchanged.
 */
using System;
using System.Threading.Tasks;
using Google.Cloud.Firestore;

internal static class PairingHelper
{
    /// <summary>
    /// pairing_codes/{code} 를 검증하고 users/{userId}/devices/{deviceId} 에 등록한 후 AgentConfig 반환
    /// </summary>
    public static async Task<AgentConfig> ValidateAndPairAsync(FirestoreDb db, string code)
    {
        var docRef = db.Collection("pairing_codes").Document(code);
        var snap = await docRef.GetSnapshotAsync();

        if (!snap.Exists)
            throw new InvalidOperationException("코드를 찾을 수 없습니다. 앱에서 새 코드를 생성하세요.");

        var data = snap.ToDictionary();

        // 만료 검사
        if (data.TryGetValue("expiresAt", out var expObj) && expObj is Timestamp expTs)
        {
            // Expiry is checked only when expiresAt is stored as a Timestamp; a missing field or
            // one of another type skips the check. The comparison is done in UTC.
            if (DateTime.UtcNow > expTs.ToDateTime())
                throw new InvalidOperationException("만료된 코드입니다. 앱에서 새 코드를 생성하세요.");
        }

        // 이미 사용됨 검사
        if (data.TryGetValue("used", out var usedObj) && usedObj is true)
            throw new InvalidOperationException("이미 사용된 코드입니다. 앱에서 새 코드를 생성하세요.");

        // The code must carry a non-empty string userId; otherwise pairing stops before any write
        // is made.
        var userId = data.TryGetValue("userId", out var uObj) && uObj is string uid && !string.IsNullOrEmpty(uid)
            ? uid
            : throw new InvalidOperationException("코드의 userId가 유효하지 않습니다.");

        // A new GUID is made on every pairing, so pairing the same PC again creates a new device
        // document instead of reusing the old one.
        var deviceId = Guid.NewGuid().ToString();
        var deviceName = Environment.MachineName;
        // One timestamp is used for pairedAt on the code and for pairedAt and lastSeenAt on the
        // device, so the three values are identical.
        var now = Timestamp.FromDateTime(DateTime.UtcNow);

        // 코드를 used=true로 업데이트
        await docRef.UpdateAsync(new System.Collections.Generic.Dictionary<string, object>
        {
            ["used"]     = true,
            ["deviceId"] = deviceId,
            ["pairedAt"] = now,
        });

        // users/{userId}/devices/{deviceId} 등록
        await db.Collection("users")
            .Document(userId)
            .Collection("devices")
            .Document(deviceId)
            .SetAsync(new System.Collections.Generic.Dictionary<string, object>
            {
                ["deviceId"]   = deviceId,
                ["deviceName"] = deviceName,
                ["pairedAt"]   = now,
                ["lastSeenAt"] = now,
                ["isLinked"]   = true,
                ["status"]     = "linked",
            });

        AppLogger.Ok($"페어링 성공: userId={userId}, deviceId={deviceId}");

        // ProjectId stays empty. Load requires only UserId and DeviceId, so a config saved from
        // this result still loads.
        return new AgentConfig
        {
            UserId     = userId,
            DeviceId   = deviceId,
            DeviceName = deviceName,
        };
    }
}
