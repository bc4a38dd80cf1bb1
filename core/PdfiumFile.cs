/*
 * Wraps the native pdfium library behind one disposable document object. Open initialises the
 * library once, loads the document and turns pdfium error codes into exceptions. Page sizes and
 * renders then use the document handle, and Dispose closes it. Every native call runs under one
 * static lock, so even separate instances never reach pdfium concurrently. Both renderers share
 * LoadPage, CreateBitmap and Draw: RenderPage draws into a GDI+ bitmap's own memory, while
 * RenderBgra draws into a pdfium-owned buffer and then copies it out.
 */
namespace BatchPrintCN.Core;

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// pdfium 的薄封装：打开 PDF、页数、页面尺寸（pt）、按 DPI 渲染成位图。
/// pdfium 不是线程安全的，所有原生调用都走同一把全局锁。
/// </summary>
public sealed class PdfiumFile : IDisposable
{
    /// <summary>
    /// Static rather than per instance, so it serialises the native calls of all documents, not
    /// just one.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Read and set only inside the lock, so FPDF_InitLibrary runs once per process.
    /// </summary>
    private static bool _inited;

    /// <summary>
    /// Zero after Dispose; Handle turns a zero value into ObjectDisposedException.
    /// </summary>
    private IntPtr _doc;

    public int PageCount { get; }

    private PdfiumFile(IntPtr doc, int pageCount)
    {
        _doc = doc;
        PageCount = pageCount;
    }

    /// <summary>打开 PDF；要密码或密码不对时抛 PdfPasswordException，其余打不开抛 IOException。</summary>
    public static PdfiumFile Open(string path, string password = null)
    {
        lock (Sync)
        {
            if (!_inited) { Native.FPDF_InitLibrary(); _inited = true; }
            // Path and password are marshalled as UTF-8 strings, so non-ASCII file names reach
            // pdfium as written.
            IntPtr doc = Native.FPDF_LoadDocument(path, password);
            if (doc == IntPtr.Zero)
            {
                uint err = Native.FPDF_GetLastError();
                // Error 4 becomes PdfPasswordException, which derives from IOException, so callers
                // that catch IOException see it too; the message depends on whether a password was
                // given.
                if (err == 4) throw new PdfPasswordException(string.IsNullOrEmpty(password) ? "PDF 需要密码" : "PDF 密码不正确");
                throw new IOException(err switch
                {
                    2 => "文件不存在或无法打开",
                    3 => "不是 PDF 文件或文件已损坏",
                    5 => "不支持的 PDF 加密方式",
                    _ => "PDF 打开失败（pdfium 错误 " + err + "）",
                } + "：" + Path.GetFileName(path));
            }
            // The page count is read here while the lock is still held, and PageCount cannot
            // change afterwards.
            return new PdfiumFile(doc, Native.FPDF_GetPageCount(doc));
        }
    }

    /// <summary>第 index 页（从 0 起）的尺寸，单位 pt，已计入页面旋转。</summary>
    public SizeF GetPageSizePt(int index)
    {
        lock (Sync)
        {
            // A zero return from pdfium is treated as an invalid index.
            if (Native.FPDF_GetPageSizeByIndexF(Handle, index, out var size) == 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            return new SizeF(size.Width, size.Height);
        }
    }

    /// <summary>按 dpi 把第 index 页渲染成白底 32 位位图（GDI+，仅 Windows）。</summary>
    public Bitmap RenderPage(int index, float dpi)
    {
        lock (Sync)
        {
            IntPtr page = LoadPage(index);
            try
            {
                // The size is taken from the loaded page rather than from GetPageSizePt, with the
                // same PixelSize rounding that RenderBgra uses.
                int w = PixelSize(Native.FPDF_GetPageWidthF(page), dpi);
                int h = PixelSize(Native.FPDF_GetPageHeightF(page), dpi);
                var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                try
                {
                    // pdfium writes straight into the locked GDI+ pixels using the bitmap's own
                    // stride; Format32bppArgb is stored as B, G, R, A bytes, which matches the
                    // BGRA format pdfium is told to use.
                    IntPtr fb = CreateBitmap(w, h, data.Scan0, data.Stride);
                    // Only the pdfium bitmap object is destroyed here, before UnlockBits runs, and
                    // the page is closed last, so no native object still refers to the GDI+ memory
                    // once it is unlocked.
                    try { Draw(page, fb, w, h); }
                    finally { Native.FPDFBitmap_Destroy(fb); }
                }
                finally { bmp.UnlockBits(data); }
                // Records the render dpi in the bitmap so its physical size matches the page; the
                // caller owns the returned Bitmap and must dispose it.
                bmp.SetResolution(dpi, dpi);
                return bmp;
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    /// <summary>
    /// 不经 GDI+ 渲染第 index 页，返回 BGRA 字节（每行 width*4 字节）；版面扫描用，各平台都能跑。
    /// </summary>
    internal byte[] RenderBgra(int index, float dpi, out int width, out int height)
    {
        lock (Sync)
        {
            IntPtr page = LoadPage(index);
            try
            {
                int w = width = PixelSize(Native.FPDF_GetPageWidthF(page), dpi);
                int h = height = PixelSize(Native.FPDF_GetPageHeightF(page), dpi);
                // With a zero first-scan pointer, pdfium allocates the buffer itself, and its
                // stride may be wider than w*4.
                IntPtr fb = CreateBitmap(w, h, IntPtr.Zero, 0);
                var pixels = new byte[w * h * 4];
                try
                {
                    Draw(page, fb, w, h);
                    IntPtr buf = Native.FPDFBitmap_GetBuffer(fb);
                    int stride = Native.FPDFBitmap_GetStride(fb);
                    // Rows are copied one at a time to drop any stride padding, so the result is
                    // exactly w*h*4 bytes; for w = 794 each row is 3176 bytes.
                    for (int y = 0; y < h; y++) Marshal.Copy(buf + y * stride, pixels, y * w * 4, w * 4);
                }
                finally { Native.FPDFBitmap_Destroy(fb); }
                return pixels;
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    public void Dispose()
    {
        lock (Sync)
        {
            // Later calls return here, so Dispose can be called more than once.
            if (_doc == IntPtr.Zero) return;
            Native.FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
        }
    }

    private const int FormatBgra = 4;   // FPDFBitmap_BGRA

    private IntPtr Handle => _doc != IntPtr.Zero ? _doc : throw new ObjectDisposedException(nameof(PdfiumFile));

    /// <summary>
    /// Callers must already hold Sync; a zero page handle becomes an IOException that carries the
    /// 1-based page number.
    /// </summary>
    private IntPtr LoadPage(int index)
    {
        IntPtr page = Native.FPDF_LoadPage(Handle, index);
        if (page == IntPtr.Zero) throw new IOException("第 " + (index + 1) + " 页读取失败");
        return page;
    }

    /// <summary>
    /// Rounds to the nearest pixel and never returns less than 1: 595.28 pt at 96 dpi → 793.7 → 794
    /// px, and 841.89 pt → 1123 px.
    /// </summary>
    private static int PixelSize(float pt, float dpi) => Math.Max(1, (int)Math.Round(pt * dpi / 72.0));

    // firstScan 为零时像素由 pdfium 自己分配
    private static IntPtr CreateBitmap(int w, int h, IntPtr firstScan, int stride)
    {
        IntPtr fb = Native.FPDFBitmap_CreateEx(w, h, FormatBgra, firstScan, stride);
        // A zero handle from pdfium is reported as OutOfMemoryException.
        return fb != IntPtr.Zero ? fb : throw new OutOfMemoryException("pdfium 位图创建失败");
    }

    // 白底 + 页面内容（含批注外观）
    private static void Draw(IntPtr page, IntPtr fb, int w, int h)
    {
        // The whole bitmap is filled with opaque white first because pdfium draws page content
        // over the pixels already there.
        Native.FPDFBitmap_FillRect(fb, 0, 0, w, h, 0xFFFFFFFF);
        // Draws from origin 0,0 over the full w×h area with no extra rotation.
        Native.FPDF_RenderPageBitmap(fb, page, 0, 0, w, h, 0, 0x01 /* FPDF_ANNOT */);
    }

    private static class Native
    {
        // pdfium 导出函数是 cdecl（FPDF_CALLCONV 在 x86 上也不是 __stdcall）
        private const string Lib = "pdfium";

        /// <summary>
        /// A sequential layout of two floats, matching the native size struct that
        /// FPDF_GetPageSizeByIndexF fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct FsSizeF { public float Width; public float Height; }

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_InitLibrary();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern uint FPDF_GetLastError();
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDF_GetPageSizeByIndexF(IntPtr doc, int index, out FsSizeF size);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    }
}

/// <summary>PDF 需要密码，或给的密码不对（pdfium FPDF_ERR_PASSWORD）。</summary>
internal sealed class PdfPasswordException : IOException
{
    public PdfPasswordException(string message) : base(message) { }
}
