using Obvaro.Desktop.Companion.Utils;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

/// <summary>
/// Lowers the shared Logger's Level, so it runs alone: the assembly disables parallel tests. The
/// calls pass web = false, since the web path names WPF types that don't load here.
/// </summary>
public class LoggerTests
{
    [Fact]
    public void WritesAtOrAboveLevelAndRotatesAFullFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var logFile = Path.Combine(folder, "New Obvaro.log");
        var level = Logger.Log.Level;
        try
        {
            Logger.Log.Level = LogLevel.Info;
            Logger.Log.LogPath = folder;

            Logger.Log.log(LogLevel.Verbose, false, "dropped {0}", 1);
            Logger.Log.log(LogLevel.Warning, false, "kept {0}", 2);
            var text = File.ReadAllText(logFile);
            Assert.DoesNotContain("dropped", text);
            Assert.Contains("[Warning] kept 2", text);

            File.WriteAllText(logFile, new string('x', 1024 * 1024));
            Logger.Log.log(LogLevel.Error, false, "after rotation");
            Assert.Equal(1024 * 1024, new FileInfo(Path.Combine(folder, "New Obvaro.1.log")).Length);
            Assert.Contains("[Error] after rotation", File.ReadAllText(logFile));
        }
        finally
        {
            Logger.Log.Level = level;
            Logger.Log.LogPath = null;
            Directory.Delete(folder, true);
        }
    }
}
