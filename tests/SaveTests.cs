/*
 * Drives the running app through its main page to check saving a generated QR code. Each test
 * signs a user in with a chosen number of save tokens, generates a text code, presses save and
 * waits for the expected alert or toast. It then checks the stub phone's gallery folder, the
 * server's users row, the local user and the token label. Sharing and the history popup are
 * checked on top of a save. Signed-in tests sign out in a finally block, so a failing assertion
 * does not leave the shared app signed in for the next test.
 */
using CommunityToolkit.Maui.Views;
using Stubs;

namespace QrXpress.Tests;

using static OnMainPage;

/// <summary>
/// The "app" collection makes xUnit run these tests one after another against the one RunningApp
/// passed to the primary constructor, since they share its sign-in state and gallery.
/// </summary>
[Collection("app")]
public class SaveTests(RunningApp app)
{
    static string Gallery => Path.Combine(Phone.Root, "storage", "DCIM", "QrXpress");

    /// <summary>
    /// Returns an empty array rather than throwing when the gallery folder does not exist yet, so a
    /// before/after comparison still works on a fresh phone.
    /// </summary>
    static string[] GalleryFiles() => Directory.Exists(Gallery) ? Directory.GetFiles(Gallery) : Array.Empty<string>();

    static void GenerateText(string text)
    {
        Pick("dataTypeImageButton", "Simple Text");
        Set("simpleTextEntry", text);
        Generate();
    }

    static void Save(string expected)
    {
        RunningApp.Click(Main, "saveButton");
        // The wait also requires genButton to be enabled, so a test does not go on while the page
        // has that button disabled.
        RunningApp.WaitFor(() => RunningApp.Shown(expected) && View<Button>("genButton").IsEnabled);
    }

    static HistoryPopup OpenHistory()
    {
        // Tapping the account frame opens AccountPopup, and its history image opens HistoryPopup,
        // which is returned for the caller to close.
        RunningApp.Tap(View<Border>("accountFrame"));
        var account = RunningApp.OpenPopup<AccountPopup>();
        RunningApp.Tap(RunningApp.View<Image>(account, "historyImage"));
        return RunningApp.OpenPopup<HistoryPopup>();
    }

    /// <summary>
    /// Reads the count straight from the server; [0][0] is the first column of the first row, so an
    /// unknown email throws instead of giving zero.
    /// </summary>
    static int RemoteSaveTokens(string email) => Convert.ToInt32(Servers.Query("SELECT save_tokens FROM users WHERE email = @e", ("@e", email))[0][0]);

    [Fact]
    public void SavingSpendsASaveTokenAndPutsTheCodeInTheGallery()
    {
        app.SignIn("saver@example.org", saveTokens: 2);
        try
        {
            GenerateText("keep me");
            var before = GalleryFiles();

            Save("[alert] Success 😎 | QR Code saved in your phone gallery");

            // Single() both finds the new file and asserts that the save added exactly one image.
            var added = GalleryFiles().Except(before).Single();
            Assert.Equal("keep me", QrImage.Read(added));
            // Starting from 2 tokens, one save leaves 1 in all three places: the server row, the
            // local user and the label text.
            Assert.Equal(1, RemoteSaveTokens("saver@example.org"));
            Assert.Equal(1, app.LocalUser().save_tokens);
            Assert.Equal("1", RunningApp.Ui(() => View<Label>("saveTokenLabel").Text));
        }
        finally
        {
            app.SignOut();
        }
    }

    [Fact]
    public void ASubscriberSavesWithoutSpending()
    {
        // With paid set, the server count staying at 1 after the save shows that no token was
        // spent.
        app.SignIn("gold@example.org", saveTokens: 1, paid: 1);
        try
        {
            GenerateText("gold");
            Save("[alert] Success 😎 | QR Code saved in your phone gallery");
            Assert.Equal(1, RemoteSaveTokens("gold@example.org"));
        }
        finally
        {
            app.SignOut();
        }
    }

    [Fact]
    public void SignedOutOrWithoutTokenSaveIsRefusedAndSpendsNothing()
    {
        app.NewDay();
        GenerateText("not mine");
        var before = GalleryFiles();
        // The first save is made while signed out and expects the sign-in toast; the second,
        // signed in with 0 tokens, expects the no-token toast.
        Save("[toast] Sorry, you must be signed in to perform this action.");

        app.SignIn("empty@example.org", saveTokens: 0);
        try
        {
            GenerateText("no token");
            Save("[toast] You have no save token.");
            // before was taken ahead of both refused saves, so this checks that neither of them
            // added a file.
            Assert.Equal(before, GalleryFiles());
            Assert.Equal(0, RemoteSaveTokens("empty@example.org"));
        }
        finally
        {
            app.SignOut();
        }
    }

    [Fact]
    public void ShareAsksForASaveFirstThenSharesTheCode()
    {
        app.SignIn("sharer@example.org", saveTokens: 1);
        try
        {
            GenerateText("share me");
            RunningApp.Click(Main, "exportButton");
            // Before any save, export only shows this toast.
            RunningApp.WaitFor(() => RunningApp.Shown("[toast] Please save the QR code before sharing."));

            Save("[alert] Success 😎");
            // The file shown after saving is the one that export is expected to share, matched by
            // the "[share] " line.
            string shown = RunningApp.Ui(() => ((FileImageSource)View<Image>("QrCodeImage").Source).File);
            RunningApp.Click(Main, "exportButton");

            RunningApp.WaitFor(() => RunningApp.Shown("[share] " + shown));
        }
        finally
        {
            app.SignOut();
        }
    }

    [Fact]
    public void HistoryExportSharesTheSavedImage()
    {
        app.SignIn("exporter@example.org", saveTokens: 1);
        try
        {
            GenerateText("export me");
            Save("[alert] Success 😎");
            var history = OpenHistory();
            RunningApp.WaitFor(() => history.ImageFiles.Count > 0);
            // Mark records a point in the shown output, so ShownSince only finds a share line
            // printed after it and not one from an earlier test.
            int mark = RunningApp.Mark();

            RunningApp.Ui(() => history.ShowPopupCommand.Execute(history.ImageFiles[0]));
            var menu = RunningApp.OpenPopup<DotMenuPopup>();
            // The Export button is found by its text in the menu's visual tree and clicked through
            // IButtonController on the UI thread.
            RunningApp.Ui(() => ((IButtonController)menu.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Export")).SendClicked());

            string shared = null;
            // The assignment inside the predicate keeps the matched line; the part after the
            // "[share] " prefix is the shared file path, whose image must decode back to the
            // generated text.
            RunningApp.WaitFor(() => (shared = RunningApp.ShownSince(mark, "[share] ")) != null);
            Assert.Equal("export me", QrImage.Read(shared["[share] ".Length..]));
            RunningApp.Ui(() => history.Close());
        }
        finally
        {
            app.SignOut();
        }
    }

    [Fact]
    public void HistoryListsTheSavedCodesNewestFirstAndOpensOne()
    {
        app.SignIn("history@example.org", saveTokens: 2);
        try
        {
            GenerateText("first");
            Save("[alert] Success 😎");
            GenerateText("second");
            Save("[alert] Success 😎");
            // The test relies on gallery file names sorting by save time, so the two highest names
            // are the two codes just saved.
            var newest = GalleryFiles().Select(Path.GetFileName).OrderByDescending(n => n).Take(2).ToList();

            var history = OpenHistory();
            RunningApp.WaitFor(() => history.ImageFiles.Count >= 2);

            Assert.Equal(newest, RunningApp.Ui(() => history.ImageFiles.Take(2).Select(f => f.FileName).ToList()));
            var second = RunningApp.Ui(() => history.ImageFiles[0]);
            RunningApp.Ui(() => history.ImageTappedCommand.Execute(second));
            var full = RunningApp.OpenPopup<FullscreenImagePopup>();
            // Assert.Same checks that the fullscreen view uses the very source object of the
            // history item.
            Assert.Same(second.ImageSource, RunningApp.Ui(() => RunningApp.View<Image>(full, "FullImage").Source));
            var path = ((UriImageSource)second.ImageSource).Uri;
            // History items point at media-store content URIs, not at gallery file paths.
            Assert.StartsWith("content://media/external/images/media/", path.ToString());
            RunningApp.Ui(() => { full.Close(); history.Close(); });
        }
        finally
        {
            app.SignOut();
        }
    }
}
