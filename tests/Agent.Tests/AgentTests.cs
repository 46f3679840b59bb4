using System.Windows.Forms;
using Xunit;

public class AgentTests : TestHome
{
    [Fact]
    public void Config_SavesLoadsAndDeletes()
    {
        new AgentConfig { UserId = "user-1", DeviceId = "device-1", DeviceName = "pc", ProjectId = ProjectId }.Save();
        var loaded = AgentConfig.Load()!;
        Assert.Equal(("user-1", "device-1", ProjectId), (loaded.UserId, loaded.DeviceId, loaded.ProjectId));

        File.WriteAllText(AgentConfig.FilePath, """{"userId": "user-1", "deviceId": ""}""");
        Assert.Null(AgentConfig.Load());

        AgentConfig.Delete();
        Assert.False(File.Exists(AgentConfig.FilePath));
    }

    [Fact]
    public void PairingDialog_ClosesOnlyOnAWellFormedCode()
    {
        using var dialog = new PairingDialog();
        var box = dialog.Controls.OfType<TextBox>().Single();
        var ok = dialog.Controls.OfType<Button>().Single();
        var error = dialog.Controls.OfType<Label>().Last();
        var seen = new List<(DialogResult, string)>();
        dialog.Shown += (_, _) =>
        {
            foreach (var code in new[] { "ABCD1234", "ABCDE-123", "abcd-1234" })
            {
                box.Text = code;
                ok.PerformClick();
                seen.Add((dialog.DialogResult, error.Text));
            }
            // Ends the modal loop should no code have closed it, so a fault fails instead of hanging.
            if (dialog.DialogResult == DialogResult.None) dialog.Close();
        };

        var result = dialog.ShowDialog();

        Assert.Equal(DialogResult.None, seen[0].Item1);
        Assert.StartsWith("형식이 올바르지 않습니다", seen[0].Item2);
        Assert.Equal(DialogResult.None, seen[1].Item1);
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal("ABCD-1234", dialog.EnteredCode);
    }

    [Fact]
    public void AppLogger_WritesToTheLogFile()
    {
        AppLogger.Init();
        AppLogger.Error("test line");
        AppLogger.Dispose();
        AppLogger.Dispose();

        Assert.StartsWith(Home, AppLogger.LogPath);
        Assert.Contains("[ERROR] test line", File.ReadAllText(AppLogger.LogPath));
    }
}
