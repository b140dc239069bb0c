using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using Obvaro.Desktop.Companion.Utils;
using COMTYPE = System.Runtime.InteropServices.ComTypes;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>
/// Metadata for a single file or folder leaf inside a clipboard payload.
/// </summary>
internal class ClipboardLeaf
{
    /// <summary>The leaf's filename without any parent path.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The HTTP download URL for this leaf.</summary>
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>The Obvaro stable instance address for this leaf.</summary>
    public string Address { get; set; } = string.Empty;

    /// <summary>True if the leaf is a folder.</summary>
    public bool IsFolder { get; set; }

    /// <summary>Size in bytes. Optional — used only to populate the FILEDESCRIPTOR for stream-mode.</summary>
    public long Size { get; set; }

    /// <summary>Modified time as 100-ns Windows FILETIME. Optional.</summary>
    public long? ModifiedFileTime { get; set; }
}

/// <summary>
/// Clipboard / drag data object. In stream mode it fetches its payload over HTTP on demand.
/// </summary>
internal class ClipboardBridge : COMTYPE.IDataObject, ClipboardFormats.IDataObjectAsyncCapability
{
    /// <summary>
    /// Both drop-effect formats are registered once per process; every instance compares incoming
    /// cfFormat values against these same ids.
    /// </summary>
    private static readonly ushort _cfPreferredDropEffect = (ushort)ClipboardFormats.RegisterClipboardFormat(ClipboardFormats.CFSTR_PREFERREDDROPEFFECT);
    private static readonly ushort _cfPerformedDropEffect = (ushort)ClipboardFormats.RegisterClipboardFormat(ClipboardFormats.CFSTR_PERFORMEDDROPEFFECT);
    private static readonly ushort _cfObvaroClipboard = (ushort)ClipboardFormats.RegisterClipboardFormat(ClipboardFormats.CFSTR_OBVARO_CLIPBOARD);

    private static readonly ushort _cfFileDescriptorW = (ushort)ClipboardFormats.RegisterClipboardFormat(ClipboardFormats.CFSTR_FILEDESCRIPTORW);
    private static readonly ushort _cfFileContents = (ushort)ClipboardFormats.RegisterClipboardFormat(ClipboardFormats.CFSTR_FILECONTENTS);
    private static readonly ushort _cfFileNameA = (ushort)ClipboardFormats.RegisterClipboardFormat("FileName");
    private static readonly ushort _cfFileNameW = (ushort)ClipboardFormats.RegisterClipboardFormat("FileNameW");

    /// <summary>
    /// CF_HDROP is a predefined clipboard format, so it has a fixed id and is not registered.
    /// </summary>
    private const ushort CfHDrop = ClipboardFormats.CF_HDROP;

    /// <summary>
    /// These flags tell the consumer which FILEDESCRIPTORW fields hold real values;
    /// BuildDescriptors sets only those it has data for.
    /// </summary>
    private const uint FdAttributes = (uint)ClipboardFormats.FileDescriptorFlags.Attributes;
    private const uint FdWritesTime = (uint)ClipboardFormats.FileDescriptorFlags.WritesTime;
    private const uint FdFileSize = (uint)ClipboardFormats.FileDescriptorFlags.FileSize;
    private const uint FdProgressUi = (uint)ClipboardFormats.FileDescriptorFlags.ProgressUI;
    private const uint FdUnicode = (uint)ClipboardFormats.FileDescriptorFlags.Unicode;

    // Read-side releaser for PERFORMEDDROPEFFECT — the drop target hands the medium to us.
    [DllImport("ole32.dll", EntryPoint = "ReleaseStgMedium")]
    private static extern void ReleaseStgMedium(ref COMTYPE.STGMEDIUM medium);

    /// <summary>
    /// Chosen by the constructor and never changed, so the same instance always answers
    /// EnumFormatEtc, QueryGetData and GetData for the same mode.
    /// </summary>
    private enum Mode
    {
        /// <summary>CF_HDROP, paths named up-front. Default for legacy callers.</summary>
        PreFetch,

        /// <summary>FileGroupDescriptor + IStream on demand; auth tokens captured at ctor.</summary>
        Stream,
    }

    private readonly Mode _mode;
    private readonly List<string> _localPaths;       // pre-fetch mode (drag-in): the local files we hand out
    private readonly List<ClipboardLeaf> _streamFiles;       // stream mode: the file leaves we'll serve
    private readonly Dictionary<string, string> _tokensByAddress;  // stream mode: per-leaf auth token
    private readonly ClipboardFormats.DropEffect _preferredEffect;
    private readonly string _internalJson;
    /// <summary>
    /// In stream mode this is the same list as _streamFiles; in pre-fetch mode the caller supplies
    /// it separately from the paths.
    /// </summary>
    private readonly List<ClipboardLeaf> _leaves; // union of both modes for paste:completed event
    // Whether path-named formats (CF_HDROP, FileName/FileNameW) are offered in stream mode.
    // Their paths are materialised to temp files on the first request and cached.
    private readonly bool _exposePathFormats = true;
    /// <summary>
    /// Guards _materializedPaths so that two GetData calls never download the payload twice at the
    /// same moment.
    /// </summary>
    private readonly object _materializeLock = new();
    private List<string>? _materializedPaths;
    private readonly Func<bool>? _suppressPathWhenTrue;
    /// <summary>
    /// The callback is run on every query, so suppression can switch on or off while the object is
    /// alive.
    /// </summary>
    private bool PathFormatsAvailable => _exposePathFormats && !(_suppressPathWhenTrue?.Invoke() ?? false);
    // Drag-out callers pass a suppression callback; clipboard callers leave it null.
    private bool IsDragOut => _suppressPathWhenTrue != null;
    private bool IsStreamMode => _mode == Mode.Stream;

    // Async-capability state reported back to the drop target.
    private bool _isAsyncMode = false;
    /// <summary>
    /// Written only by StartOperation and EndOperation and read back through InOperation.
    /// </summary>
    private bool _isInOperation = false;

    // Cross-format dedupe latch for paste:completed. Explorer post-paste may signal
    // both PERFORMEDDROPEFFECT (SetData with release=true) and EndOperation with
    // dwEffects set. We want exactly one fire per Paste; whichever lands first wins.
    private int _pasteCompletedLatch = 0;

    /// <summary>Pre-fetch constructor: exposes already-local paths via CF_HDROP.</summary>
    public ClipboardBridge(
        List<string> localPaths,
        ClipboardFormats.DropEffect preferredEffect,
        string internalJson,
        List<ClipboardLeaf> leaves)
    {
        _mode = Mode.PreFetch;
        // Drops blank, relative and missing paths, so CF_HDROP only names entries that exist when
        // the object is built; the list can end up empty.
        _localPaths = localPaths.Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathRooted(p) && (File.Exists(p) || Directory.Exists(p))).ToList();
        _streamFiles = [];
        _tokensByAddress = [];
        _preferredEffect = preferredEffect;
        _internalJson = internalJson;
        _leaves = leaves;
    }

    /// <summary>Stream constructor: serves bytes via IStream on demand.</summary>
    public ClipboardBridge(
        List<ClipboardLeaf> streamFiles,
        Dictionary<string, string> tokensByAddress,
        ClipboardFormats.DropEffect preferredEffect,
        string internalJson,
        bool exposePathFormats = true,
        Func<bool>? suppressPathWhenTrue = null)
    {
        // Stream mode needs at least one leaf, which also lets GetData map lindex -1 to index 0.
        if (streamFiles.Count == 0)
        {
            throw new ArgumentException("Stream mode requires at least one file leaf", nameof(streamFiles));
        }

        // Each leaf is checked here so that token lookups in GetData and MaterializeAllLeaves do
        // not fail later.
        foreach (ClipboardLeaf f in streamFiles)
        {
            if (string.IsNullOrEmpty(f.Address))
            {
                throw new ArgumentException($"Leaf '{f.Name}' has no address", nameof(streamFiles));
            }

            if (!tokensByAddress.ContainsKey(f.Address))
            {
                throw new ArgumentException($"Leaf '{f.Name}' address '{f.Address}' has no token in the supplied map", nameof(tokensByAddress));
            }
        }

        _mode = Mode.Stream;
        _localPaths = [];
        _streamFiles = streamFiles;
        _tokensByAddress = tokensByAddress;
        _preferredEffect = preferredEffect;
        _internalJson = internalJson;
        _leaves = streamFiles;
        _exposePathFormats = exposePathFormats;
        _suppressPathWhenTrue = suppressPathWhenTrue;
    }

    internal static COMTYPE.FORMATETC NewFormat(ushort cf, COMTYPE.TYMED tymed, int lindex)
    {
        return new COMTYPE.FORMATETC
        {
            cfFormat = (short)cf,
            dwAspect = COMTYPE.DVASPECT.DVASPECT_CONTENT,
            lindex = lindex,
            ptd = IntPtr.Zero,
            tymed = tymed
        };
    }

    /// <summary>
    /// Change notifications are not supported, so advise registration always fails and no
    /// connection is handed out.
    /// </summary>
    public int DAdvise(ref COMTYPE.FORMATETC pFormatetc, COMTYPE.ADVF advf, COMTYPE.IAdviseSink adviseSink, out int connection)
    {
        connection = 0;
        return ClipboardFormats.OLE_E_ADVISENOTSUPPORTED;
    }

    public void DUnadvise(int connection)
    {
    }

    public int EnumDAdvise(out COMTYPE.IEnumSTATDATA enumAdvise)
    {
        enumAdvise = null!;
        return ClipboardFormats.OLE_E_ADVISENOTSUPPORTED;
    }

    public COMTYPE.IEnumFORMATETC EnumFormatEtc(COMTYPE.DATADIR direction)
    {
        List<COMTYPE.FORMATETC> formats = [];

        if (IsStreamMode)
        {
            // Path-named formats (CF_HDROP, FileName/FileNameW); FileName formats only for a single leaf.
            List<COMTYPE.FORMATETC> pathFormats = [];
            // Here only the constructor flag is checked, not the suppression callback, so formats
            // can be listed while QueryGetData and GetData refuse them.
            if (_exposePathFormats)
            {
                pathFormats.Add(NewFormat(CfHDrop, COMTYPE.TYMED.TYMED_HGLOBAL, -1));

                if (_streamFiles.Count == 1)
                {
                    pathFormats.Add(NewFormat(_cfFileNameW, COMTYPE.TYMED.TYMED_HGLOBAL, -1));
                    pathFormats.Add(NewFormat(_cfFileNameA, COMTYPE.TYMED.TYMED_HGLOBAL, -1));
                }
            }

            // Drag-out: path formats are announced ahead of the descriptor and contents.
            if (IsDragOut)
            {
                formats.AddRange(pathFormats);
            }

            // FileGroupDescriptorW: one descriptor per file leaf.
            formats.Add(NewFormat(_cfFileDescriptorW, COMTYPE.TYMED.TYMED_HGLOBAL, -1));

            // Stream mode: advertise one IStream per leaf via lindex. The
            // CFSTR_FILECONTENTS consumer calls GetData with lindex=0..N-1
            // to pull each IStream in order — hence N entries with distinct lindex
            // values rather than one.
            for (int i = 0; i < _streamFiles.Count; i++)
            {
                formats.Add(NewFormat(_cfFileContents, COMTYPE.TYMED.TYMED_ISTREAM, i));
            }

            // Clipboard: path formats follow the content formats.
            if (!IsDragOut)
            {
                formats.AddRange(pathFormats);
            }
        }
        else
        {
            // Preserve legacy pre-fetch behavior: CF_HDROP only.
            formats.Add(NewFormat(CfHDrop, COMTYPE.TYMED.TYMED_HGLOBAL, -1));
        }

        // Listed in both modes so the target can always read the requested effect and the internal
        // JSON.
        formats.Add(NewFormat(_cfPreferredDropEffect, COMTYPE.TYMED.TYMED_HGLOBAL, -1));
        formats.Add(NewFormat(_cfObvaroClipboard, COMTYPE.TYMED.TYMED_HGLOBAL, -1));

        return new FormatEnumerator(formats);
    }

    /// <summary>
    /// Returns the format with ptd cleared and reports it as not supported, so the caller keeps its
    /// own FORMATETC.
    /// </summary>
    public int GetCanonicalFormatEtc(ref COMTYPE.FORMATETC formatIn, out COMTYPE.FORMATETC formatOut)
    {
        formatOut = formatIn;
        formatOut.ptd = IntPtr.Zero;
        return ClipboardFormats.DV_E_FORMATETC;
    }

    public void GetData(ref COMTYPE.FORMATETC format, out COMTYPE.STGMEDIUM medium)
    {
        medium = default;
        ushort cf = (ushort)format.cfFormat;
        Logger.Log.Verbose($"ClipboardBridge.GetData: cf={cf} mode={(IsStreamMode ? "stream" : "prefetch")} lindex={format.lindex} tymed={format.tymed}");

        // Preferred DropEffect: the effect chosen by the caller.
        if (cf == _cfPreferredDropEffect && (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0)
        {
            medium.tymed = COMTYPE.TYMED.TYMED_HGLOBAL;
            medium.unionmember = ClipboardFormats.BuildDword((uint)_preferredEffect);
            return;
        }

        if (cf == _cfObvaroClipboard && (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0)
        {
            medium.tymed = COMTYPE.TYMED.TYMED_HGLOBAL;
            medium.unionmember = ClipboardFormats.BuildUtf8Bytes(_internalJson);
            return;
        }

        if (IsStreamMode)
        {
            // CF_FileDescriptorW — synthesised FILEGROUPDESCRIPTORW with one entry per file leaf.
            if (cf == _cfFileDescriptorW && (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0)
            {
                medium.tymed = COMTYPE.TYMED.TYMED_HGLOBAL;
                medium.unionmember = ClipboardFormats.BuildFileGroupDescriptor(BuildDescriptors(_streamFiles));
                return;
            }

            // CF_HDROP — materialise the full payload on demand and expose the local
            // temp paths via the standard CF_HDROP payload.
            if (PathFormatsAvailable && cf == CfHDrop && (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0)
            {
                medium.tymed = COMTYPE.TYMED.TYMED_HGLOBAL;
                // This call downloads every leaf to temp files before returning, so a CF_HDROP
                // request waits for the full payload.
                medium.unionmember = BuildHDrop(MaterializeAllLeaves());
                return;
            }

            // CF_FileName / CF_FileNameW — gated on suppress flag and single-leaf drops
            // (multi-leaf can't fit in a single NUL-terminated filename).
            if (PathFormatsAvailable
                && (cf == _cfFileNameA || cf == _cfFileNameW)
                && (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0
                && _streamFiles.Count == 1)
            {
                // Single-leaf case only, so element 0 is the whole payload.
                string path = MaterializeAllLeaves()[0];
                medium.tymed = COMTYPE.TYMED.TYMED_HGLOBAL;
                medium.unionmember = cf == _cfFileNameW
                    ? ClipboardFormats.BuildWidePath(path)
                    : ClipboardFormats.BuildAnsiPath(path);
                return;
            }

            // CF_FILECONTENTS — synthesised IStream backed by this leaf's download URL
            // with this address's token.
            if (cf == _cfFileContents && (format.tymed & COMTYPE.TYMED.TYMED_ISTREAM) != 0)
            {
                int index = format.lindex;
                // Any index outside 0..N-1 other than -1 is rejected with an error HRESULT.
                if (index < 0 || index >= _streamFiles.Count)
                {
                    // Some consumers pass lindex=-1 to mean "default" — interpret as 0.
                    if (index == -1 && _streamFiles.Count > 0)
                    {
                        index = 0;
                    }
                    else
                    {
                        throw Marshal.GetExceptionForHR(ClipboardFormats.DV_E_LINDEX)!;
                    }
                }

                ClipboardLeaf leaf = _streamFiles[index];
                if (!_tokensByAddress.TryGetValue(leaf.Address, out string? token))
                {
                    Logger.Log.Error($"ClipboardBridge: contract violation — no token for address '{leaf.Address}' (leaf '{leaf.Name}'); stream-ctor validation should have made this impossible");
                    throw Marshal.GetExceptionForHR(ClipboardFormats.STG_E_ACCESSDENIED)!;
                }

                // Each request gets a new stream, so every read starts from the first byte of the
                // download.
                HttpAuthStream stream = new(leaf.DownloadUrl, token, leaf.Size, leaf.Name);
                medium.tymed = COMTYPE.TYMED.TYMED_ISTREAM;
                // The returned pointer carries a reference that the consumer releases together
                // with the medium.
                medium.unionmember = Marshal.GetComInterfaceForObject(stream, typeof(COMTYPE.IStream));
                return;
            }
        }
        else if (cf == CfHDrop && (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0)
        {
            medium.tymed = COMTYPE.TYMED.TYMED_HGLOBAL;
            medium.unionmember = BuildHDrop(_localPaths);
            return;
        }

        // Any format or medium not matched above ends here with an error HRESULT.
        throw Marshal.GetExceptionForHR(ClipboardFormats.DV_E_FORMATETC)!;
    }

    public void GetDataHere(ref COMTYPE.FORMATETC format, ref COMTYPE.STGMEDIUM medium)
    {
        throw Marshal.GetExceptionForHR(ClipboardFormats.DV_E_FORMATETC)!;
    }

    // Materialised paths, lazily built on first path-format request. Re-materialises if
    // any previously materialised file is gone.
    // Lock keeps concurrent QueryGetData/GetData across threads consistent — readers never
    // observe a torn paths list. The non-null assignment is the publish point.
    private IReadOnlyList<string> MaterializeAllLeaves()
    {
        lock (_materializeLock)
        {
            // If any cached temp file has been deleted, the whole set is downloaded again into a
            // new GUID folder.
            if (_materializedPaths is not null && _materializedPaths.All(File.Exists))
            {
                return _materializedPaths;
            }

            // A new folder per materialisation plus a subfolder per index keeps leaves with the
            // same name from overwriting each other. For example, two "a.txt" leaves go to
            // .../0/a.txt and .../1/a.txt.
            string root = Path.Combine(Path.GetTempPath(), "obvaro-clip-" + Guid.NewGuid().ToString("N"));
            List<string> paths = new(_streamFiles.Count);
            for (int i = 0; i < _streamFiles.Count; i++)
            {
                ClipboardLeaf leaf = _streamFiles[i];
                if (!_tokensByAddress.TryGetValue(leaf.Address, out string? token))
                {
                    Logger.Log.Error($"ClipboardBridge: no token for address '{leaf.Address}' (leaf '{leaf.Name}') materialising path");
                    throw Marshal.GetExceptionForHR(ClipboardFormats.STG_E_ACCESSDENIED)!;
                }

                string leafDir = Path.GetFullPath(Path.Combine(root, i.ToString()));
                string fileName = Path.GetFileName(leaf.Name);
                string dest = Path.GetFullPath(Path.Combine(leafDir, fileName));
                // Only a plain name is accepted: the resolved path must sit directly in leafDir,
                // so "." or ".." cannot move the file out of it.
                if (fileName.Length == 0
                    || fileName == "."
                    || fileName == ".."
                    || !string.Equals(Path.GetDirectoryName(dest), leafDir, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log.Error($"ClipboardBridge: leaf name '{leaf.Name}' (address '{leaf.Address}') is not a plain file name; cannot materialise path");
                    throw Marshal.GetExceptionForHR(ClipboardFormats.STG_E_ACCESSDENIED)!;
                }

                Directory.CreateDirectory(leafDir);
                DownloadLeafToFile(leaf, token, dest);
                paths.Add(dest);
            }

            // The cache is set only once every leaf has downloaded; if any download throws, the
            // earlier cache stays and the next call tries again.
            _materializedPaths = paths;
            Logger.Log.Info($"ClipboardBridge: materialised {paths.Count} file(s) to temp '{root}' for path-based paste");
            return paths;
        }
    }

    private static void DownloadLeafToFile(ClipboardLeaf leaf, string token, string path)
    {
        using HttpAuthStream http = new(leaf.DownloadUrl, token, leaf.Size, leaf.Name);
        using FileStream fs = File.Create(path);
        // The stream's IStream-style Read writes its byte count through a native int pointer, so a
        // small unmanaged cell is allocated once and reused for every chunk.
        byte[] buffer = new byte[64 * 1024];
        IntPtr cbPtr = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            while (true)
            {
                http.Read(buffer, buffer.Length, cbPtr);
                int n = Marshal.ReadInt32(cbPtr);
                // A count of zero or less ends the copy loop.
                if (n <= 0)
                {
                    break;
                }

                fs.Write(buffer, 0, n);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(cbPtr);
        }
    }

    public int QueryGetData(ref COMTYPE.FORMATETC format)
    {
        ushort cf = (ushort)format.cfFormat;
        // Preferred DropEffect + obvaro/Clipboard always advertised in both modes so the
        // drop target can negotiate paste semantics.
        if (cf == _cfPreferredDropEffect || cf == _cfObvaroClipboard)
        {
            // Answers S_OK when HGLOBAL is accepted and DV_E_TYMED otherwise. An unknown format
            // falls through to DV_E_FORMATETC.
            return (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0 ? ClipboardFormats.S_OK : ClipboardFormats.DV_E_TYMED;
        }

        if (IsStreamMode)
        {
            if (cf == _cfFileDescriptorW)
            {
                return (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0 ? ClipboardFormats.S_OK : ClipboardFormats.DV_E_TYMED;
            }

            if (cf == _cfFileContents)
            {
                return (format.tymed & COMTYPE.TYMED.TYMED_ISTREAM) != 0 ? ClipboardFormats.S_OK : ClipboardFormats.DV_E_TYMED;
            }

            if (PathFormatsAvailable && cf == CfHDrop)
            {
                return (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0 ? ClipboardFormats.S_OK : ClipboardFormats.DV_E_TYMED;
            }

            if (PathFormatsAvailable && (cf == _cfFileNameA || cf == _cfFileNameW) && _streamFiles.Count == 1)
            {
                return (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0 ? ClipboardFormats.S_OK : ClipboardFormats.DV_E_TYMED;
            }
        }
        else if (cf == CfHDrop)
        {
            return (format.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0 ? ClipboardFormats.S_OK : ClipboardFormats.DV_E_TYMED;
        }

        return ClipboardFormats.DV_E_FORMATETC;
    }

    public void SetData(ref COMTYPE.FORMATETC formatIn, ref COMTYPE.STGMEDIUM medium, bool release)
    {
        // Drop targets push PERFORMEDDROPEFFECT after a copy/move; a non-zero effect
        // signals paste completion. All other formats are rejected.
        if ((ushort)formatIn.cfFormat == _cfPerformedDropEffect && (formatIn.tymed & COMTYPE.TYMED.TYMED_HGLOBAL) != 0)
        {
            try
            {
                // The caller owns this HGLOBAL; it is only read here and freed below when release
                // is true.
                IntPtr lockedPtr = ClipboardFormats.GlobalLock(medium.unionmember);
                ClipboardFormats.DropEffect performed;
                try
                {
                    performed = (ClipboardFormats.DropEffect)(uint)Marshal.ReadInt32(lockedPtr);
                }
                finally
                {
                    ClipboardFormats.GlobalUnlock(medium.unionmember);
                }

                // A None effect means nothing was pasted, so no event is raised.
                if (performed != ClipboardFormats.DropEffect.None)
                {
                    FirePasteCompleted(performed, "PERFORMEDDROPEFFECT");
                }

                // The finally block still runs after this return, so the medium is released on
                // both success and failure.
                return;
            }
            catch (Exception ex)
            {
                Logger.Log.Error($"ClipboardBridge.SetData(PERFORMEDDROPEFFECT) failed: {ex.Message}", ex);
            }
            finally
            {
                if (release)
                {
                    ReleaseStgMedium(ref medium);
                }
            }

            return;
        }

        throw Marshal.GetExceptionForHR(ClipboardFormats.DV_E_FORMATETC)!;
    }

    // Single sink for paste:completed across all observed Windows-side codepaths
    // (PERFORMEDDROPEFFECT, EndOperation). Latches Interlocked so multiple firings
    // for one paste don't double-publish.
    private void FirePasteCompleted(ClipboardFormats.DropEffect performed, string source)
    {
        // Only the first caller gets past this latch, so each object publishes paste:completed at
        // most once for its whole lifetime.
        if (Interlocked.CompareExchange(ref _pasteCompletedLatch, 1, 0) != 0)
        {
            return;
        }

        // Any effect with the Move bit set counts as a cut. For example, Copy|Move reports "cut".
        string operation = (performed & ClipboardFormats.DropEffect.Move) != 0 ? "cut" : "copy";

        var payload = new
        {
            operation,
            items = _leaves.Select(l => new
            {
                type = l.IsFolder ? "folder" : "file",
                name = l.Name,
                size = l.Size,
                url = l.DownloadUrl,
                address = l.Address
            }).ToList()
        };

        Logger.Log.Info($"ClipboardBridge: paste:completed via {source} (op={operation}, items={_leaves.Count})");

        NotificationBridge.Publish("paste:completed", payload);
    }

    // IDataObjectAsyncCapability — Explorer calls these to negotiate async/sync operation
    // semantics on the dataobject before kicking off a paste.
    public void SetAsyncMode(bool fDoOpAsync)
    {
        _isAsyncMode = fDoOpAsync;
        Logger.Log.Info($"ClipboardBridge.SetAsyncMode({fDoOpAsync})");
    }

    public void GetAsyncMode(out bool pfIsOpAsync)
    {
        pfIsOpAsync = _isAsyncMode;
    }

    public void StartOperation(COMTYPE.IBindCtx pbcReserved)
    {
        _isInOperation = true;
        Logger.Log.Info($"ClipboardBridge.StartOperation (asyncMode={_isAsyncMode})");
    }

    public void InOperation(out bool pfInAsyncOp)
    {
        pfInAsyncOp = _isInOperation;
    }

    public void EndOperation(int hResult, COMTYPE.IBindCtx pbcReserved, uint dwEffects)
    {
        _isInOperation = false;
        var performed = (ClipboardFormats.DropEffect)dwEffects;
        Logger.Log.Info($"ClipboardBridge.EndOperation: hr=0x{hResult:X8} dwEffects={performed}");

        // EndOperation is the async-completion signal. Same dedupe latch as SetData
        // covers the case where both fire.
        if (hResult >= 0 && performed != ClipboardFormats.DropEffect.None)
        {
            FirePasteCompleted(performed, "EndOperation");
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds a CF_HDROP hGlobal (DROPFILES struct + UTF-16 path list).
    /// Returned hGlobal is owned by the caller (Explorer will release after Paste).
    /// </summary>
    private static IntPtr BuildHDrop(IReadOnlyList<string> paths)
    {
        StringBuilder builder = new();
        foreach (string p in paths)
        {
            builder.Append(p);
            builder.Append('\0'); // each path is NUL-terminated
        }

        builder.Append('\0'); // double-NUL terminator after last
        byte[] bytes = Encoding.Unicode.GetBytes(builder.ToString());

        // DROPFILES is 20 bytes, and the path list starts right after it. For example, one path
        // "C:\a" becomes 4 chars, a NUL and a final NUL, which is 12 bytes, for a total of 32.
        int totalSize = 20 + bytes.Length; // DROPFILES = pFiles(4) + pt(8) + fNC(4) + fWide(4) + paths
        // GHND's GMEM_ZEROINIT leaves every field not written below as zero.
        IntPtr hGlobal = ClipboardFormats.GlobalAlloc(ClipboardFormats.GHND, totalSize);
        if (hGlobal == IntPtr.Zero)
        {
            throw new OutOfMemoryException("GlobalAlloc failed for CF_HDROP");
        }

        IntPtr lockedPtr = ClipboardFormats.GlobalLock(hGlobal);
        try
        {
            // DROPFILES.pFiles = 20 (offset of files[] within struct)
            Marshal.WriteInt32(lockedPtr, 0, 20);
            // DROPFILES.pt = 0 (drop point irrelevant)
            Marshal.WriteInt32(lockedPtr, 4, 0);
            Marshal.WriteInt32(lockedPtr, 8, 0);
            // DROPFILES.fNC = 0
            Marshal.WriteInt32(lockedPtr, 12, 0);
            // DROPFILES.fWide = 1 (Unicode)
            Marshal.WriteInt32(lockedPtr, 16, 1);

            // Copy the UTF-16 path list after the DROPFILES header
            Marshal.Copy(bytes, 0, lockedPtr + 20, bytes.Length);
        }
        finally
        {
            ClipboardFormats.GlobalUnlock(hGlobal);
        }

        return hGlobal;
    }

    // FILEGROUPDESCRIPTOR layout: cItems followed by cItems × FILEDESCRIPTOR back-to-back.
    private static List<ClipboardFormats.FILEDESCRIPTORW> BuildDescriptors(IReadOnlyList<ClipboardLeaf> files)
    {
        List<ClipboardFormats.FILEDESCRIPTORW> descriptors = new(files.Count);

        foreach (var f in files)
        {
            // MAX_PATH: 259 chars + NUL, keeping a short extension at the tail.
            string safeName = TruncateNamePreservingExtension(f.Name, maxLen: 259);

            // Zero or negative values are left out of the descriptor and their flag is not set, so
            // the consumer treats them as unknown.
            bool hasSize = f.Size > 0;
            bool hasMtime = f.ModifiedFileTime is > 0;
            COMTYPE.FILETIME ft = hasMtime
                ? new COMTYPE.FILETIME
                {
                    dwLowDateTime = (int)(f.ModifiedFileTime!.Value & 0xFFFFFFFF),
                    dwHighDateTime = (int)(f.ModifiedFileTime.Value >> 32),
                }
                : default(COMTYPE.FILETIME);

            descriptors.Add(new ClipboardFormats.FILEDESCRIPTORW
            {
                dwFlags = FdAttributes | FdProgressUi | FdUnicode |
                    (hasSize ? FdFileSize : 0u) |
                    (hasMtime ? FdWritesTime : 0u),
                dwFileAttributes = 0x00000080, // FILE_ATTRIBUTE_NORMAL
                ftLastWriteTime = ft,
                nFileSizeLow = hasSize ? (uint)(f.Size & 0xFFFFFFFF) : 0,
                nFileSizeHigh = hasSize ? (uint)((f.Size >> 32) & 0xFFFFFFFF) : 0,
                cFileName = safeName,
            });
        }

        return descriptors;
    }

    private static string TruncateNamePreservingExtension(string name, int maxLen)
    {
        if (name.Length <= maxLen)
        {
            return name;
        }

        int dot = name.LastIndexOf('.');
        // An extension longer than 16 characters, or a name whose only dot is at the start, is not
        // kept; the name is just cut at maxLen.
        if (dot <= 0 || name.Length - dot > 16)
        {
            return name[..maxLen];
        }

        string ext = name[dot..];
        if (ext.Length >= maxLen)
        {
            return name[..maxLen];
        }

        // For example, a 300-character name ending in ".docx" keeps its first 254 characters plus
        // ".docx", which is 259 in all.
        return name[..(maxLen - ext.Length)] + ext;
    }

    /// <summary>IEnumFORMATETC over a static list of advertised formats.</summary>
    internal sealed class FormatEnumerator : COMTYPE.IEnumFORMATETC
    {
        private readonly List<COMTYPE.FORMATETC> _formats;
        private int _index = 0;

        public FormatEnumerator(List<COMTYPE.FORMATETC> formats, int index = 0)
        {
            _formats = formats;
            _index = index;
        }

        public void Clone(out COMTYPE.IEnumFORMATETC newEnum)
        {
            // The clone shares the format list but keeps its own position.
            newEnum = new FormatEnumerator(_formats, _index);
        }

        public int Next(int celt, COMTYPE.FORMATETC[] rgelt, int[]? pceltFetched)
        {
            int fetched = 0;
            while (fetched < celt && _index < _formats.Count)
            {
                rgelt[fetched] = _formats[_index];
                _index++;
                fetched++;
            }

            if (pceltFetched is not null && pceltFetched.Length > 0)
            {
                pceltFetched[0] = fetched;
            }

            // Returns S_FALSE when fewer formats were left than the caller asked for.
            return fetched == celt ? ClipboardFormats.S_OK : ClipboardFormats.S_FALSE;
        }

        public int Reset()
        {
            _index = 0;
            return ClipboardFormats.S_OK;
        }

        public int Skip(int celt)
        {
            // S_OK when all celt were skipped, even when that reaches the end.
            var skipped = Math.Min(celt, _formats.Count - _index);
            _index += skipped;
            return skipped == celt ? ClipboardFormats.S_OK : ClipboardFormats.S_FALSE;
        }
    }
}
