/*
 * Prints pages rendered elsewhere through Win32 GDI. Show runs the print dialog, turns the chosen
 * pages into sorted zero-based indexes and returns a job that owns the dialog's device context,
 * DEVMODE and DEVNAMES handles; ForPrinter opens a device context for a named printer instead.
 * Print brackets all pages with StartDoc and EndDoc, repeats the whole list once per copy, and
 * resets orientation before each page. PrintPage rasterises each page in horizontal bands and
 * stretches each band into the rectangle from Placement. Dispose aborts a document still in
 * progress and frees every handle.
 */
using System.Runtime.InteropServices;
using SkiaSharp;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.Portfolio.Export;

/// <summary>
/// Sends rendered pages through the standard Windows print dialog. It is the
/// only place those native calls live. The dialog is PrintDlgExW with
/// PD_RETURNDC, which hands back a device context ready to print to, together
/// with the chosen page range and number of copies.
/// </summary>
internal sealed class WindowsPrintJob : IDisposable
{
    /// <summary>
    /// Caps the raster resolution; a page placed across more device pixels than this allows is
    /// upscaled by StretchDIBits instead.
    /// </summary>
    private const double MaxRenderDpi = 300;
    /// <summary>
    /// Rows per rendered band. It also sets the byte size of the page-range buffer in Show, which
    /// gives 32 ranges of 8 bytes each.
    /// </summary>
    private const int BandRows = 256;

    private const uint PdPageNums = 0x00000002;
    private const uint PdNoSelection = 0x00000004;
    private const uint PdReturnDc = 0x00000100;
    private const uint PdUseDevModeCopiesAndCollate = 0x00040000;
    private const uint PdCurrentPage = 0x00400000;
    private const uint StartPageGeneral = 0xFFFFFFFF;
    private const uint PdPrintAction = 0x00000001;

    private const int Horzres = 8;
    private const int Vertres = 10;
    private const int LogPixelsX = 88;
    private const int LogPixelsY = 90;
    private const int PhysicalWidth = 110;
    private const int PhysicalHeight = 111;
    private const int PhysicalOffsetX = 112;
    private const int PhysicalOffsetY = 113;

    private const int HalfTone = 4;
    private const int DibRgbColors = 0;
    private const int SrcCopy = 0x00CC0020;

    /// <summary>
    /// Orientation is changed through the DEVMODE, so its field bit must be set for the driver to
    /// read the value.
    /// </summary>
    private const int DmOrientation = 0x00000001;
    private const short DmOrientationPortrait = 1;
    private const short DmOrientationLandscape = 2;
    // dmFields follows the 64-byte device name and four short header fields of
    // DEVMODEW; dmOrientation opens the union right after it.
    private const int DevModeFieldsOffset = 0x48;
    private const int DevModeOrientationOffset = 0x4C;

    /// <summary>
    /// The device context is owned by the job; the two global handles stay zero for jobs made by
    /// ForPrinter.
    /// </summary>
    private IntPtr _dc;
    private IntPtr _devMode;
    private IntPtr _devNames;
    /// <summary>
    /// True between a successful StartDocW and EndDoc or AbortDoc, so Dispose knows whether a
    /// spooled document must be aborted.
    /// </summary>
    private bool _started;

    private WindowsPrintJob(IntPtr dc, IntPtr devMode, IntPtr devNames)
    {
        _dc = dc;
        _devMode = devMode;
        _devNames = devNames;
    }

    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>Null when nothing was printable or the dialog was cancelled.</summary>
    public static (WindowsPrintJob Job, PrintChoice Choice)? Show(IntPtr owner, int pageCount, int currentPage)
    {
        // With no pages the dialog is never shown.
        if (!IsSupported || pageCount <= 0)
            return null;
        // Holds the PRINTPAGERANGE pairs the dialog fills in; freed in the finally block once they
        // are copied out.
        var ranges = Marshal.AllocHGlobal(BandRows);
        try
        {
            // With PdUseDevModeCopiesAndCollate a driver that makes its own copies keeps the count
            // in the DEVMODE and nCopies comes back as 1, so Print then loops once.
            var dialog = new PrintDlgEx
            {
                lStructSize = Marshal.SizeOf<PrintDlgEx>(),
                hwndOwner = owner,
                Flags = PdReturnDc | PdUseDevModeCopiesAndCollate | PdNoSelection,
                nMaxPageRanges = BandRows / 8,
                lpPageRanges = ranges,
                nMinPage = 1,
                nMaxPage = (uint)pageCount,
                nCopies = 1,
                nStartPage = StartPageGeneral
            };
            // A nonzero HRESULT, a cancel or an apply-only result all count as no job, but the
            // dialog may still have allocated handles, so they are released.
            if (PrintDlgExW(ref dialog) != 0 || dialog.dwResultAction != PdPrintAction || dialog.hDC == IntPtr.Zero)
            {
                Release(dialog.hDC, dialog.hDevMode, dialog.hDevNames);
                return null;
            }
            IReadOnlyList<int> pages;
            // currentPage is zero-based and clamped; with 5 pages a value of 7 becomes 4.
            if ((dialog.Flags & PdCurrentPage) != 0)
                pages = [Math.Clamp(currentPage, 0, pageCount - 1)];
            else if ((dialog.Flags & PdPageNums) != 0)
            {
                // The sorted set drops overlaps and sorts; ranges 3-5 and 4-9 on a 6-page document
                // give indexes 2, 3, 4, 5.
                var chosen = new SortedSet<int>();
                for (var range = 0; range < dialog.nPageRanges; range++)
                {
                    var from = Marshal.ReadInt32(ranges, range * 8);
                    var to = Marshal.ReadInt32(ranges, range * 8 + 4);
                    // Bounds are clamped to 1..pageCount, so a range wholly outside the document
                    // adds nothing.
                    for (var page = Math.Max(1, from); page <= Math.Min(pageCount, to); page++)
                        chosen.Add(page - 1);
                }
                pages = chosen.ToArray();
            }
            else
                pages = Enumerable.Range(0, pageCount).ToList();
            // Every chosen range fell outside the document, so the handles are released and
            // nothing prints.
            if (pages.Count == 0)
            {
                Release(dialog.hDC, dialog.hDevMode, dialog.hDevNames);
                return null;
            }
            // Ownership of all three handles passes to the job from here.
            return (new WindowsPrintJob(dialog.hDC, dialog.hDevMode, dialog.hDevNames),
                    new PrintChoice(pages, Math.Max(1, (int)dialog.nCopies)));
        }
        finally
        {
            Marshal.FreeHGlobal(ranges);
        }
    }

    /// <summary>
    /// A device context for a named printer with no dialog behind it; Print
    /// takes an optional output path for printing to a file. Null when it
    /// cannot be opened.
    /// </summary>
    internal static WindowsPrintJob? ForPrinter(string printer)
    {
        if (!IsSupported)
            return null;
        // Opens the named printer through the spooler with its default settings and no DEVMODE, so
        // Orient does nothing for such jobs.
        var dc = CreateDCW("WINSPOOL", printer, null, IntPtr.Zero);
        return dc == IntPtr.Zero ? null : new WindowsPrintJob(dc, IntPtr.Zero, IntPtr.Zero);
    }

    public void Print(string title, IReadOnlyList<CapturedPage> pages, int copies, bool fitToPaper,
        ExportImages images, RenderProblems problems, IProgress<ExportProgress>? progress,
        CancellationToken token, string? output = null)
    {
        // An empty title is replaced by "Mraz"; a non-null output sends the spooled job to that
        // file.
        var doc = new DocInfo { cbSize = Marshal.SizeOf<DocInfo>(), lpszDocName = title.Length > 0 ? title : "Mraz", lpszOutput = output };
        if (StartDocW(_dc, ref doc) <= 0)
            throw new IOException("The printer did not accept the document.");
        _started = true;
        // Counts every page of every copy; 3 pages and 2 copies report 1/6 up to 6/6.
        var total = pages.Count * copies;
        var done = 0;
        try
        {
            // Copies are collated: the whole page list prints once per pass, giving 1,2,3,1,2,3.
            for (var pass = 0; pass < copies; pass++)
            foreach (var page in pages)
            {
                token.ThrowIfCancellationRequested();
                // Orientation is reset before StartPage, since ResetDCW only takes effect between
                // pages.
                Orient(page.Page.IsLandscape);
                if (StartPage(_dc) <= 0)
                    throw new IOException("The printer did not accept a page.");
                PrintPage(page, fitToPaper, images, problems, token);
                if (EndPage(_dc) <= 0)
                    throw new IOException("The printer did not accept a page.");
                progress?.Report(new ExportProgress(++done, total));
            }
            if (EndDoc(_dc) <= 0)
                throw new IOException("The printer did not finish the document.");
            // Cleared only after EndDoc succeeds; any failure goes to the catch block.
            _started = false;
        }
        catch
        {
            // Any failure, cancellation included, aborts the spooled document before the exception
            // is rethrown.
            AbortDoc(_dc);
            _started = false;
            throw;
        }
    }

    private void PrintPage(CapturedPage page, bool fitToPaper, ExportImages images, RenderProblems problems, CancellationToken token)
    {
        var device = Device();
        var (x, y, width, height) = Placement(page.Page.Width, page.Page.Height, device, fitToPaper);
        // Chooses a render resolution that puts one raster pixel on each device pixel across the
        // placed width. A page 8 inches wide placed across 2000 device units renders at 250 dpi;
        // across 4800 units it is capped at 300.
        var dpi = Math.Min(MaxRenderDpi, width / (page.Page.Width / PortfolioRendering.MillimetresPerInch));
        // Total raster height at that resolution; the bands below cover it in order.
        var rows = PageRaster.Size(page.Page, dpi).Height;
        // GDI requires the brush origin to be reset after halftone stretching is chosen.
        SetStretchBltMode(_dc, HalfTone);
        SetBrushOrgEx(_dc, 0, 0, 0);
        for (var top = 0; top < rows; top += BandRows)
        {
            token.ThrowIfCancellationRequested();
            // Renders only rows top..top+count; 600 rows give bands of 256, 256 and 88.
            using var band = PageRaster.Render(page, images, dpi, problems, token, top, Math.Min(BandRows, rows - top));
            // Band edges come from cumulative row fractions, so neighbouring bands share one
            // rounded edge and no gaps or overlaps build up. With y 100, height 1000 and 600 rows,
            // the band at row 256 starts at 527.
            var destY = (int)Math.Round(y + height * top / rows);
            var destBottom = (int)Math.Round(y + height * (top + band.Height) / rows);
            var info = new BitmapInfoHeader
            {
                biSize = Marshal.SizeOf<BitmapInfoHeader>(),
                biWidth = band.Width,
                biHeight = -band.Height, // top-down
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0
            };
            // The destination height is kept at least one row; a zero result from StretchDIBits
            // means the driver refused the band.
            if (StretchDIBits(_dc, (int)Math.Round(x), destY, (int)Math.Round(width), Math.Max(1, destBottom - destY),
                    0, 0, band.Width, band.Height, band.GetPixels(), ref info, DibRgbColors, SrcCopy) == 0)
                throw new IOException("The printer did not accept the page image.");
        }
    }

    /// <summary>Paper size, printable offset and area, and resolution of the printer, in device units.</summary>
    internal (int PaperWidth, int PaperHeight, int OffsetX, int OffsetY, int Width, int Height, int DpiX, int DpiY) Device() =>
        (GetDeviceCaps(_dc, PhysicalWidth), GetDeviceCaps(_dc, PhysicalHeight),
         GetDeviceCaps(_dc, PhysicalOffsetX), GetDeviceCaps(_dc, PhysicalOffsetY),
         GetDeviceCaps(_dc, Horzres), GetDeviceCaps(_dc, Vertres),
         Math.Max(1, GetDeviceCaps(_dc, LogPixelsX)),
         Math.Max(1, GetDeviceCaps(_dc, LogPixelsY)));

    /// <summary>
    /// Where the page lands on the paper, device coordinates. Fitted pages fill
    /// the printable area and are centred on it; unfitted pages keep the
    /// drawing's own scale and are centred on the whole sheet. Either way the
    /// page is scaled uniformly.
    /// </summary>
    internal static (double X, double Y, double Width, double Height) Placement(double pageWidthMm, double pageHeightMm,
        (int PaperWidth, int PaperHeight, int OffsetX, int OffsetY, int Width, int Height, int DpiX, int DpiY) device, bool fitToPaper)
    {
        // Page millimetres become device units, with each axis at its own device resolution.
        double width = pageWidthMm / PortfolioRendering.MillimetresPerInch * device.DpiX, height = pageHeightMm / PortfolioRendering.MillimetresPerInch * device.DpiY;
        // Fitting needs a known printable area; otherwise the page keeps its own scale.
        if (fitToPaper && device.Width > 0 && device.Height > 0)
        {
            // The smaller ratio keeps the aspect. A 2480 by 3508 page in a 4800 by 6600 area
            // scales by 1.881 to about 4666 by 6600, with x about 67.
            var ratio = Math.Min(device.Width / width, device.Height / height);
            width *= ratio;
            height *= ratio;
            return ((device.Width - width) / 2, (device.Height - height) / 2, width, height);
        }
        // Uses the printable size when the driver reports no physical paper size.
        var sheetWidth = device.PaperWidth > 0 ? device.PaperWidth : device.Width;
        var sheetHeight = device.PaperHeight > 0 ? device.PaperHeight : device.Height;
        // Centres on the sheet, then subtracts the printable offset because device coordinates
        // start at the printable corner; a page larger than the sheet gets a negative origin and
        // is clipped.
        return ((sheetWidth - width) / 2 - device.OffsetX, (sheetHeight - height) / 2 - device.OffsetY, width, height);
    }

    private void Orient(bool landscape)
    {
        if (_devMode == IntPtr.Zero)
            return;
        // The DEVMODE handle from the dialog is movable global memory, so it must be locked before
        // it is read or written.
        var devMode = GlobalLock(_devMode);
        if (devMode == IntPtr.Zero)
            return;
        try
        {
            // The orientation flag is added to dmFields while the other flags are kept.
            var fields = Marshal.ReadInt32(devMode, DevModeFieldsOffset);
            Marshal.WriteInt32(devMode, DevModeFieldsOffset, fields | DmOrientation);
            Marshal.WriteInt16(devMode, DevModeOrientationOffset, landscape ? DmOrientationLandscape : DmOrientationPortrait);
            // Applies the edited DEVMODE to the same device context for the next page.
            ResetDCW(_dc, devMode);
        }
        finally
        {
            GlobalUnlock(_devMode);
        }
    }

    /// <summary>
    /// Handles are zeroed afterwards, so a second Dispose frees nothing twice.
    /// </summary>
    public void Dispose()
    {
        if (_started)
            AbortDoc(_dc);
        Release(_dc, _devMode, _devNames);
        _dc = _devMode = _devNames = IntPtr.Zero;
    }

    private static void Release(IntPtr dc, IntPtr devMode, IntPtr devNames)
    {
        if (dc != IntPtr.Zero)
            DeleteDC(dc);
        if (devMode != IntPtr.Zero)
            GlobalFree(devMode);
        if (devNames != IntPtr.Zero)
            GlobalFree(devNames);
    }

    /// <summary>
    /// Field order and sizes must match PRINTDLGEX exactly; lStructSize is taken from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrintDlgEx
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hDevMode;
        public IntPtr hDevNames;
        public IntPtr hDC;
        public uint Flags;
        public uint Flags2;
        public uint ExclusionFlags;
        public uint nPageRanges;
        public uint nMaxPageRanges;
        public IntPtr lpPageRanges;
        public uint nMinPage;
        public uint nMaxPage;
        public uint nCopies;
        public IntPtr hInstance;
        public IntPtr lpPrintTemplateName;
        public IntPtr lpCallback;
        public uint nPropertyPages;
        public IntPtr lphPropertyPages;
        public uint nStartPage;
        public uint dwResultAction;
    }

    /// <summary>
    /// Unicode marshalling passes the strings as UTF-16 pointers; a null data type leaves that
    /// choice to the spooler.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int cbSize;
        public string? lpszDocName;
        public string? lpszOutput;
        public string? lpszDatatype;
        public int fwType;
    }

    /// <summary>
    /// Uncompressed 32-bit pixels with no colour table; a negative height marks the rows as
    /// top-down.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    /// <summary>
    /// Every import below loads its library from System32 only.
    /// </summary>
    [DllImport("comdlg32.dll", EntryPoint = "PrintDlgExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int PrintDlgExW(ref PrintDlgEx dialog);

    [DllImport("gdi32.dll", EntryPoint = "CreateDCW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr CreateDCW(string driver, string device, string? output, IntPtr devMode);

    [DllImport("gdi32.dll", EntryPoint = "ResetDCW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr ResetDCW(IntPtr dc, IntPtr devMode);

    [DllImport("gdi32.dll", EntryPoint = "StartDocW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int StartDocW(IntPtr dc, ref DocInfo info);

    [DllImport("gdi32.dll", EntryPoint = "StartPage", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int StartPage(IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "EndPage", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int EndPage(IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "EndDoc", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int EndDoc(IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "AbortDoc", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int AbortDoc(IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GetDeviceCaps(IntPtr dc, int index);

    [DllImport("gdi32.dll", EntryPoint = "SetStretchBltMode", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int SetStretchBltMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll", EntryPoint = "SetBrushOrgEx", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previous);

    [DllImport("gdi32.dll", EntryPoint = "StretchDIBits", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int StretchDIBits(IntPtr dc, int xDest, int yDest, int destWidth, int destHeight,
        int xSource, int ySource, int sourceWidth, int sourceHeight, IntPtr bits,
        ref BitmapInfoHeader info, int usage, uint rop);

    [DllImport("kernel32.dll", EntryPoint = "GlobalLock", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll", EntryPoint = "GlobalFree", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr GlobalFree(IntPtr memory);
}
