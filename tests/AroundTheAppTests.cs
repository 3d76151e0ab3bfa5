/*
 * Checks language switching, the per-button tips, the theme switch, the support and tutorial links
 * and the double-back exit, all by driving the running app's main page and popups. Every test
 * shares the one app instance of the "app" collection. Tests that change the language therefore
 * switch back to English in a finally block, and tests close the popups they open, so the next
 * test finds the page as expected. Results come from view text read on the UI thread and from the
 * screen, toast, alert and launch lines the phone stub records.
 */
using CommunityToolkit.Maui.Views;

namespace QrXpress.Tests;

using static OnMainPage;

[Collection("app")]
public class AroundTheAppTests(RunningApp app)
{
    /// <summary>
    /// Returns the HTML a tips popup loads into its web view. The cast assumes an HtmlWebViewSource
    /// and throws for any other kind of source.
    /// </summary>
    static string TipText(TipsPopup popup) => RunningApp.Ui(() => ((HtmlWebViewSource)RunningApp.View<WebView>(popup, "tipsWebView").Source).Html);

    [Fact]
    public void FrenchRelabelsThePageItsChoicesAndTheOpenPopups()
    {
        // The choices are made before the switch so the test can check that values already picked
        // get translated, not just the defaults.
        Pick("dataTypeImageButton", "Wifi Credentials");
        Pick("errorCorrectionImageButton", "Q (Quality)");
        Pick("foregroundImageButton", "Blue");
        // The premium popup is opened before the switch so the test also covers a popup that is
        // already on screen being relabelled.
        RunningApp.Ui(() => Application.Current.MainPage.ShowPopup(new PremiumPopup(RunningApp.Db)));
        var premium = RunningApp.OpenPopup<PremiumPopup>();

        ChooseLanguage("france_96.png");
        try
        {
            Assert.Equal("fr", QrXpress.App.AppLanguage);
            // The language must be stored in preferences as well as held in memory, since a new
            // start reads it from storage.
            Assert.Equal("fr", RunningApp.Stored("AppLanguage"));
            Assert.Equal(new[] { "Français", "Connexion Wifi", "Q (Qualité)", "Bleu", "Génerer le code" },
                RunningApp.Ui(() => new[] { View<Label>("langLabel").Text, View<Editor>("dataTypeEntry").Text, View<Entry>("errorCorrectionEntry").Text, View<Entry>("foregroundEntry").Text, View<Button>("genButton").Text }));
            Assert.Equal("Un jeton pour enregistrer", RunningApp.Ui(() => RunningApp.View<Label>(premium, "premiumLabel_14").Text));
            RunningApp.Tap(View<Image>("speedInfoButton"));
            Assert.Contains("La génération de QR Code en temps réel", TipText(RunningApp.OpenPopup<TipsPopup>()));
        }
        finally
        {
            // ToList copies the list first, because closing a popup removes it from
            // Popup.OpenPopups while the loop runs.
            RunningApp.Ui(() => { foreach (var popup in Popup.OpenPopups.ToList()) popup.Close(); });
            ChooseLanguage("usa_96.png");
        }
        // Back in English, the same choices read in English again, so the page kept the picked
        // values rather than their French text.
        Assert.Equal(new[] { "Wifi Credentials", "Q (Quality)", "Blue" },
            RunningApp.Ui(() => new[] { View<Editor>("dataTypeEntry").Text, View<Entry>("errorCorrectionEntry").Text, View<Entry>("foregroundEntry").Text }));
    }

    [Fact]
    public void AFrenchDeviceStartsInFrench()
    {
        // A fresh temporary directory serves as a phone with no stored language, so only the
        // LC_ALL locale can pick French.
        string device = Directory.CreateTempSubdirectory("qrxpress-fr-").FullName;
        var output = StartTests.RunUntil(device, ("LC_ALL", "fr_FR.UTF-8"), "MainPage.usernameLabel: ");
        Assert.Contains("[screen] MainPage.usernameLabel: Vous n'êtes pas connecté.", output);
    }

    [Fact]
    public void EachInfoButtonOpensItsTip()
    {
        string[] buttons = { "speedInfoButton", "dataInfoButton", "errorInfoButton", "foregroundInfoButton", "backgroundInfoButton",
            "logoInfoButton", "marginInfoButton", "cornerInfoButton", "marginColorInfoButton" };
        // The set drops equal texts, so the count check below fails if any two buttons open the
        // same tip.
        var texts = new HashSet<string>();
        foreach (var button in buttons)
        {
            RunningApp.Tap(View<Image>(button));
            var popup = RunningApp.OpenPopup<TipsPopup>();
            texts.Add(TipText(popup));
            RunningApp.Ui(() => popup.Close());
        }
        RunningApp.Ui(() => Application.Current.MainPage.ShowPopup(new PremiumPopup(RunningApp.Db)));
        var premium = RunningApp.OpenPopup<PremiumPopup>();
        RunningApp.Tap(RunningApp.View<Label>(premium, "aboutInfoLabel"));
        var about = RunningApp.OpenPopup<TipsPopup>();

        Assert.Contains("Two premium options are available", TipText(about));
        Assert.Equal(buttons.Length, texts.Count);
        RunningApp.Ui(() => { about.Close(); premium.Close(); });
    }

    [Fact]
    public void TheChosenLanguageStaysAcrossRestarts()
    {
        ChooseLanguage("france_96.png");
        try
        {
            // There are three separate starts on the shared phone root, each run until the token
            // label shows. All of them must open in French, so the choice is read back from
            // storage on every start.
            for (int start = 0; start < 3; start++)
                Assert.Contains("[screen] MainPage.usernameLabel: Vous n'êtes pas connecté.", StartTests.RunUntil(Stubs.Phone.Root, "MainPage.genTokenLabel: "));
        }
        finally
        {
            ChooseLanguage("usa_96.png");
        }
    }

    [Fact]
    public void TheThemeRowSwitchesLightAndDarkAndMainPageFollows()
    {
        // The file name of the arrow icon tells which theme MainPage draws with. It is null when
        // the source is not a file source.
        string Arrow() => (View<ImageButton>("dataTypeImageButton").Source as FileImageSource)?.File;
        // Starting from a known light theme means the first tap must switch to dark.
        RunningApp.Ui(() => Application.Current.UserAppTheme = AppTheme.Light);

        RunningApp.Tap(View<Border>("accountFrame"));
        var account = RunningApp.OpenPopup<AccountPopup>();
        RunningApp.Tap(RunningApp.View<Image>(account, "themeImage"));
        // The theme and the page's icon are polled together because the page updates its icons
        // after the theme changes.
        RunningApp.WaitFor(() => Application.Current.UserAppTheme == AppTheme.Dark && Arrow() == "keyboard_arrow_down_light.svg");
        RunningApp.Tap(RunningApp.View<Image>(account, "themeImage"));

        RunningApp.WaitFor(() => Application.Current.UserAppTheme == AppTheme.Light && Arrow() == "keyboard_arrow_down.svg");
        RunningApp.Ui(() => account.Close());
    }

    [Fact]
    public void SupportAndTutorialLinksOpen()
    {
        RunningApp.Tap(View<Border>("accountFrame"));
        var account = RunningApp.OpenPopup<AccountPopup>();
        RunningApp.Tap(RunningApp.View<Image>(account, "contactSupportImage"));
        RunningApp.WaitFor(() => RunningApp.Shown("[launch] mailto:support@qrxpress.example?subject=Support%20Request&body="));

        // The tutorial label is found by its text among all of MainPage's descendants. First
        // throws if no label reads "Tutorial".
        RunningApp.Tap(RunningApp.Ui(() => Main.GetVisualTreeDescendants().OfType<Label>().First(l => l.Text == "Tutorial")));
        RunningApp.WaitFor(() => RunningApp.Shown("[launch] https://www.youtube.com/"));
    }

    [Fact]
    public void BackTwiceWithinTwoSecondsEndsTheApp()
    {
        // Kills counts how often the phone stub reported the app as killed. Taking a baseline
        // keeps the check independent of earlier tests.
        int kills = app.Kills;
        RunningApp.Ui(() => Main.SendBackButtonPressed());
        Assert.True(RunningApp.Shown("[toast] Press back again to exit."));
        // The first back press only shows the toast and must not end the app.
        Assert.Equal(kills, app.Kills);

        RunningApp.Ui(() => Main.SendBackButtonPressed());

        // The second press ends the app exactly once.
        Assert.Equal(kills + 1, app.Kills);
    }
}
