// Stand-in for SkiaSharp.Extended.UI's SKLottieView (not served here). It draws nothing: it reads
// the Lottie file from the app's package (the program's folder), plays it for its length
// ((op - ip) / fr seconds) RepeatCount more times (-1: without end) and then raises
// AnimationCompleted. A file that is missing or unreadable never completes, as with the real view.
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace SkiaSharp.Extended.UI.Controls;

[TypeConverter(typeof(SKLottieImageSourceConverter))]
public abstract class SKLottieImageSource
{
    internal abstract string Path { get; }
}

public class SKFileLottieImageSource : SKLottieImageSource
{
    public string File { get; set; }
    internal override string Path => System.IO.Path.Combine(AppContext.BaseDirectory, File);
}

public class SKLottieImageSourceConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
        new SKFileLottieImageSource { File = (string)value };
}

public class SKLottieView : ContentView
{
    public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(SKLottieImageSource), typeof(SKLottieView),
        propertyChanged: (b, o, n) => ((SKLottieView)b).Play((SKLottieImageSource)n));

    public static readonly BindableProperty RepeatCountProperty = BindableProperty.Create(nameof(RepeatCount), typeof(int), typeof(SKLottieView), 0);

    public SKLottieImageSource Source { get => (SKLottieImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public int RepeatCount { get => (int)GetValue(RepeatCountProperty); set => SetValue(RepeatCountProperty, value); }

    public event EventHandler AnimationCompleted;

    async void Play(SKLottieImageSource source)
    {
        if (source == null)
            return;
        TimeSpan duration;
        try
        {
            using var json = JsonDocument.Parse(await File.ReadAllTextAsync(source.Path));
            var root = json.RootElement;
            duration = TimeSpan.FromSeconds((root.GetProperty("op").GetDouble() - root.GetProperty("ip").GetDouble()) / root.GetProperty("fr").GetDouble());
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Console.WriteLine($"[lottie] cannot load {source.Path}: {ex.Message}");
            return;
        }
        for (int played = 0; ; played++)
        {
            // Each play is one Task.Delay of the whole length, whether or not the view is shown,
            // whereas the real view moves the animation frame by frame as it renders.
            await Task.Delay(duration);
            if (Source != source)
                return;
            if (RepeatCount >= 0 && played >= RepeatCount)
                break;
        }
        if (Dispatcher != null)
            Dispatcher.Dispatch(() => AnimationCompleted?.Invoke(this, EventArgs.Empty));
        else
            AnimationCompleted?.Invoke(this, EventArgs.Empty);
    }
}
