using Google.Cloud.Firestore;
using Xunit;

public class PairingTests : TestHome
{
    [Fact]
    public void GoodCode_RegistersDeviceAndMarksCodeUsed()
    {
        var cfg = Pair();

        Assert.Equal("user-1", cfg.UserId);
        var device = ReadDoc($"users/user-1/devices/{cfg.DeviceId}")!;
        Assert.Equal(true, device["isLinked"]);
        Assert.Equal("linked", device["status"]);
        var code = ReadDoc("pairing_codes/ABCD-1234")!;
        Assert.Equal(true, code["used"]);
        Assert.Equal(cfg.DeviceId, code["deviceId"]);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("""{"userId": {"stringValue": "user-1"}, "expiresAt": {"timestampValue": "2020-01-01T00:00:00Z"}}""")]
    [InlineData("""{"userId": {"stringValue": "user-1"}, "used": {"booleanValue": true}}""")]
    [InlineData("""{"used": {"booleanValue": false}}""")]
    public void RejectedCode_ThrowsAndRegistersNothing(string? codeDoc)
    {
        if (codeDoc is not null) WriteDoc("pairing_codes/ABCD-1234", codeDoc);

        Assert.Throws<InvalidOperationException>(
            () => PairingHelper.ValidateAndPairAsync(Db, "ABCD-1234").GetAwaiter().GetResult());
        Assert.False(Directory.Exists(Path.Combine(Home, "firestore", ProjectId, "users")));
    }
}

public class UploaderTests : TestHome
{
    [Fact]
    public async Task CheckIsLinked_FollowsTheDeviceDocument()
    {
        Assert.False(await new FirestoreUploader(ProjectId, "user-1", "missing").CheckIsLinkedAsync());

        var cfg = Pair();
        var uploader = new FirestoreUploader(ProjectId, cfg.UserId, cfg.DeviceId);
        Assert.True(await uploader.CheckIsLinkedAsync());

        var device = $"users/user-1/devices/{cfg.DeviceId}";
        WriteDoc(device, """{"isLinked": {"booleanValue": false}, "status": {"stringValue": "linked"}}""");
        Assert.False(await uploader.CheckIsLinkedAsync());
        WriteDoc(device, """{"status": {"stringValue": "disconnected"}}""");
        Assert.False(await uploader.CheckIsLinkedAsync());
    }

    [Fact]
    public async Task UploadAsync_WritesTheRecordOnce()
    {
        var uploader = new FirestoreUploader(ProjectId, "user-1", "device-1");
        var entry = new ErrorLogEntry
        {
            EventRecordId = 7, ErrorCode = "Disk Error 7", Severity = "HIGH", CreatedAt = "2026-12-13 09:30",
            SolutionTips = new List<string> { "a", "b" },
        };

        Assert.True(await uploader.UploadAsync(entry));
        Assert.False(await uploader.UploadAsync(entry));

        var doc = ReadDoc("users/user-1/devices/device-1/error_logs/agent_7")!;
        Assert.Equal("Disk Error 7", doc["errorCode"]);
        Assert.Equal("2026-12-13 09:30", doc["createdAt"]);
        Assert.Equal(7L, doc["eventRecordId"]);
        Assert.Equal(new List<object> { "a", "b" }, doc["solutionTips"]);
    }

    [Fact]
    public async Task HeartbeatAndHardware_UpdateThePairedDevice()
    {
        var cfg = Pair();
        var uploader = new FirestoreUploader(ProjectId, cfg.UserId, cfg.DeviceId);
        var device = $"users/user-1/devices/{cfg.DeviceId}";
        var pairedSeen = ((Timestamp)ReadDoc(device)!["lastSeenAt"]).ToDateTime();
        Thread.Sleep(20);

        await uploader.UpdateLastSeenAsync();
        await uploader.UpdateHardwareInfoAsync(HardwareScanner.Scan());

        var doc = ReadDoc(device)!;
        Assert.True(((Timestamp)doc["lastSeenAt"]).ToDateTime() > pairedSeen);
        Assert.True((double)doc["ramTotalGb"] > 0);
        Assert.NotEqual("알 수 없음", doc["storageSummary"]);
        Assert.True(doc["isLinked"] is true);
    }

    [Fact]
    public async Task HeartbeatAndHardware_OnMissingDevice_OnlyWarn()
    {
        var uploader = new FirestoreUploader(ProjectId, "user-1", "missing");

        await uploader.UpdateLastSeenAsync();
        await uploader.UpdateHardwareInfoAsync(new HardwareInfo());

        Assert.Null(ReadDoc("users/user-1/devices/missing"));
    }
}
