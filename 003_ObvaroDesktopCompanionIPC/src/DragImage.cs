/*
 * Builds a drag-feedback bitmap for an OLE drag and hands it to the shell's drag-drop helper.
 * TrySet chooses between a single-file card and a multi-file stack. It loads icons by file
 * extension from the system image lists, trying the largest size first and then a classic large
 * icon, and crops their transparent margins. It draws the card into a WPF DrawingVisual,
 * rasterizes that into a top-down 32-bit DIB section and passes it with a cursor offset to
 * InitializeFromBitmap. All of this runs inside TrySet's try block, so a failure leaves the drag
 * without an image instead of stopping it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Obvaro.Desktop.Companion.Utils.Logger;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>
/// Attaches a drag image to an OLE drag data object via IDragSourceHelper::InitializeFromBitmap.
/// The image is a card with the shell file icon (and the file name for single drags, a count
/// badge for multi-file drags), rendered into a top-down 32bpp premultiplied DIB.
/// </summary>
internal static class DragImage
{
    /// <summary>
    /// Used in two modes: with SHGFI_SYSICONINDEX it fills iIcon with a system image list index;
    /// with SHGFI_ICON it fills hIcon with an icon handle the caller must destroy. A zero return
    /// means failure.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    /// <summary>
    /// Returns an HRESULT, where 0 means success, and the image list for the requested size class
    /// through ppv.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// With a null DC and usage 0 (DIB_RGB_COLORS) this returns an HBITMAP, and ppvBits points at
    /// its pixel memory, which ToPremultipliedDib fills directly.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage, out nint ppvBits, nint hSection, uint offset);

    [ComImport, Guid("DE5BF786-477A-11D2-839D-00C04FD918D0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDragSourceHelper
    {
        /// <summary>
        /// COM interop dispatches by declaration order, so these two methods must stay in this
        /// order to match the native vtable.
        /// </summary>
        void InitializeFromBitmap([In] ref SHDRAGIMAGE pshdi, [In] IDataObject pDataObject);
        void InitializeFromWindow(nint hwnd, [In] ref POINT ppt, [In] IDataObject pDataObject);
    }

    [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImageList
    {
        /// <summary>
        /// These seven placeholders fill the vtable slots ahead of GetIcon so that it binds to the
        /// right native method; they are never called here.
        /// </summary>
        void Slot0(); // Add
        void Slot1(); // ReplaceIcon
        void Slot2(); // SetOverlayImage
        void Slot3(); // Replace
        void Slot4(); // AddMasked
        void Slot5(); // Draw
        void Slot6(); // Remove

        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing; LoadFromImageList ignores it and
        /// checks the returned handle instead.
        /// </summary>
        [PreserveSig]
        int GetIcon(int i, int flags, out nint picon);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int x; public int y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx; public int cy; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SHDRAGIMAGE
    {
        /// <summary>
        /// Field order and types must match the native SHDRAGIMAGE, because the struct is passed by
        /// reference to InitializeFromBitmap.
        /// </summary>
        public SIZE sizeDragImage;
        public POINT ptOffset;
        public nint hbmpDragImage; // top-down 32bpp PARGB
        public uint crColorKey;    // CLR_NONE = alpha channel
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;

        /// <summary>
        /// The fixed string sizes match the native buffers, so Marshal.SizeOf gives the cbFileInfo
        /// value SHGetFileInfo expects.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        /// <summary>
        /// Marshal.SizeOf of this struct is 40 bytes, the biSize value GDI expects for a plain
        /// BITMAPINFOHEADER.
        /// </summary>
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    private const uint FILE_ATTRIBUTE_NORMAL = 0x0080;
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_LARGEICON = 0x0;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint SHGFI_SYSICONINDEX = 0x4000;
    private const int SHIL_EXTRALARGE = 2; // 48px
    private const int SHIL_JUMBO = 4;      // 256px (Vista+)
    private const int ILD_TRANSPARENT = 0x00000001;
    /// <summary>
    /// Not readonly because SHGetImageList takes the GUID by ref, and a static readonly field
    /// cannot be passed by ref outside a static constructor.
    /// </summary>
    private static Guid IID_IImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
    private static readonly Guid CLSID_DragDropHelper = new Guid("4657278A-411B-11D2-839A-00C04FD918D0");

    /// <summary>
    /// Builds a copy-style drag image (card + real shell file icon of the primary file with its
    /// name, or a stack of icons with a count badge for multi-drags) and attaches it via
    /// InitializeFromBitmap. Failures are logged and swallowed.
    /// </summary>
    public static void TrySet(IDataObject dataObject, IReadOnlyList<string> fileNames)
    {
        try
        {
            var count = fileNames.Count;
            // An empty list still takes the single-card path, with "file" as the label; that name
            // has no extension, so its icon resolves through the ".dat" fallback.
            var primary = count > 0 ? fileNames[0] : "file";

            DrawingVisual visual;
            int devW;
            int devH;
            if (count <= 1)
            {
                var icon = LoadShellIcon(primary);
                (visual, devW, devH) = RenderSingle(icon, primary);
            }
            else
            {
                var icons = LoadStackIcons(fileNames);
                (visual, devW, devH) = RenderStack(icons, count);
            }

            // Throws if the DIB cannot be created, which the surrounding catch turns into a logged
            // "no image" outcome.
            var hbmp = ToPremultipliedDib(visual, devW, devH);
            var image = new SHDRAGIMAGE
            {
                sizeDragImage = new SIZE { cx = devW, cy = devH },
                ptOffset = new POINT { x = (int)(devW * 0.3), y = (int)(devH * 0.45) },
                hbmpDragImage = hbmp,
                crColorKey = 0xFFFFFFFF
            };

            // Creates the shell drag-drop helper from its CLSID; the cast performs the
            // QueryInterface for IDragSourceHelper.
            var helper = (IDragSourceHelper)Activator.CreateInstance(
                Type.GetTypeFromCLSID(CLSID_DragDropHelper)!)!;
            // The helper must be initialized on the data object before DoDragDrop starts, which is
            // why DragOutService calls TrySet first.
            helper.InitializeFromBitmap(ref image, dataObject);

            Log.Verbose($"DragImage: attached {devW}x{devH} drag image (count={count})");
        }
        catch (Exception ex)
        {
            Log.Error($"DragImage.TrySet failed (continuing without image): {ex}", ex);
        }
    }

    private static readonly Typeface UiFont = new("Segoe UI");
    private static readonly Typeface UiFontBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// Card sized to the file name (between 92 and 260 px wide), name on top and the
    /// 72px icon below.
    /// </summary>
    private static (DrawingVisual Visual, int DevW, int DevH) RenderSingle(ImageSource? icon, string name)
    {
        // The name is trimmed to 240 px. The card is text width + 20, clamped to 92..260, so text
        // 50 px wide gives 92 and text 180 px wide gives 200.
        var nameText = MakeText(name, 12, Brushes.Black, UiFont, 240);
        var cardW = Math.Max(92, Math.Min(nameText.Width + 20, 260));
        // Height is 10 top padding + text + 4 gap + 72 icon + 10 bottom; with 16 px text that is
        // 112.
        var cardH = 10 + nameText.Height + 4 + 72 + 10;

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            DrawCard(dc, cardW, cardH);
            dc.DrawText(nameText, new Point((cardW - nameText.Width) / 2, 10));
            if (icon is not null)
                DrawIconFit(dc, icon, new Rect((cardW - 72) / 2, 10 + nameText.Height + 4, 72, 72));
        }
        // Rounds up to whole pixels; the DIB is rendered at 96 DPI, so one device-independent unit
        // is one pixel.
        return (dv, (int)Math.Ceiling(cardW), (int)Math.Ceiling(cardH));
    }

    /// <summary>Multi-file drag image: up to three icons stacked on a card with a count badge.</summary>
    private static (DrawingVisual Visual, int DevW, int DevH) RenderStack(IReadOnlyList<ImageSource?> icons, int count)
    {
        // Count is clamped to 1..3 layers. For example, 5 files give depth 3, w = 72 + 22 = 94,
        // and a 118x118 card.
        var depth = Math.Min(3, Math.Max(1, count));
        var w = 72 + 11.0 * (depth - 1);
        const double padding = 24;
        var cardW = w + padding;
        var cardH = w + padding;

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            DrawCard(dc, cardW, cardH);
            // Draws from the back layer (highest i) to the front so that icon 0 ends on top. At
            // depth 3, i = 2 lands at (34, 12) and i = 0 at (12, 34), so rear icons step right and
            // up.
            for (var i = depth - 1; i >= 0; i--)
            {
                // There may be fewer icons than layers, for example when every file shares one
                // extension, so the index wraps with modulo and repeats icons; null entries leave
                // that layer empty.
                var icon = icons.Count > 0 ? icons[i % icons.Count] : null;
                if (icon is null)
                    continue;
                var x = 12 + i * 11;
                var y = 12 + (depth - 1 - i) * 11;
                var alpha = i == 0 ? 1.0 : 0.85;
                dc.PushOpacity(alpha);
                DrawIconFit(dc, icon, new Rect(x, y, 72, 72));
                dc.Pop();
            }

            // The badge is centred at 62% and 58% of the card: (73.16, 68.44) on a 118 px card,
            // overlapping the lower right of the stack.
            DrawCountBadge(dc, count, new Point(cardW * 0.62, cardH * 0.58));
        }

        return (dv, (int)Math.Ceiling(cardW), (int)Math.Ceiling(cardH));
    }

    /// <summary>
    /// Card background: near-white rounded rect with a thin grey border.
    /// </summary>
    private static void DrawCard(DrawingContext dc, double w, double h)
    {
        // Alpha 245 keeps the card slightly translucent.
        var fill = new SolidColorBrush(Color.FromArgb(245, 255, 255, 255));
        var border = new Pen(new SolidColorBrush(Color.FromArgb(255, 170, 170, 170)), 1);
        // The half-pixel inset puts the 1 px border on whole pixel rows instead of blurring it
        // across two, and the size shrinks by 1 to keep it inside the bitmap.
        dc.DrawRoundedRectangle(fill, border, new Rect(.5, .5, w - 1, h - 1), 6, 6);
    }

    /// <summary>
    /// Blue rounded square badge with a white border and the count in white.
    /// </summary>
    private static void DrawCountBadge(DrawingContext dc, int count, Point center)
    {
        // Invariant culture keeps the count in plain digits whatever the UI culture.
        var numberText = MakeText(count.ToString(System.Globalization.CultureInfo.InvariantCulture), 15, Brushes.White, UiFontBold, 80);
        const double badgePad = 7; // horizontal padding around the numeral
        // The badge is a square at least 28 px wide. A numeral 9 px wide gives 23, which is raised
        // to 28; a 30 px wide count gives 44.
        var bw = Math.Max(28, numberText.Width + badgePad * 2);
        var badge = new Rect(center.X - bw / 2, center.Y - bw / 2, bw, bw); // square badge, rounded corners
        var accent = new SolidColorBrush(Color.FromRgb(43, 124, 211));
        dc.DrawRoundedRectangle(accent, new Pen(Brushes.White, 1.5), badge, 5, 5);
        dc.DrawText(numberText, new Point(badge.X + (bw - numberText.Width) / 2, badge.Y + (bw - numberText.Height) / 2));
    }

    /// <summary>
    /// Single-line text, trimmed with an ellipsis when wider than <paramref name="maxWidth"/>.
    /// </summary>
    private static FormattedText MakeText(string s, double size, Brush brush, Typeface tf, double maxWidth)
    {
        // A pixelsPerDip of 1.0 matches the 96 DPI render target in ToPremultipliedDib.
        var text = new FormattedText(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, size, brush, 1.0);
        text.MaxTextWidth = maxWidth;
        text.MaxLineCount = 1;
        text.Trimming = TextTrimming.CharacterEllipsis;
        return text;
    }

    /// <summary>
    /// Icons of up to three distinct file types for the stack.
    /// </summary>
    private static List<ImageSource?> LoadStackIcons(IReadOnlyList<string> fileNames)
    {
        var icons = new List<ImageSource?>();
        // Comparison ignores case, so ".PDF" and ".pdf" count once, and every extensionless file
        // shares the ".dat" key.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in fileNames)
        {
            var ext = System.IO.Path.GetExtension(f);
            if (string.IsNullOrEmpty(ext)) ext = ".dat";
            if (!seen.Add(ext)) continue; // dedupe by extension
            // A null icon is still added and counts toward the limit of three.
            icons.Add(LoadShellIcon(f));
            if (icons.Count == 3) break;
        }
        return icons;
    }

    private static ImageSource? LoadShellIcon(string fileName)
    {
        // .<ext> + SHGFI_USEFILEATTRIBUTES resolves an icon by extension, without file I/O.
        var ext = System.IO.Path.GetExtension(fileName);
        // Extensionless names resolve through ".dat" rather than an empty string.
        if (string.IsNullOrEmpty(ext)) ext = ".dat";

        // Falls back from the 256 px list to the 48 px list and then the 32 px icon, moving on
        // each time the previous step returns null.
        var icon = LoadFromImageList(ext, SHIL_JUMBO)
                   ?? LoadFromImageList(ext, SHIL_EXTRALARGE)
                   ?? LoadLargeIcon(ext);
        return icon is null ? null : TrimTransparent(icon);
    }

    /// <summary>System image list icon (256px jumbo / 48px extra-large) with ILD_TRANSPARENT. Null on any failure.</summary>
    private static ImageSource? LoadFromImageList(string ext, int shil)
    {
        // This first call only resolves the system image list index into info.iIcon; no icon
        // handle is created yet.
        SHFILEINFO info = default;
        if (SHGetFileInfo(ext, FILE_ATTRIBUTE_NORMAL, ref info,
                (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_SYSICONINDEX | SHGFI_USEFILEATTRIBUTES) == 0)
            return null;

        nint hIcon = 0;
        try
        {
            // A failing HRESULT or a null list leaves hIcon at 0, and an exception returns null,
            // so the caller tries the next size.
            if (SHGetImageList(shil, ref IID_IImageList, out var list) == 0 && list is not null)
                list.GetIcon(info.iIcon, ILD_TRANSPARENT, out hIcon);
        }
        catch
        {
            return null;
        }

        if (hIcon == 0)
            return null;

        try
        {
            return FreezeIcon(hIcon);
        }
        finally
        {
            // The icon handle is destroyed in finally, whether or not conversion succeeds.
            DestroyIcon(hIcon);
        }
    }

    /// <summary>Classic large (32px) icon fallback via plain SHGFI_ICON|SHGFI_LARGEICON.</summary>
    private static ImageSource? LoadLargeIcon(string ext)
    {
        SHFILEINFO info = default;
        // Both a failed call and a call that returns no handle yield null, and LoadShellIcon then
        // returns null.
        if (SHGetFileInfo(ext, FILE_ATTRIBUTE_NORMAL, ref info,
                (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON | SHGFI_USEFILEATTRIBUTES) == 0
            || info.hIcon == 0)
            return null;

        try
        {
            return FreezeIcon(info.hIcon);
        }
        finally
        {
            DestroyIcon(info.hIcon);
        }
    }

    private static ImageSource FreezeIcon(nint hIcon)
    {
        var bs = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        // Freezing makes the bitmap immutable so WPF can use it from any thread.
        bs.Freeze();
        return bs;
    }

    /// <summary>
    /// Crops fully-transparent padding around the icon art, so the icon fills its box on the card.
    /// </summary>
    private static ImageSource TrimTransparent(ImageSource source)
    {
        if (source is not BitmapSource bmp)
            return source;

        // Converting to Bgra32 guarantees 4 bytes per pixel with alpha at byte 3, which the scan
        // below relies on.
        var full = bmp.Format == PixelFormats.Bgra32
            ? bmp
            : new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);

        int w = full.PixelWidth, h = full.PixelHeight, stride = w * 4;
        var px = new byte[h * stride];
        full.CopyPixels(px, stride, 0);

        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                if (px[y * stride + x * 4 + 3] > 8)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }

        // If no pixel passed the threshold the bounds were never set, so the original image is
        // returned unchanged.
        if (maxX < minX) return source; // fully transparent
        if (minX == 0 && minY == 0 && maxX == w - 1 && maxY == h - 1)
            return full;

        // The bounds are inclusive, hence + 1: art spanning x 20..235 gives a width of 216.
        var crop = new CroppedBitmap(full, new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));
        crop.Freeze();
        return crop;
    }

    /// <summary>Draws the icon centered in `box`, preserving its aspect ratio.</summary>
    private static void DrawIconFit(DrawingContext dc, ImageSource icon, Rect box)
    {
        var w = icon.Width;
        var h = icon.Height;
        // An image with no usable size is stretched into the box as is.
        if (w <= 0 || h <= 0)
        {
            dc.DrawImage(icon, box);
            return;
        }

        // Uses the smaller scale so the image fits both ways. For example, 216x200 into 72x72
        // scales by 0.333 to 72x66.7, and is centred with a 1.67 px top offset.
        var scale = Math.Min(box.Width / w, box.Height / h);
        var drawW = w * scale;
        var drawH = h * scale;
        dc.DrawImage(icon, new Rect(
            box.X + (box.Width - drawW) / 2,
            box.Y + (box.Height - drawH) / 2,
            drawW,
            drawH));
    }

    private static nint ToPremultipliedDib(DrawingVisual visual, int w, int h)
    {
        // A zero or negative size is raised to 1 because RenderTargetBitmap and the DIB need at
        // least one pixel.
        if (w <= 0) w = 1;
        if (h <= 0) h = 1;
        // Pbgra32 yields premultiplied alpha, matching the alpha-channel mode chosen through
        // crColorKey.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        var stride = w * 4;
        var pixels = new byte[h * stride];
        rtb.CopyPixels(pixels, stride, 0);

        var hdr = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = w,
            biHeight = -h, // top-down
            biPlanes = 1,
            biBitCount = 32,
            biCompression = 0
        };

        var hbmp = CreateDIBSection(nint.Zero, ref hdr, 0, out var bits, nint.Zero, 0);
        if (hbmp == 0 || bits == 0)
            throw new OutOfMemoryException("CreateDIBSection failed");

        // One block copy works because a 32 bpp row of w * 4 bytes needs no extra row padding, so
        // both layouts match.
        Marshal.Copy(pixels, 0, bits, pixels.Length);
        return hbmp;
    }
}
