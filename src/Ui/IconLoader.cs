/*
 * Turns the first icon of a file into a WriteableBitmap of the requested square size, or returns
 * null when extraction or reading fails. The icon's colour bitmap is read as 32-bit pixels. Pixels
 * with no alpha at all are treated as opaque, then colour is multiplied by alpha before the bytes
 * are copied into the bitmap. Every icon and bitmap handle obtained is released in finally blocks,
 * including on the null paths.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
namespace OsmanlicaKlavye.Ui;
public static class IconLoader
{
    [DllImport("shell32", CharSet = CharSet.Unicode)]
    private static extern int SHDefExtractIconW(string file, int index, uint flags, out nint large, out nint small, uint size);
    [DllImport("user32")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32")] private static extern bool GetIconInfo(nint icon, out ICONINFO info);
    [DllImport("gdi32")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32")] private static extern int GetDIBits(nint hdc, nint bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFO info, uint usage);
    [DllImport("user32")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32")] private static extern int ReleaseDC(nint hwnd, nint hdc);
    [StructLayout(LayoutKind.Sequential)] private struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public nint hbmMask, hbmColor; }
    [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFO { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant, colors; }
    /// <summary>
    /// The size sets both the extracted icon's dimensions and the buffer. At 48 the buffer holds
    /// 48*48*4 = 9216 bytes.
    /// </summary>
    public static WriteableBitmap? Load(string path, int size = 48)
    {
        if (SHDefExtractIconW(path, 0, 0, out var large, out var small, (uint)size) != 0 || large == nint.Zero) return null;
        try
        {
            if (!GetIconInfo(large, out var info)) return null;
            try
            {
                // A negative height asks for top-down rows, so row 0 is the top of the image, as
                // WriteableBitmap expects.
                var bitmapInfo = new BITMAPINFO { biSize = 40, biWidth = size, biHeight = -size, biPlanes = 1, biBitCount = 32 };
                var bits = new byte[size * size * 4];
                var hdc = GetDC(nint.Zero);
                var rows = GetDIBits(hdc, info.hbmColor, 0, (uint)size, bits, ref bitmapInfo, 0);
                ReleaseDC(nint.Zero, hdc);
                if (rows == 0) return null;
                // When every alpha byte is zero, the icon carries no alpha channel, so all pixels
                // are made opaque instead of being left invisible.
                if (!bits.Where((_, i) => i % 4 == 3).Any(a => a != 0)) for (int i = 3; i < bits.Length; i += 4) bits[i] = 255;
                // Premultiplies colour by alpha to match the WriteableBitmap pixel buffer. A
                // channel of 200 at alpha 128 becomes 200*128/255 = 100.
                for (int i = 0; i < bits.Length; i += 4) { int alpha = bits[i + 3]; if (alpha != 255) { bits[i] = (byte)(bits[i] * alpha / 255); bits[i + 1] = (byte)(bits[i + 1] * alpha / 255); bits[i + 2] = (byte)(bits[i + 2] * alpha / 255); } }
                var icon = new WriteableBitmap(size, size);
                using (var stream = icon.PixelBuffer.AsStream()) stream.Write(bits, 0, bits.Length);
                icon.Invalidate();
                return icon;
            }
            finally { DeleteObject(info.hbmColor); DeleteObject(info.hbmMask); }
        }
        finally { DestroyIcon(large); if (small != nint.Zero) DestroyIcon(small); }
    }
}
/// <summary>
/// Exposes the Windows runtime buffer-to-stream conversion as an extension method, so Load can
/// write into PixelBuffer.
/// </summary>
internal static class BufferExtensions
{
    public static Stream AsStream(this Windows.Storage.Streams.IBuffer buffer) => System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsStream(buffer);
}
