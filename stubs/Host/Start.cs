// The start: does the host's part that Android and MAUI's platform layer do on a phone, and no
// more. One UI thread with a dispatcher; MauiProgram.CreateMauiApp(); the App creates its window,
// whose Created runs App.OnStart; the shell's page appears. Alerts and action sheets are printed
// and answered with their first button (a test may answer otherwise through Answer). Animation
// frames run on the UI thread, as the platform's ticker runs them.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Stubs;

namespace QrXpress.Host;

public static class Start
{
    /// <summary>Answers an alert (title, message, accept, cancel): true for accept.</summary>
    public static Func<AlertArguments, bool> Answer { get; set; } = a => true;

    /// <summary>Answers an action sheet with the chosen button.</summary>
    public static Func<ActionSheetArguments, string> Choose { get; set; } = a => a.Buttons.FirstOrDefault() ?? a.Cancel;

    public static UiThread Ui { get; private set; }
    public static Window Window { get; private set; }

    public static void Main()
    {
        using var ended = new ManualResetEventSlim();
        Phone.Killed += ended.Set;
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; ended.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (s, e) => ended.Set();
        Launch();
        _ = ShowOfflineUserAsync();
        ended.Wait();
    }

    /// <summary>Starts the app on its UI thread and returns once MainPage has appeared.</summary>
    public static void Launch()
    {
        Ui ??= new UiThread();
        Phone.Appeared -= Screen.Watch;
        Phone.Appeared += Screen.Watch;
        DispatcherProvider.SetCurrent(Ui);
        Ui.Invoke(() =>
        {
            DependencyService.Register<IFontNamedSizeService, FontSizes>();
            var mauiApp = MauiProgram.CreateMauiApp();
            var services = new HostServices(mauiApp.Services);
            IPlatformApplication.Current = new HostApplication(services);
            var app = services.GetRequiredService<IApplication>();
            ((HostApplication)IPlatformApplication.Current).Application = app;
            Window = (Window)app.CreateWindow(null);
            Window.Handler = new HostWindowHandler(new MauiContext(services));
            // As the platform's window does once it has its context: alerts go to the host.
            var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window);
            alerts.GetType().GetMethod("Subscribe").Invoke(alerts, null);
            ((IWindow)Window).Created();
            if (Window.Page is Shell shell)
                ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            ((Application)app).PageAppearing += (s, page) => Show(page);
            Show(Window.Page);
            Show(Shell.Current.CurrentPage);
            Window.Page.SendAppearing();
        });
    }

    /// <summary>A page on the screen: the platform has it, so its alerts show, and the screen prints it.</summary>
    static void Show(Page page)
    {
        if ((bool)PlatformEnabled.GetValue(page))
            return;
        PlatformEnabled.SetValue(page, true);
        Screen.Watch(page);
    }

    static readonly PropertyInfo PlatformEnabled = typeof(Element).Assembly.GetTypes()
        .Select(t => t.GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
        .First(p => p != null && p.DeclaringType.IsAssignableFrom(typeof(Page)));

    /// <summary>Prints the id this device gets in the app's local offline_user table.</summary>
    static async Task ShowOfflineUserAsync()
    {
        var db = IPlatformApplication.Current.Services.GetRequiredService<LocalDbService>();
        for (int i = 0; i < 60; i++, await Task.Delay(500))
            if (await db.GetOfflineUserIdAsync() is string id)
            {
                Phone.Show("device", $"offline user {id}");
                return;
            }
    }

    static Task<bool> Alert(Page page, AlertArguments args)
    {
        Phone.Show("alert", $"{args.Title} | {args.Message} | {args.Accept} | {args.Cancel}");
        return Task.FromResult(Answer(args));
    }

    static Task<string> Sheet(Page page, ActionSheetArguments args)
    {
        Phone.Show("sheet", $"{args.Title} | {string.Join(", ", args.Buttons)}");
        return Task.FromResult(Choose(args));
    }

    /// <summary>The app's services, with the host's answers to alerts and action sheets and its animation ticker.</summary>
    sealed class HostServices(IServiceProvider services) : IServiceProvider, IKeyedServiceProvider
    {
        static readonly Func<Page, AlertArguments, Task<bool>> AlertAnswer = Alert;
        static readonly Func<Page, ActionSheetArguments, Task<string>> SheetAnswer = Sheet;
        readonly IAnimationManager animations = new AnimationManager(new FrameTicker(Ui.CreateTimer()));

        public object GetService(Type serviceType) => serviceType == typeof(IAnimationManager) ? animations : services.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) =>
            serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) ? AlertAnswer
            : serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>) ? SheetAnswer
            : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} under {serviceKey}");
    }

    /// <summary>The platform's frame ticker: each frame of the app's animations runs on the UI thread.</summary>
    sealed class FrameTicker : Ticker
    {
        readonly IDispatcherTimer timer;

        public FrameTicker(IDispatcherTimer timer)
        {
            this.timer = timer;
            timer.Interval = TimeSpan.FromMilliseconds(1000 / MaxFps);
            timer.Tick += (s, e) => Fire?.Invoke();
        }

        public override bool IsRunning => timer.IsRunning;
        public override void Start() => timer.Start();
        public override void Stop() => timer.Stop();
    }

    sealed class HostApplication(IServiceProvider services) : IPlatformApplication
    {
        public IServiceProvider Services { get; } = services;
        public IApplication Application { get; set; }
    }

    /// <summary>The screen's named font sizes, in points.</summary>
    sealed class FontSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small or NamedSize.Caption => 12, NamedSize.Medium or NamedSize.Body => 16,
            NamedSize.Large or NamedSize.Subtitle => 20, NamedSize.Title => 24, _ => 14
        };
    }

    /// <summary>The window's handler: it only gives the window its MauiContext.</summary>
    sealed class HostWindowHandler(IMauiContext context) : IElementHandler
    {
        public object PlatformView => null;
        public IElement VirtualView { get; private set; }
        public IMauiContext MauiContext { get; } = context;
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object args = null) { }
        public void DisconnectHandler() => VirtualView = null;
    }
}
