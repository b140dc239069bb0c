/*
 * Per-user settings saved as JSON in the user data folder: window placement, docking, auto-hide,
 * topmost, language, logging and dev-tools options. Two features live in the registry instead:
 * start-with-Windows through the per-user Run key, and registration of the obvarodesktop: URL
 * scheme.
 */
using Obvaro.Desktop.Companion.Utils;
using Microsoft.Win32;
using System.IO;
using System.Text.Json.Serialization;

namespace Obvaro.Desktop.Companion;

class Settings : ConfigFile<Settings>
{
    const string runRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    public bool IsMaximized { get; set; } = false;
    public WindowPlacementData Placement { get; set; } = new();
    public double DockedWindowWidth { get; set; } = 0;
    public Edge Edge { get; set; }
    public bool AutoHide { get; set; } = false;
    public bool AlwaysOnTop { get; set; } = false;

    /// <summary>
    /// Read straight from the per-user Run key rather than the settings file, so it reflects
    /// changes made outside the app; kept out of the file, so load and save never touch the key.
    /// </summary>
    [JsonIgnore]
    public bool StartWithWindows
    {
        get
        {
            // The Run key is opened writable even for reads; the value is named after the product.
            using var key = Registry.CurrentUser.OpenSubKey(runRegKey, true);
            return key.GetValue(Globals.getProductName()) != null;
        }
        set
        {
            using var key = Registry.CurrentUser.OpenSubKey(runRegKey, true);
            if (value)
            {
                // The path is quoted so one containing spaces still launches as a single program.
                key.SetValue(Globals.getProductName(), $"\"{Environment.ProcessPath}\"");
            }
            else
            {
                // With false, no exception is thrown when the value is already absent.
                key.DeleteValue(Globals.getProductName(), false);
            }
        }
    }

    public string? Language { get; set; }

    public bool AllowDevTools { get; set; } = false;

    public bool LogToWebView { get; set; } = false;

    public bool LogWebConsole { get; set; } = false;

    /// <summary>
    /// Written to JSON as the enum's name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public LogLevel LogLevel { get; set; } = LogLevel.Info;

    public string? LastPath { get; set; } = null;

    /// <summary>
    /// Loaded once, on first use of the class, from the product-named .json file in the user data
    /// folder.
    /// </summary>
    public static Settings UserSettings { get; } = load(Path.Combine(Globals.getUserDataFolder(), Globals.getProductName() + ".json"));

    public static void RegisterProtocolScheme()
    {
        var exePath = Environment.ProcessPath;

        // Without a known process path there is nothing to register.
        if (string.IsNullOrEmpty(exePath))
            return;

        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\obvarodesktop");
        key.SetValue("", "URL:obvarodesktop Protocol");
        // The empty "URL Protocol" value marks the key as a URL scheme, so obvarodesktop: links
        // launch the app.
        key.SetValue("URL Protocol", "");

        using var iconKey = key.CreateSubKey(@"DefaultIcon");
        iconKey.SetValue("", $"\"{exePath}\",0");

        using var commandKey = key.CreateSubKey(@"shell\open\command");
        // The clicked URL reaches the app as its single quoted argument "%1".
        commandKey.SetValue("", $"\"{exePath}\" \"%1\"");
    }
}
