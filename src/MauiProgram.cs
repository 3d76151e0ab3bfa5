using Plugin.InAppBilling;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using SkiaSharp;
using SkiaSharp.Extended.UI;
using SkiaSharp.Views.Maui.Controls.Hosting;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using BarcodeFormat = ZXing.Net.Maui.BarcodeFormat;
#if ANDROID
using QrXpress.Platforms.Android.Handlers;
using Android.App;
using Color = Microsoft.Maui.Graphics.Color;
using Android.OS;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using WebView = Android.Webkit.WebView;
using Android.Content;
#endif
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Graphics;
using Platform = Microsoft.Maui.ApplicationModel.Platform;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace QrXpress;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Enable nullability info globally
        AppContext.SetSwitch("System.Reflection.NullabilityInfoContext.IsSupported", true);

#if ANDROID
        // Entry handler mapping
        EntryHandler.Mapper.AppendToMapping("Entry", (handler, view) =>
        {
            handler.PlatformView.Background = null;
            handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);
            handler.PlatformView.BackgroundTintList =
                Android.Content.Res.ColorStateList.ValueOf(Colors.Transparent.ToAndroid());
        });

        // Picker handler mapping
        PickerHandler.Mapper.AppendToMapping("Picker", (handler, view) =>
        {
            handler.PlatformView.Background = null;
            handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);
            handler.PlatformView.BackgroundTintList =
                Android.Content.Res.ColorStateList.ValueOf(Colors.Transparent.ToAndroid());
        });

        // Editor handler mapping
        EditorHandler.Mapper.AppendToMapping("Editor", (handler, view) =>
        {
            handler.PlatformView.Background = null;
            handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);
            handler.PlatformView.BackgroundTintList =
                Android.Content.Res.ColorStateList.ValueOf(Colors.Transparent.ToAndroid());
        });

        // ScrollView handler mapping (disable glow)
        ScrollViewHandler.Mapper.AppendToMapping("NoGlow", (handler, view) =>
        {
            handler.PlatformView.OverScrollMode = Android.Views.OverScrollMode.Never;
        });

        // WebView handler mapping (disable glow)
        WebViewHandler.Mapper.AppendToMapping("NoGlow", (handler, view) =>
        {
            handler.PlatformView.OverScrollMode = Android.Views.OverScrollMode.Never;
            handler.PlatformView.VerticalScrollBarEnabled = false;
            handler.PlatformView.HorizontalScrollBarEnabled = false;
        });

        // Entry handler custom colors
        EntryHandler.Mapper.AppendToMapping("CustomColors", (handler, view) =>
        {
            var nativeEntry = (Android.Widget.TextView)handler.PlatformView;
            nativeEntry.SetTextColor(Android.Graphics.Color.Black);
        });
#endif

        var builder = MauiApp.CreateBuilder().UseMauiApp<App>().UseSkiaSharp().UseMauiCommunityToolkit()
            .UseBarcodeReader()
            .ConfigureMauiHandlers(handlers => { handlers.AddHandler<Microsoft.Maui.Controls.WebView, WebViewHandler>(); });

#if ANDROID
        // WebView custom configuration
        builder.ConfigureWebView();
#endif

#if ANDROID
        // Register other handlers and fonts
        builder.ConfigureMauiHandlers(handlers => { handlers.AddHandler<AutoResizingLabel, AutoResizingLabelHandler>(); });
#endif

        builder.ConfigureFonts(fonts =>
        {
            fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular")
                .AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold")
                .AddFont("MaterialIconsOutlined-Regular.otf", "MaterialIconsOutlined-Regular")
                .AddFont("MaterialIcons-Regular.ttf", "MaterialIcons-Regular")
                .AddFont("MaterialIconsRound-Regular.otf", "MaterialIconsRound-Regular")
                .AddFont("MaterialIconsSharp-Regular.otf", "MaterialIconsSharp-Regular")
                .AddFont("MaterialTwoTone-Regular.otf", "MaterialTwoTone-Regular")
                .AddFont("VerilySerifMono.otf", "VerilySerifMono");
        });

        builder.Services.AddSingleton<LocalDbService>();
        return builder.Build();
    }

#if ANDROID
    private static void ConfigureWebView(this MauiAppBuilder builder)
    {
        builder.ConfigureMauiHandlers(handlers =>
        {
            WebViewHandler.Mapper.AppendToMapping("CustomWebView", (handler, view) =>
            {
                if (handler.PlatformView is WebView nativeWebView)
                {
                    nativeWebView.Settings.JavaScriptEnabled = true;
                    nativeWebView.Settings.DomStorageEnabled = true;
                    nativeWebView.Settings.AllowFileAccess = true;
                    nativeWebView.Settings.AllowContentAccess = true;
                    nativeWebView.Settings.MixedContentMode = Android.Webkit.MixedContentHandling.AlwaysAllow;

                    // Pass initial clipboard text to the page
                    var clipboardManager = (ClipboardManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ClipboardService);
                    if (clipboardManager.HasPrimaryClip && clipboardManager.PrimaryClip.ItemCount > 0)
                    {
                        var clipText = clipboardManager.PrimaryClip.GetItemAt(0).Text;
                        if (!string.IsNullOrEmpty(clipText))
                        {
                            nativeWebView.EvaluateJavascript("handleClipboardData(" + JsonSerializer.Serialize(clipText) + ");", null);
                        }
                    }
                }
            });
        });

    }
#endif
}
