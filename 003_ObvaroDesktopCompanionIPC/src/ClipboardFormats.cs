/*
 * Holds the Win32 and OLE clipboard pieces the IPC code uses: registered format names, HRESULT and
 * memory constants, the FILEDESCRIPTORW layout, an async-capability COM interface, P/Invoke
 * declarations, and helpers that build HGLOBAL payloads. Each Build helper allocates a zero-filled
 * moveable block with GHND, locks it, writes its bytes, unlocks it in a finally block and returns
 * the handle unfreed, so the caller owns it and must free it or hand it to the clipboard. The
 * descriptor layout and the interface's method order must match the native definitions exactly.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Text;

namespace Obvaro.Desktop.Companion.IPC
{
    /// <summary>
    /// Subset of the Win32 / OLE clipboard format definitions and helper
    /// structures needed to advertise the canonical paste shape
    /// (FileGroupDescriptorW + one FileContents stream per file).
    ///
    /// The FILEGROUPDESCRIPTORW block is built on the fly (count followed
    /// by the descriptors) to avoid fixed-cap limits on large selections.
    /// </summary>
    internal static class ClipboardFormats
    {
        /// <summary>
        /// These names go to RegisterClipboardFormat, which returns the same format id for the same
        /// name across processes, so other applications can match them.
        /// </summary>
        public const string CFSTR_FILEDESCRIPTORW = "FileGroupDescriptorW";
        public const string CFSTR_FILECONTENTS = "FileContents";
        public const string CFSTR_PREFERREDDROPEFFECT = "Preferred DropEffect";
        public const string CFSTR_PERFORMEDDROPEFFECT = "Performed DropEffect";
        // Standard shell clipboard formats: "Paste Succeeded" is the
        // success ack; "Performed DropEffect" the same thing under
        // Explorer's name; "Preferred DropEffect" is the preferred op.
        public const string CFSTR_PASTESUCCEEDED = "Paste Succeeded";
        // Custom marker format for the application's own clipboard content.
        public const string CFSTR_OBVARO_CLIPBOARD = "obvaro/Clipboard";
        /// <summary>
        /// CF_HDROP is a predefined format id that needs no registration; its data is a DROPFILES
        /// block read with DragQueryFile.
        /// </summary>
        public const ushort CF_HDROP = 15;
        public const uint GMEM_MOVEABLE = 0x0002;
        public const uint GMEM_ZEROINIT = 0x0040;
        /// <summary>
        /// GHND combines both flags: the block is moveable, so GlobalLock is needed to get a
        /// pointer, and zero-filled, so unwritten bytes read as 0.
        /// </summary>
        public const uint GHND = GMEM_MOVEABLE | GMEM_ZEROINIT;
        /// <summary>
        /// These hex literals exceed int.MaxValue, so the unchecked casts keep their bit pattern as
        /// negative ints; every failure HRESULT here is below zero, while S_OK and S_FALSE are
        /// success codes.
        /// </summary>
        public const int DV_E_FORMATETC = unchecked((int)0x80040064);
        public const int DV_E_TYMED = unchecked((int)0x80040069);
        public const int DV_E_LINDEX = unchecked((int)0x80040068);
        public const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);
        public const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);
        public const int STG_E_READFAULT = unchecked((int)0x8003001E);
        /// <summary>
        /// STGM_READ is zero, so OR-ing it with STGM_SHARE_DENY_NONE yields 0x40: a read-only
        /// stream that does not block other openers of the file.
        /// </summary>
        public const uint STGM_READ = 0x00000000;
        public const uint STGM_SHARE_DENY_NONE = 0x00000040;
        /// <summary>
        /// Windows sends this message to each window registered through AddClipboardFormatListener
        /// after the clipboard contents change.
        /// </summary>
        public const int WM_CLIPBOARDUPDATE = 0x031D;

        /// <summary>
        /// Values can be OR-ed: Copy | Move is 3, meaning either operation is acceptable.
        /// </summary>
        [Flags]
        public enum DropEffect : uint
        {
            None = 0,
            Copy = 1,
            Move = 2,
            Link = 4,
        }

        [Flags]
        public enum FileDescriptorFlags : uint
        {
            None = 0,
            ClsId = 0x00000001,
            SizePoint = 0x00000002,
            Attributes = 0x00000004,
            CreateTime = 0x00000008,
            AccessTime = 0x00000010,
            WritesTime = 0x00000020,
            FileSize = 0x00000040,
            ProgressUI = 0x00004000,
            LinkUI = 0x00008000,
            Unicode = 0x80000000,
        }

        /// <summary>
        /// Every field is 4-byte aligned, so Marshal.SizeOf gives 592 bytes: 72 bytes of fixed
        /// fields plus 520 for the 260-character name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        public struct FILEDESCRIPTORW
        {
            public uint dwFlags;
            public Guid clsid;
            public SIZEL sizel;
            public POINTL pointl;
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            /// <summary>
            /// The 64-bit size is split in two: a 5,368,709,120-byte file gives nFileSizeHigh 1 and
            /// nFileSizeLow 1,073,741,824.
            /// </summary>
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            /// <summary>
            /// Marshalled inline as a fixed 260-character UTF-16 buffer inside the struct, not as a
            /// pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
        }
        public struct POINTL { public int x; public int y; }
        public struct SIZEL { public int cx; public int cy; }

        /// <summary>
        /// ComImport binds this to the native interface by its GUID; the methods must stay in this
        /// order because calls go through the vtable by position.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("3D8B0590-F691-11D2-8EA9-006097DF5BD4")]
        public interface IDataObjectAsyncCapability
        {
            void SetAsyncMode([MarshalAs(UnmanagedType.Bool)] bool fDoOpAsync);
            void GetAsyncMode([MarshalAs(UnmanagedType.Bool)] out bool pfIsOpAsync);
            void StartOperation(System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved);
            void InOperation([MarshalAs(UnmanagedType.Bool)] out bool pfInAsyncOp);
            void EndOperation(int hResult, System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved, uint dwEffects);
        }

        /// <summary>
        /// The OLE functions return HRESULTs as int, so success is S_OK rather than a nonzero
        /// value.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "OleSetClipboard")]
        public static extern int OleSetClipboard(System.Runtime.InteropServices.ComTypes.IDataObject pDataObj);

        [DllImport("ole32.dll", EntryPoint = "OleFlushClipboard")]
        public static extern int OleFlushClipboard();

        [DllImport("ole32.dll", EntryPoint = "OleGetClipboard")]
        public static extern int OleGetClipboard(out System.Runtime.InteropServices.ComTypes.IDataObject ppDataObj);

        /// <summary>
        /// Returns 0 on failure, and because SetLastError is set the cause is readable through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormat", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint RegisterClipboardFormat(string lpszFormat);

        /// <summary>
        /// dwBytes is SIZE_T natively, hence IntPtr; the Build helpers pass int sizes, which
        /// convert implicitly.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalAlloc", SetLastError = true)]
        public static extern IntPtr GlobalAlloc(uint uFlags, IntPtr dwBytes);

        [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
        public static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
        public static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalSize")]
        public static extern IntPtr GlobalSize(IntPtr hMem);

        [DllImport("shlwapi.dll", EntryPoint = "SHCreateStreamOnFileEx", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern int SHCreateStreamOnFileEx(string pszFile, uint grfMode, uint dwAttributes, bool fCreate, IntPtr pstmTemplate, out System.Runtime.InteropServices.ComTypes.IStream ppstm);

        /// <summary>
        /// Passing 0xFFFFFFFF as iFile returns the file count; otherwise file iFile is copied into
        /// lpszFile, up to cch characters including the terminator.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "DragQueryFile", CharSet = CharSet.Unicode)]
        public static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder lpszFile, uint cch);

        /// <summary>
        /// Registers the window for WM_CLIPBOARDUPDATE; each registration pairs with
        /// RemoveClipboardFormatListener on the same handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "AddClipboardFormatListener")]
        public static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "RemoveClipboardFormatListener")]
        public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        public static IntPtr BuildFileGroupDescriptor(IReadOnlyList<FILEDESCRIPTORW> descriptors)
        {
            var stride = Marshal.SizeOf<FILEDESCRIPTORW>();
            // The block is a 4-byte count followed by the descriptors back to back; three files
            // need 4 + 3 × 592 = 1780 bytes.
            var totalSize = 4 + descriptors.Count * stride;
            var hGlobal = GlobalAlloc(GHND, totalSize);
            if (hGlobal == IntPtr.Zero)
                throw new OutOfMemoryException("GlobalAlloc failed for FILEGROUPDESCRIPTORW");
            var ptr = GlobalLock(hGlobal);
            // Unlocking in finally balances the GlobalLock even when a write throws.
            try
            {
                Marshal.WriteInt32(ptr, descriptors.Count);
                var p = ptr + 4;
                foreach (var d in descriptors)
                {
                    // fDeleteOld is false because the target bytes are freshly zeroed and hold no
                    // earlier structure to release.
                    Marshal.StructureToPtr(d, p, false);
                    p += stride;
                }
            }
            finally { GlobalUnlock(hGlobal); }
            return hGlobal;
        }

        public static IntPtr BuildDword(uint value)
        {
            var hGlobal = GlobalAlloc(GHND, 4);
            if (hGlobal == IntPtr.Zero)
                throw new OutOfMemoryException("GlobalAlloc failed for DWORD");
            var ptr = GlobalLock(hGlobal);
            try
            {
                // The cast keeps the bits: DropEffect.Move (2) is written as the little-endian
                // bytes 02 00 00 00.
                Marshal.WriteInt32(ptr, (int)value);
            }
            finally { GlobalUnlock(hGlobal); }
            return hGlobal;
        }

        public static IntPtr BuildWidePath(string path)
        {
            // UTF-16LE with one NUL character: "C:\a" has 4 characters, so the block is 10 bytes.
            // It holds one path, not a double-NUL list.
            var bytes = Encoding.Unicode.GetBytes(path + "\0");
            var hGlobal = GlobalAlloc(GHND, bytes.Length);
            if (hGlobal == IntPtr.Zero)
                throw new OutOfMemoryException("GlobalAlloc failed for wide path");
            var ptr = GlobalLock(hGlobal);
            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
            }
            finally { GlobalUnlock(hGlobal); }
            return hGlobal;
        }

        public static IntPtr BuildAnsiPath(string path)
        {
            // Encoding.Default on .NET is UTF-8, not the system ANSI code page, so the code-page
            // provider supplies that page: its code page 0 is the system's.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // In a single-byte code page "C:\a" becomes 5 bytes with its terminator; in a
            // double-byte page the count depends on the characters.
            var bytes = Encoding.GetEncoding(0).GetBytes(path + "\0");
            var hGlobal = GlobalAlloc(GHND, bytes.Length);
            if (hGlobal == IntPtr.Zero)
                throw new OutOfMemoryException("GlobalAlloc failed for ANSI path");
            var ptr = GlobalLock(hGlobal);
            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
            }
            finally { GlobalUnlock(hGlobal); }
            return hGlobal;
        }

        public static IntPtr BuildUtf8Bytes(string text)
        {
            // No terminator is appended, so readers rely on the allocation size. GlobalSize may
            // round it up, and GHND zero-fills the extra bytes. An empty text still gets one
            // byte: a moveable block of size 0 is discarded and cannot be locked.
            var bytes = Encoding.UTF8.GetBytes(text);
            // For example, "é" encodes to 2 bytes and gets a 2-byte block; for empty text
            // Marshal.Copy writes nothing, leaving the lone byte zero.
            var hGlobal = GlobalAlloc(GHND, Math.Max(bytes.Length, 1));
            if (hGlobal == IntPtr.Zero)
                throw new OutOfMemoryException("GlobalAlloc failed for UTF8 bytes");
            var ptr = GlobalLock(hGlobal);
            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
            }
            finally { GlobalUnlock(hGlobal); }
            return hGlobal;
        }
    }
}
