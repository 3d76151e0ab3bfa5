// Stand-ins for SkiaSharp.Views.Maui and ZXing.Net.Maui (not served here): MauiProgram only
// registers them; the app draws with SkiaSharp and encodes with ZXing.Net directly.
namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}

namespace ZXing.Net.Maui
{
    public enum BarcodeFormat { QrCode }
}

namespace ZXing.Net.Maui.Controls
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }
}
