/*
 * Tests the premium popup's two purchase tiles against the stubbed in-app billing store and the
 * test database. They check what a purchase changes on the server row, in the local database, in
 * stored preferences and on the main page labels. Signed-in tests create their user with
 * app.SignIn and dispose app.SigningOut at the end, which returns to MainPage, signs out and
 * clears tokens and paid state. Store.Pay marks a product as paid before its tile is tapped; a
 * product that was not paid for is logged as unpaid and its purchase fails. Other tests cover
 * pending-transaction sync, the account info popup and the daily token reset.
 */
using CommunityToolkit.Maui.Views;
using Plugin.InAppBilling;

namespace QrXpress.Tests;

using static OnMainPage;

[Collection("app")]
public class PremiumTests(RunningApp app)
{
    /// <summary>
    /// The cast exposes the stub's Pay and ClearPurchases, which the real plugin interface lacks.
    /// </summary>
    public static InAppBillingImplementation Store => (InAppBillingImplementation)CrossInAppBilling.Current;

    /// <summary>
    /// Returns the row's columns in the order save_tokens, paid, sub_date, sub_end. Single throws
    /// unless exactly one user has the email.
    /// </summary>
    public static object[] Remote(string email) =>
        Servers.Query("SELECT save_tokens, paid, sub_date, sub_end FROM users WHERE email = @e", ("@e", email)).Single();

    static PremiumPopup OpenPremium()
    {
        RunningApp.Ui(() => View<ImageButton>("premiumButton").SendClicked());
        var popup = RunningApp.OpenPopup<PremiumPopup>();
        // Waiting for the first tile to be visible means the taps below land on a fully shown
        // popup.
        RunningApp.WaitFor(() => RunningApp.View<Frame>(popup, "premiumFrame_1").IsVisible);
        return popup;
    }

    [Fact]
    public void SignedOutTheTileSendsToSignUp()
    {
        var popup = OpenPremium();
        RunningApp.Tap(RunningApp.View<Frame>(popup, "premiumFrame_1"));

        // Signed out, the tile closes the popup and opens SignUpPage, so the test returns to
        // MainPage for the tests after it.
        RunningApp.WaitFor(() => Shell.Current.CurrentPage is SignUpPage && !Popup.OpenPopups.Contains(popup));
        RunningApp.BackToMainPage();
    }

    [Fact]
    public void UnpaidPurchasesFailAndChangeNothing()
    {
        app.SignIn("unpaid@example.org", saveTokens: 1);
        // The using declaration signs out at the end of the method even when an assertion fails.
        using var signOut = app.SigningOut();
        var popup = OpenPremium();

        RunningApp.Tap(RunningApp.View<Frame>(popup, "premiumFrame_1"));
        RunningApp.WaitFor(() => RunningApp.Shown("[store] purchase save_token: unpaid") && RunningApp.Shown("[toast] Operation failed. Please try again."));
        RunningApp.Tap(RunningApp.View<Frame>(popup, "premiumFrame_2"));
        RunningApp.WaitFor(() => RunningApp.Shown("[store] purchase subscription_premium: unpaid"));

        RunningApp.WaitFor(() => RunningApp.View<Frame>(popup, "premiumFrame_2").IsVisible);
        // DBNull in both date columns means no subscription was ever recorded, and paid stays 0.
        Assert.Equal(new object[] { 1, 0, DBNull.Value, DBNull.Value }, Remote("unpaid@example.org"));
        Assert.Equal(1, app.LocalUser().save_tokens);
        RunningApp.Ui(() => popup.Close());
    }

    [Fact]
    public void APaidSaveTokenIsAddedEverywhere()
    {
        app.SignIn("buyer@example.org", saveTokens: 1);
        using var signOut = app.SigningOut();
        var popup = OpenPremium();
        Store.Pay("save_token");

        RunningApp.Tap(RunningApp.View<Frame>(popup, "premiumFrame_1"));

        RunningApp.WaitFor(() => !Popup.OpenPopups.Contains(popup) && View<Label>("saveTokenLabel").Text == "2");
        Assert.Equal(2, Convert.ToInt32(Remote("buyer@example.org")[0]));
        Assert.Equal(2, app.LocalUser().save_tokens);
        // The new count must also be kept in preferences, as a string.
        Assert.Equal("2", RunningApp.Stored("save_tokens"));
    }

    [Fact]
    public void APaidGoldSubscriptionMakesTheCountersUnlimited()
    {
        app.SignIn("gold-buyer@example.org", saveTokens: 0);
        using var signOut = app.SigningOut();
        // Using declarations are disposed in reverse order, so the store's purchases are cleared
        // before signing out, and the subscription does not carry over into later tests.
        using var forget = new Forget();
        var popup = OpenPremium();
        Store.Pay("subscription_premium");

        RunningApp.Tap(RunningApp.View<Frame>(popup, "premiumFrame_2"));

        RunningApp.WaitFor(() => !Popup.OpenPopups.Contains(popup) && View<Label>("genTokenLabel").Text == "∞");
        var remote = Remote("gold-buyer@example.org");
        Assert.Equal(1, Convert.ToInt32(remote[1]));
        // sub_end must be exactly one calendar month after sub_date.
        Assert.Equal(((DateTime)remote[2]).AddMonths(1), (DateTime)remote[3]);
        Assert.Equal(1, app.LocalUser().paid);
        Assert.Equal("True", RunningApp.Stored("is_subscribed"));
        // Gold also shows the save token counter as unlimited.
        Assert.Equal("∞", RunningApp.Ui(() => View<Label>("saveTokenLabel").Text));
    }

    [Fact]
    public void AChangeTheServerMissesWaitsAsPendingAndIsSyncedWhenItAnswers()
    {
        app.SignIn("later@example.org", saveTokens: 2);
        using var signOut = app.SigningOut();
        var popup = OpenPremium();
        Store.Pay("save_token");
        // Renaming the table makes every server query on users fail while the database itself
        // stays up.
        Servers.Execute("RENAME TABLE users TO users_away");
        try
        {
            RunningApp.Tap(RunningApp.View<Frame>(popup, "premiumFrame_1"));
            // The purchased token waits as one pending save token for this device, while the local
            // count already reads 3.
            RunningApp.WaitFor(() => RunningApp.Local(db => db.GetPendingTransactionsAsync(RunningApp.DeviceId)).save_tokens == 1);
            Assert.Equal(3, app.LocalUser().save_tokens);
            RunningApp.WaitFor(() => View<Label>("connectionLabel").Text == "Data syncing...");
            Pick("dataTypeImageButton", "Simple Text");
            Set("simpleTextEntry", "wait");
            RunningApp.Click(Main, "genButton");
            // While the page shows it is syncing, generation is refused with a toast.
            RunningApp.WaitFor(() => RunningApp.Shown("[toast] Data syncing. Please wait until the operation is complete."));
        }
        finally
        {
            Servers.Execute("RENAME TABLE users_away TO users");
        }

        // The 40-second limit leaves time for the sync to retry once the table is back. The
        // connection layout hides when it is done.
        RunningApp.WaitFor(() => View<Layout>("connectionLayout").IsVisible == false, 40);
        Assert.Equal(3, Convert.ToInt32(Remote("later@example.org")[0]));
        // Once synced, the server holds 3 and the pending count returns to 0.
        Assert.Equal(0, RunningApp.Local(db => db.GetPendingTransactionsAsync(RunningApp.DeviceId)).save_tokens);
    }

    [Fact]
    public void InfoShowsTheTokensAndGoldDaysOfTheSignedInUser()
    {
        app.SignIn("info@example.org", saveTokens: 4);
        using var signOut = app.SigningOut();
        // The used count is set only on the server, so the info popup must read it from there.
        Servers.Execute("UPDATE users SET used_gen_tokens = 2 WHERE email = 'info@example.org'");

        RunningApp.Tap(View<Border>("accountFrame"));
        var account = RunningApp.OpenPopup<AccountPopup>();
        RunningApp.Tap(RunningApp.View<Image>(account, "accountImage"));
        var info = RunningApp.OpenPopup<InfoPopup>();

        RunningApp.WaitFor(() => RunningApp.View<Label>(info, "subscriptionLabel__").IsVisible);
        // Expected values are 2 used generation tokens, 4 save tokens and 0 gold days.
        Assert.Equal(new[] { "2", "4", "0" }, RunningApp.Ui(() => new[] { "genTokenLabel__", "saveTokenLabel__", "subscriptionLabel__" }.Select(n => RunningApp.View<Label>(info, n).Text).ToArray()));
        // paid = 1 with sub_end ten days ahead should show as 10 once the labels reload.
        Servers.Execute("UPDATE users SET paid = 1, sub_end = DATE_ADD(UTC_DATE(), INTERVAL 10 DAY) WHERE email = 'info@example.org'");
        RunningApp.Ui(() => info.UpdateTokenLabels());
        RunningApp.WaitFor(() => RunningApp.View<Label>(info, "subscriptionLabel__").Text == "10");
        RunningApp.Ui(() => info.Close());
    }

    [Fact]
    public void ANewServerDateResetsTheUsedTokensOnceForThatDate()
    {
        app.NewDay(used: 2);
        // A save token got since the start stays through the reset.
        var user = app.LocalUser();
        user.save_tokens = 1;
        RunningApp.Save(user);
        // The pattern gives a one-element array when a date is stored and an empty one otherwise,
        // so any stored last-reset date is deleted.
        foreach (var date in RunningApp.Local(db => db.GetLastResetDateAsync()) is string old ? new[] { old } : Array.Empty<string>())
            RunningApp.Local(async db => { await db.Delete(new LastResetDate { date = date }); return 0; });
        // Any stored date that differs from the server's date makes the next appearance count as a
        // new day.
        RunningApp.Local(async db => { await db.Create(new LastResetDate { date = "a day before" }); return 0; });
        // The server date is fetched off the UI thread, to compare with what the page stores after
        // the reset.
        string today = Task.Run(() => DailyTokenManager.Instance.GetServerDate()).GetAwaiter().GetResult();

        // A disappear followed by an appear reruns the page's appearing work, as returning to it
        // would.
        RunningApp.Ui(() => { Main.SendDisappearing(); Main.SendAppearing(); });

        // The reset must zero the used tokens on the server and locally, and record the server's
        // date.
        RunningApp.WaitFor(() => app.RemoteUsedTokens() == 0 && app.LocalUser().used_gen_tokens == 0
            && RunningApp.Local(db => db.GetLastResetDateAsync()) == today);
        // Setting 1 on the server and reappearing with the same date must not reset again, so the
        // label reads 1/3.
        Servers.Execute("UPDATE users_offline SET used_gen_tokens = 1 WHERE id = @id", ("@id", RunningApp.DeviceId));
        RunningApp.Ui(() => { Main.SendDisappearing(); Main.SendAppearing(); });
        RunningApp.WaitFor(() => View<Label>("genTokenLabel").Text == "1/3");
        Assert.Equal(1, app.RemoteUsedTokens());
        Assert.Equal(1, app.LocalUser().save_tokens);
        user = app.LocalUser();
        // The save token is cleared so later tests start without it.
        user.save_tokens = 0;
        RunningApp.Save(user);
    }

    public sealed class Forget : IDisposable
    {
        /// <summary>
        /// Clears the stub store's recorded purchases.
        /// </summary>
        public void Dispose() => Store.ClearPurchases();
    }
}
