/*
 * Account menu popup that sends taps to sign-in, sign-out, premium, history, support mail,
 * security and lost-phone flows, with English text for the "en" language code and French for any
 * other. Two fields, _status and _IsTransactionResolving, are fed by messenger callbacks
 * registered each time the popup opens. Most tap handlers check these fields first and stop with a
 * toast when the device isn't connected or data is syncing. Handlers that push a page or show
 * another popup close this one first. The lost-phone flow reads the account's creation date from a
 * MySQL database and uses the Unix epoch timestamp as its failure value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using MySql.Data.MySqlClient;
using Application = Microsoft.Maui.Controls.Application;
using AppTheme = Microsoft.Maui.ApplicationModel.AppTheme;

namespace QrXpress;

public partial class AccountPopup : Popup
{
    /// <summary>
    /// Replaced on every toast: the previous source is cancelled and disposed before a new one is
    /// made, so each toast gets a fresh token and the earlier one is signalled to stop.
    /// </summary>
    private CancellationTokenSource _toastCancellationTokenSource;
    /// <summary>
    /// Last connectivity state received from the messenger; the guarded tap handlers only go on
    /// when it is Connected.
    /// </summary>
    private ConnectivityStatus _status;
    private readonly LocalDbService _dbService;

    /// <summary>
    /// Mirrors the last IsTransactionResolvingMessage value; while true, the guarded handlers show
    /// the syncing toast and return.
    /// </summary>
    private bool _IsTransactionResolving;
    private string message;
    /// <summary>
    /// Set by the first theme tap and never cleared, so the tap-again hint can appear at most once
    /// per popup instance.
    /// </summary>
    private bool isTappedOnce;
    /// <summary>
    /// Base connection string; RetrieveJoinDateAsync appends a connection timeout to it on each
    /// attempt.
    /// </summary>
    private readonly string _connectionString = Internal.Assets.Loader.Git.GetCoString();

    public AccountPopup(LocalDbService dbService)
    {
        InitializeComponent();

        _dbService = dbService;

        // Registrations are redone on every open. Unregistering first is needed because
        // WeakReferenceMessenger throws when the same recipient registers twice for one message
        // type.
        Opened += (s, e) =>
        {
            WeakReferenceMessenger.Default.Unregister<IsTransactionResolvingMessage>(this);
            WeakReferenceMessenger.Default.Register<IsTransactionResolvingMessage>(this, (r, m) =>
            {
                // Messages may arrive on a background thread, so the state change is moved to the
                // main thread, where the tap handlers read it.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    UpdateTransactionResolving(m.Value);
                });
            });

            WeakReferenceMessenger.Default.Unregister<ConnectivityMessage>(this);
            WeakReferenceMessenger.Default.Register<ConnectivityMessage>(this, (r, m) =>
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    UpdateConnectivityUI(m.Value);
                });
            });

            // cache last known state
            UpdateConnectivityUI(ConnectivityService.Instance.GetCurrentStatus());
        };

        // Sets the theme label and icons once at construction; later theme changes are made by the
        // theme tap handler.
        InitializeThemeSwitch();

        // --- Language
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (r, msg) =>
        {
            // Registered once in the constructor, not on open, so labels follow any language
            // change while this instance lives.
            SetLanguageUI();
        });

        SetLanguageUI();

        // Stops connectivity updates once the popup is closed.
        Closed += (s, e) =>
        {
            WeakReferenceMessenger.Default.Unregister<ConnectivityMessage>(this);
        };

    }

    private void SetLanguageUI()
    {
        VersionLabel.Text = string.Concat("V ", AppInfo.Current.VersionString);

        // Only "en" gets English; every other language code falls through to the French branch.
        if (App.AppLanguage == "en")
        {
            // A logged-in user sees the trimmed email and a sign-out label; otherwise the device
            // name and a sign-in label. The sign-in/out handler compares these exact strings, so a
            // change here must be made there too.
            if (UserSession.Instance.IsLoggedIn)
            {
                logStatusLabel.Text = "Sign out";

                accountLabel.Text = UserSession.Instance.Email?.Trim();
            }
            else
            {
                accountLabel.Text = DeviceInfo.Name;
                logStatusLabel.Text = "Sign in";
            }

            premiumLabel.Text = "Premium access";
            historyLabel.Text = "History";
            contactSupportLabel.Text = "Contact support";
            passwordChangingLabel.Text = "Security";
            phoneLabel.Text = "I lost my phone";
            processingLabel.Text = "Processing...";
        }
        else
        {
            if (UserSession.Instance.IsLoggedIn)
            {
                logStatusLabel.Text = "Déconnexion";

                accountLabel.Text = UserSession.Instance.Email?.Trim();
            }
            else
            {
                accountLabel.Text = DeviceInfo.Name;
                logStatusLabel.Text = "Connexion";
            }

            premiumLabel.Text = "Accès Premium";
            historyLabel.Text = "Récent";
            contactSupportLabel.Text = "Aide";
            passwordChangingLabel.Text = "Sécurité";
            phoneLabel.Text = "Téléphone perdu";
            processingLabel.Text = "Traitement...";
        }

    }

    // --- Toast: ---
    private async Task ShowToastMessageAsync(string a_dire)
    {
        // Cancel and dispose the old source before replacing it, so a later toast can signal an
        // earlier one through its token.
        _toastCancellationTokenSource?.Cancel();
        _toastCancellationTokenSource?.Dispose();
        _toastCancellationTokenSource = new CancellationTokenSource();

        await ToastHelper.ShowToastAsync(a_dire, 14, true, _toastCancellationTokenSource.Token);
    }

    /// <summary>
    /// Same steps as ShowToastMessageAsync; only the boolean passed to ToastHelper differs.
    /// </summary>
    private async Task ShowShortToastMessageAsync(string a_dire)
    {
        _toastCancellationTokenSource?.Cancel();
        _toastCancellationTokenSource?.Dispose();
        _toastCancellationTokenSource = new CancellationTokenSource();

        await ToastHelper.ShowToastAsync(a_dire, 14, false, _toastCancellationTokenSource.Token);
    }

    private async Task ShowNoInternetMessageAsync()
    {
        message = (App.AppLanguage == "en")
            ? "No internet connection. Please check your network." : "Aucune connexion internet. Veuillez réessayer:";

        await ShowToastMessageAsync(message);
    }

    private async Task IsDataSyncingMessageAsync()
    {
        message = (App.AppLanguage == "en")
            ? "Data syncing. Please wait until the operation is complete." : "Synchronisation des données. Veuillez patienter.";

        await ShowToastMessageAsync(message);
    }

    private async Task ShowFailureMessageAsync()
    {
        message = (App.AppLanguage == "en")
            ? "Operation failed. Please try later."
            : "Échec de l'opération. Réessayer plus tard.";

        // The toast task is started without being awaited, so the caller resumes at once.
        _ = ShowToastMessageAsync(message);
    }
    // End toast area.

    private async Task TapAgainAsync()
    {
        message = (App.AppLanguage == "en")
            ? "Please tap again to change the app theme."
            : "Appuyez encore pour changer le thème.";
        _ = ShowShortToastMessageAsync(message);
    }
    private void InitializeThemeSwitch()
    {
        // The theme counts as dark when the user chose dark, or made no choice and the system
        // requests dark. The label then offers the opposite mode, and the "_light" icon variants
        // go with the dark theme.
        if (Application.Current?.UserAppTheme == AppTheme.Dark ||
           (Application.Current?.UserAppTheme == AppTheme.Unspecified && Application.Current?.RequestedTheme == AppTheme.Dark))
        {
            themeLabel.Text = (App.AppLanguage == "en") ? "Light mode" : "Mode clair";

            if (UserSession.Instance.IsLoggedIn)
            {
                logStatusImage.Source = "logout_light.svg";
            }
            else
            {
                logStatusImage.Source = "login_light.svg";
            }

            themeImage.Source = "light_mode_light.svg";
            historyImage.Source = "history_light.svg";
            contactSupportImage.Source = "mail_light.svg";
            passwordChangingImage.Source = "passkey_light.svg";
        }
        else
        {
            themeLabel.Text = (App.AppLanguage == "en") ? "Dark mode" : "Mode sombre";

            if (UserSession.Instance.IsLoggedIn)
            {
                logStatusImage.Source = "logout.svg";
            }
            else
            {
                logStatusImage.Source = "login.svg";
            }

            themeImage.Source = "dark_mode.svg";
            historyImage.Source = "history.svg";
            contactSupportImage.Source = "mail.svg";
            passwordChangingImage.Source = "passkey.svg";
        }
    }

    /// <summary>
    /// Only the three listed states are stored; any other value leaves _status as it was.
    /// </summary>
    private void UpdateConnectivityUI(ConnectivityStatus status)
    {
        switch (status)
        {
            case ConnectivityStatus.WaitingForNetwork:
                _status = ConnectivityStatus.WaitingForNetwork;
                break;

            case ConnectivityStatus.Connecting:
                _status = ConnectivityStatus.Connecting;
                break;

            case ConnectivityStatus.Connected:
                _status = ConnectivityStatus.Connected;
                break;
        }

    }
    
    private void UpdateTransactionResolving(
        bool resolved)
    {
        if (resolved)
        {
            _IsTransactionResolving = true;
        }
        else
        {
            _IsTransactionResolving = false;
        }
    }

    /// <summary>
    /// Connectivity is checked before syncing, so the offline toast wins when both apply. A
    /// logged-in user gets the info popup; otherwise the sign-up page is pushed.
    /// </summary>
    private async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        if (_status != ConnectivityStatus.Connected)
        {
            await ShowNoInternetMessageAsync();

            return;
        }

        if (_IsTransactionResolving)
        {
            await IsDataSyncingMessageAsync();

            return;
        }

        if (UserSession.Instance.IsLoggedIn)
        {
            await CloseAsync();

            Application.Current.MainPage.ShowPopup(
                new InfoPopup(_dbService));

            return;
        }

        await CloseAsync();

        await Application.Current.MainPage.Navigation.PushAsync(
            new SignUpPage { });
    }

    private async void TapGestureRecognizer_Tapped_1(object sender, TappedEventArgs e)
    {
        await CloseAsync();

        // The premium popup can only be closed from its own controls, not by tapping outside it.
        var premiumPopup = new PremiumPopup(_dbService)
        {
            CanBeDismissedByTappingOutsideOfPopup = false
        };

        await Application.Current.MainPage.ShowPopupAsync(premiumPopup);
    }

    private async void TapGestureRecognizer_Tapped_2(object sender, TappedEventArgs e)
    {
        await CloseAsync();

        var historyPopup = new HistoryPopup();

        await Application.Current.MainPage.ShowPopupAsync(historyPopup);
    }

    private async void TapGestureRecognizer_Tapped_3(object sender, TappedEventArgs e)
    {
        // The hint shows on the first tap only, and only when the label currently offers dark
        // mode. The theme still changes on that tap.
        if (!isTappedOnce)
        {

            if (themeLabel.Text == "Dark mode" || themeLabel.Text == "Mode sombre")
            {
                await TapAgainAsync();
            }
        }
        isTappedOnce = true;


        var isEn = App.AppLanguage == "en";

        // Determine current and next theme
        var isLight = Application.Current.UserAppTheme == AppTheme.Light;
        // Any theme other than Light, including Unspecified, switches to Light. For example, with
        // system dark and no user choice the label first reads "Light mode"; a tap gives isLight
        // false, nextTheme Light, and the label becomes "Dark mode".
        var nextTheme = isLight ? AppTheme.Dark : AppTheme.Light;

        // Update theme toggle UI
        themeLabel.Text = isLight
            ? (isEn ? "Light mode" : "Mode clair")
            : (isEn ? "Dark mode" : "Mode sombre");

        // isLight true means the app is moving to dark, so the "_light" icon variants are chosen.
        themeImage.Source = isLight ? "light_mode_light.svg" : "dark_mode.svg";
        historyImage.Source = isLight ? "history_light.svg" : "history.svg";
        contactSupportImage.Source = isLight ? "mail_light.svg" : "mail.svg";
        passwordChangingImage.Source = isLight ? "passkey_light.svg" : "passkey.svg";

        var isLoggedIn = UserSession.Instance.IsLoggedIn;

        logStatusImage.Source = (isLight)
            ? (isLoggedIn ? "logout_light.svg" : "login_light.svg")
            : (isLoggedIn ? "logout.svg" : "login.svg");

        // These strings must match the ones the sign-in/out handler compares.
        logStatusLabel.Text = isLoggedIn
            ? (isEn ? "Sign out" : "Déconnexion")
            : (isEn ? "Sign in" : "Connexion");

        if (!(isLoggedIn))
        {
            accountLabel.Text = (isEn)
                ? "You are not connected"
                : "Vous n'êtes pas connecté";
        }

        // The final account text is the email when logged in, and the device name otherwise.
        accountLabel.Text = (isLoggedIn) ? UserSession.Instance.Email : DeviceInfo.Name;

        // Apply theme and notify others
        Application.Current.UserAppTheme = nextTheme;
        // The theme is applied before the message is sent, so listeners see the new theme already
        // in effect.
        WeakReferenceMessenger.Default.Send(new ThemeChangedMessage(nextTheme));
    }

    private async void TapGestureRecognizer_Tapped_4(object sender, TappedEventArgs e)
    {
        if (_status != ConnectivityStatus.Connected)
        {
            await ShowNoInternetMessageAsync();

            return;
        }

        if (_IsTransactionResolving)
        {
            await IsDataSyncingMessageAsync();

            return;
        }

        string supportEmail = "support@qrxpress.example";

        // EscapeDataString percent-encodes spaces and accented characters so the mailto URI stays
        // valid; for example, "Support Request" becomes "Support%20Request".
        string subject = (App.AppLanguage == "en")
            ? Uri.EscapeDataString("Support Request")
            : Uri.EscapeDataString("Demande de Support");

        string body = (App.AppLanguage == "en")
            ? Uri.EscapeDataString("Dear team, I need help with...")
            : Uri.EscapeDataString("Chère équipe, j'ai besoin d'aide pour...");

        string mailtoUri = $"mailto:{supportEmail}?subject={subject}&body={body}";

        // The mail launch is not awaited; the popup closes whether or not a mail client opens.
        _ = Launcher.OpenAsync(mailtoUri);
        await CloseAsync();
    }

    private async void TapGestureRecognizer_Tapped_5(object sender, TappedEventArgs e)
    {
        if (_status != ConnectivityStatus.Connected)
        {
            await ShowNoInternetMessageAsync();

            return;
        }

        if (_IsTransactionResolving)
        {
            await IsDataSyncingMessageAsync();

            return;
        }

        await CloseAsync();

        // A logged-in user reaches the security page; otherwise the sign-up page.
        if (UserSession.Instance.IsLoggedIn)
            await Application.Current.MainPage.Navigation.PushAsync(new SecurityPage(_dbService));
        else
            await Application.Current.MainPage.Navigation.PushAsync(new SignUpPage());
    }

    private async void TapGestureRecognizer_Tapped_6(object sender, TappedEventArgs e)
    {
        if (_status != ConnectivityStatus.Connected)
        {
            await ShowNoInternetMessageAsync();

            return;
        }

        if (_IsTransactionResolving)
        {
            await IsDataSyncingMessageAsync();

            return;
        }

        await CloseAsync();

        // Sign-in or sign-out is chosen from the label text, which SetLanguageUI and the theme
        // handler set to one of four strings.
        if (logStatusLabel.Text == "Sign in" || logStatusLabel.Text == "Connexion")
        {
            await Application.Current.MainPage.Navigation.PushAsync(new ConnectionPage(_dbService));
        }
        else
        {
            // After logging out, the alert is awaited so the user dismisses it before the process
            // ends.
            UserSession.Instance.LogOut();

            Preferences.Get("is_subscribed", false);

            if (App.AppLanguage == "en")
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Just a Quick Restart 😇",
                    "To finish setting things up, please restart the app. It’ll only take a second!",
                    "Got it");
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Un petit redémarrage 😇",
                    "Pour bien terminer la configuration, redémarre juste l’appli. Promis, c’est rapide !",
                    "C’est noté");
            }

            // Ends the app's own process on Android; the user has to relaunch the app.
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }
    }

    private async void TapGestureRecognizer_Tapped_7(object sender, TappedEventArgs e)
    {
        if (_status != ConnectivityStatus.Connected)
        {
            await ShowNoInternetMessageAsync();

            return;
        }

        if (_IsTransactionResolving)
        {
            await IsDataSyncingMessageAsync();

            return;
        }

        // Retrieve account join date.
        var created_at = await RetrieveJoinDateAsync();

        // RetrieveJoinDateAsync swapped the label for the processing indicator; both are restored
        // before either outcome.
        phoneLabel.IsVisible = true;
        processingLayout.IsVisible = false;

        // Epoch zero is the value RetrieveJoinDateAsync returns for a missing id, for no matching
        // row, or for repeated errors. Protobuf Timestamp compares by value, so this equality
        // check works.
        if (created_at == DateTimeOffset.FromUnixTimeSeconds(0).ToTimestamp())
        {
            await ShowFailureMessageAsync();

            return;
        }

        string id = await _dbService.GetOfflineUserIdAsync();

        await CloseAsync();

        // The lost-phone popup receives the join date and the offline id.
        LostMyPhonePopup lostMyPhonePopup = new(created_at, id)
        {
            CanBeDismissedByTappingOutsideOfPopup = true
        };

        await Application.Current.MainPage.ShowPopupAsync(lostMyPhonePopup);
    }

    /// <summary>
    /// Returns the users_offline creation time for the stored offline id, or the epoch-zero
    /// timestamp on failure. It makes the processing indicator visible and leaves it that way; the
    /// caller resets it.
    /// </summary>
    public async Task<Timestamp> RetrieveJoinDateAsync()
    {
        phoneLabel.IsVisible = false;
        processingLayout.IsVisible = true;

        // The worst case is about three 7-second connect timeouts plus two 3-second pauses,
        // roughly 27 seconds before giving up.
        int maxAttempts = 3;
        int connectionTimeoutSeconds = 7;

        int attempt = 0;
        bool success = false;

        string id = await _dbService.GetOfflineUserIdAsync();

        // Without an offline id no query is tried, and the failure value is returned at once.
        if (string.IsNullOrWhiteSpace(id))
        {
            return DateTimeOffset.FromUnixTimeSeconds(0).ToTimestamp();
        }

        // A query that finds no row raises no exception, so success stays false and the loop
        // retries at once without a delay. After three empty reads it falls out to the final
        // return.
        while (attempt < maxAttempts && !success)
        {
            attempt++;

            try
            {
                // The timeout is appended on each attempt, so every connection open is bounded to
                // seven seconds.
                string connectionStringWithTimeout = $"{_connectionString};Connection Timeout={connectionTimeoutSeconds}";

                string query = "SELECT created_at FROM users_offline WHERE id = @id";

                using (var connection = new MySqlConnection(
                    connectionStringWithTimeout)
                    )
                {
                    await connection.OpenAsync();
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // The id is bound as a parameter, not concatenated into the SQL text.
                        command.Parameters.AddWithValue("@id", id);

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                var date = reader.GetDateTime(0);

                                success = true;

                                // ToTimestamp throws for a DateTime whose Kind isn't Utc, so the
                                // stored value is labelled UTC as it is, with no time-zone
                                // conversion.
                                var timestamp = DateTime.SpecifyKind(date, DateTimeKind.Utc).ToTimestamp();

                                Log.Info($"{id}, {timestamp}");

                                return timestamp;
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt} failed. Error: {ex.Message}");

                // On the last failed attempt the failure value is returned at once instead of
                // pausing again.
                if (attempt == maxAttempts)
                {
                    Log.Info("Server failed after max attempts.");
                    return DateTimeOffset.FromUnixTimeSeconds(0).ToTimestamp();
                }

                // Waits three seconds between failed attempts, and only after an exception.
                await Task.Delay(3000);
            }
        }

        // Reached only when every attempt read no row.
        return DateTimeOffset.FromUnixTimeSeconds(0).ToTimestamp();
    }
}
