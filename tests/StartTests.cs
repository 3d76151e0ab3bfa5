/*
 * Starts the host program as its own dotnet process with a temporary device folder and a freshly
 * created server database, and reads its printed lines to check the first start. It expects an
 * offline user registered as #QR1 and the counters shown, and a second start on the same folder
 * must reuse that id. A second class checks the local database service on a phone folder that has
 * no database yet.
 */
using System.Diagnostics;
using SQLite;

namespace QrXpress.Tests;

/// <summary>The start as the README runs it: its own process, on this machine's servers.</summary>
public class StartTests
{
    static string HostDll => Path.Combine(AppContext.BaseDirectory, "QrXpress.Host.dll");

    /// <summary>Runs the start until every expected line was printed; returns its output.</summary>
    public static string RunUntil(string device, params string[] expected) => RunUntil(device, ("QRXPRESS_DB", Environment.GetEnvironmentVariable("QRXPRESS_DB")), expected);

    /// <summary>
    /// Polls the captured output every 200 ms for up to 60 seconds until it contains every expected
    /// string, then kills the process and returns everything printed; on timeout the caller's
    /// asserts show which lines are missing.
    /// </summary>
    public static string RunUntil(string device, (string Name, string Value) setting, params string[] expected)
    {
        var info = new ProcessStartInfo("dotnet", HostDll) { RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["QRXPRESS_DEVICE"] = device;
        // The one setting passed in can override QRXPRESS_DB, as the test does with its own
        // database.
        info.Environment[setting.Name] = setting.Value;
        using var process = Process.Start(info);
        var output = new System.Text.StringBuilder();
        // Output lines arrive on another thread, so the builder is locked for every append and
        // every read.
        process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        // Standard error is read but not kept, so the process cannot block on a full error pipe.
        process.BeginErrorReadLine();
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(60) && !expected.All(line => { lock (output) return output.ToString().Contains(line); }))
            Thread.Sleep(200);
        // Kill(true) ends the whole process tree, and WaitForExit lets the last output events
        // arrive before the text is returned.
        process.Kill(true);
        process.WaitForExit();
        lock (output) return output.ToString();
    }

    [Fact]
    public void FirstStartRegistersTheDeviceAndShowsTheCounters()
    {
        string server = Servers.NewDatabase("qrxpress_start");
        Servers.ServeVersion("1.0");
        string device = Directory.CreateTempSubdirectory("qrxpress-start-").FullName;
        string[] expected =
        {
            "[screen] MainPage.usernameLabel: You are not connected.",
            "[device] offline user #QR1",
            "[screen] MainPage.connectionLabel: Connected",
            "[screen] MainPage.genTokenLabel: 0/3",
            "[screen] MainPage.saveTokenLabel: 0",
            "[screen] UpdateRequiredPopup.giftGrid shown: Enjoy an exceptional gift by signing in",
        };

        string first = RunUntil(device, ("QRXPRESS_DB", server), expected);
        foreach (var line in expected)
            Assert.Contains(line, first);
        // The second start reuses the device folder, so it must find the stored id instead of
        // registering another; the server and the local file must then both hold only #QR1.
        string second = RunUntil(device, ("QRXPRESS_DB", server), "[device] offline user", "[screen] MainPage.connectionLabel: Connected");

        Assert.Contains("[device] offline user #QR1", second);
        Assert.Equal(new[] { "#QR1" }, Servers.Query("SELECT id FROM users_offline", server).Select(r => (string)r[0]));
        using var local = new SQLiteConnection(Path.Combine(device, "data", "qrxpress_local.db3"));
        Assert.Equal(new[] { "#QR1" }, local.Table<OfflineUser>().Select(u => u.id));
    }
}

/// <summary>
/// Belongs to the app collection because it swaps Stubs.Phone.Root, which the running app also
/// reads.
/// </summary>
[Collection("app")]
public class LocalDatabaseTests
{
    [Fact]
    public void ANewPhonesDatabaseAnswersAQueryMadeAtOnce()
    {
        string root = Stubs.Phone.Root;
        // The UI thread waits, so that the running app does not reach the phone while it is swapped.
        string id = RunningApp.Ui(() =>
        {
            Stubs.Phone.Root = Directory.CreateTempSubdirectory("qrxpress-new-phone-").FullName;
            try
            {
                // Task.Run lets the service's continuations run off the UI thread, which is
                // blocked here on GetResult; the query is made right after construction.
                return Task.Run(() => new LocalDbService().GetOfflineUserIdAsync()).GetAwaiter().GetResult();
            }
            finally
            {
                // Restored in finally, so a throwing query does not leave the app on the temporary
                // phone.
                Stubs.Phone.Root = root;
            }
        });
        // A new phone has no offline user, so the answer is null rather than an error.
        Assert.Null(id);
    }
}
