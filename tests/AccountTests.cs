/*
 * Drives the running app through its account screens (sign-up, sign-in with or without remember
 * me, the premium tiles, the password and username change, the lost-phone request) and checks both
 * what it shows, through the RunningApp helpers, and what it wrote to the server database, through
 * Servers. Sign-up and sign-in mail a six-digit code: MailedCode lists the mail files for the
 * address, performs the action, waits for a new file and reads the code from it, and EnterCode
 * hands that code to the verification page by raising its web view's navigating event. Account
 * prepares a server user linked to this device, and OpenAccountRow reaches each screen through the
 * main page's account popup. The tests are in the "app" collection, whose tests xUnit runs one at
 * a time, so most of them first delete or reset the rows they rely on and end back on the main
 * page or signed out through app.SigningOut or app.SignOut.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Views;

namespace QrXpress.Tests;

using static OnMainPage;

[Collection("app")]
public class AccountTests(RunningApp app)
{
    static string[] Mails(string email)
    {
        var folder = Path.Combine(Servers.Folder, "mail", "new");
        return (Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>())
            .Where(f => File.ReadAllText(f).Contains("To: " + email)).ToArray();
    }

    /// <summary>Does what sends the mail, then reads the code from the new mail that the SMTP stand-in received.</summary>
    static string MailedCode(string email, Action send)
    {
        // The snapshot taken before the action keeps mails from earlier tests or tries to the same
        // address out of the result, so a second attempt reads only its own, newer code.
        var before = Mails(email);
        send();
        string[] added = null;
        // The lambda stores what it found in added on every poll, so the files of the poll that
        // succeeded are the ones read on the next line.
        RunningApp.WaitFor(() => (added = Mails(email).Except(before).ToArray()).Length > 0);
        // Single throws if two new mails for the address arrived in the same wait; the code is the
        // six digits after "verification code is: ".
        return Regex.Match(File.ReadAllText(added.Single()), @"verification code is: (\d{6})").Groups[1].Value;
    }

    /// <summary>
    /// The page on top is the last modal pushed if any is open, else the Shell's current page, read
    /// on the UI thread through RunningApp.Ui.
    /// </summary>
    static Page Top => RunningApp.Ui(() => Shell.Current.Navigation.ModalStack.LastOrDefault() ?? Shell.Current.CurrentPage);

    /// <summary>
    /// A T under an open modal does not count, because the second clause needs an empty modal
    /// stack, so the wait lasts until T is the page the user sees.
    /// </summary>
    static T OnTop<T>() where T : Page
    {
        RunningApp.WaitFor(() => Shell.Current.Navigation.ModalStack.LastOrDefault() is T || (Shell.Current.Navigation.ModalStack.Count == 0 && Shell.Current.CurrentPage is T));
        return (T)Top;
    }

    /// <summary>Types the code in the verification page, whose form goes to myapp://code=NNNNNN.</summary>
    static void EnterCode(string code)
    {
        var page = OnTop<VerificationPopup>();
        RunningApp.Ui(() =>
        {
            // Instead of posting the form, this raises the web view's Navigating event with the
            // URL the form goes to, passing web.Source as the page it leaves.
            var web = RunningApp.View<WebView>(page, "F2AWebView");
            ((IWebViewController)web).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, web.Source, "myapp://code=" + code));
        });
    }

    /// <summary>
    /// Taps the main page's accountFrame, takes the account popup it opens and taps the image named
    /// row there: accountImage leads to sign-up, logStatusImage to sign-in or, when already signed
    /// in, to sign-out, passwordChangingImage to the security page and phoneImage to the lost-phone
    /// popup.
    /// </summary>
    static void OpenAccountRow(string row)
    {
        RunningApp.Tap(View<Border>("accountFrame"));
        var account = RunningApp.OpenPopup<AccountPopup>();
        RunningApp.Tap(RunningApp.View<Image>(account, row));
    }

    /// <summary>
    /// All four entries are set inside one RunningApp.Ui call, before any button is clicked.
    /// </summary>
    static void FillSignUp(SignUpPage signUp, string user, string mail, string pass, string confirmation) => RunningApp.Ui(() =>
    {
        RunningApp.View<Entry>(signUp, "pseudo").Text = user;
        RunningApp.View<Entry>(signUp, "mail").Text = mail;
        RunningApp.View<Entry>(signUp, "pass").Text = pass;
        RunningApp.View<Entry>(signUp, "pass_confirmed").Text = confirmation;
    });

    [Fact]
    public void SignUpMailsACodeThenInsertsTheUserAndLinksTheDevice()
    {
        const string email = "new@example.org";
        // Removing the address first lets the test pass again after an earlier run inserted it.
        Servers.Execute("DELETE FROM users WHERE email = @e", ("@e", email));
        OpenAccountRow("accountImage");
        var signUp = OnTop<SignUpPage>();
        FillSignUp(signUp, "Newcomer", email, "s3cret", "s3cret");
        EnterCode(MailedCode(email, () => RunningApp.Click(signUp, "saveButton")));

        // After the right code the app moves on to the sign-in page; by then the user row exists
        // and this device's users_offline row carries the new address.
        OnTop<ConnectionPage>();
        Assert.Equal("Newcomer", Servers.Query("SELECT username FROM users WHERE email = @e", ("@e", email)).Single()[0]);
        Assert.Equal(email, Servers.Query("SELECT linked_email FROM users_offline WHERE id = @id", ("@id", RunningApp.DeviceId)).Single()[0]);
        RunningApp.BackToMainPage();
    }

    [Fact]
    public void SignUpRefusesAUsedAddressAMismatchAnEmptyFieldAnUnsentMailAndAWrongCodeThenTakesTheRightOne()
    {
        const string email = "refused@example.org";
        Account("taken@example.org", "pw");
        Servers.Execute("DELETE FROM users WHERE email = @e", ("@e", email));
        OpenAccountRow("accountImage");
        var signUp = OnTop<SignUpPage>();
        void Submit(string user, string mail, string pass, string confirmation, string told)
        {
            // Each submit waits for the save button to be visible again, as the form comes back
            // only after the previous answer.
            RunningApp.WaitFor(() => RunningApp.View<Button>(signUp, "saveButton").IsVisible);
            FillSignUp(signUp, user, mail, pass, confirmation);
            // ShownSince looks only at lines shown after the mark, so the second submit's "Please
            // fill in all fields." is not satisfied by the identical alert of the first.
            int mark = RunningApp.Mark();
            RunningApp.Click(signUp, "saveButton");
            RunningApp.WaitFor(() => RunningApp.ShownSince(mark, told) != null);
        }

        Submit("", email, "pw", "pw", "[alert] Warning ❌ | Please fill in all fields.");
        Submit("Someone", "", "pw", "pw", "[alert] Warning ❌ | Please fill in all fields.");
        // A text that is not an address gets as far as sending and fails there, so the answer is
        // the mail error and not a field warning.
        Submit("Someone", "no address", "pw", "pw", "[alert] Error 🚫 | Failed to send verification email.");
        Submit("Someone", email, "pw", "other", "[alert] Warning ❌ | Password must be strictly identical");
        Submit("Someone", "taken@example.org", "pw", "pw", "[alert] Failure ⛔ | We are sorry but this particular address is already used.");
        RunningApp.WaitFor(() => RunningApp.View<Button>(signUp, "saveButton").IsVisible);
        FillSignUp(signUp, "Someone", email, "pw", "pw");
        string code = MailedCode(email, () => RunningApp.Click(signUp, "saveButton"));
        // The entered code always differs from the mailed one: a mailed 123456 gives 654321, and
        // any other mailed code gives 123456.
        EnterCode(code == "123456" ? "654321" : "123456");

        RunningApp.WaitFor(() => RunningApp.Shown("[alert] Error 🚫 | Invalid verification code."));
        // A wrong code inserts no user.
        Assert.Empty(Servers.Query("SELECT email FROM users WHERE email = @e", ("@e", email)));
        // The form comes back with its fields, and the mailed code of a second try is taken.
        RunningApp.WaitFor(() => RunningApp.View<Entry>(signUp, "mail") is { IsVisible: true, Text: email } && RunningApp.View<Button>(signUp, "saveButton").IsVisible);
        // The second click mails a new code, and MailedCode's snapshot leaves the first mail out,
        // so the new code is the one entered.
        EnterCode(MailedCode(email, () => RunningApp.Click(signUp, "saveButton")));
        RunningApp.WaitFor(() => RunningApp.Shown("[alert] Succès ✅ | Welcome to QrXpress dear Someone!"));
        Assert.Single(Servers.Query("SELECT email FROM users WHERE email = @e", ("@e", email)));
        RunningApp.BackToMainPage();
    }

    [Fact]
    public void SignUpWithTheServerDownGivesTheFormBackBeforeAndAfterTheCode()
    {
        const string email = "unsaved@example.org";
        Servers.Execute("DELETE FROM users WHERE email = @e", ("@e", email));
        OpenAccountRow("accountImage");
        var signUp = OnTop<SignUpPage>();
        FillSignUp(signUp, "Unsaved", email, "pw", "pw");
        // The code is mailed while the database runs and the database is stopped only afterwards,
        // so both the step after the code and a new click of save meet it down.
        string code = MailedCode(email, () => RunningApp.Click(signUp, "saveButton"));
        Servers.StopDatabase();
        try
        {
            // Waits, with a limit of 60, for a failure toast shown after the mark and for the form
            // to be back with its save button and the same address.
            void FormComesBack(int mark) => RunningApp.WaitFor(() => RunningApp.ShownSince(mark, "[toast] Operation failed. Please try later.") != null
                && RunningApp.View<Button>(signUp, "saveButton").IsVisible && RunningApp.View<Entry>(signUp, "mail") is { IsVisible: true, Text: email }, 60);
            int mark = RunningApp.Mark();
            EnterCode(code);
            FormComesBack(mark);
            mark = RunningApp.Mark();
            RunningApp.Click(signUp, "saveButton");
            FormComesBack(mark);
        }
        finally
        {
            // Restarting in finally keeps the database up for later tests even when a wait above
            // fails.
            Servers.Start();
        }
        // Checked after the restart: nothing was inserted while the database was down.
        Assert.Empty(Servers.Query("SELECT email FROM users WHERE email = @e", ("@e", email)));
        RunningApp.BackToMainPage();
    }

    /// <summary>A user on the server whose account this device is linked to.</summary>
    void Account(string email, string password, int beneficiary = 0)
    {
        var user = app.LocalUser();
        // The local user's beneficiary is saved with the same value as the server rows; with the
        // default 0 the first sign-in grants a free backup token and leaves beneficiary at 1, as
        // the sign-in test asserts.
        user.beneficiary = beneficiary;
        RunningApp.Save(user);
        Servers.Execute("DELETE FROM users WHERE email = @e", ("@e", email));
        // The old row is deleted first, so the user always starts as 'Member' with paid 0 and the
        // password stored as given, which the security test reads back as written.
        Servers.Execute("INSERT INTO users (username, email, password, paid, join_date, beneficiary) VALUES ('Member', @e, @p, 0, NOW(), @b)",
            ("@e", email), ("@p", password), ("@b", beneficiary));
        // Links this device's users_offline row to the address, with the same beneficiary value.
        Servers.Execute("UPDATE users_offline SET linked_email = @e, beneficiary = @b WHERE id = @id", ("@e", email), ("@b", beneficiary), ("@id", RunningApp.DeviceId));
    }

    static ConnectionPage OpenSignIn()
    {
        OpenAccountRow("logStatusImage");
        return OnTop<ConnectionPage>();
    }

    static void SignInWith(ConnectionPage page, string email, string password, bool remember)
    {
        RunningApp.Ui(() =>
        {
            RunningApp.View<Entry>(page, "pseudo").Text = email;
            RunningApp.View<Entry>(page, "pass").Text = password;
            RunningApp.View<CheckBox>(page, "rememberCheckBox").IsChecked = remember;
        });
        RunningApp.Click(page, "connectionButton");
    }

    [Fact]
    public void SignInChecksTheMailedCodeLogsInGivesTheGiftAndShowsThePremiumTiles()
    {
        const string email = "member@example.org";
        Account(email, "pw1");
        var page = OpenSignIn();
        // signOut is disposed when the test ends, even when an assertion fails.
        using var signOut = app.SigningOut();

        EnterCode(MailedCode(email, () => SignInWith(page, email, "pw1", remember: false)));

        // The premium grid appears on the sign-in page once the code is accepted, which marks the
        // sign-in as done.
        RunningApp.WaitFor(() => RunningApp.View<Grid>(page, "premiumGrid").IsVisible);
        Assert.True(UserSession.Instance.IsLoggedIn);
        Assert.Equal(email, RunningApp.Stored("Email"));
        Assert.Equal("True", RunningApp.Stored("IsLoggedIn"));
        Assert.True(RunningApp.Shown("[alert] Enjoy ! | You have obtained a backup token for free"));
        Assert.True(RunningApp.Shown("[toast] No active subscription found."));
        // Starting from beneficiary 0, the gift leaves the server row with save_tokens 1 and
        // beneficiary 1, and the device row's beneficiary becomes 1 as well.
        Assert.Equal(new object[] { 1, 1 }, Servers.Query("SELECT save_tokens, beneficiary FROM users WHERE email = @e", ("@e", email)).Single().Select(Convert.ToInt32).Cast<object>());
        Assert.Equal(1, Convert.ToInt32(Servers.Query("SELECT beneficiary FROM users_offline WHERE id = @id", ("@id", RunningApp.DeviceId)).Single()[0]));
        Assert.Equal(email, app.LocalUser().linked_email);
        Assert.Equal("Continue without premium access", RunningApp.Ui(() => RunningApp.View<Label>(page, "premiumContinueLabel").Text));

        // The kill count is read before the tap, so the wait needs a new kill caused by this tap.
        int kills = app.Kills;
        RunningApp.Tap(RunningApp.View<Label>(page, "premiumContinueLabel"));
        RunningApp.WaitFor(() => app.Kills > kills);
        Assert.True(RunningApp.Shown("[alert] Just a Quick Restart 😇"));
    }

    [Fact]
    public void AWrongPasswordOrAnEmptyFieldIsRefused()
    {
        const string email = "careful@example.org";
        Account(email, "right");
        var page = OpenSignIn();

        // Neither try reaches the code page: each gets its own alert, and the session stays signed
        // out.
        SignInWith(page, email, "wrong", remember: false);
        RunningApp.WaitFor(() => RunningApp.Shown("[alert] Failure ❌ | Incorrect email address or password."));
        SignInWith(page, email, "", remember: false);
        RunningApp.WaitFor(() => RunningApp.Shown("[alert] Warning ⛔ | Please fill in all fields."));

        Assert.False(UserSession.Instance.IsLoggedIn);
        RunningApp.BackToMainPage();
    }

    /// <summary>Signs in through the sign-in page with the code mailed for it.</summary>
    static void SignInThroughThePage(string email, string password, bool remember)
    {
        var page = OpenSignIn();
        EnterCode(MailedCode(email, () => SignInWith(page, email, password, remember)));
        RunningApp.WaitFor(() => RunningApp.View<Grid>(page, "premiumGrid").IsVisible);
        RunningApp.BackToMainPage();
    }

    [Fact]
    public void SignedInThePremiumTilesCreditTheUserOnTheServer()
    {
        const string email = "tiles@example.org";
        Account(email, "pw", beneficiary: 1);
        using var signOut = app.SigningOut();
        using var forget = new PremiumTests.Forget();
        var page = OpenSignIn();
        EnterCode(MailedCode(email, () => SignInWith(page, email, "pw", remember: false)));
        RunningApp.WaitFor(() => RunningApp.View<Grid>(page, "premiumGrid").IsVisible);
        int mark = RunningApp.Mark();

        RunningApp.Tap(RunningApp.View<Frame>(page, "premiumFrame_1"));
        RunningApp.WaitFor(() => RunningApp.ShownSince(mark, "[toast] Operation failed. Please try again.") != null);
        // Pay covers only the next purchase of save_token, so the second tap buys exactly one
        // token.
        PremiumTests.Store.Pay("save_token");
        RunningApp.Tap(RunningApp.View<Frame>(page, "premiumFrame_1"));

        // Waits until both the main page's token label and the server's first column show 1.
        RunningApp.WaitFor(() => View<Label>("saveTokenLabel").Text == "1" && Convert.ToInt32(PremiumTests.Remote(email)[0]) == 1);
        Assert.Equal(1, app.LocalUser().save_tokens);
        // The token is counted on the server and locally, and none stays among the device's
        // pending transactions.
        Assert.Equal(0, RunningApp.Local(db => db.GetPendingTransactionsAsync(RunningApp.DeviceId)).save_tokens);
        PremiumTests.Store.Pay("subscription_premium");
        RunningApp.Tap(RunningApp.View<Frame>(page, "premiumFrame_2"));

        // The subscription, paid for by the Pay call above, turns the server's second column to 1
        // and makes its fourth one month after its third, while the first stays 1.
        RunningApp.WaitFor(() => Convert.ToInt32(PremiumTests.Remote(email)[1]) == 1);
        var remote = PremiumTests.Remote(email);
        Assert.Equal(1, Convert.ToInt32(remote[0]));
        Assert.Equal(((DateTime)remote[2]).AddMonths(1), (DateTime)remote[3]);
    }

    /// <summary>What MainPage greets with at the next start, once its counters are shown.</summary>
    static string NextStartGreeting()
    {
        // Runs another start of the program on the same device folder until it prints the
        // genTokenLabel line, then keeps the text after the prefix of the last usernameLabel line
        // in that output.
        var lines = StartTests.RunUntil(Stubs.Phone.Root, "MainPage.genTokenLabel: ").Split('\n');
        return lines.Last(l => l.StartsWith("[screen] MainPage.usernameLabel: "))["[screen] MainPage.usernameLabel: ".Length..];
    }

    [Fact]
    public void RememberMeKeepsTheSessionAtTheNextStartAndSignOutEndsIt()
    {
        const string email = "stays@example.org";
        Account(email, "pw", beneficiary: 1);
        try
        {
            // With remember me the session survives a start, so the next start greets the server
            // user by the name Account gave it, Member.
            SignInThroughThePage(email, "pw", remember: true);
            Assert.Equal("Welcome, Member !", NextStartGreeting());

            // While signed in, the logStatusImage row signs out: the app announces a restart, the
            // session ends, and the next start is signed out.
            OpenAccountRow("logStatusImage");
            RunningApp.WaitFor(() => RunningApp.Shown("[alert] Just a Quick Restart 😇") && !UserSession.Instance.IsLoggedIn);
            Assert.Equal("You are not connected.", NextStartGreeting());
        }
        finally
        {
            // Signing out in finally leaves no remembered session for later tests when an
            // assertion fails.
            app.SignOut();
        }
    }

    [Fact]
    public void WithoutRememberMeTheNextStartIsSignedOut()
    {
        const string email = "forgets@example.org";
        Account(email, "pw", beneficiary: 1);
        try
        {
            // Without remember me the same sign-in leaves the next start signed out.
            SignInThroughThePage(email, "pw", remember: false);
            Assert.Equal("You are not connected.", NextStartGreeting());
        }
        finally
        {
            app.SignOut();
        }
    }

    [Fact]
    public void SecurityChangesThePasswordAndUsernameOfTheSignedInUser()
    {
        const string email = "secure@example.org";
        Account(email, "old", beneficiary: 1);
        SignInThroughThePage(email, "old", remember: false);
        using var signOut = app.SigningOut();
        OpenAccountRow("passwordChangingImage");
        var page = OnTop<SecurityPage>();
        void Fill(string user, string current, string next, string confirmation) => RunningApp.Ui(() =>
        {
            RunningApp.View<Entry>(page, "pseudo").Text = user;
            RunningApp.View<Entry>(page, "pass").Text = current;
            RunningApp.View<Entry>(page, "newPass").Text = next;
            RunningApp.View<Entry>(page, "pass_confirmed").Text = confirmation;
        });

        // Username, new password and confirmation are empty, so only the current password is
        // filled.
        Fill("", "old", "", "");
        RunningApp.Click(page, "changeButton");
        RunningApp.WaitFor(() => RunningApp.Shown("[alert] Warning ❌ | Please fill in all fields."));
        // When the new password and its confirmation differ, the app clears the new password and
        // gives the form back, and the wait checks both.
        Fill("", "old", "new", "other");
        RunningApp.Click(page, "changeButton");
        RunningApp.WaitFor(() => RunningApp.Shown("[alert] Warning ❌ | Password must be strictly identical")
            && RunningApp.View<Entry>(page, "newPass").Text == "" && RunningApp.View<Button>(page, "changeButton").IsVisible);
        // A wrong current password changes nothing, and the form comes back.
        Fill("Renamed", "wrong", "new", "new");
        int mark = RunningApp.Mark();
        RunningApp.Click(page, "changeButton");
        // A wrong current password is answered with "User not found!".
        RunningApp.WaitFor(() => RunningApp.ShownSince(mark, "[alert] Error 🚫 | User not found!") != null && RunningApp.View<Button>(page, "changeButton").IsVisible);
        Assert.Equal(new object[] { "Member", "old" }, Servers.Query("SELECT username, password FROM users WHERE email = @e", ("@e", email)).Single());
        Fill("Renamed", "old", "new", "new");
        // With the right current password both the username and the password change on the server
        // row.
        RunningApp.Click(page, "changeButton");

        RunningApp.WaitFor(() => RunningApp.Shown("[alert] Succès 😎 | Your password and username have been modified!"));
        Assert.Equal(new object[] { "Renamed", "new" }, Servers.Query("SELECT username, password FROM users WHERE email = @e", ("@e", email)).Single());
    }

    [Fact]
    public void LostPhoneOpensTheRequestMailWithTheDeviceReference()
    {
        OpenAccountRow("phoneImage");
        var popup = RunningApp.OpenPopup<LostMyPhonePopup>();
        RunningApp.Ui(() =>
        {
            RunningApp.View<Entry>(popup, "emailAddressEntry").Text = "old@example.org";
            RunningApp.View<Entry>(popup, "deviceNameEntry").Text = "Old Pixel";
        });

        RunningApp.Click(popup, "retrieveButton");

        // The app launches a mailto URI, recorded in its escaped form, and the wait matches it up
        // to the start of the body.
        RunningApp.WaitFor(() => RunningApp.Shown("[launch] mailto:qrxpress@localhost?subject=Old%20Account%20Request&body="));
        string mail;
        // Phone.Show adds lines under a lock on Shown, so reading the list takes the same lock
        // while app threads may still add to it.
        lock (Stubs.Phone.Shown)
            mail = Uri.UnescapeDataString(Stubs.Phone.Shown.Last(l => l.StartsWith("[launch] mailto:qrxpress@localhost")));
        var created = (DateTime)Servers.Query("SELECT created_at FROM users_offline WHERE id = @id", ("@id", RunningApp.DeviceId)).Single()[0];
        // The reference is the device row's created_at written as yyyy-MM-ddTHH:mm:ss with a Z,
        // inside quotes, then the device id and LS::T.
        Assert.Contains($"Reference: \"{created:yyyy-MM-ddTHH:mm:ss}Z\"{RunningApp.DeviceId}LS::T", mail);
        Assert.Contains("Previous email address : old@example.org", mail);
        Assert.Contains("Previous device name : Old Pixel", mail);
    }
}
