/*
 * Shows UpdateRequiredPopup in the running app and checks which of its grids appears for the
 * version file the server holds. A different version shows mainGrid, whose first button opens the
 * store and ends the app; the same version shows giftGrid unless the local user already has the
 * gift; no version file shows refreshGrid. Each test puts version 1.0 back at the end, since the
 * servers are shared.
 */
using CommunityToolkit.Maui.Views;

namespace QrXpress.Tests;

[Collection("app")]
public class UpdatePromptTests(RunningApp app)
{

    [Fact]
    public void AnotherVersionServedAsksForTheUpdateWhoseOkOpensTheStoreAndEndsTheApp()
    {
        Servers.ServeVersion("2.0");
        var db = IPlatformApplication.Current.Services.GetService(typeof(LocalDbService)) as LocalDbService;
        RunningApp.Ui(() => Application.Current.MainPage.ShowPopupAsync(new UpdateRequiredPopup(db)));
        var popup = RunningApp.OpenPopup<UpdateRequiredPopup>();
        RunningApp.WaitFor(() => RunningApp.View<Grid>(popup, "mainGrid").IsVisible);
        // The kill count is taken before the click, so the wait below needs a new kill.
        int kills = app.Kills;

        // The OK button is taken as the first button in mainGrid's visual tree.
        var ok = RunningApp.Ui(() => RunningApp.View<Grid>(popup, "mainGrid").GetVisualTreeDescendants().OfType<Button>().First());
        RunningApp.Ui(() => ok.SendClicked());

        Assert.True(RunningApp.Shown("[activity] android.intent.action.VIEW https://play.google.com/store/apps/details?id="));
        RunningApp.WaitFor(() => app.Kills > kills, 5);
        Servers.ServeVersion("1.0");
    }

    static UpdateRequiredPopup OpenPrompt()
    {
        RunningApp.Ui(() => Application.Current.MainPage.ShowPopup(new UpdateRequiredPopup(RunningApp.Db)));
        return RunningApp.OpenPopup<UpdateRequiredPopup>();
    }

    void SetGift(int beneficiary)
    {
        // Writes beneficiary on the local user and saves it; the gift test switches it between 0
        // and 1.
        var user = app.LocalUser();
        user.beneficiary = beneficiary;
        RunningApp.Save(user);
    }

    [Fact]
    public void TheSameVersionInvitesToTheGiftUntilItIsHad()
    {
        SetGift(0);
        var popup = OpenPrompt();
        RunningApp.WaitFor(() => RunningApp.View<Grid>(popup, "giftGrid").IsVisible);
        RunningApp.Ui(() => RunningApp.View<Grid>(popup, "giftGrid").GetVisualTreeDescendants().OfType<Button>().First().SendClicked());
        // Clicking the gift button must close the popup.
        RunningApp.WaitFor(() => !Popup.OpenPopups.Contains(popup));

        SetGift(1);
        popup = OpenPrompt();
        // With beneficiary set to 1, the popup closes on its own and giftGrid stays hidden.
        RunningApp.WaitFor(() => !Popup.OpenPopups.Contains(popup));
        Assert.False(RunningApp.Ui(() => RunningApp.View<Grid>(popup, "giftGrid").IsVisible));
        // Set back to 0 so later tests see a user without the gift.
        SetGift(0);
    }

    [Fact]
    public void NoAnswerFromTheServerShowsTheRefreshView()
    {
        // Without the version file the server has no version to answer with; finally serves 1.0
        // again even if the wait fails.
        File.Delete(Path.Combine(Servers.Folder, "www", "version.txt"));
        try
        {
            var popup = OpenPrompt();
            RunningApp.WaitFor(() => RunningApp.View<Grid>(popup, "refreshGrid").IsVisible);
            RunningApp.Ui(() => popup.Close());
        }
        finally
        {
            Servers.ServeVersion("1.0");
        }
    }
}
