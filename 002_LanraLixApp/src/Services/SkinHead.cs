using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanraLix.App.Services;

/// <summary>从皮肤贴图中裁出 8x8 头部，并合成叠加层。</summary>
internal static class SkinHead
{
    public static ImageSource FromSkin(byte[] skinPng)
    {
        using var stream = new MemoryStream(skinPng);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();

        var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        converted.Freeze();

        // 高清皮肤按 64 像素宽的整数倍放大。
        var unit = Math.Max(1, converted.PixelWidth / 64);
        var face = SampleRegion(converted, 8 * unit, 8 * unit, unit);
        // The overlay region reaches to x = 48 and y = 16 in unit pixels; smaller images keep the
        // bare face.
        if (converted.PixelWidth >= 48 * unit && converted.PixelHeight >= 16 * unit)
        {
            var overlay = SampleRegion(converted, 40 * unit, 8 * unit, unit);
            for (var i = 0; i < face.Length; i += 4)
            {
                // Overlay alpha blends over the face; fully transparent overlay pixels leave the
                // face pixel unchanged.
                var alpha = overlay[i + 3] / 255d;
                if (alpha <= 0)
                    continue;

                for (var channel = 0; channel < 3; channel++)
                    face[i + channel] = (byte)Math.Round(overlay[i + channel] * alpha + face[i + channel] * (1 - alpha));
                // After blending, the result is made fully opaque whatever the overlay's alpha
                // was.
                face[i + 3] = 255;
            }
        }

        var head = new WriteableBitmap(8, 8, 96, 96, PixelFormats.Bgra32, null);
        // The stride is 32 because each of the 8 pixels in a row takes 4 bytes.
        head.WritePixels(new Int32Rect(0, 0, 8, 8), face, 32, 0);
        head.Freeze();
        return head;
    }

    /// <summary>取出一块 8x8（按 unit 放大）的区域，缩回 8x8 的 BGRA 像素。</summary>
    private static byte[] SampleRegion(BitmapSource source, int x, int y, int unit)
    {
        var size = 8 * unit;
        var pixels = new byte[size * size * 4];
        source.CopyPixels(new Int32Rect(x, y, size, size), pixels, size * 4, 0);
        if (unit == 1)
            return pixels;

        // 每个 unit×unit 的块取左上角的像素。
        var result = new byte[8 * 8 * 4];
        for (var row = 0; row < 8; row++)
        {
            for (var column = 0; column < 8; column++)
            {
                // For example, with unit 2 and size 16, output pixel (1,1) reads source byte
                // (1*2*16 + 1*2)*4 = 136.
                var from = (row * unit * size + column * unit) * 4;
                var to = (row * 8 + column) * 4;
                Array.Copy(pixels, from, result, to, 4);
            }
        }
        return result;
    }
}

