using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obvaro.Desktop.Companion.Utils;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>JSON payload of obvaro.write-clipboard, parsed from the wire by the bridge.</summary>
internal class ClipboardWritePayload
{
    /// <summary>"copy" (default) or "cut".</summary>
    [JsonPropertyName("operation")]
    public string Operation { get; set; } = "copy";

    /// <summary>Files or folders to place on the clipboard.</summary>
    [JsonPropertyName("items")]
    public List<ClipboardWriteItem> Items { get; set; } = [];

    /// <summary>Origin URL.</summary>
    [JsonPropertyName("sourceLocationUrl")]
    public string SourceLocationUrl { get; set; } = string.Empty;

    /// <summary>Opaque JSON the bridge stamps onto the clipboard under its own clipboard format.</summary>
    [JsonPropertyName("internalJson")]
    public string InternalJson { get; set; } = string.Empty;

    /// <summary>
    /// Per-address auth tokens the companion uses when lazily fetching each item's
    /// download URL via HttpAuthStream. Null/empty in legacy callers.
    /// </summary>
    [JsonPropertyName("tokensByAddress")]
    public Dictionary<string, string>? TokensByAddress { get; set; }
}

/// <summary>
/// A single entry in the items array, as it arrives on the wire.
/// </summary>
internal class ClipboardWriteItem
{
    /// <summary>
    /// Defaults to "file" when the JSON leaves it out.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "file";

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("address")]
    public string Address { get; set; } = string.Empty;

    /// <summary>
    /// Zero when not supplied. A descriptor built from a zero size omits the size flag.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; } = 0;

    /// <summary>
    /// Stays null when the JSON has no modified time.
    /// </summary>
    [JsonPropertyName("modified")]
    public string? Modified { get; set; } = null;
}

/// <summary>
/// Summary of one clipboard build, as ClipboardBridgeFactory.BuildAsync reports it.
/// </summary>
internal readonly struct BridgeBuildResult
{
    public string Mode { get; init; }
    public int Count { get; init; }
    public int Files { get; init; }
    public int Failures { get; init; }
}
