// The phone's side of the stand-ins: where its storage lives, what a test picks or a screen would
// show, and how the app ends itself. The device stand-ins of src (stubs/Device) and the Android
// stand-ins here share it.
namespace Stubs;

public static class Phone
{
    /// <summary>The phone's storage: QRXPRESS_DEVICE, else "device" beside the program.</summary>
    public static string Root { get; set; } = Environment.GetEnvironmentVariable("QRXPRESS_DEVICE") ?? Path.Combine(AppContext.BaseDirectory, "device");

    /// <summary>The file the next photo pick returns; null cancels the pick. Only a test sets it.</summary>
    public static string PickedPhoto { get; set; }

    /// <summary>What the app ended itself with (KillProcess); the start exits the program.</summary>
    public static event Action Killed;

    /// <summary>Prints what a screen would show and keeps it for a test to read.</summary>
    public static readonly List<string> Shown = new();

    public static void Show(string kind, string text)
    {
        lock (Shown)
            Shown.Add($"[{kind}] {text}");
        Console.WriteLine($"[{kind}] {text}");
    }

    /// <summary>A page or popup comes on the screen (the start prints what it shows).</summary>
    public static event Action<Microsoft.Maui.Controls.Element> Appeared;

    public static void Appear(Microsoft.Maui.Controls.Element element) => Appeared?.Invoke(element);

    public static void Kill()
    {
        Show("app", "process killed");
        Killed?.Invoke();
    }
}
