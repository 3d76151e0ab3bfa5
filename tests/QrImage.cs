using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace QrXpress.Tests;

/// <summary>Reads a generated code back as a phone's camera would.</summary>
public static class QrImage
{
    public static string Read(string path)
    {
        using var bitmap = SKBitmap.Decode(path);
        // On a screen the code has surroundings: a white quiet zone around it.
        using var rgba = new SKBitmap(bitmap.Width + 64, bitmap.Height + 64, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using (var canvas = new SKCanvas(rgba))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(bitmap, 32, 32);
        }
        var source = new RGBLuminanceSource(rgba.Bytes, rgba.Width, rgba.Height, RGBLuminanceSource.BitmapFormat.RGBA32);
        var reader = new BarcodeReaderGeneric { Options = new DecodingOptions { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true } };
        return reader.Decode(source)?.Text;
    }

    /// <summary>The colours the code is drawn in, most used first.</summary>
    public static List<SKColor> Colors(string path)
    {
        using var bitmap = SKBitmap.Decode(path);
        return bitmap.Pixels.GroupBy(p => p).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
    }
}
