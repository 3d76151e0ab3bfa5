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
        int kills = app.Kills;

        var ok = RunningApp.Ui(() => RunningApp.View<Grid>(popup, "mainGrid").GetVisualTreeDescendants().OfType<Button>().First());
        RunningApp.Ui(() => ok.SendClicked());

        Assert.True(RunningApp.Shown("[activity] android.intent.action.VIEW https://play.google.com/store/apps/details?id="));
        RunningApp.WaitFor(() => app.Kills > kills, 5);
        Servers.ServeVersion("1.0");
    }
}
