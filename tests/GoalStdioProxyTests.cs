/*
 * Runs GoalStdioProxy.exe from its own fresh folder, so that the GoalStdioProxy.json placed beside
 * it is under the test's control. The test steps through three configurations. With no file,
 * stderr shows FileNotFoundException. With a relative binary path, or with registryDirectory left
 * out, it shows InvalidDataException. Every case exits with code 1.
 */
using System.IO;
using Xunit;

public class GoalStdioProxyTests
{
    [Fact]
    public void MissingOrWrongConfigEndsWithItsErrorType()
    {
        // A unique folder per run, so no config left by another run can be picked up.
        var folder = Path.Combine(Path.GetTempPath(), "proxy-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The program is copied rather than run from out/, because the config is looked for next
        // to the program being run.
        File.Copy(Path.Combine(Programs.Out, "GoalStdioProxy.exe"), Path.Combine(folder, "GoalStdioProxy.exe"));
        var config = Path.Combine(folder, "GoalStdioProxy.json");
        try
        {
            // No JSON file exists yet at this point.
            var result = Programs.Run("GoalStdioProxy.exe", "app-server", folder: folder);
            Assert.Equal(1, result.Code);
            Assert.Equal("GoalStdioProxy: FileNotFoundException", result.Error.Trim());
            // A relative path, then a missing key.
            File.WriteAllText(config, "{\"node\":\"/usr/bin/node\",\"binary\":\"codex\",\"owner\":\"/o.js\",\"relay\":\"/r\",\"registryDirectory\":\"/reg\"}");
            // Every other path in this config is absolute, so only "codex" can be the cause of the
            // error.
            result = Programs.Run("GoalStdioProxy.exe", "app-server", folder: folder);
            Assert.Equal(1, result.Code);
            Assert.Equal("GoalStdioProxy: InvalidDataException", result.Error.Trim());
            // The binary is now absolute, and registryDirectory is the one key left out.
            File.WriteAllText(config, "{\"node\":\"/usr/bin/node\",\"binary\":\"/bin/codex\",\"owner\":\"/o.js\",\"relay\":\"/r\"}");
            result = Programs.Run("GoalStdioProxy.exe", "app-server", folder: folder);
            Assert.Equal(1, result.Code);
            Assert.Equal("GoalStdioProxy: InvalidDataException", result.Error.Trim());
        }
        finally { Directory.Delete(folder, true); }
    }
}
