using System.Reflection;
using CommunityToolkit.Maui.Views;
using QrXpress.Host;
using Stubs;

namespace QrXpress.Tests;

/// <summary>
/// The app started once in the test process, as the start does, on a phone of its own; the
/// helpers act as a user would (tap, pick) on its UI thread.
/// </summary>
public sealed class RunningApp : IDisposable
{
    public int Kills;

    public RunningApp()
    {
        Phone.Root = Directory.CreateTempSubdirectory("qrxpress-phone-").FullName;
        Phone.Killed += () => Interlocked.Increment(ref Kills);
        Servers.ServeVersion("1.0");
        Start.Launch();
        WaitFor(() => MainPage.Instance.FindByName<Label>("genTokenLabel") is { IsVisible: true, Text.Length: > 0 });
    }

    public static MainPage Main => MainPage.Instance;

    /// <summary>A value the app keeps in its preferences on the phone.</summary>
    public static string Stored(string key) =>
        System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Phone.Root, "preferences.json"))).GetValueOrDefault(key);

    public static LocalDbService Db => (LocalDbService)IPlatformApplication.Current.Services.GetService(typeof(LocalDbService));

    /// <summary>Waits for the app's local database off the UI thread, so that a wait on it cannot hold that thread.</summary>
    public static T Local<T>(Func<LocalDbService, Task<T>> read) => Task.Run(() => read(Db)).GetAwaiter().GetResult();

    public static string DeviceId => Local(db => db.GetOfflineUserIdAsync());

    public OfflineUser LocalUser() => Local(db => db.GetInfoAsync(DeviceId));

    public static void Save(OfflineUser user) => Local(async db => { await db.Update(user); return 0; });

    public int RemoteUsedTokens() => Convert.ToInt32(Servers.Query("SELECT used_gen_tokens FROM users_offline WHERE id = @id", ("@id", DeviceId))[0][0]);

    /// <summary>A signed-in user with these tokens, on the server and on this device; the page reloads them.</summary>
    public void SignIn(string email, int saveTokens, int paid = 0)
    {
        Servers.Execute("DELETE FROM users WHERE email = @email", ("@email", email));
        Servers.Execute("INSERT INTO users (username, email, password, paid, join_date, save_tokens) VALUES ('Tester', @email, 'pw', @paid, NOW(), @tokens)",
            ("@email", email), ("@paid", paid), ("@tokens", saveTokens));
        var user = LocalUser();
        user.save_tokens = saveTokens;
        user.paid = paid;
        user.linked_email = email;
        Save(user);
        UserSession.Instance.LogIn("Tester", email, false);
        NewDay();
    }

    /// <summary>Signs out and goes back to MainPage when disposed, whatever the test did.</summary>
    public IDisposable SigningOut() => new Finally(SignOut);

    sealed class Finally(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>
    /// Goes back to MainPage and waits for what its reappearing starts to end: the data sync, then
    /// the connection state it shows once its label has faded in, and the counters reloaded after it.
    /// </summary>
    public static void BackToMainPage()
    {
        if (Ui(() => Shell.Current.CurrentPage is MainPage && Shell.Current.Navigation.ModalStack.Count == 0))
            return;
        int mark = Mark();
        Ui(() => Shell.Current.Navigation.PopToRootAsync());
        WaitFor(() => ShownSince(mark, "[screen] MainPage.connectionLabel: Data syncing...") != null);
        WaitFor(() => !Main.FindByName<Layout>("connectionLayout").IsVisible);
        WaitFor(() => ShownAt(mark, "[screen] MainPage.connectionLabel: Connected") is var at and >= 0 && ShownAt(at, "[screen] MainPage.genTokenLabel: ") >= 0);
    }

    public void SignOut()
    {
        BackToMainPage();
        UserSession.Instance.LogOut();
        var user = LocalUser();
        user.save_tokens = 0;
        user.paid = 0;
        user.linked_email = null;
        Save(user);
        NewDay();
    }

    /// <summary>Sets this device's used generation tokens, here and on the server, and lets the page reload them.</summary>
    public void NewDay(int used = 0)
    {
        Servers.Execute("UPDATE users_offline SET used_gen_tokens = @used WHERE id = @id", ("@used", used), ("@id", DeviceId));
        var user = LocalUser();
        user.used_gen_tokens = used;
        Save(user);
        Ui(() => Main.UpdateTokenLabels(CancellationToken.None));
        WaitFor(() => Main.FindByName<Label>("genTokenLabel") is { IsVisible: true } label && (label.Text.StartsWith($"{used}/") || label.Text == "∞"));
    }

    public static T Ui<T>(Func<T> func)
    {
        T result = default;
        Start.Ui.Invoke(() => result = func());
        return result;
    }

    public static void Ui(Action action) => Start.Ui.Invoke(action);

    public static T View<T>(Element root, string name) where T : Element =>
        Ui(() => (T)root.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(root)
            ?? root.FindByName<T>(name));

    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Ui(condition))
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The app did not get there in time.");
            Thread.Sleep(100);
        }
    }

    public static void Click(Element root, string name) => Ui(() => View<Button>(root, name).SendClicked());

    /// <summary>Taps the view as a finger would: the nearest tap recognizer, on it or around it, fires.</summary>
    public static void Tap(Element element) => Ui(() =>
    {
        var view = (View)element;
        while (!view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            view = (View)view.Parent;
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(view.GestureRecognizers.OfType<TapGestureRecognizer>().First(), new object[] { view, null });
    });

    /// <summary>The popup of that type that is open now, once it is.</summary>
    public static T OpenPopup<T>() where T : Popup
    {
        WaitFor(() => Popup.OpenPopups.OfType<T>().Any());
        return Ui(() => Popup.OpenPopups.OfType<T>().Last());
    }

    /// <summary>How many lines the screen has shown so far.</summary>
    public static int Mark()
    {
        lock (Phone.Shown)
            return Phone.Shown.Count;
    }

    /// <summary>Where the first line shown since the mark that starts with this text stands, or -1.</summary>
    public static int ShownAt(int mark, string start)
    {
        lock (Phone.Shown)
            return Phone.Shown.FindIndex(mark, l => l.StartsWith(start));
    }

    /// <summary>The first line shown since the mark that starts with this text, or null.</summary>
    public static string ShownSince(int mark, string start)
    {
        lock (Phone.Shown)
            return ShownAt(mark, start) is var at and >= 0 ? Phone.Shown[at] : null;
    }

    public static bool Shown(string line)
    {
        lock (Phone.Shown)
            return Phone.Shown.Any(s => s.Contains(line));
    }

    public void Dispose() { }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<RunningApp> { }
