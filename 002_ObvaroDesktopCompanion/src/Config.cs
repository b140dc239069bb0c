using Obvaro.Desktop.Companion.Utils;
using System.Text.Json.Serialization;

namespace Obvaro.Desktop.Companion;

class Config : ConfigFile<Config>
{
    public const string DefaultUpdateUrl = "https://updates.vendor.example/standalone/releases/latest/x64";
    public string AppUrl { get; set; }
    public string UpdateUrl { get; set; }
    public string Environment { get; set; } = string.Empty;
    /// <summary>
    /// The Entra ID tenant and app client id that a mini-app's id token must come from to register
    /// with the IPC server; while unset, none registers.
    /// </summary>
    public string TenantId { get; set; }
    public string ClientId { get; set; }

    /// <summary> The value of this is not stored in the config file </summary>
    [JsonIgnore]
    public int IpcPort { get; set; } = 20101;

    public Config()
    {
        // Registry values supply the defaults; the config file loaded below can then override
        // them.
        AppUrl = RegConfig.GetValue("AppUrl", "https://app.vendor.example")!;
        UpdateUrl = RegConfig.GetValue("UpdateUrl", DefaultUpdateUrl)!;
        TenantId = RegConfig.GetValue("TenantId", string.Empty)!;
        ClientId = RegConfig.GetValue("ClientId", string.Empty)!;
    }

    public static Config Conf { get; } = load(typeof(Config).Assembly.Location + ".config");
}
