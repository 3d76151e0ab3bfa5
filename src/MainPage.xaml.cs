using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;
using MySql.Data.MySqlClient;
using Plugin.InAppBilling;
using ZXing.Net.Maui;

namespace QrXpress;

public partial class MainPage : ContentPage
{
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
        // is started without await, so OnAppearing goes on while the label loops.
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
                if (m.Value) // is resolving
                {
                    // The flag is set before the retry so the resolve call sees that a resolve was
                    // requested.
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
        catch (TaskCanceledException)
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
}
