using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using static Obvaro.Desktop.Companion.Utils.Logger;

using static Obvaro.Desktop.Companion.IPC.ClipboardFormats;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>
/// Lit le presse-papier OLE pour retourner un <see cref="ClipboardReadResponse"/>.
/// Les trois cas sont disjoints :
/// <list type="bullet">
///   <item><description>Origine Obvaro interne (<c>obvaro/Clipboard</c>) → JSON brut</description></item>
///   <item><description>Origine externe (CF_HDROP) → liste de fichiers</description></item>
///   <item><description>Rien (presse-papier absent ou CF non supporté)</description></item>
/// </list>
/// Les fichiers virtuels Office (CFSTR_FILEDESCRIPTORW sans CF_HDROP) sont ignorés
/// intentionnellement car ils n'ont pas de chemin local.
/// </summary>
internal static class ClipboardReader
{
    // FileGroupDescriptorW seul n'a pas de chemin local pour les fichiers virtuels Office —
    // la détection CF_HDROP suffit pour identifier un copier-coller de fichiers depuis l'explorateur.
    private static readonly ushort _cfFileDescriptorW      = (ushort)RegisterClipboardFormat(CFSTR_FILEDESCRIPTORW);
    /// <summary>
    /// Registered names map to the same format id in every process, so these ids match what the
    /// file explorer and other apps use.
    /// </summary>
    private static readonly ushort _cfPreferredDropEffect  = (ushort)RegisterClipboardFormat(CFSTR_PREFERREDDROPEFFECT);
    private static readonly ushort _cfPerformedDropEffect  = (ushort)RegisterClipboardFormat(CFSTR_PERFORMEDDROPEFFECT);
    private static readonly ushort _cfPasteSucceeded       = (ushort)RegisterClipboardFormat(CFSTR_PASTESUCCEEDED);
    private static readonly ushort _cfObvaroClipboard    = (ushort)RegisterClipboardFormat(CFSTR_OBVARO_CLIPBOARD);

    /// <summary>
    /// Frees the handle or interface in a STGMEDIUM returned by GetData, according to its tymed.
    /// </summary>
    [DllImport("ole32.dll", EntryPoint = "ReleaseStgMedium")]
    private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    /// <summary>
    /// Checks formats in a fixed order, so exactly one origin is reported even when the clipboard
    /// carries several formats.
    /// </summary>
    public static ClipboardReadResponse Read()
    {
        // The returned IDataObject holds a COM reference, which the finally block releases on
        // every path after this check.
        var hr = OleGetClipboard(out var dataObj);
        if (hr != 0 || dataObj == null)
        {
            return new ClipboardReadResponse { Origin = "none" };
        }

        try
        {
            // Priorité 1 : origine Obvaro interne (format JSON propriétaire)
            if (HasFormat(dataObj, _cfObvaroClipboard))
            {
                var json = ReadHGlobalUtf8(dataObj, _cfObvaroClipboard);
                return new ClipboardReadResponse
                {
                    Origin       = "internal",
                    InternalJson = json,
                    Operation    = ReadOperation(dataObj),
                };
            }

            // Priorité 2 : fichiers copiés depuis l'explorateur Windows (CF_HDROP)
            if (HasFormat(dataObj, CF_HDROP))
            {
                return new ClipboardReadResponse
                {
                    Origin        = "external",
                    ExternalFiles = ReadHDrop(dataObj),
                    Operation     = ReadOperation(dataObj),
                };
            }

            return new ClipboardReadResponse { Origin = "none" };
        }
        finally
        {
            Marshal.ReleaseComObject(dataObj);
        }
    }

    /// <summary>
    /// Lit uniquement l'origine du presse-papier sans construire la liste de fichiers.
    /// </summary>
    public static string ReadOrigin()
    {
        var hr = OleGetClipboard(out var dataObj);
        if (hr != 0 || dataObj == null)
        {
            return "none";
        }

        try
        {
            if (HasFormat(dataObj, _cfObvaroClipboard))
            {
                return "internal";
            }

            if (HasFormat(dataObj, CF_HDROP))
            {
                return "external";
            }

            return "none";
        }
        finally
        {
            Marshal.ReleaseComObject(dataObj);
        }
    }

    /// <summary>
    /// Déclare un déplacement effectué en posant nous-mêmes le "vote de complétion" sur
    /// l'IDataObject du presse-papier. Sans effet si le presse-papier présent n'est pas un
    /// CF_HDROP en mode déplacement (copier, contenu interne, vide). Voir :
    /// https://devblogs.microsoft.com/oldnewthing/20130318-00/?p=5473
    /// </summary>
    public static bool ReportMovePerformed()
    {
        var hr = OleGetClipboard(out var dataObj);
        if (hr != 0 || dataObj == null)
        {
            return false;
        }

        try
        {
            // A missing "Preferred DropEffect" yields null, which counts as not a cut.
            if (!HasFormat(dataObj, CF_HDROP) || ReadOperation(dataObj) != "cut")
            {
                return false;
            }

            // DROPEFFECT_MOVE (2) comme "Performed DropEffect" et comme "Paste Succeeded" : la
            // source supprime alors les originaux.
            SetDword(dataObj, _cfPerformedDropEffect, (uint)DropEffect.Move);
            // "Performed DropEffect" is written before "Paste Succeeded", and both must be present
            // for the move to be recorded as complete.
            SetDword(dataObj, _cfPasteSucceeded, (uint)DropEffect.Move);
            return true;
        }
        finally
        {
            Marshal.ReleaseComObject(dataObj);
        }
    }

    /// <summary>
    /// Writes a 4-byte value as a TYMED_HGLOBAL under the given format.
    /// </summary>
    private static void SetDword(IDataObject dataObj, ushort cf, uint value)
    {
        var fmt = new FORMATETC
        {
            cfFormat = (short)cf,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = -1,
            ptd = IntPtr.Zero,
            tymed = TYMED.TYMED_HGLOBAL,
        };
        var medium = new STGMEDIUM
        {
            tymed = TYMED.TYMED_HGLOBAL,
            unionmember = BuildDword(value),
            pUnkForRelease = null,
        };
        // Passing release as true hands the HGLOBAL to the data object, so it must not be freed
        // here afterwards.
        dataObj.SetData(ref fmt, ref medium, release: true);
    }
    // -------------------------------------------------------------------------
    // Helpers privés
    // -------------------------------------------------------------------------

    private static bool HasFormat(IDataObject dataObj, ushort cf)
    {
        var fmt = new FORMATETC
        {
            cfFormat = (short)cf,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex   = -1,
            ptd      = IntPtr.Zero,
            tymed    = TYMED.TYMED_HGLOBAL,
        };
        try
        {
            // Only S_OK counts as present; any other HRESULT, or a COM exception, reads as absent.
            return dataObj.QueryGetData(ref fmt) == S_OK;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps "Preferred DropEffect" to "cut", "copy" or null; any failure while reading also yields
    /// null.
    /// </summary>
    private static string? ReadOperation(IDataObject dataObj)
    {
        var fmt = new FORMATETC
        {
            cfFormat = (short)_cfPreferredDropEffect,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex   = -1,
            ptd      = IntPtr.Zero,
            tymed    = TYMED.TYMED_HGLOBAL,
        };

        if (dataObj.QueryGetData(ref fmt) != 0)
        {
            return null;
        }

        try
        {
            dataObj.GetData(ref fmt, out var medium);
            try
            {
                var ptr = GlobalLock(medium.unionmember);
                try
                {
                    var effect = (DropEffect)(uint)Marshal.ReadInt32(ptr);
                    // Move is tested before Copy, so a value with both bits set, such as 3, reads
                    // as "cut".
                    if ((effect & DropEffect.Move) != 0)
                    {
                        return "cut";
                    }
                    if ((effect & DropEffect.Copy) != 0)
                    {
                        return "copy";
                    }
                    return null;
                }
                finally
                {
                    GlobalUnlock(medium.unionmember);
                }
            }
            finally
            {
                ReleaseStgMedium(ref medium);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Lit un HGLOBAL UTF-8 (texte JSON) depuis le data object.</summary>
    private static string? ReadHGlobalUtf8(IDataObject dataObj, ushort cf)
    {
        var fmt = new FORMATETC
        {
            cfFormat = (short)cf,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex   = -1,
            ptd      = IntPtr.Zero,
            tymed    = TYMED.TYMED_HGLOBAL,
        };
        // Unlike ReadOperation, a GetData failure here is not caught and reaches the caller.
        dataObj.GetData(ref fmt, out var medium);
        try
        {
            var ptr  = GlobalLock(medium.unionmember);
            try
            {
                // The whole allocated block is read, which is the size GlobalSize reports; the
                // terminator or zero padding past the JSON is dropped.
                var size = (int)GlobalSize(medium.unionmember);
                var buf  = new byte[size];
                Marshal.Copy(ptr, buf, 0, size);
                return Encoding.UTF8.GetString(buf).TrimEnd('\0');
            }
            finally
            {
                GlobalUnlock(medium.unionmember);
            }
        }
        finally
        {
            ReleaseStgMedium(ref medium);
        }
    }

    /// <summary>
    /// Lit les chemins d'un CF_HDROP et énumère les fichiers contenus.
    /// Les dossiers sont inclus avec leur arborescence relative préservée.
    /// </summary>
    private static List<ClipboardExternalFile> ReadHDrop(IDataObject dataObj)
    {
        var result = new List<ClipboardExternalFile>();
        var fmt = new FORMATETC
        {
            cfFormat = (short)CF_HDROP,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex   = -1,
            ptd      = IntPtr.Zero,
            tymed    = TYMED.TYMED_HGLOBAL,
        };
        dataObj.GetData(ref fmt, out var medium);
        try
        {
            var hDrop = medium.unionmember;
            // An index of 0xFFFFFFFF asks for the number of paths rather than a path.
            var count = DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
            var buf = new StringBuilder(260);
            for (uint i = 0; i < count; i++)
            {
                buf.Clear();
                // A null buffer asks for the path's length, so a path past 260 characters is
                // read whole.
                buf.EnsureCapacity((int)DragQueryFile(hDrop, i, null, 0) + 1);
                var len = DragQueryFile(hDrop, i, buf, (uint)buf.Capacity);
                // A zero length means the path could not be read, so that index is skipped.
                if (len != 0)
                {
                    EnumeratePath(buf.ToString(), result);
                }
            }
        }
        finally
        {
            ReleaseStgMedium(ref medium);
        }
        return result;
    }

    /// <summary>
    /// Swallows errors, so an unreadable path contributes whatever entries were added before the
    /// failure.
    /// </summary>
    private static void EnumeratePath(string path, List<ClipboardExternalFile> result)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // Separators are trimmed first because GetFileName of "C:\Docs\Proj\" would be
                // empty. A drive root such as "C:\" still yields an empty name, so it gets no
                // entry of its own.
                var folderName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (!string.IsNullOrEmpty(folderName))
                {
                    result.Add(new ClipboardExternalFile
                    {
                        Name         = folderName,
                        LocalPath    = path,
                        RelativePath = folderName,
                        IsDirectory  = true,
                    });
                }

                // Sous-dossiers en premier pour permettre la création en ordre topologique
                foreach (var subDir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
                {
                    // Backslashes become forward slashes, so relative paths always use '/'.
                    var rel = Path.GetRelativePath(path, subDir).Replace('\\', '/');
                    // For the root "C:\Docs\Proj" and the folder "C:\Docs\Proj\a\b", this gives
                    // "Proj/a/b". With an empty folder name, the path is just "a/b".
                    var relative = string.IsNullOrEmpty(folderName) ? rel : $"{folderName}/{rel}";
                    result.Add(new ClipboardExternalFile
                    {
                        Name         = Path.GetFileName(subDir),
                        LocalPath    = subDir,
                        RelativePath = relative,
                        IsDirectory  = true,
                    });
                }
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    var rel      = Path.GetRelativePath(path, file).Replace('\\', '/');
                    var relative = string.IsNullOrEmpty(folderName) ? rel : $"{folderName}/{rel}";
                    result.Add(new ClipboardExternalFile
                    {
                        Name         = Path.GetFileName(file),
                        LocalPath    = file,
                        Size         = TrySize(file),
                        RelativePath = relative,
                    });
                }
            }
            else if (File.Exists(path))
            {
                var name = Path.GetFileName(path);
                result.Add(new ClipboardExternalFile
                {
                    Name         = name,
                    LocalPath    = path,
                    Size         = TrySize(path),
                    RelativePath = name,
                });
            }
        }
        catch (Exception ex)
        {
            Log.Verbose($"ClipboardReader.EnumeratePath: skip '{path}': {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null when the length cannot be read, so one file that vanished or is locked does not
    /// drop the whole listing.
    /// </summary>
    private static long? TrySize(string path)
    {
        // A path that is a directory also ends up here as null.
        try { return new FileInfo(path).Length; } catch { return null; }
    }
}
