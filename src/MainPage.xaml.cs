using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;
using MySql.Data.MySqlClient;
using Plugin.InAppBilling;
using ZXing.Net.Maui;
using Internal.Assets.Loader;
using SkiaSharp;
using ZXing.QrCode.Internal;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;
using QrXpress;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ZXing;
using System.ComponentModel.Design;
using System.Dynamic;
using System.Reflection;
using SkiaSharp.Extended.UI.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using ZXing.Common;
using ZXing.Net.Maui.Controls;
using MetadataExtractor;
using MetadataExtractor.Formats.Xmp;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading;
using Android.OS;
using MySqlX.XDevAPI;
using MySqlX.XDevAPI.Relational;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using static QrXpress.MainPage;
using ZXing.QrCode;
using static Plugin.InAppBilling.InAppBillingImplementation;
using QrXpress.Platforms.Android;
using System.Threading.Tasks;
using Google.Protobuf.Collections;
using MetadataExtractor.Formats.Png;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using System.Threading.Channels;
using System.Net.Sockets;
using MetadataExtractor.Formats.Exif;
using Microsoft.Maui.Platform;
using static Microsoft.Maui.ApplicationModel.Permissions;
using CommunityToolkit.Mvvm.Messaging.Messages;
using BarcodeFormat = ZXing.Net.Maui.BarcodeFormat;
using Microsoft.Maui.Devices;
using System.Runtime.ExceptionServices;
using Colors = Microsoft.Maui.Graphics.Colors;
#if WINDOWS
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Windows.Graphics.Imaging;
#endif

namespace QrXpress;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The page the shell shows; popups and other pages reach its counters through it.
    /// </summary>
    public static MainPage Instance { get; private set; }

    private readonly LocalDbService _dbService;
    private readonly string _connectionString;
    private string id, email, linkedEmail, message, logoPath, lastCachedQrCode, lastSavedQrCode, current_content;
    private string foregroundColorName = "Black", backgroundColorName = "White", marginColorName = "White", marginColorName_2 = "Black";
    private OfflineUser user;
    private int usedGenTokens, saveTokens, maxGenTokens;
    private bool isSubscribed, _isConnected, _IsTransactionResolving, _isDailyChecked, _isSaved;
    private readonly Dictionary<string, SKColor> colorMap;
    private double current_marginFactor;
    private float current_cornerFactor;
    private ErrorCorrectionLevel current_correctionLevel;
    private AppTheme? currentTheme = Application.Current?.UserAppTheme;
    private CancellationTokenSource _toastCancellationTokenSource, _animationCancellationTokenSource, _updatingCancellationTokenSource;

    public MainPage()
    {
        InitializeComponent();
        Instance = this;

        _dbService = IPlatformApplication.Current.Services.GetService<LocalDbService>();
        _connectionString = Git.GetCoString();
        colorMap = GetAllMauiColors();

        WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, (r, message) =>
        {
            currentTheme = message.Value;
            InitializeThemeSwitch();
        });

        SetLanguageUI();
    }

    /// <summary>
    /// Reads this device's offline user into the counters that Generate and Save check.
    /// </summary>
    private async Task InitializeOfflineElementsAsync()
    {
        id = await _dbService.GetOfflineUserIdAsync();
        user = await _dbService.GetInfoAsync(id);

        email = UserSession.Instance.Email;
        linkedEmail = user?.linked_email;
        usedGenTokens = user?.used_gen_tokens ?? 0;
        saveTokens = user?.save_tokens ?? 0;
        isSubscribed = user?.paid > 0;
        maxGenTokens = await DailyTokenManager.Instance.CalculateOfflineGenTokens(isSubscribed, saveTokens);
    }

    /// <summary>
    /// Refreshes the token counters from the server; StopUpdating cancels it.
    /// </summary>
    private async Task StartUpdatingAsync()
    {
        StopUpdating();
        _updatingCancellationTokenSource = new CancellationTokenSource();
        await UpdateTokenLabels(_updatingCancellationTokenSource.Token);
    }

    private void StopUpdating()
    {
        _updatingCancellationTokenSource?.Cancel();
        _updatingCancellationTokenSource = null;
    }

    private void UpdateConnectivityUI(ConnectivityStatus status)
    {
        _isConnected = status == ConnectivityStatus.Connected;
        connectionLayout.IsVisible = true;
        connectionLabel.Text = status switch
        {
            ConnectivityStatus.Connected => App.AppLanguage == "en" ? "Connected" : "Connecté",
            ConnectivityStatus.Connecting => App.AppLanguage == "en" ? "Connecting..." : "Connexion...",
            ConnectivityStatus.Disconnected => App.AppLanguage == "en" ? "Disconnected" : "Déconnecté",
            _ => App.AppLanguage == "en" ? "Waiting for network..." : "En attente du réseau..."
        };
    }

    /// <summary>
    /// No id could be had from the server; nothing was stored, so the next start tries again.
    /// </summary>
    public async Task NextOfflineUserIdGenerationFailedAsync()
    {
        message = App.AppLanguage == "en"
            ? "This device could not be registered. Please check your internet connection and restart the app."
            : "Cet appareil n'a pas pu être enregistré. Veuillez vérifier votre connexion internet et redémarrer l'application.";
        await DisplayAlert(App.AppLanguage == "en" ? "Error 🚫" : "Erreur 🚫", message, "OK");
    }

    /// <summary>
    /// This is async void, so an exception outside the try blocks cannot be awaited by the caller.
    /// The order is offline user, offline elements, online session, then pending transactions.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        NavigationPage.SetHasNavigationBar(this, false);

        // STEP 1: Initialize Offline User
        await UserSession.Instance.InitializeOfflineUserAsync();

        // STEP 2: Initialize Offline Elements
        await InitializeOfflineElementsAsync();

        // STEP 3: Initialize Online Session
        UserSession.Instance.LoadSession();

        // STEP 4: Try Resolving Transactions IF any
        TryResolveTransactionsAsync();

        // UI Update
        if (UserSession.Instance.IsLoggedIn)
        {
            // Any language other than "fr" gets the English text.
            usernameLabel.Text = App.AppLanguage == "fr" ? $"Bienvenue, { UserSession.Instance.Username } !" : $"Welcome, { UserSession.Instance.Username } !";
        }
        else
        {
            usernameLabel.Text = App.AppLanguage == "fr" ? "Vous n'êtes pas connecté." : "You are not connected.";
        }

        // fade out and in para mas maganda tingnan
        await usernameLabel.FadeTo(0, 0);
        // The opacity is set to 0 at once so the 1000 ms fade starts from invisible.
        await usernameLabel.FadeTo(1, 1000);

        // Each appearance gets a fresh token source, and OnDisappearing cancels it. The animation
        // is started without await, so OnAppearing goes on while the label loops. A loop started
        // after the page had already disappeared is stopped here, so that two never run at once.
        _animationCancellationTokenSource?.Cancel();
        _animationCancellationTokenSource = new CancellationTokenSource();
        AnimateUsernameLabel(_animationCancellationTokenSource.Token);

        // CONNECTIVITY SETUP
        // START LINE 
        WeakReferenceMessenger.Default.Unregister<ConnectivityMessage>(this);
        // OnDisappearing unregisters only the connectivity message, so this one can still be
        // registered when the page shows again.
        WeakReferenceMessenger.Default.Unregister<IsTransactionResolvingMessage>(this);

        // Use Register 
        WeakReferenceMessenger.Default.Register<IsTransactionResolvingMessage>(this, (r, m) =>
        {
            // Messages can be sent from any thread, so the handler moves to the main thread before
            // touching page state or controls.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A resolve already running sends this message too, so it only starts one when none
                // runs; otherwise each resolve would start the next without end.
                if (m.Value && !_IsTransactionResolving) // is resolving
                {
                    _IsTransactionResolving = true;

                    TryResolveTransactionsAsync();
                }
            });
        });

        WeakReferenceMessenger.Default.Register<ConnectivityMessage>(this, (r, m) =>
        {
            // All UI changes for a connectivity change happen on the main thread. The awaits
            // inside keep running there.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                UpdateConnectivityUI(m.Value);

                // The label visibility works as the current state. A Disconnected or Connecting
                // message acts only while genTokenLabel and saveTokenLabel are hidden. Connected
                // acts only while both are shown.
                if (m.Value == ConnectivityStatus.Disconnected &&
                   genTokenLabel.IsVisible == false && saveTokenLabel.IsVisible == false)
                {
                    // Periodic updates stop first, then the page swaps to the underscore-suffixed
                    // fallback labels.
                    StopUpdating();

                    processingAnimationGrid.IsVisible = false;
                    processingAnimationGrid_.IsVisible = false;

                    genTokenLabel.IsVisible = false;
                    saveTokenLabel.IsVisible = false;

                    genTokenLabel_.IsVisible = true;
                    saveTokenLabel_.IsVisible = true;
                }
                else if (m.Value == ConnectivityStatus.Connecting &&
                        genTokenLabel.IsVisible == false && saveTokenLabel.IsVisible == false)
                {
                    // While connecting, both label sets are hidden and only the processing
                    // animation shows.
                    processingAnimationGrid.IsVisible = true;
                    processingAnimationGrid_.IsVisible = true;

                    genTokenLabel.IsVisible = false;
                    saveTokenLabel.IsVisible = false;

                    genTokenLabel_.IsVisible = false;
                    saveTokenLabel_.IsVisible = false;

                    // Updating starts here because the Connecting branch is the only one that
                    // restarts it.
                    await StartUpdatingAsync();
                }
                else if (m.Value == ConnectivityStatus.Connected &&
                        genTokenLabel.IsVisible == true && saveTokenLabel.IsVisible == true)
                {
                    // first stop then re start update. : )
                    StopUpdating();

                    // The Connected branch stops updating and leaves it stopped. It then re-checks
                    // the daily reset below.
                    processingAnimationGrid.IsVisible = false;
                    processingAnimationGrid_.IsVisible = false;

                    genTokenLabel.IsVisible = true;
                    saveTokenLabel.IsVisible = true;

                    genTokenLabel_.IsVisible = false;
                    saveTokenLabel_.IsVisible = false;

                    // A null last-reset date means no reset has been stored. The server date is
                    // fetched and the used generation count goes back to 0.
                    if (await _dbService.GetLastResetDateAsync() == null)
                    {
                        try
                        {
                            await DailyTokenManager.Instance.GetServerDate();

                            // When user is null, the stored counters are left alone, but the
                            // labels below are still refreshed from the current fields.
                            if (user != null)
                            {
                                user.used_gen_tokens = 0;
                                await _dbService.Update(user);
                                usedGenTokens = user.used_gen_tokens;
                            }

                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                SetLoadingState(true, false);
                            });

                            UpdateUILabels(usedGenTokens, saveTokens, maxGenTokens, isSubscribed);
                        }
                        catch (Exception ex)
                        {
                            // A failed server-date fetch is only logged. The reset date stays
                            // null, so the next Connected message tries again.
                            Log.Info($"Failed to fetch server date: {ex.Message}");
                        }
                    }
                    else
                    {
                        // avoid repeating something worse :| (counters)
                        if (_isDailyChecked) return;

                        // The daily check runs only if the online session loads. Otherwise the
                        // flag stays false and a later reconnect retries.
                        if (await DailyTokenManager.Instance.LoadSession())
                        {
                            await DailyTokenManager.Instance.CheckAndResetDailyTokens();
                            _isDailyChecked = true;
                        }
                    }
                }
            });
        });
        // END LINE

        UpdateConnectivityUI(ConnectivityService.Instance.GetCurrentStatus());

        try
        {
            // When the online session loads, the daily reset check runs before updating starts.
            // When it does not load, the session loads without a server date. Both paths start
            // updating.
            if (await DailyTokenManager.Instance.LoadSession())
            {
                Log.Info($"Online LoadSession() initialized.");
                await DailyTokenManager.Instance.CheckAndResetDailyTokens();
                await StartUpdatingAsync();
            }
            else
            {
                Log.Info($"Failed to load online LoadSession().");
                DailyTokenManager.Instance.LoadSession_withoutDate();
                await StartUpdatingAsync();
            }
        }
        catch (Exception ex)
        {
            // Session errors are only logged, so the page stays usable offline.
            Log.Info($"Failed to any session: {ex.Message}");
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // The field is set to null after Cancel so a stale token source is not cancelled again and
        // the next appearance makes its own.
        _animationCancellationTokenSource?.Cancel();
        _animationCancellationTokenSource = null;

        usernameLabel?.CancelAnimations();

        WeakReferenceMessenger.Default.Unregister<ConnectivityMessage>(this);
    }

    async Task AnimateUsernameLabel(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await usernameLabel.ScaleTo(1.2, 800, Easing.SpringOut);
                // Cancellation is checked between animation steps so the loop stops within one
                // step after OnDisappearing.
                token.ThrowIfCancellationRequested();

                await usernameLabel.ScaleTo(1, 800, Easing.SpringIn);
                token.ThrowIfCancellationRequested();

                await usernameLabel.FadeTo(0.7, 500);
                token.ThrowIfCancellationRequested();

                await usernameLabel.FadeTo(1, 500);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    bool isBackPressedOnce; // Exit flag
    /// <summary>
    /// A second back press within 2000 ms of the first kills the process. Returning true stops the
    /// default back navigation either way.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // Any language other than "en" gets the French toast.
        var text = App.AppLanguage == "en" ? "Press back again to exit." : "Appuyez à nouveau pour quitter.";

        if (isBackPressedOnce)
        {
            // KillProcess ends the app at once, so no later lifecycle methods run.
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
            return true;
        }

        isBackPressedOnce = true;

        Toast.Make(text, ToastDuration.Short, 14).Show();

        // The continuation clears the flag on a thread-pool thread after 2000 ms, which reopens
        // the exit window.
        Task.Delay(2000).ContinueWith(_ =>
        {
            isBackPressedOnce = false;
        });

        return true;
    }

    /// <summary>
    /// This sets all static texts for the current language. It also rewrites the chosen data type,
    /// correction level and colours so the selections stay in step with the language switch. A
    /// value not found in the tables is left as it is.
    /// </summary>
    void SetLanguageUI()
    {
        if (App.AppLanguage == "en")
        {
            if (UserSession.Instance.IsLoggedIn)
            {
                usernameLabel.Text = "Welcome, " + UserSession.Instance.Username + " !";
            }
            else
            {
                usernameLabel.Text = "You are not connected.";
            }

            langLabel.Text = "English";
            langImageButton.Source = "usa_96.png";

            dataTypeLabel.Text = "Data Type ";

            accountLabel.Text = "Account";
            errorCorrectionLabel.Text = "Error Correction Level ";
            foregroundLabel.Text = "Foreground Color ";
            backgroundLabel.Text = "Backgroung Color ";
            speedLabel.Text = "Real-time Generation ";
            normalLabel.Text = "Normal";
            gradientLabel.Text = "Gradient";
            marginLabel.Text = "Margin ";
            cornerLabel.Text = "Corner ";
            marginColorLabel.Text = "Margin Color ";

            contactNameEntry.Placeholder = "Contact Name";
            contactNumberEntry.Placeholder = "Phone Number";
            contactEmailEntry.Placeholder = "Email Address";
            customDataEntry.Placeholder = "Custom Data";

            if (dataTypeEntry.Text == "Email")
                email_smsEditor.Placeholder = "Body";
            else
                email_smsEditor.Placeholder = "Message";

            email_recipientEditor.Placeholder = "Recipient(s)";
            email_subjectEditor.Placeholder = "Subject";
            smsNumberEntry.Placeholder = "Phone Number";

            // The visibility of httpBorder decides whether the shared text entry is in URL mode or
            // plain text mode.
            if (httpBorder.IsVisible == true)
                simpleTextEntry.Placeholder = "URL";
            else
                simpleTextEntry.Placeholder = "Text";

            wifi_ssidEntry.Placeholder = "Wifi SSID";
            wifi_passwordEntry.Placeholder = "Wifi Password";

            dataTypeEntry.Placeholder = "Choose Data Type";

            errorCorrectionEntry.Placeholder = "Choose Correction Level";

            foregroundEntry.Placeholder = "Select Foreground Color";
            foregroundEntry.Placeholder = "Select Foreground Color";
            backgroundEntry.Placeholder = "Select Background Color";
            marginColorEntry.Placeholder = "Select Background Color";
            marginColorEntry_2.Placeholder = "Select Background Color";

            nothingEntry_1.Placeholder = "Select Background Color";
            nothingEntry_2.Placeholder = "Select Background Color";
            nothingEntry_3.Placeholder = "Select Background Color";
            nothingEntry_4.Placeholder = "Select Background Color";

            exportButton.Text = "Share";
            saveButton.Text = "Save";
            genButton.Text = "Generate QR Code";
            logoButton.Text = "Pick a logo image";

            #region So Convenient (Data Model Translation System) 
            // These checks are independent, not else-if. They still give at most one change,
            // because no translated result matches a later source string.
            if (dataTypeEntry.Text == "Téléphone")
            {
                dataTypeEntry.Text = "Contact Number";
            }
            if (dataTypeEntry.Text == "Donnée Inédite")
            {
                dataTypeEntry.Text = "Custom Data";
            }
            if (dataTypeEntry.Text == "Texte Simple")
            {
                dataTypeEntry.Text = "Simple Text";
            }
            if (dataTypeEntry.Text == "URL Site Internet")
            {
                dataTypeEntry.Text = "Website URL";
            }
            if (dataTypeEntry.Text == "Connexion Wifi")
            {
                dataTypeEntry.Text = "Wifi Credentials";
            }
            #endregion
            #region Error Correction 
            // Only the level word changes with the language. "E (Elevé)" maps to "H (High)" and
            // back.
            if (errorCorrectionEntry.Text == "F (Faible)")
            {
                errorCorrectionEntry.Text = "L (Low)";
            }
            if (errorCorrectionEntry.Text == "M (Moyen)")
            {
                errorCorrectionEntry.Text = "M (Medium)";
            }
            if (errorCorrectionEntry.Text == "Q (Qualité)")
            {
                errorCorrectionEntry.Text = "Q (Quality)";
            }
            if (errorCorrectionEntry.Text == "E (Elevé)")
            {
                errorCorrectionEntry.Text = "H (High)";
            }
            #endregion
            #region Color data thingies
            // Keys in ColorTranslations are the English names and values the French ones. This
            // branch searches values to find the English key.
            var backgroundPair = App.ColorTranslations.FirstOrDefault(x =>
                // Value technically refers to the French Name given. Which
                // when this is true, App.AppLanguage outputs English
                string.Equals(x.Value.Trim(), backgroundEntry.Text.Trim(),
                    StringComparison.CurrentCultureIgnoreCase));

            // FirstOrDefault on a dictionary gives a default pair with a null Key when nothing
            // matches, so unmatched text is left unchanged.
            if (!string.IsNullOrEmpty(backgroundPair.Key))
            {
                backgroundEntry.Text = backgroundPair.Key;
            }

            var foregroundPair = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Value.Trim(), foregroundEntry.Text.Trim(),
                    StringComparison.CurrentCultureIgnoreCase));

            if (!string.IsNullOrEmpty(foregroundPair.Key))
            {
                foregroundEntry.Text = foregroundPair.Key;
            }

            var marginColorPair = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Value.Trim(), marginColorEntry.Text.Trim(),
                    StringComparison.CurrentCultureIgnoreCase));

            if (!string.IsNullOrEmpty(marginColorPair.Key))
            {
                marginColorEntry.Text = marginColorPair.Key;
            }

            var marginColorPairB = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Value.Trim(), marginColorEntry_2.Text.Trim(),
                    StringComparison.CurrentCultureIgnoreCase));

            if (!string.IsNullOrEmpty(marginColorPairB.Key))
            {
                marginColorEntry_2.Text = marginColorPairB.Key;
            }

            #endregion

        }
        else
        {
            if (UserSession.Instance.IsLoggedIn)
            {
                usernameLabel.Text = "Bienvenue, " + UserSession.Instance.Username + " !";
            }
            else
            {
                usernameLabel.Text = "Vous n'êtes pas connecté.";
            }

            langLabel.Text = "Français";
            langImageButton.Source = "france_96.png";

            dataTypeLabel.Text = "Type de Donnée ";

            accountLabel.Text = "Compte";
            errorCorrectionLabel.Text = "Niveau de Correction d'Erreur ";
            foregroundLabel.Text = "Coleur de Premier Plan ";
            backgroundLabel.Text = "Couleur de Fond ";
            speedLabel.Text = "Génération en Temps Réel ";
            normalLabel.Text = "Normal";
            gradientLabel.Text = "Graduation";
            marginLabel.Text = "Marge ";
            cornerLabel.Text = "Arrondi d'Angle ";
            marginColorLabel.Text = "Coleur de Marge ";

            contactNameEntry.Placeholder = "Nom du contact";
            contactNumberEntry.Placeholder = "Numéro de téléphone";
            contactEmailEntry.Placeholder = "Addresse mail";
            customDataEntry.Placeholder = "Donnée Inédite";

            if (dataTypeEntry.Text == "Email")
                email_smsEditor.Placeholder = "Email";
            else
                email_smsEditor.Placeholder = "Message";

            email_recipientEditor.Placeholder = "Destinataire(s)";
            email_subjectEditor.Placeholder = "Sujet";
            smsNumberEntry.Placeholder = "Numéro de contact";

            if (httpBorder.IsVisible == true)
                simpleTextEntry.Placeholder = "URL";
            else
                simpleTextEntry.Placeholder = "Texte";

            wifi_ssidEntry.Placeholder = "Nom du Wifi";
            wifi_passwordEntry.Placeholder = "Mot de passe";

            dataTypeEntry.Placeholder = "Choisissez un type";

            errorCorrectionEntry.Placeholder = "Choose Correction Level";

            foregroundEntry.Placeholder = "Select Foreground Color";
            backgroundEntry.Placeholder = "Select Background Color";
            marginColorEntry.Placeholder = "Select Background Color";
            marginColorEntry_2.Placeholder = "Select Background Color";

            nothingEntry_1.Placeholder = "Select Background Color";
            nothingEntry_2.Placeholder = "Select Background Color";
            nothingEntry_3.Placeholder = "Select Background Color";
            nothingEntry_4.Placeholder = "Select Background Color";

            exportButton.Text = "Partager";
            saveButton.Text = "Enregister";
            genButton.Text = "Génerer le code";
            logoButton.Text = "Choisissez une image";

            #region So Convenient (Data Model Translation System) 
            if (dataTypeEntry.Text == "Contact Number")
            {
                dataTypeEntry.Text = "Téléphone";
            }
            if (dataTypeEntry.Text == "Custom Data")
            {
                dataTypeEntry.Text = "Donnée Inédite";
            }
            if (dataTypeEntry.Text == "Simple Text")
            {
                dataTypeEntry.Text = "Texte Simple";
            }
            if (dataTypeEntry.Text == "Website URL")
            {
                dataTypeEntry.Text = "URL Site Internet";
            }
            if (dataTypeEntry.Text == "Wifi Credentials")
            {
                dataTypeEntry.Text = "Connexion Wifi";
            }
            #endregion
            #region Error Correction 
            if (errorCorrectionEntry.Text == "L (Low)")
            {
                errorCorrectionEntry.Text = "F (Faible)";
            }
            if (errorCorrectionEntry.Text == "M (Medium)")
            {
                errorCorrectionEntry.Text = "M (Moyen)";
            }
            if (errorCorrectionEntry.Text == "Q (Quality)")
            {
                errorCorrectionEntry.Text = "Q (Qualité)";
            }
            if (errorCorrectionEntry.Text == "H (High)")
            {
                errorCorrectionEntry.Text = "E (Elevé)";
            }
            #endregion
            #region Color data thingies
            // In French mode the search runs the other way: it matches the English key and writes
            // the French value.
            var backgroundPair = App.ColorTranslations.FirstOrDefault(x =>
                    string.Equals(x.Key.Trim(), backgroundEntry.Text.Trim(),
                        StringComparison.CurrentCultureIgnoreCase));

            // A default pair has a null Value, so a colour not in the table keeps its text.
            if (!string.IsNullOrEmpty(backgroundPair.Value))
            {
                backgroundEntry.Text = backgroundPair.Value;
            }

            var foregroundPair = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Key.Trim(), foregroundEntry.Text.Trim(),
                    StringComparison.CurrentCultureIgnoreCase));

            if (!string.IsNullOrEmpty(foregroundPair.Value))
            {
                foregroundEntry.Text = foregroundPair.Value;
            }

            var marginColorPair = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Key.Trim(), marginColorEntry.Text.Trim(),
                    StringComparison.CurrentCultureIgnoreCase));

            if (!string.IsNullOrEmpty(marginColorPair.Value))
            {
                marginColorEntry.Text = marginColorPair.Value;
            }

            var marginColorPairB = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Key.Trim(), marginColorEntry_2.Text.Trim(),
                    StringComparison.CurrentCultureIgnoreCase));

            if (!string.IsNullOrEmpty(marginColorPairB.Value))
            {
                marginColorEntry_2.Text = marginColorPairB.Value;
            }

            #endregion

        }
    }

    private async Task IsGenerateAsync(
    string content,
    SKColor foregroundColor,
    SKColor backgroundColor,
    SKColor marginColor,
    bool isGradient,
    SKColor gradientStartColor,
    SKColor gradientEndColor,
    GradientType gradientType,
    double marginFactor,
    ErrorCorrectionLevel errorCorrectionLevel,
    float cornerFactor,
    string logoPath = null) // Paramètre facultatif par défaut
    {
        if (genTokenLabel.IsVisible && saveTokenLabel.IsVisible)
        {
            var canGenerate = OnQRCodeGenerated().Result;

            if (canGenerate == true)
            {
                if (_isConnected)
                {
                    if (!_IsTransactionResolving)
                    {

                        genButton.IsEnabled = false;
                        exportButton.IsEnabled = false;
                        saveButton.IsEnabled = false;
                        QrCodeImage.IsVisible = false;

                        bool updateSuccess = await UpdateUsedGenTokensIfNeededAsync();

                        if (updateSuccess)
                        {

                            #region OfflineFeature
                            // Call OnQRCodeGeneratedGo to reload all components
                            await OnQRCodeGeneratedGo();

                            #endregion  //      → Region OfflineFeature for QrCodeGeneration on Android device only

                            lastCachedQrCode = await SaveQrCodeToCacheAsync(content, foregroundColor, backgroundColor, marginColor, isGradient, gradientStartColor, gradientEndColor, gradientType, marginFactor, errorCorrectionLevel, cornerFactor, logoPath);
                            QrCodeImage.Source = ImageSource.FromFile(lastCachedQrCode);

                            QrCodeImage.IsVisible = true;
                            await bodyScrollView.ScrollToAsync(x: 0, (bodyScrollView.ScrollY + 100), animated: true);
                            genButton.IsEnabled = true;
                            exportButton.IsEnabled = true;
                            saveButton.IsEnabled = true;
                        }
                        else
                        {
                            loadingAnimationGrid.IsVisible = false;
                            genButton.IsEnabled = true;
                            await GenerationFailedMessageAsync();
                        }

                    }
                    else
                    {
                        await IsDataSyncingMessageAsync();
                    }
                }
                else
                {
                    await ShowNoConnectionMessageAsync();
                }
            }
            else
            {
                await ShowDailyLimitReachedMessageAsync();

                lastCachedQrCode = null;
                QrCodeImage.Source = ImageSource.FromFile(lastCachedQrCode);
                exportButton.IsVisible = false;
                saveButton.IsVisible = false;
                genButton.Text = "Generate QR Code"; // reset in case
            }

        }
        else
        {
            await IsDataSyncingMessageAsync();
        }

    }

    private async void ExportQrCode_Clicked(object sender, EventArgs e)
    {
        if (!_isSaved)
        {
            message = App.AppLanguage == "en" ?
                    "Please save the QR code before sharing." :
                    "Veuillez enregistrer le code QR avant de le partager.";
            await ShowToastMessageAsync(message);
            return;
        }

        if (string.IsNullOrWhiteSpace(lastCachedQrCode) || !File.Exists(lastCachedQrCode))
        {
            await DisplayAlert("Error 🚫", "No QR code to export !", "OK");
            return;
        }

        var share = new ShareFileRequest
        {
            Title = "Share QR Code",
            File = new ShareFile(lastCachedQrCode) //filePath
        };

        await Share.RequestAsync(share);
    }

    void SaveOperationFinish()
    {
        loadingAnimationGrid.IsVisible = false;
        QrCodeImage.IsVisible = true;
        genButton.IsEnabled = true;
        exportButton.IsEnabled = true;
        saveButton.IsEnabled = true;
    }

    private async void SaveQrCode_Clicked(object sender, EventArgs e)
    {
        genButton.IsEnabled = false;
        exportButton.IsEnabled = false;
        saveButton.IsEnabled = false;
        QrCodeImage.IsVisible = false;
        loadingAnimationGrid.IsVisible = true;

        bool hasNoSaveToken = saveTokenLabel.Text.Trim() == "0";

        if (string.IsNullOrWhiteSpace(UserSession.Instance.Email))
        {
            message = App.AppLanguage == "en" ?
                        "Sorry, you must be signed in to perform this action." :
                        "Désolé, vous devez être connecté pour effectuer cette action.";

            saveButton.IsEnabled = false;
            exportButton.IsEnabled = false;

            await ShowToastMessageAsync(message);
            MainThread.BeginInvokeOnMainThread(SaveOperationFinish);
            return;
        }
        else if (hasNoSaveToken)
        {
            message = App.AppLanguage == "en" ?
                    "You have no save token." :
                    "Vous n'avez pas de jeton de sauvegarde.";

            saveButton.IsEnabled = false;
            exportButton.IsEnabled = false;

            await ShowToastMessageAsync(message);
            MainThread.BeginInvokeOnMainThread(SaveOperationFinish);
            return;
        }
        else if (string.IsNullOrWhiteSpace(lastCachedQrCode) || !File.Exists(lastCachedQrCode))
        {
            await DisplayAlert("Error 🚫", "No QR code to save!", "OK");
            MainThread.BeginInvokeOnMainThread(SaveOperationFinish);
            return;
        }
        else
        {
            lastSavedQrCode = null; // vider le cache

            //remove 1 to tokenSaveTokenLabel
            // Call the method to update saveToken if needed
            if (!isSubscribed)
            {
                bool updateSuccess = await UpdateSaveTokensIfNeededAsync();
                if (!updateSuccess)
                {
                    await ShowFailureMessageAsync();
                    MainThread.BeginInvokeOnMainThread(SaveOperationFinish);
                    return;
                }
                // ✅ Save to Sqlite local DB
                if (user != null)
                {
                    user.save_tokens -= 1;
                    await _dbService.Update(user); // returns Task
                }

                await InitializeOfflineElementsAsync();
            }

            string newFilePath = await QrXpress.Platforms.Android.Services.FileSaver.SaveImageToGalleryAsync(lastCachedQrCode, "QrXpress");

            MainThread.BeginInvokeOnMainThread(SaveOperationFinish);

            if (App.AppLanguage == "en")
            {
                // Success message
                await DisplayAlert("Success 😎", "QR Code saved in your phone gallery, you can access it also in the History tab!", "OK");
            }
            else
            {
                // Success message
                await DisplayAlert("Succès 😎", "QR Code enregistré dans la galerie de votre téléphone, vous pouvez y accéder aussi dans l'onglet Récent!", "OK");
            }


            lastSavedQrCode = newFilePath;
            _isSaved = true;
            // Update displayed token count
            if (!isSubscribed)
            {
                await UpdateUILabels(usedGenTokens, saveTokens, maxGenTokens, isSubscribed);
            }
        }
    }

    private void ImageButton_Clicked(object sender, EventArgs e)
    {
        List<string> popupDataList = new List<string>();

        if(App.AppLanguage == "en")
        {
            popupDataList = new List<string>()
        {
            "Contact Number",
            "Custom Data",
            "Email",
            "SMS",
            "Simple Text",
            "Website URL",
            "Wifi Credentials"
        };
        }
        else
        {
            popupDataList = new List<string>()
        {
            "Téléphone",
            "Donnée Inédite",
            "Email",
            "SMS",
            "Texte Simple",
            "URL Site Internet",
            "Connexion Wifi"
        };
        }
        

        var popup = new DataPopup(popupDataList, selectedItem =>
        {
            // Handle selected item here
            dataTypeEntry.Text = selectedItem;

            if (dataTypeEntry.Text == "Contact Number" || dataTypeEntry.Text == "Téléphone")
            {
                contactNameFrame.IsVisible = true;
                contactNameEntry.IsEnabled = true;
                contactNumberFrame.IsVisible = true;
                contactNumberEntry.IsEnabled = true;
                contactEmailFrame.IsVisible = true;
                contactEmailEntry.IsEnabled = true;

                customDataFrame.IsVisible = false;
                email_smsFrame.IsVisible = false;
                email_recipientFrame.IsVisible = false;
                email_subjectFrame.IsVisible = false;
                smsNumberFrame.IsVisible = false;
                text_urlGrid.IsVisible = false;
                httpBorder.IsVisible = false;
                simpleTextFrame.IsVisible = false;
                wifi_ssidFrame.IsVisible = false;
                wifi_passwordFrame.IsVisible = false;
                wifiSecurityGrid.IsVisible = false;
            }

            if (dataTypeEntry.Text == "Custom Data" || dataTypeEntry.Text == "Donnée Inédite")
            {
                contactNameFrame.IsVisible = false;
                contactNumberFrame.IsVisible = false;
                contactEmailFrame.IsVisible = false;
                customDataFrame.IsVisible = true;
                customDataEntry.IsEnabled = true;

                email_smsFrame.IsVisible = false;
                email_recipientFrame.IsVisible = false;
                email_subjectFrame.IsVisible = false;
                smsNumberFrame.IsVisible = false;
                text_urlGrid.IsVisible = false;
                httpBorder.IsVisible = false;
                simpleTextFrame.IsVisible = false;
                wifi_ssidFrame.IsVisible = false;
                wifi_passwordFrame.IsVisible = false;
                wifiSecurityGrid.IsVisible = false;
            }

            if (dataTypeEntry.Text == "Email")
            {
                contactNameFrame.IsVisible = false;
                contactNumberFrame.IsVisible = false;
                contactEmailFrame.IsVisible = false;
                customDataFrame.IsVisible = false;
                email_smsFrame.IsVisible = true;
                email_smsEditor.IsEnabled = true;
                email_recipientFrame.IsVisible = true;
                email_recipientEditor.IsEnabled = true;
                email_subjectFrame.IsVisible = true;
                email_subjectEditor.IsEnabled = true;

                smsNumberFrame.IsVisible = false;
                text_urlGrid.IsVisible = false;
                httpBorder.IsVisible = false;
                simpleTextFrame.IsVisible = false;
                wifi_ssidFrame.IsVisible = false;
                wifi_passwordFrame.IsVisible = false;
                wifiSecurityGrid.IsVisible = false;
            }

            if (dataTypeEntry.Text == "SMS")
            {
                contactNameFrame.IsVisible = false;
                contactNumberFrame.IsVisible = false;
                contactEmailFrame.IsVisible = false;
                customDataFrame.IsVisible = false;
                email_smsFrame.IsVisible = true;
                email_smsEditor.IsEnabled = true;
                email_recipientFrame.IsVisible = false;
                email_recipientEditor.IsEnabled = false;
                email_subjectFrame.IsVisible = false;
                email_subjectEditor.IsEnabled = false;
                smsNumberFrame.IsVisible = true;
                smsNumberEntry.IsEnabled = true;

                text_urlGrid.IsVisible = false;
                httpBorder.IsVisible = false;
                simpleTextFrame.IsVisible = false;
                wifi_ssidFrame.IsVisible = false;
                wifi_passwordFrame.IsVisible = false;
                wifiSecurityGrid.IsVisible = false;
            }

            if (dataTypeEntry.Text == "Simple Text" || dataTypeEntry.Text == "Texte Simple")
            {
                contactNameFrame.IsVisible = false;
                contactNumberFrame.IsVisible = false;
                contactEmailFrame.IsVisible = false;
                customDataFrame.IsVisible = false;

                 email_smsFrame.IsVisible = false;
                email_recipientFrame.IsVisible = false;
                email_subjectFrame.IsVisible = false;
                smsNumberFrame.IsVisible = false;
                text_urlGrid.IsVisible = true;
                httpBorder.IsVisible = false;
                simpleTextFrame.IsVisible = true;
                if(App.AppLanguage == "en")
                {
                    if (httpBorder.IsVisible)
                    {
                        simpleTextEntry.Placeholder = "URL";
                    }
                    else
                    {
                        simpleTextEntry.Placeholder = "Text";
                    }
                }
                else
                {
                    if (httpBorder.IsVisible)
                    {
                        simpleTextEntry.Placeholder = "URL";
                    }
                    else
                    {
                        simpleTextEntry.Placeholder = "Texte";
                    }
                }
                simpleTextEntry.IsEnabled = true;
                wifi_ssidFrame.IsVisible = false;
                wifi_passwordFrame.IsVisible = false;
                wifiSecurityGrid.IsVisible = false;
            }

            if (dataTypeEntry.Text == "Website URL" || dataTypeEntry.Text == "URL Site Internet")
            {
                contactNameFrame.IsVisible = false;
                contactNumberFrame.IsVisible = false;
                contactEmailFrame.IsVisible = false;
                customDataFrame.IsVisible = false;

                email_smsFrame.IsVisible = false;
                email_recipientFrame.IsVisible = false;
                email_subjectFrame.IsVisible = false;
                smsNumberFrame.IsVisible = false;
                text_urlGrid.IsVisible = true;
                httpBorder.IsVisible = true;
                httpButton.IsEnabled = true;
                if (App.AppLanguage == "en")
                {
                    if (httpBorder.IsVisible)
                    {
                        simpleTextEntry.Placeholder = "URL";
                    }
                    else
                    {
                        simpleTextEntry.Placeholder = "Text";
                    }
                }
                else
                {
                    if (httpBorder.IsVisible)
                    {
                        simpleTextEntry.Placeholder = "URL";
                    }
                    else
                    {
                        simpleTextEntry.Placeholder = "Texte";
                    }
                }
                simpleTextFrame.IsVisible = true;
                simpleTextEntry.IsEnabled = true;
                wifi_ssidFrame.IsVisible = false;
                wifi_passwordFrame.IsVisible = false;
                wifiSecurityGrid.IsVisible = false;
            }

            if (dataTypeEntry.Text == "Wifi Credentials" || dataTypeEntry.Text == "Connexion Wifi")
            {
                contactNameFrame.IsVisible = false;
                contactNumberFrame.IsVisible = false;
                contactEmailFrame.IsVisible = false;
                customDataFrame.IsVisible = false;

                email_smsFrame.IsVisible = false;
                email_recipientFrame.IsVisible = false;
                email_subjectFrame.IsVisible = false;
                smsNumberFrame.IsVisible = false;
                text_urlGrid.IsVisible = false;
                httpBorder.IsVisible = false;
                simpleTextFrame.IsVisible = false;
                wifi_ssidFrame.IsVisible = true;
                wifi_ssidEntry.IsEnabled = true;
                wifi_passwordFrame.IsVisible = true;
                wifi_passwordEntry.IsEnabled = true;
                wifiSecurityGrid.IsVisible = true;
                wifiSecurityButton.IsEnabled = true;
            }


        }, false, "");
        popup.CanBeDismissedByTappingOutsideOfPopup = false;
        this.ShowPopup(popup);
    }

    private void ImageButton_Clicked_1(object sender, EventArgs e)
    {
        List<string> popupDataList = new List<string>();

        if (App.AppLanguage == "en")
        {
            popupDataList = new List<string>()
        {
            "L (Low)",
            "M (Medium)",
            "Q (Quality)",
            "H (High)"

        };
        }
        else
        {
            popupDataList = new List<string>()
        {
            "F (Faible)",
            "M (Moyen)",
            "Q (Qualité)",
            "E (Elevé)"
        };
        }


        var popup = new DataPopup(popupDataList, selectedItem =>
        {
            // Handle selected item here
            errorCorrectionEntry.Text = selectedItem;
        }, false, "");
        popup.CanBeDismissedByTappingOutsideOfPopup = false;
        this.ShowPopup(popup);
    }


    #region Growth

    /// <summary>
    /// Opens the colour picker for the code (foreground) colour, then re-renders the QR code
    /// with the chosen colour and the page's current gradient, margin, corner and
    /// error-correction settings. It returns without rendering whenever a required setting
    /// cannot be read.
    /// </summary>
    private async void ImageButton_Clicked_2(object sender, EventArgs e)
    {
        // Reads the names of the public static fields on Colors, for example "White". The same
        // names are used as keys into colorMap below. A name that is not in colorMap falls
        // back to black for the code or white for the background.
        List<string> colorNames = typeof(Colors).GetFields(BindingFlags.Static | BindingFlags.Public).Select(f => f.Name).ToList();

        Dictionary<string, string> translationMap = new Dictionary<string, string>();


        foreach (var name in colorNames)
        {
            if (App.AppLanguage == "fr")
            {
                // A colour with no French entry keeps its English name, so the list always
                // holds one item per field.
                translationMap[name] = App.ColorTranslations.ContainsKey(name) ? App.ColorTranslations[name] : name;
            }
            else
            {
                translationMap[name] = name;
            }
        }

        // The list is sorted by the French name in French and by the English key otherwise.
        // Only the values are shown. In English each value equals its key, so the user always
        // sees the names of the Colors fields.
        var popup = new DataPopup(App.AppLanguage == "fr"
         ? translationMap.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase).ToList().Select(pair => pair.Value).ToList()
         : translationMap.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase).ToList().Select(pair => pair.Value).ToList(),


         async (selectedItem) =>
         {
             // "White" is only an initial value. Every path that goes on to render overwrites
             // it, and an unmatched French name returns before it is used.
             var selectedKey = "White";
             if (App.AppLanguage == "fr")
             {
                 // FirstOrDefault on a dictionary yields a default pair with a null Key when
                 // no translation matches. The IsNullOrEmpty check below relies on this. Both
                 // sides are trimmed and compared case-insensitively, so "Rouge " matches
                 // "rouge".
                 var selectedKeyValuePair = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), selectedItem.Trim(), StringComparison.CurrentCultureIgnoreCase));
                 if (!string.IsNullOrEmpty(selectedKeyValuePair.Key))
                 {
                     selectedKey = selectedKeyValuePair.Key;
                 }
                 else
                 {
                     // Handle case when no match is found
                     return;
                 }
             }
             else
             {
                 // The English colour key is stored trimmed. The entry below still shows the
                 // text exactly as picked.
                 selectedKey = selectedItem.Trim();
             }
             // Update UI and variables
             ((Entry)FindByName("foregroundEntry")).Text = selectedItem;
             // The field must be set before the colour lookups below, because they read
             // foregroundColorName rather than the local value.
             foregroundColorName = selectedKey;

             // Calculate colors
             SKColor code, back, gradientEndColor, marginColor, gradientStartColor;
             bool gradient;
             GradientType type;

             gradient = gradientCheckBox.IsChecked;

             // With a gradient, the two margin colours become the gradient's start and end and
             // the margin colour is transparent. Without one, the margin colour fills the
             // margin and both gradient colours are transparent.
             if (gradient)
             {
                 // Code colors for the gradient
                 code = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                 back = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                 marginColor = SKColors.Transparent;
                 gradientStartColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                 gradientEndColor = colorMap.ContainsKey(marginColorName_2) ? colorMap[marginColorName_2] : SKColors.White;

                 // Determine gradient type
                 if (!string.IsNullOrEmpty(marginOptionLabel.Text))
                 {
                     // Labels are matched in both languages. Any other text, or an empty
                     // label, stops the method before anything is drawn.
                     switch (marginOptionLabel.Text)
                     {
                         case "Linear":
                         case "Linéaire":
                             type = GradientType.Linear;
                             break;
                         case "Radial":
                         case "Radiale":
                             type = GradientType.Radial;
                             break;
                         case "Fade":
                         case "Dégradé":
                             type = GradientType.Fade;
                             break;
                         default:
                             return; // Unexpected gradient type
                     }
                 }
                 else
                 {
                     return; // No gradient option selected
                 }
             }
             else
             {
                 // Solid colors when gradient is disabled
                 code = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                 back = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                 marginColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                 gradientEndColor = SKColors.Transparent;
                 gradientStartColor = SKColors.Transparent;
                 type = GradientType.None;
             }

             // Prepare data
             var dataEntryText = ((Editor)FindByName("dataTypeEntry")).Text;
             if (string.IsNullOrWhiteSpace(dataEntryText)) { return; }

             // The data type is matched against its English or French label. An unknown label,
             // or a missing required field, yields null. The Website case prepends the scheme
             // prefix shown on httpButton to the typed address.
             string data = dataEntryText switch
             {
                 "Contact Number" => string.IsNullOrWhiteSpace(((Entry)FindByName("contactNumberEntry")).Text) ? null :
                     $"BEGIN:VCARD\nVERSION:3.0\nN:{((Entry)FindByName("contactNameEntry")).Text}\nTEL:{((Entry)FindByName("contactNumberEntry")).Text}\nEMAIL:{((Entry)FindByName("contactEmailEntry")).Text}\nEND:VCARD",

                 "Custom Data" => string.IsNullOrWhiteSpace(((Editor)FindByName("customDataEntry")).Text) ? null :
                     ((Editor)FindByName("customDataEntry")).Text,

                 "Email" => string.IsNullOrWhiteSpace(((Editor)FindByName("email_smsEditor")).Text) ? null :
                     $"mailto:{((Editor)FindByName("email_recipientEditor")).Text}?subject={Uri.EscapeDataString(((Editor)FindByName("email_subjectEditor")).Text)}&body={Uri.EscapeDataString(((Editor)FindByName("email_smsEditor")).Text)}",

                 "SMS" => string.IsNullOrWhiteSpace(((Editor)FindByName("email_smsEditor")).Text) ? null :
                     "sms:" + (((Entry)FindByName("smsNumberEntry")).Text) + "?body=" + Uri.EscapeDataString(((Editor)FindByName("email_smsEditor")).Text),

                 "Simple Text" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                     ((Entry)FindByName("simpleTextEntry")).Text,

                 "Website URL" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                     (httpButton.Text) + ((Entry)FindByName("simpleTextEntry")).Text,

                 "Wifi Credentials" => string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_ssidEntry")).Text) || string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_passwordEntry")).Text) ? null :
                     $"WIFI:T:{((Entry)FindByName("wifiSecurityEntry")).Text};S:{((Entry)FindByName("wifi_ssidEntry")).Text};P:{((Entry)FindByName("wifi_passwordEntry")).Text};;",

                 // French translations
                 "Téléphone" => string.IsNullOrWhiteSpace(((Entry)FindByName("contactNumberEntry")).Text) ? null :
                     $"BEGIN:VCARD\nVERSION:3.0\nN:{((Entry)FindByName("contactNameEntry")).Text}\nTEL:{((Entry)FindByName("contactNumberEntry")).Text}\nEMAIL:{((Entry)FindByName("contactEmailEntry")).Text}\nEND:VCARD",

                 "Donnée Inédite" => string.IsNullOrWhiteSpace(((Editor)FindByName("customDataEntry")).Text) ? null :
                     ((Editor)FindByName("customDataEntry")).Text,

                 "Texte Simple" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                     ((Entry)FindByName("simpleTextEntry")).Text,

                 "URL Site Internet" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                     (httpButton.Text) + ((Entry)FindByName("simpleTextEntry")).Text,

                 "Connexion Wifi" => string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_ssidEntry")).Text) || string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_passwordEntry")).Text) ? null :
                     $"WIFI:T:{((Entry)FindByName("wifiSecurityEntry")).Text};S:{((Entry)FindByName("wifi_ssidEntry")).Text};P:{((Entry)FindByName("wifi_passwordEntry")).Text};;",

                 _ => null
             };

             // Calculate margin proportion
             double.TryParse(sliderValueLabel.Text, out double marginProportions);
             // Maps the slider value to a fraction. For example, 20 gives 0.1. Text that does
             // not parse leaves 0, which gives no margin.
             double marginProportion = marginProportions / 200;

             // Calculate corner radius
             // Text that does not parse leaves a radius of 0.
             float.TryParse(cornerValueLabel.Text, out float cornerRadius);

             // Process error correction level
             ZXing.QrCode.Internal.ErrorCorrectionLevel error;
             // Each level is accepted under its English or its French label. Any other text
             // returns without rendering.
             if (((Entry)FindByName("errorCorrectionEntry")).Text == "L (Low)" ||
                 ((Entry)FindByName("errorCorrectionEntry")).Text == "F (Faible)")
             {
                 error = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
             }
             else if (((Entry)FindByName("errorCorrectionEntry")).Text == "M (Medium)" ||
                      ((Entry)FindByName("errorCorrectionEntry")).Text == "M (Moyen)")
             {
                 error = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
             }
             else if (((Entry)FindByName("errorCorrectionEntry")).Text == "Q (Quality)" ||
                      ((Entry)FindByName("errorCorrectionEntry")).Text == "Q (Qualité)")
             {
                 error = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
             }
             else if (((Entry)FindByName("errorCorrectionEntry")).Text == "H (High)" ||
                      ((Entry)FindByName("errorCorrectionEntry")).Text == "E (Elevé)")
             {
                 error = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
             }
             else { return; }

             if (data == null && error == null) { return; }

             // Rendering happens only when content, error-correction level and margin factor
             // all equal the values held from the last render. A change to any of these skips
             // rendering here, so only a colour change passes through.
             if (current_content == data && current_correctionLevel == error && current_marginFactor == marginProportion)
             {
                 // Delete last cached QR code when necessary
                 if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && File.Exists(lastCachedQrCode))
                 {
                     // The old cached image is removed before rendering so the earlier colours
                     // cannot be picked up again. Clearing the path and the saved flag marks
                     // the new image as not yet saved.
                     File.Delete(lastCachedQrCode);
                     lastCachedQrCode = null;
                     _isSaved = false;
                 }

                 await IsGenerateAsync(data, code, back, marginColor, gradient, gradientStartColor, gradientEndColor, type, marginProportion, error, cornerRadius, logoPath);
             }
         }, true, "");

        // The picker can only be closed by choosing an item, so the callback is the only way
        // out of it.
        popup.CanBeDismissedByTappingOutsideOfPopup = false;
        this.ShowPopup(popup);
    }
    /// <summary>
    /// Same flow as the foreground picker, but the chosen colour becomes the background colour.
    /// </summary>
    private async void ImageButton_Clicked_3(object sender, EventArgs e)
    {
        // The Colors field names are the keys used for the colorMap lookups below. A missing
        // name falls back to black for the code or white for the background.
        List<string> colorNames = typeof(Colors).GetFields(BindingFlags.Static | BindingFlags.Public).Select(f => f.Name).ToList();

        Dictionary<string, string> translationMap = new Dictionary<string, string>();


        foreach (var name in colorNames)
        {
            if (App.AppLanguage == "fr")
            {
                // An untranslated colour keeps its English name.
                translationMap[name] = App.ColorTranslations.ContainsKey(name) ? App.ColorTranslations[name] : name;
            }
            else
            {
                translationMap[name] = name;
            }
        }

        // Sorted by the French name in French and by the English key otherwise. Only the
        // values are shown.
        var popup = new DataPopup(App.AppLanguage == "fr"
         ? translationMap.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase).ToList().Select(pair => pair.Value).ToList()
         : translationMap.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase).ToList().Select(pair => pair.Value).ToList(),

         async (selectedItem) =>
         {

             // Initial value only. It is always replaced or the method returns before use.
             var selectedKey = "White";
             if (App.AppLanguage == "fr")
             {
                 // A default pair with a null Key means no translation matched. Matching is
                 // trimmed and case-insensitive.
                 var selectedKeyValuePair = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), selectedItem.Trim(), StringComparison.CurrentCultureIgnoreCase));
                 if (!string.IsNullOrEmpty(selectedKeyValuePair.Key))
                 {
                     selectedKey = selectedKeyValuePair.Key;
                 }
                 else
                 {
                     // Handle case when no match is found
                     return;
                 }
             }
             else
             {
                 selectedKey = selectedItem.Trim();
             }
             // Update UI and variables
             ((Entry)FindByName("backgroundEntry")).Text = selectedItem;
             // Set before the lookups below, which read backgroundColorName rather than the
             // local value.
             backgroundColorName = selectedKey;

             // Calculate colors
             SKColor code, back, gradientEndColor, marginColor, gradientStartColor;
             bool gradient;
             GradientType type;

             gradient = gradientCheckBox.IsChecked;

             // Gradient mode sends the margin colours to the fade ends and leaves the data
             // fill transparent. Solid mode puts the margin colour in the data fill.
             if (gradient)
             {
                 // Code colors for the gradient
                 code = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                 back = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                 marginColor = SKColors.Transparent;
                 gradientStartColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                 gradientEndColor = colorMap.ContainsKey(marginColorName_2) ? colorMap[marginColorName_2] : SKColors.White;

                 // Determine gradient type
                 if (!string.IsNullOrEmpty(marginOptionLabel.Text))
                 {
                     // Accepts English or French labels only. Anything else, or an empty
                     // label, stops before rendering.
                     switch (marginOptionLabel.Text)
                     {
                         case "Linear":
                         case "Linéaire":
                             type = GradientType.Linear;
                             break;
                         case "Radial":
                         case "Radiale":
                             type = GradientType.Radial;
                             break;
                         case "Fade":
                         case "Dégradé":
                             type = GradientType.Fade;
                             break;
                         default:
                             return; // Unexpected gradient type
                     }
                 }
                 else
                 {
                     return; // No gradient option selected
                 }
             }
             else
             {
                 // Solid colors when gradient is disabled
                 code = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                 back = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                 marginColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                 gradientEndColor = SKColors.Transparent;
                 gradientStartColor = SKColors.Transparent;
                 type = GradientType.None;
             }

             // Prepare data
             var dataEntryText = ((Editor)FindByName("dataTypeEntry")).Text;
             if (string.IsNullOrWhiteSpace(dataEntryText)) { return; }

             // Both English and French type labels are matched here. Unknown labels and empty
             // required fields give null.
             string data = dataEntryText switch
             {
                 "Contact Number" => string.IsNullOrWhiteSpace(((Entry)FindByName("contactNumberEntry")).Text) ? null :
                     $"BEGIN:VCARD\nVERSION:3.0\nN:{((Entry)FindByName("contactNameEntry")).Text}\nTEL:{((Entry)FindByName("contactNumberEntry")).Text}\nEMAIL:{((Entry)FindByName("contactEmailEntry")).Text}\nEND:VCARD",

                 "Custom Data" => string.IsNullOrWhiteSpace(((Editor)FindByName("customDataEntry")).Text) ? null :
                     ((Editor)FindByName("customDataEntry")).Text,

                 "Email" => string.IsNullOrWhiteSpace(((Editor)FindByName("email_smsEditor")).Text) ? null :
                     $"mailto:{((Editor)FindByName("email_recipientEditor")).Text}?subject={Uri.EscapeDataString(((Editor)FindByName("email_subjectEditor")).Text)}&body={Uri.EscapeDataString(((Editor)FindByName("email_smsEditor")).Text)}",

                 "SMS" => string.IsNullOrWhiteSpace(((Editor)FindByName("email_smsEditor")).Text) ? null :
                     "sms:" + (((Entry)FindByName("smsNumberEntry")).Text) + "?body=" + Uri.EscapeDataString(((Editor)FindByName("email_smsEditor")).Text),

                 "Simple Text" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                     ((Entry)FindByName("simpleTextEntry")).Text,

                 "Website URL" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                     (httpButton.Text) + ((Entry)FindByName("simpleTextEntry")).Text,

                 "Wifi Credentials" => string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_ssidEntry")).Text) || string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_passwordEntry")).Text) ? null :
                     $"WIFI:T:{((Entry)FindByName("wifiSecurityEntry")).Text};S:{((Entry)FindByName("wifi_ssidEntry")).Text};P:{((Entry)FindByName("wifi_passwordEntry")).Text};;",

                 // French translations
                 "Téléphone" => string.IsNullOrWhiteSpace(((Entry)FindByName("contactNumberEntry")).Text) ? null :
                     $"BEGIN:VCARD\nVERSION:3.0\nN:{((Entry)FindByName("contactNameEntry")).Text}\nTEL:{((Entry)FindByName("contactNumberEntry")).Text}\nEMAIL:{((Entry)FindByName("contactEmailEntry")).Text}\nEND:VCARD",

                 "Donnée Inédite" => string.IsNullOrWhiteSpace(((Editor)FindByName("customDataEntry")).Text) ? null :
                     ((Editor)FindByName("customDataEntry")).Text,

                 "Texte Simple" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                     ((Entry)FindByName("simpleTextEntry")).Text,

                 "URL Site Internet" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                     (httpButton.Text) + ((Entry)FindByName("simpleTextEntry")).Text,

                 "Connexion Wifi" => string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_ssidEntry")).Text) || string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_passwordEntry")).Text) ? null :
                     $"WIFI:T:{((Entry)FindByName("wifiSecurityEntry")).Text};S:{((Entry)FindByName("wifi_ssidEntry")).Text};P:{((Entry)FindByName("wifi_passwordEntry")).Text};;",

                 _ => null
             };

             // Calculate margin proportion
             double.TryParse(sliderValueLabel.Text, out double marginProportions);
             // A slider value of 50 gives 0.25. Unparsable text gives 0.
             double marginProportion = marginProportions / 200;

             // Calculate corner radius
             float.TryParse(cornerValueLabel.Text, out float cornerRadius);

             // Process error correction level
             ZXing.QrCode.Internal.ErrorCorrectionLevel error;
             // English or French label per level. Unrecognised text ends the method.
             if (((Entry)FindByName("errorCorrectionEntry")).Text == "L (Low)" ||
                 ((Entry)FindByName("errorCorrectionEntry")).Text == "F (Faible)")
             {
                 error = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
             }
             else if (((Entry)FindByName("errorCorrectionEntry")).Text == "M (Medium)" ||
                      ((Entry)FindByName("errorCorrectionEntry")).Text == "M (Moyen)")
             {
                 error = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
             }
             else if (((Entry)FindByName("errorCorrectionEntry")).Text == "Q (Quality)" ||
                      ((Entry)FindByName("errorCorrectionEntry")).Text == "Q (Qualité)")
             {
                 error = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
             }
             else if (((Entry)FindByName("errorCorrectionEntry")).Text == "H (High)" ||
                      ((Entry)FindByName("errorCorrectionEntry")).Text == "E (Elevé)")
             {
                 error = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
             }
             else { return; }

             if (data == null && error == null) { return; }

             // Renders only when content, correction level and margin factor match the last
             // render's values.
             if (current_content == data && current_correctionLevel == error && current_marginFactor == marginProportion)
             {
                 // Delete last cached QR code when necessary
                 if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && File.Exists(lastCachedQrCode))
                 {
                     // Drops the previous cached image and marks the result unsaved before
                     // re-rendering.
                     File.Delete(lastCachedQrCode);
                     lastCachedQrCode = null;
                     _isSaved = false;
                 }

                 await IsGenerateAsync(data, code, back, marginColor, gradient, gradientStartColor, gradientEndColor, type, marginProportion, error, cornerRadius, logoPath);
             }
         }, true, "");

        // The picker closes only through a selection.
        popup.CanBeDismissedByTappingOutsideOfPopup = false;
        this.ShowPopup(popup);
    }


    #endregion

    /// <summary>
    /// Opens the margin color picker for the first margin color, then redraws the QR code with
    /// the chosen color. Both margin pickers share this flow; only the entry and field they
    /// write differ.
    /// </summary>
    private async void ImageButton_Clicked_4(object sender, EventArgs e)
    {
        // The choices are the names of the public static fields on Colors, so the list follows
        // whatever the MAUI Colors class exposes rather than the keys of colorMap.
        var optionsList = typeof(Colors).GetFields(BindingFlags.Public | BindingFlags.Static)
                     .Select(f => f.Name).ToList();
        var translatedItems = new Dictionary<string, string>();

        foreach (var item in optionsList)
        {
            if (App.AppLanguage == "fr")
            {
                // Names with no French translation keep their English field name, so the
                // French list can mix both languages.
                translatedItems[item] = App.ColorTranslations.ContainsKey(item) ? App.ColorTranslations[item] : item;
            }
            else
            {
                translatedItems[item] = item;
            }
        }

        // In French the list is sorted by the shown translation, otherwise by the English
        // name; either way only the shown text reaches the popup.
        var popup = new DataPopup(
            (App.AppLanguage == "fr"
                ? translatedItems.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase).ToList()
                : translatedItems.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase).ToList())
                .Select(pair => pair.Value).ToList(),
            async (selectedItem) =>
            {
                // Starts as "White", but every path either overwrites it or returns before it
                // is used.
                string selectedKey = "White";
                if (App.AppLanguage == "fr")
                {
                    // The French label is mapped back to its English key by a
                    // case-insensitive, trimmed match on the translation. With duplicate
                    // translations the first match wins, and a name shown untranslated has no
                    // match, so the handler returns without changing anything.
                    var reversedTranslations = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), selectedItem.Trim(), StringComparison.CurrentCultureIgnoreCase));
                    // FirstOrDefault on a dictionary yields a default pair with a null key
                    // when nothing matches, which is what this test detects.
                    if (!string.IsNullOrEmpty(reversedTranslations.Key))
                    {
                        selectedKey = reversedTranslations.Key;
                    }
                    else
                    {
                        return;
                    }
                }
                else selectedKey = selectedItem.Trim();
                // The entry keeps the shown (possibly French) text, while marginColorName
                // keeps the English key used to look up colorMap.
                marginColorEntry.Text = selectedItem;
                marginColorName = selectedKey;
                var isGradient = gradientCheckBox.IsChecked;
                SKColor foreground, background, finalMarginStartColor, finalMarginEndColor, gradientColorCircleMarginOutside;
                GradientType finalGradientMarginType;

                // In gradient mode the solid margin color is transparent and the two picked
                // colors become the gradient ends. In solid mode the first color is the margin
                // fill and the gradient colors are transparent.
                if (isGradient)
                {
                    foreground = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                    background = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                    finalMarginStartColor = SKColors.Transparent;
                    // Any name missing from colorMap falls back to white for margins, black
                    // for the foreground and white for the background.
                    gradientColorCircleMarginOutside = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                    finalMarginEndColor = colorMap.ContainsKey(marginColorName_2) ? colorMap[marginColorName_2] : SKColors.White;
                    // A gradient needs a recognized English or French type label; an empty or
                    // unknown label stops the redraw.
                    if (!String.IsNullOrEmpty(marginOptionLabel.Text))
                    {
                        if (marginOptionLabel.Text == "Linear" || marginOptionLabel.Text == "Linéaire")
                            finalGradientMarginType = GradientType.Linear;
                        else if (marginOptionLabel.Text == "Radial" || marginOptionLabel.Text == "Radiale")
                            finalGradientMarginType = GradientType.Radial;
                        else if (marginOptionLabel.Text == "Fade" || marginOptionLabel.Text == "Dégradé")
                            finalGradientMarginType = GradientType.Fade;
                        else return;
                    }
                    else return;
                }
                else
                {
                    foreground = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                    background = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                    finalMarginStartColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                    gradientColorCircleMarginOutside = SKColors.Transparent;
                    finalMarginEndColor = SKColors.Transparent;
                    finalGradientMarginType = GradientType.None;
                }

                // No data type chosen means nothing to encode, so the handler stops here.
                var dataTypesEntryText = dataTypeEntry.Text;
                if (string.IsNullOrWhiteSpace(dataTypesEntryText))
                {
                    return;
                }
                // English and French labels map to the same payloads. Email and SMS have no
                // French labels here, so in French they fall to the default and give null.
                // Each payload is null when its main field is blank; Wi-Fi needs both the SSID
                // and the password.
                var dataTypeEspanol = dataTypesEntryText switch
                {
                    "Contact Number" => (string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null : $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD"),
                    "Custom Data" => (string.IsNullOrWhiteSpace(customDataEntry.Text) ? null : customDataEntry.Text),
                    "Email" => (string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null : $"mailto:{email_recipientEditor.Text}?subject={Uri.EscapeDataString(email_subjectEditor.Text)}&body={Uri.EscapeDataString(email_smsEditor.Text)}"),
                    "SMS" => (string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null : "sms:" + smsNumberEntry.Text + "?body=" + Uri.EscapeDataString(email_smsEditor.Text)),
                    "Simple Text" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : simpleTextEntry.Text),
                    "Website URL" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : httpButton.Text + simpleTextEntry.Text),
                    "Wifi Credentials" => (string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) || string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null : $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;"),
                    "Téléphone" => (string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null : $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD"),
                    "Donnée Inédite" => (string.IsNullOrWhiteSpace(customDataEntry.Text) ? null : customDataEntry.Text),
                    "Texte Simple" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : simpleTextEntry.Text),
                    "URL Site Internet" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : httpButton.Text + simpleTextEntry.Text),
                    "Connexion Wifi" => (string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) || string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null : $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;"),
                    _ => null
                };
                // The payload may still be null here; that is handed on to the redraw.
                var content = dataTypeEspanol;

                // A label that fails to parse leaves the value at 0, so the margin factor
                // becomes 0. The slider value is halved and scaled to a fraction: 20 gives
                // 0.1.
                _ = double.TryParse(sliderValueLabel.Text, out double marginLevel);
                double finalMarginFactor = marginLevel / 200;
                // The corner radius is passed through as read, with no scaling; unparsable
                // text gives 0.
                _ = float.TryParse(cornerValueLabel.Text, out float circleCornerLevel);
                float finalCircleCornerRadiusFactor = circleCornerLevel;

                // Each level accepts its English or French label; L matches "F (Faible)" and H
                // matches "E (Elevé)". Any other text stops the redraw.
                ZXing.QrCode.Internal.ErrorCorrectionLevel level;
                if (errorCorrectionEntry.Text == "L (Low)" || errorCorrectionEntry.Text == "F (Faible)")
                    level = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                else if (errorCorrectionEntry.Text == "M (Medium)" || errorCorrectionEntry.Text == "M (Moyen)")
                    level = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
                else if (errorCorrectionEntry.Text == "Q (Quality)" || errorCorrectionEntry.Text == "Q (Qualité)")
                    level = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
                else if (errorCorrectionEntry.Text == "H (High)" || errorCorrectionEntry.Text == "E (Elevé)")
                    level = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
                else return;

                if (content == null && level == null) return;

                // The redraw runs only when the content, correction level and margin factor
                // match the ones last drawn, so a color change restyles the current code
                // rather than building a new one.
                if (current_content == content && current_correctionLevel == level && current_marginFactor == finalMarginFactor)
                {
                    // The old cached image is deleted and the saved flag cleared first, so the
                    // restyled code is not taken as already saved.
                    if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && System.IO.File.Exists(lastCachedQrCode))
                    {
                        System.IO.File.Delete(lastCachedQrCode);
                        lastCachedQrCode = null;
                        _isSaved = false;
                    }
                    await IsGenerateAsync(content, foreground, background, finalMarginStartColor,
                        isGradient, gradientColorCircleMarginOutside, finalMarginEndColor, finalGradientMarginType, finalMarginFactor, level, finalCircleCornerRadiusFactor, logoPath);
                }
            }, true, "");
        // The popup must be closed through its own choice, not by tapping outside it.
        popup.CanBeDismissedByTappingOutsideOfPopup = false;
        this.ShowPopup(popup);
    }

    /// <summary>
    /// Same flow as the first margin picker, but for the second margin color, which is used
    /// only as the gradient end color.
    /// </summary>
    private async void ImageButton_Clicked_5(object sender, EventArgs e)
    {
        // The choices come from the public static fields of Colors, not from colorMap, so a
        // name may have no entry there.
        var optionsList = typeof(Colors).GetFields(BindingFlags.Public | BindingFlags.Static)
                     .Select(f => f.Name).ToList();
        var translatedItems = new Dictionary<string, string>();

        foreach (var item in optionsList)
        {
            if (App.AppLanguage == "fr")
            {
                translatedItems[item] = App.ColorTranslations.ContainsKey(item) ? App.ColorTranslations[item] : item;
            }
            else
            {
                translatedItems[item] = item;
            }
        }

        var popup = new DataPopup(
            (App.AppLanguage == "fr"
                ? translatedItems.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase).ToList()
                : translatedItems.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase).ToList())
                .Select(pair => pair.Value).ToList(),
            async (selectedItem) =>
            {
                // Always overwritten or left by an early return before use.
                string selectedKey = "White";
                if (App.AppLanguage == "fr")
                {
                    // Maps the French label back to its English key. Untranslated names find
                    // no match, and the handler returns.
                    var reversedTranslations = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), selectedItem.Trim(), StringComparison.CurrentCultureIgnoreCase));
                    if (!string.IsNullOrEmpty(reversedTranslations.Key))
                    {
                        selectedKey = reversedTranslations.Key;
                    }
                    else
                    {
                        return;
                    }
                }
                else selectedKey = selectedItem.Trim();
                // Shown text and lookup key are stored apart, as in the first picker.
                marginColorEntry_2.Text = selectedItem;
                marginColorName_2 = selectedKey;
                var isGradient = gradientCheckBox.IsChecked;
                SKColor foreground, background, finalMarginStartColor, finalMarginEndColor, gradientColorCircleMarginOutside;
                GradientType finalGradientMarginType;

                // Both margin names are read here, so changing the second color redraws with
                // the current first color as well.
                if (isGradient)
                {
                    foreground = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                    background = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                    finalMarginStartColor = SKColors.Transparent;
                    gradientColorCircleMarginOutside = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                    finalMarginEndColor = colorMap.ContainsKey(marginColorName_2) ? colorMap[marginColorName_2] : SKColors.White;
                    if (!String.IsNullOrEmpty(marginOptionLabel.Text))
                    {
                        if (marginOptionLabel.Text == "Linear" || marginOptionLabel.Text == "Linéaire")
                            finalGradientMarginType = GradientType.Linear;
                        else if (marginOptionLabel.Text == "Radial" || marginOptionLabel.Text == "Radiale")
                            finalGradientMarginType = GradientType.Radial;
                        else if (marginOptionLabel.Text == "Fade" || marginOptionLabel.Text == "Dégradé")
                            finalGradientMarginType = GradientType.Fade;
                        else return;
                    }
                    else return;
                }
                else
                {
                    foreground = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                    background = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                    finalMarginStartColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                    gradientColorCircleMarginOutside = SKColors.Transparent;
                    finalMarginEndColor = SKColors.Transparent;
                    finalGradientMarginType = GradientType.None;
                }

                var dataTypesEntryText = dataTypeEntry.Text;
                if (string.IsNullOrWhiteSpace(dataTypesEntryText))
                {
                    return;
                }
                // Email and SMS have no French labels, so in French they yield null. Blank
                // main fields also give null.
                var dataTypeEspanol = dataTypesEntryText switch
                {
                    "Contact Number" => (string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null : $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD"),
                    "Custom Data" => (string.IsNullOrWhiteSpace(customDataEntry.Text) ? null : customDataEntry.Text),
                    "Email" => (string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null : $"mailto:{email_recipientEditor.Text}?subject={Uri.EscapeDataString(email_subjectEditor.Text)}&body={Uri.EscapeDataString(email_smsEditor.Text)}"),
                    "SMS" => (string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null : "sms:" + smsNumberEntry.Text + "?body=" + Uri.EscapeDataString(email_smsEditor.Text)),
                    "Simple Text" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : simpleTextEntry.Text),
                    "Website URL" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : httpButton.Text + simpleTextEntry.Text),
                    "Wifi Credentials" => (string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) || string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null : $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;"),
                    "Téléphone" => (string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null : $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD"),
                    "Donnée Inédite" => (string.IsNullOrWhiteSpace(customDataEntry.Text) ? null : customDataEntry.Text),
                    "Texte Simple" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : simpleTextEntry.Text),
                    "URL Site Internet" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : httpButton.Text + simpleTextEntry.Text),
                    "Connexion Wifi" => (string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) || string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null : $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;"),
                    _ => null
                };
                var content = dataTypeEspanol;

                // Failed parses give 0; the slider value divided by 200 gives the margin
                // fraction, 50 gives 0.25.
                _ = double.TryParse(sliderValueLabel.Text, out double marginLevel);
                double finalMarginFactor = marginLevel / 200;
                _ = float.TryParse(cornerValueLabel.Text, out float circleCornerLevel);
                float finalCircleCornerRadiusFactor = circleCornerLevel;

                ZXing.QrCode.Internal.ErrorCorrectionLevel level;
                // English and French labels share each level; unknown text stops the redraw.
                if (errorCorrectionEntry.Text == "L (Low)" || errorCorrectionEntry.Text == "F (Faible)")
                    level = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                else if (errorCorrectionEntry.Text == "M (Medium)" || errorCorrectionEntry.Text == "M (Moyen)")
                    level = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
                else if (errorCorrectionEntry.Text == "Q (Quality)" || errorCorrectionEntry.Text == "Q (Qualité)")
                    level = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
                else if (errorCorrectionEntry.Text == "H (High)" || errorCorrectionEntry.Text == "E (Elevé)")
                    level = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
                else return;

                if (content == null && level == null) return;

                // Redraws only when the content, level and margin match the last drawn code.
                if (current_content == content && current_correctionLevel == level && current_marginFactor == finalMarginFactor)
                {
                    // Removes the stale cached image so the new style is saved afresh.
                    if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && System.IO.File.Exists(lastCachedQrCode))
                    {
                        System.IO.File.Delete(lastCachedQrCode);
                        lastCachedQrCode = null;
                        _isSaved = false;
                    }
                    await IsGenerateAsync(content, foreground, background, finalMarginStartColor,
                        isGradient, gradientColorCircleMarginOutside, finalMarginEndColor, finalGradientMarginType, finalMarginFactor, level, finalCircleCornerRadiusFactor, logoPath);
                }
            }, true, "");
        popup.CanBeDismissedByTappingOutsideOfPopup = false;
        this.ShowPopup(popup);
    }

    // Widgets generation.

    private async void widgetsGeneration()
    {
        // Variables "dataType"
        
        // A variable is retrieving the selected item in dataTypeEntry.
        string? dataType = dataTypeEntry.Text;

        // If the selected item in dataTypeEntry is null, exit the function.
        if (string.IsNullOrWhiteSpace(dataType))
        {
            return;
        }
        
        // Variables "data"

        // A variable data is initialized to hold the content that will be generated.
        string? data = null;

        // A switch statement which handles data formatting based on the user's chosen data type.
        switch (dataType)
        {
            case "Contact Number":
                {
                    // Only the phone number is required; a name or e-mail left blank is
                    // written as an empty vCard field.
                    if (!string.IsNullOrWhiteSpace(contactNumberEntry.Text))
                        data =
                            $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD";
                    break;
                }
            case "Custom Data":
                {
                    if (!string.IsNullOrWhiteSpace(customDataEntry.Text))
                        data = customDataEntry.Text;
                    break;
                }
            case "Email":
                {
                    if (!string.IsNullOrWhiteSpace(email_smsEditor.Text))
                        data =
                            $"mailto:{email_recipientEditor.Text}?subject={Uri.EscapeDataString(email_subjectEditor.Text)}&body={Uri.EscapeDataString(email_smsEditor.Text)}";
                    break;
                }
            case "SMS":
                {
                    if (!string.IsNullOrWhiteSpace(email_smsEditor.Text))
                        data = "sms:" + smsNumberEntry.Text + "?body=" + Uri.EscapeDataString(email_smsEditor.Text);
                    break;
                }
            case "Simple Text":
                {
                    if (!string.IsNullOrWhiteSpace(simpleTextEntry.Text))
                        data = simpleTextEntry.Text;
                    break;
                }
            case "Website URL":
                {
                    if (!string.IsNullOrWhiteSpace(simpleTextEntry.Text))
                        data = httpButton.Text + simpleTextEntry.Text;
                    break;
                }
            case "Wifi Credentials":
                {
                    // Both the SSID and the password must be filled in; an empty password
                    // leaves data null and nothing is generated.
                    if (!string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) &&
                        !string.IsNullOrWhiteSpace(wifi_passwordEntry.Text))
                        data =
                            $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;";
                    break;
                }
            // The French data types build the same payloads as their English counterparts;
            // only the label that is matched changes.
            case "Téléphone":
                {
                    if (!string.IsNullOrWhiteSpace(contactNumberEntry.Text))
                        data =
                            $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD";
                    break;
                }
            case "Donnée Inédite":
                {
                    if (!string.IsNullOrWhiteSpace(customDataEntry.Text))
                        data = customDataEntry.Text;
                    break;
                }
            case "Texte Simple":
                {
                    if (!string.IsNullOrWhiteSpace(simpleTextEntry.Text))
                        data = simpleTextEntry.Text;
                    break;
                }
            case "URL Site Internet":
                {
                    if (!string.IsNullOrWhiteSpace(simpleTextEntry.Text))
                        data = httpButton.Text + simpleTextEntry.Text;
                    break;
                }
            case "Connexion Wifi":
                {
                    if (!string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) &&
                        !string.IsNullOrWhiteSpace(wifi_passwordEntry.Text))
                        data =
                            $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;";
                    break;
                }
        }
        
        // If data is null, exit the function.
        if (data == null)
        {
            // Also reached when the data type text matches no case, which leaves data null.
            return;
        }
        
        // Here, we assign the content of data to current_content. current_content is being used to detect
        // when use has made changes, so that we execute the re-generation of widgets.
        current_content = data;

        // Color names (English keys) that are looked up in colorMap.
        string foregroundName, backgroundName, marginLookupName, marginName, marginName_2;
        
        // Checks if user has switched his mobile phone language settings to French ("fr").
        if (App.AppLanguage == "fr")
        {
            // Variables if "AppLanguage" is French.

            // Variable colorForeground, colorBackground, and marginColor allow the retrieval of the key color
            // in the translation map, which correspond to the French translation associated with these colors.
            // For example, if the user has chosen "Blanc" as the value in backgroundEntry, the variable
            // "colorBackground" will retrieve the Key "White" from the associated French translation "Blanc".
            var colorForeground = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Value.Trim(), foregroundEntry.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
            // FirstOrDefault returns a default pair with a null Key when no translation
            // matches, and the Key checks below catch that case.
            var colorBackground = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Value.Trim(), backgroundEntry.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
            var marginColor = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Value.Trim(), marginColorEntry.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
            var marginColor_2 = App.ColorTranslations.FirstOrDefault(x =>
                string.Equals(x.Value.Trim(), marginColorEntry_2.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
            
            // Each key is checked before it is used; if a translation is not found, the function exits.
            if (!string.IsNullOrEmpty(colorForeground.Key))
            {
                // The Key of the KeyValuePair is the English color name (for example Key "Black" and value "Noir"),
                // which allows the application to detect the color chosen by the user, either in English or French.
                foregroundName = colorForeground.Key;
            }
            else
            {
                // When one colour name in the French list has no translation, nothing is
                // generated, including the colour and margin settings.
                return;
            }
            
            if (!string.IsNullOrEmpty(colorBackground.Key))
            {
                backgroundName = colorBackground.Key;
            }
            else
            {
                return;
            }
            
            if (!string.IsNullOrEmpty(marginColor.Key))
            {
                marginLookupName = marginColor.Key;
            }
            else
            {
                return;
            }
            
            // Repeats the marginColor check because marginLookupName and marginName both come
            // from the same margin entry.
            if (!string.IsNullOrEmpty(marginColor.Key))
            {
                marginName = marginColor.Key;
            }
            else
            {
                return;
            }
            
            if (!string.IsNullOrEmpty(marginColor_2.Key))
            {
                marginName_2 = marginColor_2.Key;
            }
            else
            {
                return;
            }
        }
        else
        {
            // Variables if "AppLanguage" is in English.

            // These variables store the names of the colors chosen by the user, which are already in English.
            foregroundName = foregroundEntry.Text?.Trim() ?? "Black";
            // The English names are passed as written; a name missing from colorMap later
            // falls back to a default colour.
            backgroundName = backgroundEntry.Text?.Trim() ?? "White";
            marginLookupName = marginColorEntry.Text?.Trim() ?? "White";
            // marginName and marginLookupName both come from marginColorEntry; marginName is used
            // for the key check and marginLookupName for the lookup.
            marginName = marginColorEntry.Text?.Trim() ?? "White";
            marginName_2 = marginColorEntry_2.Text?.Trim() ?? "White";
        }

        // Variable gradientCheckBox

        // Variable isChecked is retrieving the state of gradientCheckBox.
        var isChecked = gradientCheckBox.IsChecked;

        SKColor colorForegroundInHashTable;
        SKColor colorBackgroundInHashTable;
        SKColor colorMarginInHashTable;
        SKColor gradientColor1;
        SKColor gradientColor2;
        GradientType gradientType;
        
        // If gradientCheckBox is Checked, the color names are used to retrieve the color values
        // from the hash table, and the margin colors are passed as gradient colors.
        if (isChecked)
        {
            // If a name is not a key of the hash table, the default color is used instead.
            colorForegroundInHashTable = colorMap.ContainsKey(foregroundName) ? colorMap[foregroundName] : SKColors.Black;
            colorBackgroundInHashTable = colorMap.ContainsKey(backgroundName) ? colorMap[backgroundName] : SKColors.White;
            // With a gradient the margin paints its two gradient colours, so the solid margin
            // colour is left transparent.
            colorMarginInHashTable = SKColors.Transparent;
            // The first gradient colour is the first margin colour; when marginName is not a
            // colorMap key, white is used instead.
            gradientColor1 = colorMap.ContainsKey(marginName) ? colorMap[marginLookupName] : SKColors.White;
            // Uses the same name-presence rule as the margin lookup: when marginName_2 is not
            // a colorMap key, the second gradient colour falls back to white.
            gradientColor2 = colorMap.ContainsKey(marginName_2) ? colorMap[marginName_2] : SKColors.White;
            
            // The gradient style chosen in the settings menu must not be empty.
            if (!string.IsNullOrEmpty(marginOptionLabel.Text))
            {
                // Linear display case, where the next lines are allowing the generation of the QR Code with the
                // style "Linear" which was chosen by the user in the setting menu.
                if (marginOptionLabel.Text == "Linear" || marginOptionLabel.Text == "Linéaire")
                {
                    gradientType = GradientType.Linear;
                }
                
                // Radial display case, where the next two lines are allowing the generation of the QR Code with the
                // style "Radial" which was chosen by the user in the setting menu.
                else if (marginOptionLabel.Text == "Radial" || marginOptionLabel.Text == "Radiale")
                {
                    gradientType = GradientType.Radial;
                }
                
                // Fade display case, where the next two lines are allowing the generation of the QR Code with the
                // style "Fade" which was chosen by the user in the setting menu.
                else if (marginOptionLabel.Text == "Fade" || marginOptionLabel.Text == "Dégradé")
                {
                    gradientType = GradientType.Fade;
                }
                else
                {
                    // A gradient style that is not recognised stops generation instead of
                    // drawing without a gradient.
                    return;
                }
            }
            else
            {
                // When the gradient box is checked, an empty style label also stops
                // generation.
                return;
            }
        }
        else
        {
            // Without gradient, the margin gets a single solid color and the gradient colors are transparent.
            colorForegroundInHashTable = colorMap.ContainsKey(foregroundName) ? colorMap[foregroundName] : SKColors.Black;
            colorBackgroundInHashTable  = colorMap.ContainsKey(backgroundName)  ? colorMap[backgroundName]  : SKColors.White;
            colorMarginInHashTable = colorMap.ContainsKey(marginLookupName)   ? colorMap[marginLookupName]  : SKColors.White;
            gradientColor1 = SKColors.Transparent;
            gradientColor2 = SKColors.Transparent;
            
            // Without a gradient, the margin uses colorMarginInHashTable and the gradient
            // colours are not shown.
            gradientType = GradientType.None;
        }
        
        // Here, the code attempts to convert the margin label text into a double.
        double.TryParse(sliderValueLabel.Text, out var newMarginAmount);
        
        // The margin factor is the margin amount divided by 200, which is the maximum value that the slider can reach.
        var marginFactor = (newMarginAmount / 200);
        
        // Variables that handle the data received by the corner radius slider.
        
        // The corner radius returned by the slider.
        float.TryParse(cornerValueLabel.Text, out float cornerRadius);
        
        // Saving a variable for the error correction level that sends the correct enum into the
        // next method following the required format.
        ErrorCorrectionLevel errorCorrectionLevel;
        // The French and English labels map to the same level; any other text stops
        // generation, so every new picker label must be added here.
        if (errorCorrectionEntry.Text == "L (Low)" || errorCorrectionEntry.Text == "F (Faible)")
        {
            errorCorrectionLevel = ErrorCorrectionLevel.L;
        }
        else if (errorCorrectionEntry.Text == "M (Medium)" || errorCorrectionEntry.Text == "M (Moyen)")
        {
            errorCorrectionLevel = ErrorCorrectionLevel.M;
        }
        else if (errorCorrectionEntry.Text == "Q (Quality)" || errorCorrectionEntry.Text == "Q (Qualité)")
        {
            errorCorrectionLevel = ErrorCorrectionLevel.Q;
        }
        else if (errorCorrectionEntry.Text == "H (High)" || errorCorrectionEntry.Text == "E (Elevé)")
        {
            // The French label "E (Elevé)" maps to level H.
            errorCorrectionLevel = ErrorCorrectionLevel.H;
        }
        else
        {
            return;
        }
        
        // Stored before the generation check so the latest slider margin is kept even when
        // this pass does not call IsGenerateAsync.
        current_marginFactor = marginFactor;
        
        // The generation proceeds only if the content and the correction level are still the current ones.
        if (current_content == data && current_correctionLevel == errorCorrectionLevel)
        {
            // The previously cached QR Code is deleted before a new one is generated.
            if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && File.Exists(lastCachedQrCode))
            {
                // Deletes the file on disk first, then clears the path and the saved flag, so
                // a later pass never points at a deleted image.
                File.Delete(lastCachedQrCode);
                lastCachedQrCode = null;
                // The new image has not been saved yet, so the saved state goes back to false.
                _isSaved = false;
            }

            // Runs only when the content and correction level match current_content and
            // current_correctionLevel; otherwise the request ends here without drawing.
            await IsGenerateAsync(data, colorForegroundInHashTable, colorBackgroundInHashTable, colorMarginInHashTable,
                isChecked, gradientColor1, gradientColor2, gradientType, marginFactor, errorCorrectionLevel, cornerRadius, logoPath);
        }
    }
    
    // Account button functions.
    
    private void accountButton_clicked(object sender, EventArgs e)
    {
        // The variable popup receive functions of this method to create an 
        // action as when a user has clicked on this button. 
        var popup = new AccountPopup(_dbService);
            
        // The popup will be anchored on this frame, so that the box is located
        // inside it. Without anchored, the popup will be placed randomly between 3 corners.
        popup.Anchor = accountFrame;
            
        // Then, this.ShowPopup(popup); is called to show the popup.
        this.ShowPopup(popup);
    }

    private void accountFrame_tapped(object sender, TappedEventArgs e)
    {
        // Same thing here, but for the accountFrame, our frame that makes the accountButton perfectly circular.
        var popup = new AccountPopup(_dbService);
        popup.Anchor = accountFrame;
        // Unlike accountButton_clicked, this uses ShowPopupAsync without awaiting it; the
        // popup opens the same way.
        this.ShowPopupAsync(popup);
    }

    // Language selection function when this button clicked.
    
    private void languageSelectionClicked(object sender, EventArgs e)
    {
        // This list of string contains the files reference of the related pictures.
        var items = new List<string>() { "france_96.png", "usa_96.png" };

        // popup variable is about the list that contains other language, defined above.
        var popup = new LanguagePopup(items, selectedText =>
        {
            // The selected flag file name becomes the button icon and also sets the language
            // below.
            langImageButton.Source = ImageSource.FromFile(selectedText);
            
            // The variable "selectedText" is either from France or USA picture,
            // and is assigned to the language.
            // If "selectedText is equal to "france_96.png"... do this.

            if (selectedText == "france_96.png")
            {
                App.SetLanguage("fr");
            }
            else
            {
                App.SetLanguage("en");
            }
            
            // Called after SetLanguage so the texts are rebuilt in the newly chosen language.
            SetLanguageUI();
        })
        {
            // Finally, we set 'popup.CanBeDismissedByTappingOutsideOfPopup = false;' for language list popup,
            // which prevents it from being dismissed due to when tapping the screen.
            
            CanBeDismissedByTappingOutsideOfPopup = false
        };

        this.ShowPopup(popup);
    }
    
    // This function is returning bottom tips related to QR Code generation result expectations/warnings.
    
    private async void speedInfo_clicked(object sender, TappedEventArgs e)
    {
        string popupMessage;
        if (App.AppLanguage == "en")
        {
            popupMessage =
                "Real-time QR Code generation offers faster results but consumes generation tokens quickly. It is not recommended for low-end devices. For optimal performance, use devices with Snapdragon 845 or newer. It has also been tested with excellent speed on the Helio P99 Ultimate. This feature cannot be disabled at the moment — an option to do so will be available in a future update.";
        }
        else
        {
            popupMessage =
                "La génération de QR Code en temps réel offre une vitesse accrue mais consomme rapidement les jetons de génération. Elle n'est pas recommandée pour les appareils d’entrée de gamme. Pour de meilleures performances, utilisez des appareils équipés d’un Snapdragon 845 ou plus récent. Testée également avec une excellente rapidité sur le Helio P99 Ultimate. Cette fonctionnalité ne peut pas être désactivée pour le moment — une option sera disponible dans une prochaine mise à jour.";
        }
        
        // Create the popup and set its anchor to the info button.
        var popup = new TipsPopup(popupMessage);
        popup.Anchor = speedInfoButton;

        // Ensure the popup is properly shown on all platforms.
        
        // First, we have to set the focus.
        speedInfoButton.Focus();
        
        // Then, we allow "this" to show the popup.
        this.ShowPopup(popup);
    }
    
    // This function is used to display messages related to informations that
    // have be shown to inform the user about what type of data does the QR Code makes.
    
    private async void dataInfo_clicked(object sender, TappedEventArgs e)
    {
        string popupMessage;
        if (App.AppLanguage == "en")
        {
            popupMessage =
                "The data type determines the kind of information encoded in the QR code. It can be text, URL, contact details (vCard), email, phone number, SMS, Wi-Fi credentials, or custom data. Selecting the right data type ensures compatibility with QR code scanners and proper data retrieval.";
        }
        else
        {
            popupMessage =
                "Le type de donnée détermine les informations encodées dans le QR code. Il peut s’agir de texte, URL, contact (vCard), e-mail, numéro de téléphone, SMS, identifiants Wi-Fi ou données inédites. Choisir le bon type garantit une compatibilité optimale avec les scanners de QR codes.";
        }
        
        // Create the popup and set its anchor to the info button.
        var popup = new TipsPopup(popupMessage);
        popup.Anchor = dataInfoButton;

        // Ensure the popup is properly shown on all platforms.
        
        // First, we have to set the focus.
        dataInfoButton.Focus();
        
        // Then, we allow "this" to show the popup.
        this.ShowPopup(popup);
    }
    
    // This function is displaying messages about the error correction
    // levels of the QR Code.
    
    private async void errorInfo_clicked(object sender, TappedEventArgs e)
    {
        string popupMessage;
        if (App.AppLanguage == "en")
        {
            popupMessage =
                "QR codes use error correction to remain scannable even if they are partially damaged.<br><br><b>L (Low)</b>: Restores up to <b>7%</b> of lost data.<br><b>M (Medium)</b>: Restores up to <b>15%</b> of lost data.<br><b>Q (Quartile)</b>: Restores up to <b>25%</b> of lost data.<br><b>H (High)</b>: Restores up to <b>30%</b> of lost data.<br><br>A higher error correction level improves readability but increases the QR code’s complexity.";
        }
        else
        {
            popupMessage =
                "Les QR codes utilisent la correction d'erreur pour rester scannables même s'ils sont partiellement endommagés.<br><br><b>L (Faible)</b> : Restaure jusqu'à <b>7%</b> des données perdues.<br><b>M (Moyen)</b> : Restaure jusqu'à <b>15%</b> des données perdues.<br><b>Q (Quartile)</b> : Restaure jusqu'à <b>25%</b> des données perdues.<br><b>H (Élevé)</b> : Restaure jusqu'à <b>30%</b> des données perdues.<br><br>Un niveau de correction plus élevé améliore la lisibilité, mais augmente la complexité du QR code.";
        }
        
        // Create the popup and set its anchor to the info button.
        var popup = new TipsPopup(popupMessage);
        popup.Anchor = errorInfoButton;

        // Ensure the popup is properly shown on all platforms.
        
        // First, we have to set the focus.
        errorInfoButton.Focus();
        
        // Then, we allow "this" to show the popup.
        this.ShowPopup(popup);
    }
    
    // This function is displaying messages about the user selection of the foreground
    // color that can be customized for application's QR Code format.
    
    private void foregroundInfo_clicked(object sender, TappedEventArgs e)
    {
        string popupMessage;
        if (App.AppLanguage == "en")
        {
            popupMessage =
                "This is the color of the QR code’s modules (dots). The foreground should always have high contrast against the background to ensure proper scanning. Typically, black is used, but other dark colors can work as long as they contrast well.";
        }
        else
        {
            popupMessage =
                "Il s’agit de la couleur des modules (points) du QR code. La couleur de premier plan doit contraster fortement avec l’arrière-plan pour assurer une lecture correcte. Le noir est généralement utilisé, mais d’autres couleurs sombres peuvent convenir tant qu’elles offrent un bon contraste.";
        }
        
        // Create the popup and set its anchor to the info button.
        var popup = new TipsPopup(popupMessage);
        popup.Anchor = foregroundInfoButton;

        // Ensure the popup is properly shown on all platforms.
        
        // First, we have to set the focus.
        foregroundInfoButton.Focus();
        
        // Then, we allow "this" to show the popup.
        this.ShowPopup(popup);
    }

    // This function is displaying messages about the user selection of the background
    // color that can be customized.
    
    private void backgroundInfo_clicked(object sender, TappedEventArgs e)
    {
        string popupMessage;
        if (App.AppLanguage == "en")
        {
            popupMessage =
                "The background color is the space behind the QR code. It should be lighter than the foreground color for good readability. White is commonly used, but light colors can be chosen as long as they maintain contrast with the foreground.";
        }
        else
        {
            popupMessage =
                "La couleur de fond est celle située derrière le QR code. Elle doit être plus claire que la couleur de premier plan pour une lisibilité optimale. Le blanc est souvent privilégié, mais d’autres couleurs claires peuvent être utilisées tant qu’elles conservent un contraste suffisant.";
        }
        
        // Create the popup and set its anchor to the info button.
        var popup = new TipsPopup(popupMessage);
        popup.Anchor = backgroundInfoButton;

        // Ensure the popup is properly shown on all platforms.
        
        // First, we have to set the focus.
        backgroundInfoButton.Focus();
        
        // Then, we allow "this" to show the popup.
        this.ShowPopup(popup);
    }

    // This function is displaying messages about the logo upload.
    
    private void logoInfo_clicked(object sender, TappedEventArgs e)
    {
        string popupMessage;
        if (App.AppLanguage == "en")
        {
            popupMessage =
                "You can embed an image in the center of the QR Code, which is particularly useful for businesses wanting to integrate their logo. Ensure the logo does not cover too much of the code to maintain scannability.";
        }
        else
        {
            popupMessage =
                "Vous pouvez insérer une image au centre du QR Code, ce qui est particulièrement utile pour les entreprises souhaitant intégrer leur logo. Assurez-vous que le logo ne couvre pas une trop grande partie du code pour garantir une bonne lisibilité.";
        }
        
        // Create the popup and set its anchor to the info button.
        var popup = new TipsPopup(popupMessage);
        popup.Anchor = logoInfoButton;

        // Ensure the popup is properly shown on all platforms.
        
        // First, we have to set the focus.
        logoInfoButton.Focus();
        
        // Then, we allow "this" to show the popup.
        this.ShowPopup(popup);
    }

    // This function is displaying information about
    // the margin amount available from user's input.
    
    private void marginInfo_clicked(object sender, TappedEventArgs e)
    {
        string popupMessage;
        if (App.AppLanguage == "en")
        {
            popupMessage =
                "The margin represents the outer space around the QR Code. Adjust it to ensure proper visibility and scannability.";
        }
        else
        {
            popupMessage =
                "La marge représente l’espace extérieur autour du QR Code. Ajustez-la pour garantir une bonne visibilité et une lecture optimale.";
        }
        
        // Create the popup and set its anchor to the info button.
        var popup = new TipsPopup(popupMessage);
        popup.Anchor = marginInfoButton;

        // Ensure the popup is properly shown on all platforms.
        
        // First, we have to set the focus.
        marginInfoButton.Focus();
        
        // Then, we allow "this" to show the popup.
        this.ShowPopup(popup);
    }

    // This function is displaying message relate to
    // the scale of the corner radius.
    
    private void cornerInfo_clicked(object sender, TappedEventArgs e)
    {
        string popupMessage;
        if (App.AppLanguage == "en")
        {
            popupMessage = "The corner radius adjusts the roundness of the QR Code’s corners. A higher radius creates a softer design but may affect readability. For a better visual effect, consider adjusting the margin alongside the corner radius.";
        }
        else
        {
            popupMessage = "Le rayon des coins ajuste l’arrondi des coins du QR Code. Un rayon plus élevé donne un design plus doux, mais peut affecter la lisibilité. Pour un meilleur rendu visuel, envisagez d’ajuster la marge en même temps que le rayon des coins.";
        }
        
        // Create the popup and set its anchor to the info button.
        var popup = new TipsPopup(popupMessage);
        popup.Anchor = cornerInfoButton;

        // Ensure the popup is properly shown on all platforms.
        
        // First, we have to set the focus.
        cornerInfoButton.Focus();
        
        // Then, we allow "this" to show the popup.
        this.ShowPopup(popup);
    }

    // This function is called when http button is selected, to ask if
    // the user want its entry to be http or https.
    
    private void httpButton_clicked(object sender, EventArgs e)
    {
        // The two prefixes the user can choose from.
        var items = new List<string> { "http://", "https://" };
    
        // Create the popup; the selected prefix becomes the text of the http button.
        var popup = new DataPopup(items, selectedText =>
        {
            // The chosen prefix is stored in the button text, which widgetsGeneration reads
            // when it builds a Website URL.
            httpButton.Text = selectedText;
        }, false, "120");
        
        // Set its anchor to http button, so that the popup
        // is placed next to it.
        popup.Anchor = httpButton;
        
        // Then, app will not dismiss popup by tapping
        // outside of it.
        popup.CanBeDismissedByTappingOutsideOfPopup = false;
        
        // Then, we allow "this" which is the current page to show the popup.
        this.ShowPopup(popup);
    }
    
    // Premium access is the clickable element where the user can
    // see what are the Premium features.
    
    private async void premiumAcces_clicked(object sender, EventArgs e)
    {
        // First, we are creating the popup.
        var popup = new PremiumPopup(_dbService);
        
        // By default, "true" must be changed to "false" to avoid
        // user from exiting accidentally.
        popup.CanBeDismissedByTappingOutsideOfPopup = false;
        
        // Then, we allow "this" which is the current page to show the popup.
        this.ShowPopup(popup);
    }
    
    // This function is displaying message related to
    // the margin color, that can be selected as solid,
    // linear, radial, or fade.
    
    private void marginColorInfo_clicked(object sender, TappedEventArgs e)
    {
        string popupMessage;
        if (App.AppLanguage == "en")
        {
            popupMessage = "<b>The margin color can be:</b><br><br><b>Normal:</b> A single solid color.<br><br><b>Linear Gradient:</b> A color transition in a straight line from one side to another.<br><br><b>Radial Gradient:</b> A circular transition from the center outward. This option may require a higher margin for better visibility.<br><br><b>Fade:</b> A gradual fade effect that blends with the background.";
        }
        else
        {
            popupMessage = "<b>La couleur de la marge peut être :</b><br><br><b>Normale :</b> Une couleur unie.<br><br><b>Dégradé linéaire :</b> Une transition de couleur en ligne droite d’un côté à l’autre.<br><br><b>Dégradé radial :</b> Une transition circulaire du centre vers l’extérieur. Cette option peut nécessiter une marge plus grande pour une meilleure visibilité.<br><br><b>Fondu :</b> Un effet de transition douce qui se fond avec l’arrière-plan.";
        }
        
        // Create the popup and set its anchor to the info button.
        var popup = new TipsPopup(popupMessage);
        popup.Anchor = marginColorInfoButton;

        // Ensure the popup is properly shown on all platforms.
        
        // First, we have to set the focus.
        marginColorInfoButton.Focus();
        
        // Then, we allow "this" to show the popup.
        this.ShowPopup(popup);
    }

    // This function is used to have a smooth function while
    // sliding the slider related to the margin.
    
    private async void marginSlider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        // Approximate width of the label.
        const double labelWidth = 30;
        
        // The usable width of the slider.
        double sliderWidth = marginSlider.Width - labelWidth;

        // The label follows the position of the slider thumb.
        double labelPosition = (e.NewValue / marginSlider.Maximum) * sliderWidth;

        // Update the label text and position
        sliderValueLabel.Text = $"{(Math.Round(e.NewValue))}";
        // Moves the label along the X axis so it sits above the thumb.
        sliderValueLabel.TranslationX = labelPosition;
    }
    
    // This function is designed to return the user selection
    // for the slider which is designed to allow the margin increase or decrease.
    
    private void marginSlider_DragStarted(object sender, EventArgs e)
    {
        // When the Thumb of the slider - which is a circle - is starting
        // to be dragged by the user, the sliderValueLabel shows
        // the value of the margin amount.
        
        sliderValueLabel.IsVisible = true;
    }

    // This function is hiding the slider's label and regenerating the widgets
    // after the margin has been increased or decreased.
    
    private async void marginSlider_DragCompleted(object sender, EventArgs e)
    {
        // When the user stop dragging the slider related to margin, the sliderValueLabel
        // will hide the margin amount. This sliderValueLabel display only the margin amount
        // while dragging.
        
        sliderValueLabel.IsVisible = false;
        // Not awaited, so generation runs after the handler returns and any exception goes to
        // the async void method.
        widgetsGeneration();
    }

    private void speedCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
    }

    void marginCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (sender == normalCheckBox && e.Value == false && gradientCheckBox.IsChecked == false)
        {
            if (currentTheme == AppTheme.Light)
            {
                gradientCheckBox.Color = Colors.DarkGray;
                gradientLabel.TextColor = Colors.DarkGray;
                normalCheckBox.Color = Colors.Black;
                normalLabel.TextColor = Colors.Black;
            }
            else
            {
                gradientCheckBox.Color = Colors.LightGray;
                gradientLabel.TextColor = Colors.LightGray;
                normalCheckBox.Color = Colors.White;
                normalLabel.TextColor = Colors.White;
            }

            normalCheckBox.IsChecked = true;
            marginColorGrid_2.IsVisible = false;
            marginColorEntry_2.IsEnabled = false;
            marginColorImageButton_2.IsEnabled = false;
        }
        else if (sender == gradientCheckBox && e.Value == false && normalCheckBox.IsChecked == false)
        {
            if (currentTheme == AppTheme.Light)
            {
                normalCheckBox.Color = Colors.DarkGray;
                normalLabel.TextColor = Colors.DarkGray;
                gradientCheckBox.Color = Colors.Black;
                gradientLabel.TextColor = Colors.Black;
            }
            else
            {
                normalCheckBox.Color = Colors.LightGray;
                normalLabel.TextColor = Colors.LightGray;
                gradientCheckBox.Color = Colors.White;
                gradientLabel.TextColor = Colors.White;
            }

            gradientCheckBox.IsChecked = true;
            marginColorGrid_2.IsVisible = true;
            marginColorEntry_2.IsEnabled = true;
            marginColorImageButton_2.IsEnabled = true;
        }
        else if (sender == normalCheckBox && e.Value == true)
        {
            if (currentTheme == AppTheme.Light)
            {
                gradientCheckBox.Color = Colors.DarkGray;
                gradientLabel.TextColor = Colors.DarkGray;
                normalCheckBox.Color = Colors.Black;
                normalLabel.TextColor = Colors.Black;
            }
            else
            {
                gradientCheckBox.Color = Colors.LightGray;
                gradientLabel.TextColor = Colors.LightGray;
                normalCheckBox.Color = Colors.White;
                normalLabel.TextColor = Colors.White;
            }

            gradientCheckBox.IsChecked = false;
            marginColorGrid_2.IsVisible = false;
            marginColorEntry_2.IsEnabled = false;
            marginColorImageButton_2.IsEnabled = false;
        }
        else if (sender == gradientCheckBox && e.Value == true)
        {
            if (currentTheme == AppTheme.Light)
            {
                normalCheckBox.Color = Colors.DarkGray;
                normalLabel.TextColor = Colors.DarkGray;
                gradientCheckBox.Color = Colors.Black;
                gradientLabel.TextColor = Colors.Black;
            }
            else
            {
                normalCheckBox.Color = Colors.LightGray;
                normalLabel.TextColor = Colors.LightGray;
                gradientCheckBox.Color = Colors.White;
                gradientLabel.TextColor = Colors.White;
            }

            normalCheckBox.IsChecked = false;
            marginColorGrid_2.IsVisible = true;
            marginColorEntry_2.IsEnabled = true;
            marginColorImageButton_2.IsEnabled = true;
        }

        // Only the gradient box's own change shows the popup; the nested change of the normal box
        // that it causes does not show it a second time.
        if (sender == gradientCheckBox && gradientCheckBox.IsChecked)
        {
            var items = App.AppLanguage == "en"
                ? new List<string>(3)
                {
                    "Linear", 
                    "Radial", 
                    "Fade"
                }
                : new List<string>(3)
                {
                    "Linéaire",
                    "Radiale",
                    "Dégradé"
                };

            // Créer le popup
            var popup = new DataPopup(items, selectedItem =>
            {
                marginOptionLabel.Text = selectedItem;
            }, false, "150")
            {
                CanBeDismissedByTappingOutsideOfPopup = false,
                Anchor = gradientCheckBox
            };

            this.ShowPopup(popup);
        }
    }

    // Method for handling the selection of a logo
    async void OnPickLogoClicked(object sender, EventArgs e)
    {
        try
        {
            FileResult? fileResult = await MediaPicker.Default.PickPhotoAsync(new MediaPickerOptions
            {
                Title = "Choose an image for your QR code"
            });

            if (fileResult != null)
            {
                // Save the file to the app's cache directory for future use
                logoPath = await SaveFileToCacheAsync(fileResult);

                // Display the selected photo
                SelectedLogo.Source = ImageSource.FromFile(logoPath);
                LogoPathLabel.Text = logoPath ?? "";
                LogoAbsoluteLayout.IsVisible = true;
            }
            else
            {
                LogoPathLabel.Text = string.Empty;
            }
        }
        catch (Exception)
        {
            // Error handling for image selection problems
            await DisplayAlert("Error 🚫", "Image selection failed. Please try again.", "OK");
        }
    }

    // Method for saving the selected image to a cache directory
    async Task<string> SaveFileToCacheAsync(FileResult file)
    {
        if (file == null)
            return string.Empty;

        // Use FileSystem.CacheDirectory to store the file
        string cacheFilePath = Path.Combine(FileSystem.CacheDirectory, file.FileName);

        // Copying the file into cache memory
        using var sourceStream = await file.OpenReadAsync();
        using var destinationStream = File.Create(cacheFilePath);
        await sourceStream.CopyToAsync(destinationStream);

        return cacheFilePath;
    }

    // Method to delete the image
    async void OnPickLogo_Tapped(object sender, TappedEventArgs e)
    {
        // If a path to an image exists in the cache memory, it is deleted
        if (!string.IsNullOrWhiteSpace(logoPath))
        {
            File.Delete(logoPath);
            SelectedLogo.Source = "";
            LogoAbsoluteLayout.IsVisible = false;
            logoPath = string.Empty;
        }
    }

    void cornerSlider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        var horizontalOffset = 30; // Left label translation

        var maxTranslation = cornerSlider.Width - horizontalOffset;

        var normalized = e.NewValue / cornerSlider.Maximum;
        // Calculate translation based on slider value
        var translation = normalized * maxTranslation;
        // Show the slider value in the above label
        cornerValueLabel.Text = $"{Math.Round(e.NewValue)}";
        // Position the label accordingly along slider
        cornerValueLabel.TranslationX = translation;
    }

    void cornerSlider_DragStarted(object sender, EventArgs e)
    {
        cornerValueLabel.IsVisible = true;
    }

    void cornerSlider_DragCompleted(object sender, EventArgs e)
    {
        cornerValueLabel.IsVisible = false;
        widgetsGeneration();
    }

    async void marginImageButton_Clicked(object sender, EventArgs e)
    {
        widgetsGeneration();
    }

    void cornerImageButton_Clicked(object sender, EventArgs e)
    {
        widgetsGeneration();
    }

    public async Task UpdateTokenLabels(CancellationToken cancellationToken)
    {
        Log.Info("UpdateTokenLabels() triggered.");

        var _email = UserSession.Instance.Email?.Trim();

        MainThread.BeginInvokeOnMainThread(() => SetLoadingState(isLoading: true, isStopLoading: false));
        await InitializeOfflineElementsAsync();

        int maxAttempts = 3; // Nombre max de tentatives
        int connectionTimeoutSeconds = 7; // Timeout court = rapide

        bool success = false;

        for (int attempt = 1; attempt <= maxAttempts && !success; attempt++)
        {
            try
            {
                string timeoutConnectionString = $"{_connectionString};Connection Timeout={connectionTimeoutSeconds}";

                string query = !string.IsNullOrWhiteSpace(_email)
                    ? "SELECT paid, used_gen_tokens, save_tokens FROM users WHERE email = @email"
                    : "SELECT used_gen_tokens FROM users_offline WHERE id = @id";

                using var connection = new MySqlConnection(timeoutConnectionString);
                await connection.OpenAsync();
                using var command = new MySqlCommand(query, connection);

                if (!string.IsNullOrWhiteSpace(_email))
                {
                    command.Parameters.AddWithValue("@email", _email);
                    using var reader = await command.ExecuteReaderAsync();
                    if (await reader.ReadAsync())
                    {
                        bool isSubscribed_ = reader.GetInt32(0) > 0;
                        int usedGenTokens_ = reader.GetInt32(1);
                        int saveTokens_ = reader.GetInt32(2);
                        int maxGenTokens_ = await DailyTokenManager.Instance.CalculateOfflineGenTokens(isSubscribed_, saveTokens_);

                        Log.Info("UI Updated by Email.");
                        _ = UpdateUILabels(usedGenTokens_, saveTokens_, maxGenTokens_, isSubscribed_);

                        success = true;
                    }

                }
                else
                {
                    command.Parameters.AddWithValue("@id", id);
                    using var reader = await command.ExecuteReaderAsync();

                    if (await reader.ReadAsync())
                    {
                        int saveTokens_ = reader.GetInt32(0);
                        int usedGenTokens_ = 0;
                        bool isSubscribed_ = false;
                        int maxGenTokens_ = await DailyTokenManager.Instance.CalculateOfflineGenTokens(isSubscribed_, usedGenTokens_);

                        Log.Info("UI Updated by Id.");
                        _ = UpdateUILabels(saveTokens_, usedGenTokens_, maxGenTokens_, isSubscribed_);

                        success = true;
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt} failed. Error: {ex.Message}");

                if (attempt == maxAttempts)
                {
                    Log.Info("Server failed after max attempts. Using local data.");
                }

                await Task.Delay(3000); // Attends 3 secondes entre les tentatives
            }
            finally
            {
                // Si la tentative échoue ou si c'est la dernière => fallback local
                if (!success || attempt == maxAttempts)
                {
                    Log.Info("UI Updated locally");
                    await UpdateUILabels(usedGenTokens, saveTokens, maxGenTokens, isSubscribed);
                }
            }
        }
    }

    void SetLoadingState(bool isLoading, bool isStopLoading)
    {
        processingAnimationGrid.IsVisible = isLoading;
        processingAnimationGrid_.IsVisible = isLoading;
        genTokenLabel_.IsVisible = !isLoading;
        saveTokenLabel_.IsVisible = !isLoading;
        genTokenLabel.IsVisible = isStopLoading;
        saveTokenLabel.IsVisible = isStopLoading;
    }

    async Task UpdateUILabels(int usedGenTokens, int saveTokens, int maxGenTokens, bool isSubscribed)
    {
        var _email = UserSession.Instance.Email?.Trim();

        Log.Info("Email raw: '" + UserSession.Instance.Email + "'");
        Log.Info("Email trimmed: '" + _email + "'");
        Log.Info($"IsNullOrWhiteSpace: {string.IsNullOrWhiteSpace(_email)}");

        Preferences.Set("used_gen_tokens", usedGenTokens);
        Preferences.Set("save_tokens", saveTokens);
        Preferences.Set("is_subscribed", isSubscribed);

        if (string.IsNullOrWhiteSpace(_email))
        {
            Log.Info("If-clause triggered");

            int usedGenTokens_ = Math.Min(usedGenTokens, 3);
            int maxGenTokens_ = Math.Min(maxGenTokens, 3);
            int saveTokens_ = 0;

            genTokenLabel.Text = $"{usedGenTokens_}/{maxGenTokens_}";
            saveTokenLabel.Text = saveTokens_.ToString();
        }
        else
        {
            // Les tokens utilisés
            genTokenLabel.Text = isSubscribed ? "∞" : $"{usedGenTokens}/{maxGenTokens}";
            // Les tokens sauvegardés
            saveTokenLabel.Text = isSubscribed ? "∞" : saveTokens.ToString();

            genTokenLabel.FontSize = isSubscribed ? 20 : 12;
            genTokenLabel.Padding = isSubscribed ? new Thickness(0, -10, 0, -10) : new Thickness(0);
            saveTokenLabel.FontSize = isSubscribed ? 20 : 12;
            saveTokenLabel.Padding = isSubscribed ? new Thickness(0, -10, 0, -10) : new Thickness(0);
        }

        processingAnimationGrid.IsVisible = false;
        processingAnimationGrid_.IsVisible = false;
        genTokenLabel_.IsVisible = false;
        saveTokenLabel_.IsVisible = false;
        genTokenLabel.IsVisible = true;
        saveTokenLabel.IsVisible = true;
    }

    async Task UpdateUsedGenTokensOffline()
    {
        Log.Info("UpdateUsedGenTokensOffline() triggered.");

        Log.Info("Id: " + id);

        if (user != null)
        {
            user.used_gen_tokens += 1;
            await _dbService.Update(user);
            usedGenTokens = user.used_gen_tokens;
        }

    }

    // This updates the database with the new used_gen_tokens value.
    public async Task UpdateUsedGenTokensInDatabase()
    {
        Log.Info("UpdateUsedGenTokensInDatabase() triggered.");

        await UpdateUsedGenTokensOffline();

        _ = UpdateUILabels(usedGenTokens, saveTokens, maxGenTokens, isSubscribed);
    }

    // This method increments used_gen_tokens by 1 if it's below max.
    public async Task<bool> UpdateUsedGenTokensLocallyIfNeededAsync()
    {
        if (await OnQRCodeGenerated())
        {
            await UpdateUsedGenTokensInDatabase();                        
        }

        return true;
    }

    public async Task<bool> OnQRCodeGenerated()
    {
        Log.Info("OnQRCodeGenerated() triggered.");

        var split = genTokenLabel.Text.Split('/');
        if (split.Length == 2)
        {
            var num = split[0];
            var denom = split[1];

            if (num == denom)
            {
                return false;
            }
        }

        if (usedGenTokens >= maxGenTokens)
        {
            return false;
        }

        return true;
    }

    async Task OnQRCodeGeneratedGo()
    {
        Preferences.Set("used_gen_tokens", usedGenTokens + 1);

        // Mets à jour dans la base maintenant
        UpdateUsedGenTokensInDatabase();
    }

    async Task<bool> ResolvingPendingTransactions()
    {
        var pending = await _dbService.GetPendingTransactionsAsync(id);

        if (pending is null)
        {
            Log.Info("No pending transactions found.");
            return true;
        }

        var pendingUsedGenTokens = pending.used_gen_tokens;
        var pendingSaveTokens = pending.save_tokens;
        var pendingbeneficiary = pending.beneficiary;
        var pendingTransactionDate = pending.transaction_date;
        var pendingEmail = pending.linked_email;

        bool success = true;

        try
        {
            if (pendingbeneficiary > 0)
            {
                Log.Info("Updating pending beneficiary.");
                success &= await UpdatePendingBeneficiaryAsync();
            }

            if (pendingUsedGenTokens > 0)
            {
                Log.Info($"Updating pending used gen tokens: {pendingUsedGenTokens}");
                success &= await UpdatePendingUsedGenTokensAsync(pendingUsedGenTokens);
            }

            if (pendingSaveTokens > 0)
            {
                Log.Info($"Updating pending save tokens: {pendingSaveTokens}");
                success &= await UpdatePendingSaveTokensAsync(pendingSaveTokens);
            }

            if (pendingTransactionDate != DateTime.MinValue)
            {
                Log.Info($"Updating pending subscription date: {pendingTransactionDate}");
                success &= await UpdatePendingSubscriptionAsync(pendingTransactionDate);
            }

            if (!string.IsNullOrWhiteSpace(pendingEmail))
            {
                Log.Info("Updating pending email: " + pendingEmail);
                success &= await UpdatePendingEmailAsync(pendingEmail);
            }

            if (pendingbeneficiary == 0 && pendingUsedGenTokens == 0 && pendingSaveTokens == 0 && pendingTransactionDate == DateTime.MinValue && string.IsNullOrWhiteSpace(pendingEmail))
            {
                Log.Info("No pending transactions found.");
            }
            return success;
        }

        catch (Exception ex)
        {
            Log.Info($"Error while checking pending transactions: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> UpdatePendingEmailOnceAsync(string pendingEmail)
    {
        try
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                string selectQuery = "SELECT * FROM users WHERE email = @email";

                using (MySqlCommand readCommand = new MySqlCommand(selectQuery, conn))
                {
                    readCommand.Parameters.AddWithValue("@email", pendingEmail);

                    using (var reader = await readCommand.ExecuteReaderAsync())
                    {
                        if (reader.HasRows)
                        {
                            reader.Close();

                            string updateQuery = "UPDATE users SET verif_email = 1 WHERE email = @email";
                            using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                            {
                                updateCommand.Parameters.AddWithValue("@email", pendingEmail);

                                await updateCommand.ExecuteNonQueryAsync();
                            }
                        }
                        else // Si l'email n'existe pas trouvé
                        {
                            reader.Close();

                            string updateQuery = "UPDATE users_offline SET email = @email WHERE id = @id";
                            using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                            {
                                updateCommand.Parameters.AddWithValue("@email", pendingEmail);
                                updateCommand.Parameters.AddWithValue("@id", id);

                                await updateCommand.ExecuteNonQueryAsync();
                            }
                        }
                    }
                }

                Log.Info("Pending email updated.");

                return true;

            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Erreur lors de la mise à jour du statut abonnement : {ex.Message}");
            return false;
        }
    }

    private async Task<bool> UpdatePendingSubscriptionOnceAsync(DateTime pendingTransactionDate)
    {
        try
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                string updateQuery = "UPDATE users SET paid = 1, transaction_date = @transaction_date WHERE email = @email";

                using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                {
                    updateCommand.Parameters.AddWithValue("@transaction_date", pendingTransactionDate);
                    updateCommand.Parameters.AddWithValue("@email", UserSession.Instance.Email);

                    await updateCommand.ExecuteNonQueryAsync();
                }

                Log.Info("Pending subscription updated.");

                return true;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Erreur lors de la mise à jour du statut abonnement : {ex.Message}");
            return false;
        }
    }

    private async Task<bool> UpdatePendingUsedGenTokensOnceAsync(int pendingUsedGenTokens)
    {
        try
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                string updateQuery = "UPDATE users SET used_gen_tokens = used_gen_tokens + @pengingGenTokens WHERE email = @email";
                using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                {
                    updateCommand.Parameters.AddWithValue("@pengingGenTokens", pendingUsedGenTokens);
                    updateCommand.Parameters.AddWithValue("@email", UserSession.Instance.Email);

                    await updateCommand.ExecuteNonQueryAsync();
                }

                Log.Info("Pending used gen tokens updated.");

                return true;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Erreur lors de la mise à jour des tokens utilisés : {ex.Message}");
            return false;
        }
    }

    private async Task<bool> UpdatePendingSaveTokensOnceAsync(int pendingSaveTokens)
    {
        try
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                string updateQuery = $"UPDATE users SET save_tokens = save_tokens + @pendingSaveTokens, social_share = 1 WHERE email = @email";
                using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                {
                    updateCommand.Parameters.AddWithValue("@pendingSaveTokens", pendingSaveTokens);
                    updateCommand.Parameters.AddWithValue("@email", UserSession.Instance.Email);

                     await updateCommand.ExecuteNonQueryAsync();
                }

                Log.Info("Pending save tokens updated.");

                return true;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Erreur lors de la mise à jour des tokens sauvegardés : {ex.Message}");
            return false;
        }
    }

    // This loop checks regularly if genTokenLabel and saveTokenLabel are Visible. 
    // When they are Visible, run a pending transaction check to sync between local and remote.
    public async Task TryResolveTransactionsAsync()
    {
        WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(true));

        while (true)
        {
            // Check if pending transactions are resolved.
            if ((genTokenLabel?.IsVisible ?? false) && (saveTokenLabel?.IsVisible ?? false))
            {
                connectionLabel.Text = App.AppLanguage == "en" ? "Data syncing..." : "Synchronisation des données...";
                connectionLayout.IsVisible = true;

                var result = await ResolvingPendingTransactions();
                if (result)
                {
                    _IsTransactionResolving = false;
                    await DeletePendingRecord();
                    WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(_IsTransactionResolving));
                    Log.Info("Transactions resolved.");
                    connectionLabel.Text = string.Empty;
                    connectionLayout.IsVisible = false;
                    break;
                }
            }
            else
            {
                Log.Info("Waiting for genTokenLabel and saveTokenLabel to be visible...");
            }
            Log.Info("Still pending... retrying in 10 seconds.");
            await Task.Delay(10000); // attend 10s avant de re-checker
        }
    }

    // On click the video channel is opened.
    async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("https://www.youtube.com/@ExampleTutorials");
    }
    
    // THis deletes the record's row , then replace it by a new EMPTY record
    async Task DeletePendingRecord()
    {
        var pending = await _dbService.GetPendingTransactionsAsync(id);

        if (pending != null)
            await _dbService.Delete(pending);
        
        await _dbService.Create(new PendingTransactions { id = id });
    }

    private void MaintenanceDisplay()
    {
        exportButton.IsEnabled = false;
        saveButton.IsEnabled = false;
        genButton.IsEnabled = false;
        loadingAnimationGrid.IsVisible = true;
    }
    private async void TestDisplay()
    {
        exportButton.IsEnabled = false;
        saveButton.IsEnabled = false;
        genButton.IsEnabled = false;
        loadingAnimationGrid.IsVisible = true;
        await bodyScrollView.ScrollToAsync(0, bodyScrollView.ScrollY + bodyScrollView.Height * 2, true);
    }
    public async Task<string> GenerateQRCodeWithHighResolutionAsync(string text, ZXing.QrCode.Internal.ErrorCorrectionLevel errorCorrectionLevel, double marginFactor, int upscaleFactor, float cornerRadius, bool isGradient, GradientType gradientType, SKColor gradientStartColor, SKColor gradientEndColor, SKColor marginColor, SKColor foregroundColor, SKColor backgroundColor, string logoPath)
    {
        int qrCodeWidth = 300;
        int qrCodeHeight = 300;

        var options = new QrCodeEncodingOptions
        {
            Width = qrCodeWidth,
            Height = qrCodeHeight,
            Margin = 0 // No additional margin yet
        };
        options.Hints[ZXing.EncodeHintType.ERROR_CORRECTION] = errorCorrectionLevel;

        var writer = new ZXing.BarcodeWriterPixelData
        {
            Format = ZXing.BarcodeFormat.QR_CODE,
            Options = options
        };

        // Encode the QR Code
        var pixelData = writer.Write(text);

        // Extract the QR code's rendered dimensions
        int qrImageWidth = pixelData.Width;
        int qrImageHeight = pixelData.Height;

        // Upscale the matrix dimensions
        int upscaledWidth = qrImageWidth * upscaleFactor;
        int upscaledHeight = qrImageHeight * upscaleFactor;

        // Calculate the margin width and height as a percentage of the upscaled QR code
        int marginWidth = (int)(upscaledWidth * marginFactor);
        int marginHeight = (int)(upscaledHeight * marginFactor);

        // Total bitmap dimensions with margins
        int totalBitmapWidth = upscaledWidth + 2 * marginWidth;
        int totalBitmapHeight = upscaledHeight + 2 * marginHeight;

        // Create a high-resolution bitmap
        using var qrBitmap = new SKBitmap(totalBitmapWidth, totalBitmapHeight);
        using var canvas = new SKCanvas(qrBitmap);

        // Generate rounded rectangle path (if cornerRadius > 0)
        if (cornerRadius > 0)
        {
            var roundedRectPath = new SKPath();
            roundedRectPath.AddRoundRect(new SKRect(0, 0, totalBitmapWidth, totalBitmapHeight), cornerRadius, cornerRadius);

            // Clip canvas to the rounded rectangle
            canvas.ClipPath(roundedRectPath, SKClipOperation.Intersect, false);
        }

        // Set background for the entire canvas
        if (isGradient)
        {
            SKShader gradientShader = null;

            // Dynamically create the appropriate gradient shader
            gradientShader = gradientType switch
            {
                GradientType.Radial => SKShader.CreateRadialGradient(
                    new SKPoint(totalBitmapWidth / 2, totalBitmapHeight / 2),
                    Math.Max(totalBitmapWidth, totalBitmapHeight) / 2,
                    new[] { gradientStartColor, gradientEndColor },
                    null,
                    SKShaderTileMode.Clamp),
                GradientType.Linear => SKShader.CreateLinearGradient(
                    new SKPoint(0, 0),
                    new SKPoint(totalBitmapWidth, totalBitmapHeight),
                    new[] { gradientStartColor, gradientEndColor },
                    null,
                    SKShaderTileMode.Clamp),
                GradientType.Fade => SKShader.CreateLinearGradient(
                    new SKPoint(totalBitmapWidth / 2, 0),
                    new SKPoint(totalBitmapWidth / 2, totalBitmapHeight),
                    new[] { gradientStartColor, gradientEndColor },
                    new float[] { 0.0f, 1.0f }, // Gradient stops
                    SKShaderTileMode.Clamp),
                _ => null
            };

            using var gradientPaint = new SKPaint { Shader = gradientShader };
            canvas.DrawRect(new SKRect(0, 0, totalBitmapWidth, totalBitmapHeight), gradientPaint);

        }
        else
        {
            // Clear with solid background color
            canvas.Clear(marginColor);
        }

        // Draw QR code modules
        var pixels = pixelData.Pixels;

        using var paint = new SKPaint { IsAntialias = true };
        for (int row = 0; row < qrImageHeight; row++)
        {
            for (int col = 0; col < qrImageWidth; col++)
            {
                // Determine foreground or background color
                var pixelIndex = (row * qrImageWidth + col) * 4; // BGRA format
                bool isForeground = pixels[pixelIndex] == 0; // Black in QR Code represents foreground in ZXing
                var color = isForeground ? foregroundColor : backgroundColor;

                // Calculate module position
                float left = marginWidth + col * upscaleFactor;
                float top = marginHeight + row * upscaleFactor;
                float right = left + upscaleFactor;
                float bottom = top + upscaleFactor;

                // Set paint color for the module
                paint.Color = color;

                // Draw the filled rectangle (no corner rounding for modules)
                canvas.DrawRect(new SKRect(left, top, right, bottom), paint);
            }
        }

        // Overlay the image (logo) in the center of the QR code
        if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
        {
            using var overlayBitmap = SKBitmap.Decode(logoPath);
            if (overlayBitmap != null)
            {
                // Read the logo's EXIF orientation
                using var correctedLogoBitmap = ApplyExifOrientation(logoPath, overlayBitmap);

                // Calculate proportional overlay size
                float MAX_OVERLAY_SIZE = Math.Min(totalBitmapWidth, totalBitmapHeight) * 0.25f; // e.g., 25% of QR width/height

                // Determine shape based on aspect ratio
                bool isSquare = correctedLogoBitmap.Width == correctedLogoBitmap.Height;
                float aspectRatio = (float)correctedLogoBitmap.Width / correctedLogoBitmap.Height;
                bool isHorizontalRectangle = aspectRatio < 1;

                // Determine overlay dimensions
                var (overlayWidth, overlayHeight) = isSquare
                    ? ((int)(MAX_OVERLAY_SIZE * 0.8f), (int)(MAX_OVERLAY_SIZE * 0.8f)) // Round square
                    : isHorizontalRectangle
                        ? ((int)(MAX_OVERLAY_SIZE * aspectRatio), (int)MAX_OVERLAY_SIZE) // Vertically scaled
                        : ((int)MAX_OVERLAY_SIZE, (int)(MAX_OVERLAY_SIZE / aspectRatio)); // Horizontally scaled

                // Resize overlay bitmap
                var resizeInfo = new SKImageInfo(overlayWidth, overlayHeight);
                var resizeSampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
                using var resizedOverlay = correctedLogoBitmap.Resize(resizeInfo, resizeSampling);

                // Calculate centered position
                var overlayCenterX = (totalBitmapWidth - overlayWidth) / 2;
                var overlayCenterY = (totalBitmapHeight - overlayHeight) / 2;

                // Draw white background shape

                using var whitePaint = new SKPaint
                {
                    Color = SKColors.White,
                    IsAntialias = true
                };

                if (isSquare)
                {
                    // Draw circle for square images
                    float circleRadius = MAX_OVERLAY_SIZE / 2 + 20f;
                    float centerX = totalBitmapWidth / 2f;
                    float centerY = totalBitmapHeight / 2f;
                    canvas.DrawCircle(centerX, centerY, circleRadius, whitePaint);
                }
                else if (isHorizontalRectangle)
                {
                    // Round vertical rectangle
                    float rectCornerRadius = 20f;
                    var roundedRect = new SKRect(
                        overlayCenterX - 10, overlayCenterY - 10,
                        overlayCenterX + overlayWidth + 10, overlayCenterY + overlayHeight + 10
                    );
                    canvas.DrawRoundRect(roundedRect, rectCornerRadius, rectCornerRadius, whitePaint);
                }
                else
                {
                    // Image is a horizontal rectangle
                    float rectCornerRadius = 20f;
                    var square = new SKRect(
                        overlayCenterX - 10, overlayCenterY - 10,
                        overlayCenterX + overlayWidth + 10, overlayCenterY + overlayHeight + 10
                    );
                    canvas.DrawRoundRect(square, rectCornerRadius, rectCornerRadius, whitePaint);
                }

                // Draw the resized overlay bitmap

                if (resizedOverlay != null)
                {
                    canvas.DrawBitmap(resizedOverlay, overlayCenterX, overlayCenterY);
                }
            }
        }

        // Save the high-resolution QR Code
        var cacheDir = FileSystem.CacheDirectory;
        var filePath = Path.Combine(cacheDir, $"qrcode_{DateTime.UtcNow.Ticks}.png");
        using var image = SKImage.FromBitmap(qrBitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.OpenWrite(filePath);
        data.SaveTo(stream);
        loadingAnimationGrid.IsVisible = false;
        return filePath;
    }

    [SupportedOSPlatform("android30.0")]
    private async Task<bool> UpdatePendingBeneficiaryAsync()
    {
        Log.Info("UpdatePendingBeneficiaryAsync() triggered.");
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                string timeoutConnectionString = $"{_connectionString};Connection Timeout=7";

                await using var connection = new MySqlConnection(timeoutConnectionString);
                await connection.OpenAsync();

                await using var transaction = await connection.BeginTransactionAsync();

                Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                int rowsAffected_users;
                int rowsAffected_users_offline;

                await using (var cmd1 = new MySqlCommand("UPDATE users SET save_tokens = save_tokens + 1 WHERE email = @Email", connection, transaction))
                {
                    cmd1.Parameters.AddWithValue("@Email", email);
                    rowsAffected_users = await cmd1.ExecuteNonQueryAsync();
                    Log.Info($"'users' table update: {rowsAffected_users} row(s) affected.");
                }

                await using (var cmd2 = new MySqlCommand("UPDATE users_offline SET save_tokens = save_tokens + 1 WHERE id = @Id", connection, transaction))
                {
                    cmd2.Parameters.AddWithValue("@Id", id);
                    rowsAffected_users_offline = await cmd2.ExecuteNonQueryAsync();
                    Log.Info($"'users_offline' table update: {rowsAffected_users_offline} row(s) affected.");
                }

                await transaction.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                bool isSuccessful = rowsAffected_users > 0 && rowsAffected_users_offline > 0;
                Log.Info($"Update result: {(isSuccessful ? "Success" : "No rows affected")}");

                if (isSuccessful)
                {
                    await DisplayAlert(App.AppLanguage == "fr" ? "Profitez !" : "Enjoy !", App.AppLanguage == "fr" ? "Comme promis, vous avez obtenu un jeton de sauvegarde gratuitement \U0001f60e" : "As promised, You have obtained a backup token for free \U0001f60e", "OK");
                }

                return isSuccessful;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt}/3 failed: {ex.Message}");

                if (attempt >= 3)
                {
                    Log.Info("Max retry attempts reached. Returning false.");
                    break;
                }

                await Task.Delay(3000);
            }
        }

        return false;
    }

    private async Task<bool> UpdatePendingEmailAsync(string pendingEmail)
    {
        Log.Info("UpdatePendingEmailAsync() triggered.");

        if (string.IsNullOrWhiteSpace(pendingEmail))
        {
            Log.Info("No pending email provided.");
            return false;
        }

        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                Log.Info($"Attempt {attempt} of 3");
                var builder = new MySqlConnectionStringBuilder(_connectionString)
                {
                    DefaultCommandTimeout = 10,
                    ConnectionTimeout = 5
                };


                await using MySqlConnection connection = new(builder.ConnectionString);
                await connection.OpenAsync();

                await using MySqlTransaction transaction = await connection.BeginTransactionAsync();

                await using var command = new MySqlCommand(
                    "UPDATE users_offline SET linked_email = @pendingEmail WHERE id = @Id",
                    connection,
                    transaction
                );

                command.Parameters.AddWithValue("@pendingEmail", pendingEmail);
                command.Parameters.AddWithValue("@Id", id);

                int rowsAffected = await command.ExecuteNonQueryAsync();
                Log.Info($"'linked_email' updated: {rowsAffected} row(s) affected.");

                await transaction.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                bool updateResult = rowsAffected > 0;
                Log.Info($"Update result: {(updateResult ? "Success" : "No rows affected")}");
                return updateResult;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt} failed: {ex.Message}");
                if (attempt >= 3)
                {
                    Log.Info("Max retry attempts reached. Returning false.");
                    return false;
                }
                await Task.Delay(2000);
            }
        }

        return false;
    }


    private async Task<bool> UpdatePendingSaveTokensAsync(int pendingSaveTokens)
    {
        Log.Info("UpdatePendingSaveTokensAsync() triggered.");

        if (string.IsNullOrWhiteSpace(email))
        {
            Log.Info("No email provided. No update performed.");
            return false;
        }

        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var connectionString = _connectionString + ";Connection Timeout=7";
                await using MySqlConnection connection = new(connectionString);
                await connection.OpenAsync();
                await using MySqlTransaction transaction = await connection.BeginTransactionAsync();

                Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                int userRowsAffected = 0, offlineRowsAffected = 0;

                await using (var command = new MySqlCommand(
                    "UPDATE users SET save_tokens = save_tokens + @pendingSaveTokens WHERE email = @Email",
                    connection, transaction))
                {
                    command.Parameters.AddWithValue("@pendingSaveTokens", pendingSaveTokens);
                    command.Parameters.AddWithValue("@Email", email);
                    userRowsAffected = await command.ExecuteNonQueryAsync();
                    Log.Info($"'users' table update: {userRowsAffected} row(s) affected.");
                }

                await using (var command = new MySqlCommand(
                    "UPDATE users_offline SET save_tokens = save_tokens + @pendingSaveTokens WHERE id = @Id",
                    connection, transaction))
                {
                    command.Parameters.AddWithValue("@pendingSaveTokens", pendingSaveTokens);
                    command.Parameters.AddWithValue("@Id", id);
                    offlineRowsAffected = await command.ExecuteNonQueryAsync();
                    Log.Info($"'users_offline' table update (by email method): {offlineRowsAffected} row(s) affected.");
                }

                await transaction.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                bool updateResult = userRowsAffected > 0 && offlineRowsAffected > 0;
                Log.Info($"Update result: {(updateResult ? "Success" : "No rows affected")}");
                return updateResult;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt}/3 failed: {ex.Message}");
                if (attempt >= 3)
                {
                    Log.Info("Max retry attempts reached. Returning false.");
                    return false;
                }
                await Task.Delay(3000);
            }
        }

        return false;
    }

    private async Task<bool> UpdatePendingTransactionDateAsync(DateTime pendingTransactionDate)
    {
        Log.Info("UpdatePendingTransactionDateAsync() triggered.");

        if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(linkedEmail))
        {
            Log.Info("No email or linked email provided.");
            return false;
        }

        for (int attempt = 1; attempt <= 15; attempt++)
        {
            try
            {
                Log.Info($"Attempt {attempt} of 15");
                var builder = new MySqlConnectionStringBuilder(_connectionString)
                {
                    DefaultCommandTimeout = 10,
                    ConnectionTimeout = 5
                };


                await using MySqlConnection connection = new(builder.ConnectionString);
                await connection.OpenAsync();

                await using MySqlTransaction transaction = await connection.BeginTransactionAsync();

                // STEP 1: Try updating users by email
                int userRowsAffected = 0;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    Log.Info($"STEP 1: Updating users.pending_transaction_date where email = {email}");

                    await using var userCommand = new MySqlCommand(
                        "UPDATE users SET pending_transaction_date = @pendingDate WHERE email = @Email",
                        connection, transaction);

                    userCommand
                        .Parameters.AddWithValue("@pendingDate", pendingTransactionDate);
                    userCommand
                        .Parameters.AddWithValue("@Email", email);

                    userRowsAffected = await userCommand.ExecuteNonQueryAsync();
                    Log.Info($"users table by email result: {userRowsAffected} row(s) affected");
                }

                // STEP 2: Try updating users by linked_email if no match by email
                int offlineRowsAffected = 0;
                if (userRowsAffected == 0 && !string.IsNullOrWhiteSpace(linkedEmail))
                {
                    Log.Info($"STEP 1.5: Updating users_offline.pending_transaction_date where linked_email = {linkedEmail}");

                    await using var linkedEmailCommand = new MySqlCommand(
                        "UPDATE users_offline SET pending_transaction_date = @pendingDate WHERE linked_email = @LinkedEmail",
                        connection, transaction);

                    linkedEmailCommand
                        .Parameters.AddWithValue("@pendingDate", pendingTransactionDate);
                    linkedEmailCommand
                        .Parameters.AddWithValue("@LinkedEmail", linkedEmail);

                    offlineRowsAffected = await linkedEmailCommand.ExecuteNonQueryAsync();
                    Log.Info($"users_offline table by linked email result: {offlineRowsAffected} row(s) affected");
                }

                // STEP 2.5: Final fallback using stored ID
                if (userRowsAffected == 0 && offlineRowsAffected == 0)
                {
                    Log.Info($"STEP 2: Fallback update using users_offline.pending_transaction_date where id = {id}");

                    await using var ultimateCommand = new MySqlCommand(
                        "UPDATE users_offline SET pending_transaction_date = @pendingDate WHERE id = @UltimateId",
                        connection, transaction);

                    ultimateCommand
                        .Parameters.AddWithValue("@pendingDate", pendingTransactionDate);
                    ultimateCommand
                        .Parameters.AddWithValue("@UltimateId", this.id); // stored ID at login

                    offlineRowsAffected = await ultimateCommand.ExecuteNonQueryAsync();
                    Log.Info($"users_offline table by ultimate ID result: {offlineRowsAffected} row(s) affected");
                }

                // COMMIT
                await transaction.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                return userRowsAffected > 0 || offlineRowsAffected > 0;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt} failed: {ex.Message}");
                if (attempt >= 15)
                {
                    Log.Info("Max retry attempts reached. Returning false.");
                    return false;
                }
                await Task.Delay(16000); // wait to prevent lock overlaps, reconnect delay between full retries
            }
        }

        return false; // All retries failed
    }

    private async Task<bool> UpdatePendingSubscriptionAsync(DateTime pendingTransactionDate)
    {
        Log.Info("UpdatePendingSubscriptionAsync() triggered.");
        if (string.IsNullOrWhiteSpace(email))
        {
            Log.Info("No email provided. No update performed.");
            return false;
        }

        int maxAttempts = 3;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            Log.Info($"Attempt {attempt} of {maxAttempts}");
            try
            {
                var connStrBuilder = new MySqlConnectionStringBuilder(_connectionString)
                {
                    DefaultCommandTimeout = 10,
                    ConnectionTimeout = 5
                };

                await using var conn = new MySqlConnection(connStrBuilder.ConnectionString);
                await conn.OpenAsync();

                await using var tx = await conn.BeginTransactionAsync();

                Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                await using var pendingCmd = new MySqlCommand(@"
            UPDATE users 
            SET paid = 1, 
                sub_date = @pendingTransactionDate, 
                sub_end = DATE_ADD(@pendingTransactionDate, INTERVAL 1 MONTH) 
            WHERE email = @Email", conn, tx);
                pendingCmd.Parameters.AddWithValue("@pendingTransactionDate", pendingTransactionDate);
                pendingCmd.Parameters.AddWithValue("@Email", email);
                int pendingRows = await pendingCmd.ExecuteNonQueryAsync();
                Log.Info($"'users' table update: {pendingRows} row(s) affected.");

                await using var offlineCmd = new MySqlCommand(@"
            UPDATE users_offline 
            SET paid = 1, 
                sub_date = @pendingTransactionDate, 
                sub_end = DATE_ADD(@pendingTransactionDate, INTERVAL 1 MONTH) 
            WHERE id = @Id", conn, tx);
                offlineCmd.Parameters.AddWithValue("@pendingTransactionDate", pendingTransactionDate);
                offlineCmd.Parameters.AddWithValue("@Id", id);
                int offlineRows = await offlineCmd.ExecuteNonQueryAsync();
                Log.Info($"'users_offline' table update: {offlineRows} row(s) affected.");

                await tx.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                bool updateSuccessful = (pendingRows > 0 && offlineRows > 0);
                Log.Info($"Update result: {(updateSuccessful ? "Success" : "Partial/No rows affected")}");

                return updateSuccessful;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt} failed: {ex.Message}");
                if (attempt >= maxAttempts)
                {
                    Log.Info("Max retry attempts reached. Returning false.");
                    return false;
                }
                await Task.Delay(2000);
            }
        }
        return false;
    }

    public async Task<bool> UpdatePendingUsedGenTokensAsync(int pendingUsedGenTokens)
    {
        // pendingUsedGenTokens is the number of generation tokens that have not been
        // synced to the database yet (e.g., due to offline mode or a failed sync attempt).

        Log.Info("UpdatePendingUsedGenTokensAsync() triggered.");

        // --- 1. CONFIGURATION ---
        const int MAX_RETRIES = 3;
        const int TIMEOUT_SECONDS = 7;

        // Input validation: At least one identifier must be present.
        if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(id))
        {
            Log.Info("Neither email nor ID provided. No update performed.");
            return false;
        }

        // --- 2. RETRY LOOP ---
        for (int i = 1; i <= MAX_RETRIES; i++)
        {
            // Variables required for transaction management
            MySqlConnection connection = null;
            MySqlTransaction transaction = null;

            try
            {
                // Build connection string with timeout
                string cs = $"{_connectionString};Connection Timeout={TIMEOUT_SECONDS}";
                connection = new MySqlConnection(cs);
                await connection.OpenAsync();

                // Begin Transaction: All SQL operations must be atomic.
                transaction = await connection.BeginTransactionAsync();

                int rowsAffectedLatest = 0;
                int rowsAffectedLegacy = 0;

                // --- 3. DETERMINE UPDATE PATH ---

                if (!string.IsNullOrWhiteSpace(email))
                {
                    // Path A: "users" and "users_offline" (Contains an email)
                    Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                    string sqlLatest = @"
                    UPDATE users 
                    SET used_gen_tokens = @pendingUsedGenTokens 
                    WHERE email = @Email";

                    await using (var cmdLatest = new MySqlCommand(sqlLatest, connection, transaction))
                    {
                        cmdLatest.Parameters.AddWithValue("@pendingUsedGenTokens", pendingUsedGenTokens);
                        cmdLatest.Parameters.AddWithValue("@Email", email);
                        rowsAffectedLatest = await cmdLatest.ExecuteNonQueryAsync();
                        Log.Info($"'users' table update: {rowsAffectedLatest} row(s) affected.");
                    }

                    // Update "users_offline" (always updated, by user id)
                    string sqlLegacy = @"
                    UPDATE users_offline 
                    SET used_gen_tokens = @pendingUsedGenTokens 
                    WHERE id = @Id";

                    await using (var cmdLegacy = new MySqlCommand(sqlLegacy, connection, transaction))
                    {
                        cmdLegacy.Parameters.AddWithValue("@pendingUsedGenTokens", pendingUsedGenTokens);
                        cmdLegacy.Parameters.AddWithValue("@Id", id);
                        rowsAffectedLegacy = await cmdLegacy.ExecuteNonQueryAsync();
                        Log.Info($"'users_offline' table update (linked to email): {rowsAffectedLegacy} row(s) affected.");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(id))
                {
                    // Path B: Only "users_offline" (Contains *ONLY* an ID - OFFLINE MODE)
                    Log.Info($"Only ID provided: {id}. Updating 'users_offline' only.");

                    string sqlLegacyOnly = @"
                    UPDATE users_offline 
                    SET used_gen_tokens = @pendingUsedGenTokens 
                    WHERE id = @Id";

                    await using (var cmdLegacy = new MySqlCommand(sqlLegacyOnly, connection, transaction))
                    {
                        cmdLegacy.Parameters.AddWithValue("@pendingUsedGenTokens", pendingUsedGenTokens);
                        cmdLegacy.Parameters.AddWithValue("@Id", id);
                        rowsAffectedLegacy = await cmdLegacy.ExecuteNonQueryAsync();
                        Log.Info($"'users_offline' table update (standalone): {rowsAffectedLegacy} row(s) affected.");
                    }
                }

                // --- 4. COMMIT ---
                await transaction.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                // Success requires at least one 'users_offline' row to be affected
                bool finalResult = (rowsAffectedLatest > 0 && rowsAffectedLegacy > 0) ||
                                   (rowsAffectedLatest == 0 && rowsAffectedLegacy > 0); // Covers Path B (OFFLINE MODE)

                Log.Info($"Update result: {(finalResult ? "Success" : "No rows affected")}");
                return finalResult;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {i} failed: {ex.Message}");

                // If this is the last attempt, fail gracefully.
                if (i == MAX_RETRIES)
                {
                    Log.Info("Max retry attempts reached. Update failed.");
                    return false;
                }

                // Wait before retrying (async)
                await Task.Delay(3000);
            }
            finally
            {
                // ALWAYS dispose the transaction and connection objects.
                if (transaction != null)
                    await transaction.DisposeAsync();

                if (connection != null)
                    await connection.DisposeAsync();
            }
        }

        return false; // Function failed after all retries.
    }

    private async Task<bool> UpdateSaveTokensIfNeededAsync()
    {
        Log.Info("[UpdateSaveTokensIfNeededAsync] Triggered.");

        if (string.IsNullOrWhiteSpace(email))
        {
            Log.Info("[UpdateSaveTokensIfNeededAsync] Email is null or empty. Aborting.");
            return false;
        }

        // Disable UI buttons
        MainThread.BeginInvokeOnMainThread(() =>
        {
            exportButton.IsEnabled = false;
            saveButton.IsEnabled = false;
            genButton.IsEnabled = false;
            loadingAnimationGrid.IsVisible = true;
        });

        // Scroll to bottom
        await bodyScrollView.ScrollToAsync(
            0,
            bodyScrollView.ScrollY + bodyScrollView.Height * 2,
            true
        );

        const int maxRetries = 3;
        const int timeoutSeconds = 7;

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            Log.Info($"[UpdateSaveTokensIfNeededAsync] Attempt {attempt}/{maxRetries}");

            try
            {
                string connStr = $"{_connectionString};Connection Timeout={timeoutSeconds}";
                Log.Info($"[DB] Connecting with timeout={timeoutSeconds}s...");
                await using var conn = new MySqlConnection(connStr);
                await conn.OpenAsync();
                Log.Info("[DB] Connection opened.");

                await using var transaction = await conn.BeginTransactionAsync();

                string updateTablesQuery = "UPDATE users SET save_tokens = save_tokens - 1 WHERE email = @Email";
                Log.Info($"[SQL] Executing: {updateTablesQuery} | Email: {email}");

                await using var cmd = new MySqlCommand(updateTablesQuery, conn, transaction);
                cmd.Parameters.AddWithValue("@Email", email);

                int affectedTables = await cmd.ExecuteNonQueryAsync();
                Log.Info($"[SQL] 'users' table updated. Rows affected: {affectedTables}");

                // Commit
                await transaction.CommitAsync();
                Log.Info("[DB] Transaction committed.");

                bool success = affectedTables > 0;
                Log.Info($"[Result] Update {(success ? "succeeded" : "failed")} (users: {affectedTables})");
                return success;
            }
            catch (Exception ex)
            {
                Log.Info($"[Attempt {attempt}] Exception occurred: {ex.GetType().Name} - {ex.Message}");

                if (attempt >= maxRetries)
                {
                    Log.Info("[UpdateSaveTokensIfNeededAsync] Max attempts reached. Returning false.");
                    return false;
                }

                await Task.Delay(3000); // Wait before retry
            }
        }

        return false;
    }

	#region Update UsedGenTokensIfNeededAsync

	private async Task<bool> UpdateUsedGenTokensIfNeededAsync()
    {
		Log.Info("UpdateUsedGenTokensIfNeededAsync() triggered.");

		int updateResult = -1;
		int update2Result = -1;
		int update3Result = -1;

		// Disable buttons on the UI thread
		MainThread.BeginInvokeOnMainThread(async () =>
		{
			exportButton.IsEnabled = false;
			saveButton.IsEnabled = false;
			genButton.IsEnabled = false;
			loadingAnimationGrid.IsVisible = true;

			await bodyScrollView.ScrollToAsync(0, bodyScrollView.ScrollY + bodyScrollView.Height * 2, true);
		});

		// Increment used_gen_tokens by 1 in MySQL
		const int maxRetries = 3;
		const int timeoutSeconds = 7; // Adjust timeout as needed

		for (int attempt = 0; attempt < maxRetries; attempt++)
		{
			try
			{
				var connectionString =
					$"{_connectionString};Connection Timeout={timeoutSeconds}";

				await using var connection = new MySqlConnection(connectionString);
				await connection.OpenAsync();
				await using var transaction = await connection.BeginTransactionAsync();


				if (!string.IsNullOrWhiteSpace(email))
				{
					Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");


					await using var updateCommand = new MySqlCommand(
						"UPDATE users SET used_gen_tokens = used_gen_tokens + 1 WHERE email = @Email",
						connection, transaction);

					updateCommand.Parameters.AddWithValue("@Email", email);

					updateResult = await updateCommand.ExecuteNonQueryAsync();
					Log.Info($"'users' table update: {updateResult} row(s) affected.");



					await using var updateCommand2 = new MySqlCommand(
						"UPDATE users_offline SET used_gen_tokens = used_gen_tokens + 1 WHERE id = @Id",
						connection, transaction);

					updateCommand2.Parameters.AddWithValue("@Id", id);

					update2Result = await updateCommand2.ExecuteNonQueryAsync();
					Log.Info($"'users_offline' table update (by email method): {update2Result} row(s) affected.");

				}
				else if (!string.IsNullOrWhiteSpace(id))
				{
					Log.Info($"Id provided: {id}. Updating 'users_offline'.");

					await using var updateCommand = new MySqlCommand(
						"UPDATE users_offline SET used_gen_tokens = used_gen_tokens + 1 WHERE id = @Id",
						connection, transaction);

					updateCommand.Parameters.AddWithValue("@Id", id);

					update3Result = await updateCommand.ExecuteNonQueryAsync();
					Log.Info($"'users_offline' table update (no linked email): {update3Result} row(s) affected.");

				}
				else
				{
					Log.Info("Neither email nor ID provided. No update performed.");
					return false;
				}

				await transaction.CommitAsync();
				Log.Info("Transaction committed. Update logic completed.");



				var success = updateResult > 0 && update2Result > 0 || update3Result > 0;
				Log.Info("Update result: " + (success ? "Success" : "No rows affected"));
				return success;
			}
			catch (Exception ex)
			{
				Log.Info($"Attempt {attempt + 1}/{maxRetries} failed: {ex.Message}");

				if (attempt >= maxRetries - 1)
				{
					Log.Info("Max retry attempts reached. Returning false.");
					return false; // Give up after max retries
				}

				await Task.Delay(3000); // Wait a bit before retrying
			}
		}

		return false;
	}

	#endregion
}

public class LogStatusChangedMessage : ValueChangedMessage<bool>
{
    public LogStatusChangedMessage(bool remember) : base(remember)
    {
    }
}

public class ConnectivityMessage : ValueChangedMessage<ConnectivityStatus>
{
    public ConnectivityMessage(ConnectivityStatus value) : base(value)
    { }
}
