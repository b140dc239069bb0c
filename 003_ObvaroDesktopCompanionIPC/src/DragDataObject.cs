using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using static Obvaro.Desktop.Companion.IPC.ClipboardFormats;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>
/// Wrapper autour de l'IDataObject interne du WebView2 qui permet à Obvaro.NET
/// d'injecter des formats Windows natifs supplémentaires (Preferred DropEffect=Move,
/// FileGroupDescriptorW pour les fichiers virtuels Office…) directement dans l'objet
/// que l'app source fournit.
///
/// Tant que l'app source conserve la référence (ce qui est le cas pendant toute la durée
/// du drag), DoDragDrop passe ces formats au composant cible, ce qui débloque les apps
/// strictes qui vérifient "Preferred DropEffect = Move" avant d'accepter un drop (Office).
///
/// Les formats non-overridés (CF_HDROP, CF_UNICODETEXT, FileContents±N…) sont transparents
/// et forwardés au WebView2 normalement.
/// </summary>
internal sealed class DragDataObject : IDataObject, IDataObjectAsyncCapability, IDisposable
{
    /// <summary>
    /// The id matches the one ClipboardReader registers, since both use the same format name.
    /// </summary>
    private static readonly ushort CfPerformedDropEffect = (ushort)RegisterClipboardFormat(CFSTR_PERFORMEDDROPEFFECT);

    private readonly IDataObject _inner;
    private readonly IDataObjectAsyncCapability? _innerAsync;
    /// <summary>
    /// Holds the wrapper's own copies of the injected media, keyed by format id. It owns them until
    /// they are replaced or Dispose runs.
    /// </summary>
    private readonly Dictionary<ushort, STGMEDIUM> _extra = new();

    public DragDataObject(IDataObject inner)
    {
        _inner      = inner;
        _innerAsync = inner as IDataObjectAsyncCapability;
    }

    /// <summary>
    /// Every format except "Performed DropEffect" is held locally and shadows the same format on
    /// the inner object.
    /// </summary>
    public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
    {
        var cf = (ushort)formatIn.cfFormat;
        // Laisse passer tel quel avec ownership transfert standard (le WebView2 prend, libère à la fin).
        if (cf == CfPerformedDropEffect)
        {
            // "Performed DropEffect" goes to the inner object, so the drag source itself sees the
            // effect the target reports.
            _inner.SetData(ref formatIn, ref medium, release);
            return;
        }
        // The medium is copied before an optional release, so the stored value never depends on
        // the caller's handle.
        var copy = DupMedium(ref medium, cf);
        if (_extra.TryGetValue(cf, out var old))
        {
            // A second SetData for the same format frees the previous copy, so only the latest
            // value is kept.
            ReleaseStgMedium(ref old);
        }
        _extra[cf] = copy;
        if (release)
        {
            ReleaseStgMedium(ref medium);
        }
    }

    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        var cf = (ushort)format.cfFormat;
        if (_extra.TryGetValue(cf, out var stored))
        {
            // Each caller receives its own duplicate and releases it freely without affecting the
            // stored copy.
            medium = DupMedium(ref stored, cf);
            return;
        }
        _inner.GetData(ref format, out medium);
    }

    public int QueryGetData(ref FORMATETC format)
    {
        var cf = (ushort)format.cfFormat;
        // Extras match on format id alone, whatever tymed or aspect is requested.
        if (_extra.ContainsKey(cf))
        {
            return S_OK;
        }
        return _inner.QueryGetData(ref format);
    }

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
    {
        _inner.GetDataHere(ref format, ref medium);
    }

    /// <summary>
    /// Lists the inner object's formats and then the injected ones, each format once, so a target
    /// that enumerates rather than queries sees the injected formats too.
    /// </summary>
    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        var inner = _inner.EnumFormatEtc(direction);
        if (direction != DATADIR.DATADIR_GET || _extra.Count == 0)
        {
            return inner;
        }
        var formats = new List<FORMATETC>();
        var one = new FORMATETC[1];
        var fetched = new int[1];
        while (inner.Next(1, one, fetched) == S_OK && fetched[0] == 1)
        {
            if (!_extra.ContainsKey((ushort)one[0].cfFormat)) formats.Add(one[0]);
        }
        foreach (var (cf, medium) in _extra)
        {
            formats.Add(ClipboardBridge.NewFormat(cf, medium.tymed, -1));
        }
        return new ClipboardBridge.FormatEnumerator(formats);
    }

    public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
    {
        return _inner.GetCanonicalFormatEtc(ref formatIn, out formatOut);
    }

    public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
    {
        return _inner.DAdvise(ref pFormatetc, advf, adviseSink, out connection);
    }

    public void DUnadvise(int connection)
    {
        _inner.DUnadvise(connection);
    }

    public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
    {
        return _inner.EnumDAdvise(out enumAdvise);
    }

    /// <summary>
    /// Without async support on the inner object, these calls do nothing and report false.
    /// </summary>
    public void SetAsyncMode(bool fDoOpAsync) => _innerAsync?.SetAsyncMode(fDoOpAsync);
    public void GetAsyncMode(out bool pfIsOpAsync)
    {
        if (_innerAsync != null) _innerAsync.GetAsyncMode(out pfIsOpAsync);
        else pfIsOpAsync = false;
    }
    public void StartOperation(IBindCtx pbcReserved) => _innerAsync?.StartOperation(pbcReserved);
    public void InOperation(out bool pfInAsyncOp)
    {
        if (_innerAsync != null) _innerAsync.InOperation(out pfInAsyncOp);
        else pfInAsyncOp = false;
    }
    public void EndOperation(int hResult, IBindCtx pbcReserved, uint dwEffects) => _innerAsync?.EndOperation(hResult, pbcReserved, dwEffects);

    /// <summary>
    /// Returns a medium the caller owns, with pUnkForRelease null, so ReleaseStgMedium frees it
    /// directly.
    /// </summary>
    private static STGMEDIUM DupMedium(ref STGMEDIUM src, ushort cf)
    {
        switch (src.tymed)
        {
            case TYMED.TYMED_HGLOBAL:
            {
                var size = (int)GlobalSize(src.unionmember);
                // A moveable block must be locked to get its address.
                var dst  = GlobalAlloc(GHND, size);
                if (dst == IntPtr.Zero)
                {
                    throw new OutOfMemoryException($"GlobalAlloc({size}) failed for format {cf}");
                }
                var srcPtr = GlobalLock(src.unionmember);
                var dstPtr = GlobalLock(dst);
                try
                {
                    // The bytes pass through a managed buffer, because Marshal.Copy has no direct
                    // pointer-to-pointer overload.
                    var buf = new byte[size];
                    Marshal.Copy(srcPtr, buf, 0, size);
                    Marshal.Copy(buf, 0, dstPtr, size);
                }
                finally
                {
                    GlobalUnlock(src.unionmember);
                    GlobalUnlock(dst);
                }
                return new STGMEDIUM
                {
                    tymed          = TYMED.TYMED_HGLOBAL,
                    unionmember    = dst,
                    pUnkForRelease = null,
                };
            }
            case TYMED.TYMED_ISTREAM:
            case TYMED.TYMED_ISTORAGE:
            {
                if (src.unionmember != IntPtr.Zero)
                {
                    // Streams and storages are shared rather than copied. The AddRef balances the
                    // Release that each side's ReleaseStgMedium makes.
                    Marshal.AddRef(src.unionmember);
                }
                return new STGMEDIUM
                {
                    tymed          = src.tymed,
                    unionmember    = src.unionmember,
                    pUnkForRelease = null,
                };
            }
            default:
            {
                // Other tymeds, such as GDI handles and metafiles, are duplicated by OLE based on
                // the format id.
                var dup = OleDuplicateData(src.unionmember, cf, 0);
                if (dup == IntPtr.Zero)
                {
                    throw new OutOfMemoryException($"OleDuplicateData failed for format {cf}");
                }
                return new STGMEDIUM
                {
                    tymed          = src.tymed,
                    unionmember    = dup,
                    pUnkForRelease = null,
                };
            }
        }
    }

    [DllImport("ole32.dll", EntryPoint = "OleDuplicateData")]
    private static extern IntPtr OleDuplicateData(IntPtr hSrc, ushort cfFormat, uint uiFlags);

    [DllImport("ole32.dll", EntryPoint = "ReleaseStgMedium")]
    private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    public void Dispose()
    {
        foreach (var m in _extra.Values)
        {
            // The foreach variable cannot be passed by ref, so it is copied to a local first.
            var mm = m;
            ReleaseStgMedium(ref mm);
        }
        _extra.Clear();
    }
}
