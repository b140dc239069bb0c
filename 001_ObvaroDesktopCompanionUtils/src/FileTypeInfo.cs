using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Obvaro.Desktop.Companion.Utils
{
    /// <summary>
    /// One program that the shell offers for opening a file type.
    /// </summary>
    public class FileTypeHandler
    {
        /// <summary>The handler's name: an executable path or an app's id.</summary>
        public string Name { get; init; } = string.Empty;
        public string UIName { get; init; } = string.Empty;
        public string? IconBase64Png { get; init; }
        public bool IsRecommended { get; init; }
        public bool IsDefault { get; init; }
    }

    /// <summary>
    /// What a file extension is on this PC: its association, the programs that open it and the
    /// icons the shell shows for it. Windows only.
    /// </summary>
    public class FileTypeInfo
    {
        public string Extension { get; init; } = string.Empty;
        public bool IsRegistered { get; init; }
        public string? OpenCommand { get; init; }
        public List<FileTypeHandler> OpenHandlers { get; init; } = [];
        public string? IconBase64Png { get; init; }

        private const uint ASSOCF_NOTRUNCATE = 0x20;
        // Without it an unknown type resolves to the "Open With" dialog, which is no association.
        private const uint ASSOCF_INIT_IGNOREUNKNOWN = 0x400;
        private const int ASSOCSTR_COMMAND = 1;
        private const int ASSOCSTR_EXECUTABLE = 2;
        private const int ASSOCSTR_APPID = 21;
        private const int ASSOC_FILTER_NONE = 0;
        private const int S_OK = 0;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_LARGEICON = 0x0;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint SHGSI_ICON = 0x100;
        private const uint SHGSI_LARGEICON = 0x0;
        private const uint SIID_DOCNOASSOC = 0;
        private const uint SIID_FOLDER = 3;
        private const uint SIID_FOLDEROPEN = 4;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public nint hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHSTOCKICONINFO
        {
            public uint cbSize;
            public nint hIcon;
            public int iSysImageIndex;
            public int iIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szPath;
        }

        [ComImport, Guid("F04061AC-1659-4a3f-A954-775AA57FC083")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAssocHandler
        {
            [PreserveSig] int GetName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
            [PreserveSig] int GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
            [PreserveSig] int GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] out string ppszPath, out int pIndex);
            // S_OK when the handler is recommended, S_FALSE when it is not.
            [PreserveSig] int IsRecommended();
            // MakeDefault, Invoke and CreateInvoker follow in the vtable; they are not called.
        }

        [ComImport, Guid("973810ae-9599-4b88-9e4d-6ee98c9552da")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IEnumAssocHandlers
        {
            [PreserveSig] int Next(int celt, out IAssocHandler? rgelt, out int pceltFetched);
        }

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int AssocQueryString(uint flags, int str, string pszAssoc, string? pszExtra, StringBuilder? pszOut, ref uint pcchOut);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHAssocEnumHandlers(string pszExtra, int afFilter, out IEnumAssocHandlers ppEnumHandler);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll")]
        private static extern int SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string lpszFile, int nIconIndex, out nint phiconLarge, nint phiconSmall, uint nIcons);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint hIcon);

        public static FileTypeInfo Query(string ext)
        {
            var extension = "." + ext.Trim().TrimStart('.').ToLowerInvariant();
            using var key = Registry.ClassesRoot.OpenSubKey(extension);
            var defaultExe = QueryAssoc(ASSOCSTR_EXECUTABLE, extension, null);
            var defaultAppId = QueryAssoc(ASSOCSTR_APPID, extension, null);

            var handlers = new List<FileTypeHandler>();
            // An extension with no association has no handlers, so nothing is enumerated for it.
            if (key != null && SHAssocEnumHandlers(extension, ASSOC_FILTER_NONE, out var handlerEnum) == S_OK && handlerEnum != null)
            {
                try
                {
                    while (handlerEnum.Next(1, out var handler, out var fetched) == S_OK && fetched == 1 && handler != null)
                    {
                        try
                        {
                            var name = handler.GetName(out var n) == S_OK ? n : string.Empty;
                            handlers.Add(new FileTypeHandler
                            {
                                Name = name,
                                UIName = handler.GetUIName(out var ui) == S_OK ? ui : name,
                                IconBase64Png = handler.GetIconLocation(out var iconPath, out var iconIndex) == S_OK ? ExtractIconBase64Png(iconPath, iconIndex) : null,
                                IsRecommended = handler.IsRecommended() == S_OK,
                                // A desktop program is named by its path, a packaged app by its id.
                                IsDefault = name.Length > 0 &&
                                    (string.Equals(name, defaultExe, StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(name, defaultAppId, StringComparison.OrdinalIgnoreCase)),
                            });
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(handler);
                        }
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(handlerEnum);
                }
            }

            var info = new SHFILEINFO();
            string? icon = null;
            // USEFILEATTRIBUTES lets the shell answer for a bare extension, with no file on disk.
            if (SHGetFileInfo(extension, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON | SHGFI_USEFILEATTRIBUTES) != 0)
            {
                icon = ToBase64PngAndDestroy(info.hIcon);
            }

            return new FileTypeInfo
            {
                Extension = extension,
                IsRegistered = key != null,
                OpenCommand = QueryAssoc(ASSOCSTR_COMMAND, extension, "open"),
                OpenHandlers = handlers,
                IconBase64Png = icon,
            };
        }

        public static string GetFolderIconBase64Png(bool open) => GetStockIconBase64Png(open ? SIID_FOLDEROPEN : SIID_FOLDER);

        public static string GetGenericDocumentIconBase64Png() => GetStockIconBase64Png(SIID_DOCNOASSOC);

        private static string GetStockIconBase64Png(uint siid)
        {
            var sii = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
            var hr = SHGetStockIconInfo(siid, SHGSI_ICON | SHGSI_LARGEICON, ref sii);
            if (hr != S_OK)
            {
                throw Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException($"SHGetStockIconInfo failed (HR=0x{hr:X8})");
            }
            return ToBase64PngAndDestroy(sii.hIcon) ?? throw new InvalidOperationException("The shell gave no icon");
        }

        /// <summary>
        /// The string the shell associates with the extension, or null when it has none.
        /// </summary>
        private static string? QueryAssoc(int str, string extension, string? verb)
        {
            uint length = 0;
            const uint flags = ASSOCF_NOTRUNCATE | ASSOCF_INIT_IGNOREUNKNOWN;
            // A first call with no buffer asks for the length, terminating null included.
            AssocQueryString(flags, str, extension, verb, null, ref length);
            if (length == 0) { return null; }
            var buffer = new StringBuilder((int)length);
            if (AssocQueryString(flags, str, extension, verb, buffer, ref length) != S_OK) { return null; }
            var value = buffer.ToString();
            return value.Length > 0 ? value : null;
        }

        private static string? ExtractIconBase64Png(string path, int index)
        {
            // Packaged apps name their icon with an indirect string, which ExtractIconEx can't read;
            // such a handler simply has no icon.
            if (string.IsNullOrEmpty(path) || ExtractIconEx(Environment.ExpandEnvironmentVariables(path), index, out var hIcon, 0, 1) == 0)
            {
                return null;
            }
            return ToBase64PngAndDestroy(hIcon);
        }

        /// <summary>
        /// Encodes an icon as PNG in base64 and destroys the handle, which the caller owns.
        /// </summary>
        private static string? ToBase64PngAndDestroy(nint hIcon)
        {
            if (hIcon == 0) { return null; }
            try
            {
                // System.Drawing rather than WPF imaging: the endpoint runs on pool threads, where a
                // WPF bitmap would start a dispatcher of its own.
                using var icon = Icon.FromHandle(hIcon);
                using var bitmap = icon.ToBitmap();
                using var stream = new MemoryStream();
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
            finally
            {
                DestroyIcon(hIcon);
            }
        }
    }
}
