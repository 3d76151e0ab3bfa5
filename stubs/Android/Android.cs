// Stand-ins for the Android and Java members that the shared code calls (Mono.Android is not
// served here). The phone is the device: the MediaStore keeps each image as a real file under
// Stubs.Phone.Root/storage with its rows in Stubs.Phone.Root/mediastore.tsv, an activity that
// is started is printed, and KillProcess ends the app through Stubs.Phone.Kill.
using System.Globalization;
using System.Text.RegularExpressions;
using Stubs;

namespace Android.OS
{
    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        /// <summary>
        /// The pid is ignored and the whole app ends through Phone.Kill, whereas Android kills the
        /// process with that pid.
        /// </summary>
        public static void KillProcess(int pid) => Phone.Kill();
    }
}

namespace Android.Runtime
{
    public class RaiseThrowableEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception { get; } = exception;
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>
        /// Nothing in this stub raises the event, while on Android the runtime raises it for
        /// unhandled managed exceptions.
        /// </summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Does nothing here, unlike Java.Lang.Object, which releases its Java peer.
        /// </summary>
        public void Dispose() { }
    }

    public class Throwable(string message = null) : Exception(message);

    public class Thread : Object
    {
        public interface IUncaughtExceptionHandler
        {
            void UncaughtException(Thread t, Throwable e);
        }

        /// <summary>
        /// Only stored: nothing calls the handler, whereas Java calls it when a thread dies of an
        /// uncaught exception.
        /// </summary>
        public static IUncaughtExceptionHandler DefaultUncaughtExceptionHandler { get; set; }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string uri;
        Uri(string uri) => this.uri = uri;
        public static Uri Parse(string uriString) => new(uriString);
        public override string ToString() => uri;
    }
}

namespace Android.App
{
    public static class Application
    {
        public static Android.Content.Context Context { get; } = new();
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        long GetLong(int columnIndex);
        string GetString(int columnIndex);
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class MediaColumns
        {
            public const string DisplayName = "_display_name";
            public const string RelativePath = "relative_path";
            public const string DateAdded = "date_added";
            public const string MimeType = "mime_type";
        }

        public static class IImagesMedia
        {
            public static class InterfaceConsts
            {
                public const string DisplayName = MediaColumns.DisplayName;
                public const string MimeType = MediaColumns.MimeType;
                public const string RelativePath = MediaColumns.RelativePath;
            }
        }

        public static class Images
        {
            public static class Media
            {
                public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/images/media");
            }
        }
    }
}

namespace Android.Content
{
    using Android.Database;
    using Android.Provider;
    using Uri = Android.Net.Uri;

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public class Intent(string action, Uri uri)
    {
        public const string ActionView = "android.intent.action.VIEW";
        public ActivityFlags Flags { get; private set; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public override string ToString() => $"{action} {uri}";
    }

    public class Context
    {
        public ContentResolver ContentResolver { get; } = new();

        /// <summary>
        /// Only prints the action and URI; no activity is started.
        /// </summary>
        public void StartActivity(Intent intent) => Phone.Show("activity", intent.ToString());
    }

    public class ContentValues
    {
        internal readonly Dictionary<string, string> Values = new();
        public void Put(string key, string value) => Values[key] = value;
    }

    public static class ContentUris
    {
        public static Uri WithAppendedId(Uri contentUri, long id) => Uri.Parse($"{contentUri}/{id}");
    }

    /// <summary>The MediaStore: one row a line (_id, _display_name, relative_path, date_added, mime_type).</summary>
    public class ContentResolver
    {
        static readonly string[] Columns = { "_id", MediaStore.MediaColumns.DisplayName, MediaStore.MediaColumns.RelativePath, MediaStore.MediaColumns.DateAdded, MediaStore.MediaColumns.MimeType };
        static readonly object Gate = new();
        static string Table => Path.Combine(Phone.Root, "mediastore.tsv");

        static List<string[]> Rows() => File.Exists(Table)
            ? File.ReadAllLines(Table).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList()
            : new List<string[]>();

        static void Save(List<string[]> rows)
        {
            Directory.CreateDirectory(Phone.Root);
            File.WriteAllLines(Table, rows.Select(r => string.Join('\t', r)));
        }

        static string FileOf(string[] row) => Path.Combine(Phone.Root, "storage", row[2], row[1]);

        static string[] Find(List<string[]> rows, Uri uri) => rows.FirstOrDefault(r => $"{MediaStore.Images.Media.ExternalContentUri}/{r[0]}" == uri.ToString());

        public Uri Insert(Uri uri, ContentValues values)
        {
            lock (Gate)
            {
                var rows = Rows();
                long id = rows.Select(r => long.Parse(r[0])).DefaultIfEmpty(0).Max() + 1;
                var row = Columns.Select(c => c == "_id" ? id.ToString()
                    : c == MediaStore.MediaColumns.DateAdded ? DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()
                    : values.Values.GetValueOrDefault(c, "").TrimEnd('/') + (c == MediaStore.MediaColumns.RelativePath ? "/" : "")).ToArray();
                rows.Add(row);
                Save(rows);
                return ContentUris.WithAppendedId(uri, id);
            }
        }

        public Stream OpenOutputStream(Uri uri)
        {
            lock (Gate)
            {
                var row = Find(Rows(), uri) ?? throw new FileNotFoundException(uri.ToString());
                Directory.CreateDirectory(Path.GetDirectoryName(FileOf(row)));
                return File.Create(FileOf(row));
            }
        }

        public Stream OpenInputStream(Uri uri)
        {
            lock (Gate)
            {
                var row = Find(Rows(), uri) ?? throw new FileNotFoundException(uri.ToString());
                return File.OpenRead(FileOf(row));
            }
        }

        /// <summary>The selection may be "column LIKE ?" (SQL LIKE with % and _); the order "column [ASC|DESC]".</summary>
        public ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            lock (Gate)
            {
                IEnumerable<string[]> rows = Rows();
                if (!string.IsNullOrEmpty(selection))
                {
                    var like = Regex.Match(selection, @"^\s*(\w+)\s+LIKE\s+\?\s*$", RegexOptions.IgnoreCase);
                    // Only a single "column LIKE ?" selection is understood and anything else
                    // throws, while Android's resolver accepts general SQL selections.
                    if (!like.Success)
                        throw new ArgumentException("Unsupported selection: " + selection);
                    int column = Array.IndexOf(Columns, like.Groups[1].Value);
                    var pattern = new Regex("^" + Regex.Escape(selectionArgs[0]).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    rows = rows.Where(r => pattern.IsMatch(r[column]));
                }
                if (!string.IsNullOrEmpty(sortOrder))
                {
                    var parts = sortOrder.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    int column = Array.IndexOf(Columns, parts[0]);
                    bool descending = parts.Length > 1 && parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
                    Func<string[], string> key = r => r[column];
                    rows = column == 0 || parts[0] == MediaStore.MediaColumns.DateAdded
                        ? (descending ? rows.OrderByDescending(r => long.Parse(r[column])).ThenByDescending(r => long.Parse(r[0])) : rows.OrderBy(r => long.Parse(r[column])).ThenBy(r => long.Parse(r[0])))
                        : (descending ? rows.OrderByDescending(key, StringComparer.Ordinal) : rows.OrderBy(key, StringComparer.Ordinal));
                }
                var names = projection ?? Columns;
                return new Cursor(names, rows.Select(r => names.Select(n => r[Array.IndexOf(Columns, n)]).ToArray()).ToList());
            }
        }

        /// <summary>
        /// The where clause and selectionArgs are ignored, and at most the one row named by the URI
        /// is removed, unlike Android, which applies the selection.
        /// </summary>
        public int Delete(Uri uri, string where, string[] selectionArgs)
        {
            lock (Gate)
            {
                var rows = Rows();
                var row = Find(rows, uri);
                if (row == null)
                    return 0;
                File.Delete(FileOf(row));
                rows.Remove(row);
                Save(rows);
                return 1;
            }
        }

        class Cursor(string[] names, List<string[]> rows) : ICursor
        {
            int position = -1;
            public bool MoveToFirst() => (position = 0) < rows.Count;
            public bool MoveToNext() => ++position < rows.Count;
            public int GetColumnIndex(string columnName) => Array.IndexOf(names, columnName);
            public long GetLong(int columnIndex) => long.Parse(rows[position][columnIndex], CultureInfo.InvariantCulture);
            public string GetString(int columnIndex) => rows[position][columnIndex];
            public void Dispose() { }
        }
    }
}
