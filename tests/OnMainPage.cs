using CommunityToolkit.Maui.Views;

namespace QrXpress.Tests;

/// <summary>What a user does on MainPage: fill its views, pick in its lists, tap Generate.</summary>
public static class OnMainPage
{
    public static MainPage Main => RunningApp.Main;

    public static T View<T>(string name) where T : Element => RunningApp.View<T>(Main, name);

    public static void Set(string entry, string text) => RunningApp.Ui(() => View<InputView>(entry).Text = text);

    /// <summary>Picks an item in the list popup that the button opens.</summary>
    public static void Pick(string button, string item)
    {
        RunningApp.Ui(() => ((IButtonController)View<View>(button)).SendClicked());
        var popup = RunningApp.OpenPopup<DataPopup>();
        RunningApp.Ui(() => RunningApp.View<CollectionView>(popup, "DataCollectionView").SelectedItem = item);
        RunningApp.WaitFor(() => !Popup.OpenPopups.Contains(popup));
    }

    /// <summary>Runs the action and returns the PNG the page then shows.</summary>
    public static string Shows(Action action)
    {
        var image = View<Image>("QrCodeImage");
        RunningApp.Ui(() => image.Source = null);
        WaitForTheCounters();
        action();
        RunningApp.WaitFor(() => image.IsVisible && image.Source is FileImageSource && View<Button>("genButton").IsEnabled);
        return RunningApp.Ui(() => ((FileImageSource)image.Source).File);
    }

    /// <summary>Generation waits while the page syncs or reloads its counters, as a user would.</summary>
    public static void WaitForTheCounters() =>
        RunningApp.WaitFor(() => View<Label>("genTokenLabel").IsVisible && View<Label>("connectionLabel").Text != "Data syncing...");

    public static string Generate() => Shows(() => RunningApp.Click(Main, "genButton"));

    public static void ChooseLanguage(string flag)
    {
        RunningApp.Ui(() => View<ImageButton>("langImageButton").SendClicked());
        var popup = RunningApp.OpenPopup<LanguagePopup>();
        RunningApp.Ui(() => RunningApp.View<CollectionView>(popup, "LanguageCollectionView").SelectedItem = flag);
        RunningApp.WaitFor(() => !Popup.OpenPopups.Contains(popup));
    }

    /// <summary>Picks this photo as the logo, through the photo picker.</summary>
    public static void PickLogo(string path)
    {
        Stubs.Phone.PickedPhoto = path;
        RunningApp.Click(Main, "logoButton");
        RunningApp.WaitFor(() => View<Layout>("LogoAbsoluteLayout").IsVisible);
    }

    /// <summary>Taps the logo shown, which removes it.</summary>
    public static void RemoveLogo()
    {
        RunningApp.Tap(View<Image>("SelectedLogo"));
        RunningApp.WaitFor(() => !View<Layout>("LogoAbsoluteLayout").IsVisible);
    }
}
