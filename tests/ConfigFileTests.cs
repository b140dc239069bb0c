using System.Text.Json.Serialization;
using Obvaro.Desktop.Companion.Utils;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

public class ConfigFileTests
{
    // Stands for Settings: plain values and an enum stored as a string.
    public class SampleSettings : ConfigFile<SampleSettings>
    {
        public string? LastPath { get; set; }
        public double DockedWindowWidth { get; set; } = 320;
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LogLevel LogLevel { get; set; } = LogLevel.Info;
    }

    private static string TempPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");

    [Fact]
    public void MissingOrUnreadableFileGivesTheDefaults()
    {
        var path = TempPath();
        Assert.Equal(320, SampleSettings.load(path).DockedWindowWidth);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");
        var loaded = SampleSettings.load(path);
        Assert.Equal(LogLevel.Info, loaded.LogLevel);
        Assert.Null(loaded.LastPath);
    }

    [Fact]
    public void SaveThenLoadGivesBackWhatWasSaved()
    {
        var path = TempPath();
        var settings = SampleSettings.load(path);
        settings.LastPath = @"C:\Users\me";
        settings.DockedWindowWidth = 480;
        settings.LogLevel = LogLevel.Warning;
        settings.save();

        Assert.Contains("\"Warning\"", File.ReadAllText(path));
        var loaded = SampleSettings.load(path);
        Assert.Equal(@"C:\Users\me", loaded.LastPath);
        Assert.Equal(480, loaded.DockedWindowWidth);
        Assert.Equal(LogLevel.Warning, loaded.LogLevel);
    }
}
