// Stand-ins for the device's part of MAUI Essentials, which throws on plain net10.0. They are
// compiled into the app and shadow the package's types of the same name (warning CS0436), with
// only the members the app calls. The phone's storage is Stubs.Phone.Root; what a screen would
// show is printed through Stubs.Phone.Show.
using System.Globalization;
using System.Text.Json;
using Stubs;

namespace Microsoft.Maui.Storage
{
    /// <summary>Kept on disk in Phone.Root/preferences.json.</summary>
    public static class Preferences
    {
        static readonly object Gate = new();
        static string FilePath => Path.Combine(Phone.Root, "preferences.json");
        static Dictionary<string, string> values;

        public static PreferencesStore Default { get; } = new();

        static Dictionary<string, string> Values => values ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        static void Save()
        {
            Directory.CreateDirectory(Phone.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }

        public static bool ContainsKey(string key)
        {
            lock (Gate)
                return Values.ContainsKey(key);
        }

        public static void Clear()
        {
            lock (Gate)
            {
                Values.Clear();
                Save();
            }
        }

        public static T Get<T>(string key, T defaultValue)
        {
            lock (Gate)
            {
                if (!Values.TryGetValue(key, out var text))
                    return defaultValue;
                return typeof(T) == typeof(DateTime)
                    ? (T)(object)DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
        }

        public static void Set<T>(string key, T value)
        {
            lock (Gate)
            {
                Values[key] = value is DateTime date ? date.ToString("o") : Convert.ToString(value, CultureInfo.InvariantCulture);
                Save();
            }
        }

        public sealed class PreferencesStore
        {
            public T Get<T>(string key, T defaultValue) => Preferences.Get(key, defaultValue);
        }
    }

    public static class FileSystem
    {
        public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Phone.Root, "data")).FullName;
        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(Phone.Root, "cache")).FullName;

        /// <summary>The app's package is the program's folder.</summary>
        public static Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>A file the user picked; it opens from the phone's storage.</summary>
    public class FileResult(string fullPath)
    {
        public string FullPath { get; } = fullPath;
        public string FileName => Path.GetFileName(FullPath);
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Always returns false and removes nothing, whereas MAUI deletes the key and returns true
        /// when it existed.
        /// </summary>
        public static bool Remove(string key) => false;
    }
}

namespace Microsoft.Maui.Networking
{
    /// <summary>The network is there.</summary>
    public static class Connectivity
    {
        public static IConnectivity Current { get; } = new Network();
        public static NetworkAccess NetworkAccess => Current.NetworkAccess;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add => Current.ConnectivityChanged += value;
            remove => Current.ConnectivityChanged -= value;
        }

        sealed class Network : IConnectivity
        {
            public IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.Ethernet };
            /// <summary>
            /// Always reports Internet, and ConnectivityChanged is never raised, unlike MAUI, which
            /// follows the device's real network state.
            /// </summary>
            public NetworkAccess NetworkAccess => NetworkAccess.Internet;
            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public static class DeviceInfo
    {
        public static string Name => Environment.MachineName;
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public sealed class AppInfo
    {
        public static AppInfo Current { get; } = new();

        /// <summary>The app's display version, from its build file.</summary>
        public string VersionString { get; } = typeof(AppInfo).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .Cast<System.Reflection.AssemblyInformationalVersionAttribute>().First().InformationalVersion;
    }

    /// <summary>The main thread is the dispatcher's that the start sets.</summary>
    public static class MainThread
    {
        static IDispatcher Dispatcher => Application.Current?.Dispatcher ?? Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread();

        /// <summary>
        /// Always queues the action, even from the UI thread, while MAUI runs it at once when
        /// already on the main thread.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action) => Dispatcher.Dispatch(action);

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => Dispatcher.DispatchAsync(funcTask);
    }

    public static class Launcher
    {
        /// <summary>
        /// Prints the URI and reports success without opening anything.
        /// </summary>
        public static Task<bool> OpenAsync(string uri)
        {
            Phone.Show("launch", uri);
            return Task.FromResult(true);
        }

        public static Task<bool> OpenAsync(Uri uri) => OpenAsync(uri.OriginalString);
    }

    public static class Permissions
    {
        public class StorageRead { }

        /// <summary>
        /// Always Granted without any check or prompt, unlike MAUI, which asks the platform and may
        /// return Denied.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : new() => Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : new() => Task.FromResult(PermissionStatus.Granted);
    }

    public static class VersionTracking
    {
        /// <summary>Nothing in the app reads the tracked versions.</summary>
        public static void Track() { }
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request)
        {
            Phone.Show("share", request.File.FullPath);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Maui.Media
{
    using Microsoft.Maui.Storage;

    public sealed class MediaPicker
    {
        public static MediaPicker Default { get; } = new();

        /// <summary>Returns the file a test chose (Phone.PickedPhoto); none cancels.</summary>
        public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) =>
            Task.FromResult(Phone.PickedPhoto == null ? null : new FileResult(Phone.PickedPhoto));
    }
}
