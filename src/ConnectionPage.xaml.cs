using CommunityToolkit.Mvvm.Messaging;
using MySql.Data.MySqlClient;
using SkiaSharp.Extended.UI.Controls;
using Plugin.InAppBilling;
using Google.Protobuf;
using System.Security.Cryptography;

namespace QrXpress;

public partial class ConnectionPage : ContentPage
{
    private async void Button_Clicked(object sender, EventArgs e)
    {
        connectionAnimation.IsVisible = true;
        nothingLabel_1.IsVisible = true;
        nothingLabel_2.IsVisible = true;
        userFrame.IsVisible = false;
        passFrame.IsVisible = false;
        rememberLayout.IsVisible = false;
        connectionButton.IsVisible = false;
        suggestionLayout.IsVisible = false;

        email = pseudo.Text.Trim();
        string password = pass.Text.Trim();
        if(connectionButton.Text == "Déconnexion" || connectionButton.Text == "Sign Out")
        {
            UserSession.Instance.LogOut();
            message = App.AppLanguage == "en"
                ? "Disconnection performed successfully!"
                : "Déconnexion effectuée avec succès!";
            await DisplayAlert("Info ⚠️", message, "OK");
            connectionButton.Text = "Connexion";
            MainThread.BeginInvokeOnMainThread(AbordingConnexion);
            rememberCheckBox.IsEnabled = true;
            pseudo.IsEnabled = true;
            pass.IsEnabled = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            MainThread.BeginInvokeOnMainThread(AbordingConnexion);
            if (App.AppLanguage == "fr")
                await DisplayAlert("Attention ⛔", "Veuillez remplir tous les champs.", "OK");
            else
                await DisplayAlert("Warning ⛔", "Please fill in all fields.", "OK");
            return;
        }

        if (!await IsEmailsTheSame(email))
        {
            connectionAnimation.IsVisible = false;
            MainThread.BeginInvokeOnMainThread(FailingRefresh);
            return;
        }

        string query = "SELECT username FROM users WHERE email = @email AND password = @password";

        int attempt = 0;
        while (attempt < 3)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder(_connectionString)
                {
                    ConnectionTimeout = 7
                };
                using (var connection = new MySqlConnection(builder.ConnectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@email", email);
                        command.Parameters.AddWithValue("@password", password); 

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (reader.HasRows && await reader.ReadAsync())
                            {
                                verificationCode = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
                                bool emailSent = await EmailHelper.SendVerificationCode(email, verificationCode);
                                if (!emailSent)
                                {
                                    message = App.AppLanguage == "en" 
                                        ? "Failed to send verification email. Please try again."
                                        : "Impossible d'envoyer un e-mail de vérification. Veuillez réessayer.";
                                    hint = App.AppLanguage == "en" ? "Error" : "Erreur";
                                    connectionAnimation.IsVisible = false;
                                    MainThread.BeginInvokeOnMainThread(FailingRefresh);
                                    await DisplayAlert($"{hint} 🚫", message, "OK");
                                    return;
                                }
                                await ShowVerificationPopup(email);
                            }
                            else
                            {
                                message = App.AppLanguage == "fr"
                                    ? "Adresse e-mail ou mot de passe incorrect."
                                    : "Incorrect email address or password.";
                                hint = App.AppLanguage == "en" ? "Failure" : "Échec";
                                connectionAnimation.IsVisible = false;
                                MainThread.BeginInvokeOnMainThread(FailingRefresh);
                                await DisplayAlert($"{hint} ❌", message, "OK");
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Login attempt {++attempt} failed: {ex.Message}");
                if (attempt >= 3)
                {
                    message = App.AppLanguage == "fr"
                        ? "Une erreur s'est produite lors de la connexion. Veuillez réessayer."
                        : "An error occurred while connecting. Please try again.";
                    hint = App.AppLanguage == "en" ? "Error" : "Erreur";
                    connectionAnimation.IsVisible = false;
                    MainThread.BeginInvokeOnMainThread(FailingRefresh);
                    await DisplayAlert($"{hint} 🚫", message, "OK");
                }
                await Task.Delay(3000);
            }
        }
    }

    private async Task ShowVerificationPopup(string email)
    {
        var popup = new VerificationPopup();
        await this.Navigation.PushModalAsync(popup);

        var promptTask = popup.GetResultAsync();
        var timeoutTask = Task.Delay(TimeSpan.FromMinutes(2));

        var completedTask = await Task.WhenAny(promptTask, timeoutTask);

        if (completedTask == timeoutTask)
        {
            connectionAnimation.IsVisible = false;
            popup.Cancel();
            await this.Navigation.PopModalAsync();
            TimeoutVerification();
            pseudo.Text = "";
            pass.Text = "";
            isAlertShown = false;
            userFrame.IsVisible = true;
            passFrame.IsVisible = true;
            rememberLayout.IsVisible = true;
            connectionButton.IsVisible = true;
            suggestionLayout.IsVisible = true;
        }
        else
        {
            await this.Navigation.PopModalAsync();
            if (await promptTask == verificationCode)
            {
                isVerified = true;
                await GetUserLoggedIn();
            }
            else
            {
                hint = App.AppLanguage == "en" ? "Error" : "Erreur";
                if (App.AppLanguage == "en")
                    await DisplayAlert($"{hint} 🚫", "Invalid verification code.", "OK");
                else
                    await DisplayAlert($"{hint} 🚫", "Code invalide.", "OK");
                connectionAnimation.IsVisible = false;
                userFrame.IsVisible = true;
                passFrame.IsVisible = true;
                pseudo.Text = string.Empty;
                pass.Text = string.Empty;
                rememberLayout.IsVisible = true;
                connectionButton.IsVisible = true;
                suggestionLayout.IsVisible = true;
            }
        }
    }

    private async void TimeoutVerification()
    {
        isVerified = false;
        if (App.AppLanguage == "en")
            await DisplayAlert("Timeout❗", "Verification timed out. Please try again.", "OK");
        else
            await DisplayAlert("Fin de délai❗", "Délai de vérification écoulé. Veuillez réessayer.", "OK");
    }

    public async Task<bool> UpdateTokensAsync()
    {
        try
        {
            var (saveTokens, subscription) = await _dbService.GetTokensAsync(email);
            await billing.ConnectAsync(true);
            var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);
            foreach (var purchase in purchases)
            {
                if (purchase.ProductId == "qrxpress_savetoken")
                {
                    saveTokens++;
                }
                else if (purchase.ProductId == "qrxpress_subs")
                {
                    subscription = purchase.TransactionDateUtc;
                }
            }

            if(user != null)
            {
                user.subscription = subscription;
                user.save_tokens = saveTokens;
                await _dbService.Update(user);
            }

            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                await UpdateUserAsync(email, saveTokens, subscription);
                await MainPage.Instance.UpdateTokenLabels(CancellationToken.None);
                await ((MainTabbedPage)Application.Current.MainPage).UpdatePremiumStatus();
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Info(ex.Message);
            return false;
        }
    }
    private async Task GetUserLoggedIn()
    {
        if (!isVerified)
        {
            if (App.AppLanguage == "en")
                await DisplayAlert("Error 🚫", "Email verification failed.", "OK");
            else
                await DisplayAlert("Erreur 🚫", "Echec de la vérification de l'email.", "OK");
            connectionAnimation.IsVisible = false;
            userFrame.IsVisible = true;
            passFrame.IsVisible = true;
            pseudo.Text = string.Empty;
            pass.Text = string.Empty;
            rememberLayout.IsVisible = true;
            connectionButton.IsVisible = true;
            suggestionLayout.IsVisible = true;
            return;
        }

        email = pseudo.Text.Trim();
        string password = pass.Text;
        using (var connection = new MySqlConnection(_connectionString))
        {
            await connection.OpenAsync();
            string query = "SELECT username FROM users WHERE email = @email AND password = @password";
            using (var command = new MySqlCommand(query, connection))
            {
                command.Parameters.AddWithValue("@email", email);
                command.Parameters.AddWithValue("@password", password);

                using (var reader = await command.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        string username = reader.GetString(0);
                        rememberMe = rememberCheckBox.IsChecked;
                        UserSession.Instance.LogIn(username, email, rememberMe);

                        if (user != null)
                        {
                            user.linked_email = email;
                            await _dbService.Update(user);
                        }

                        await UpdateTokensAsync();

                        var anim = new SKFileLottieImageSource
                        {
                            File = "running_star.json"
                        };

                        var margin = connectionAnimation.Margin;
                        margin.Bottom = 0;
                        margin.Top = 0;
                        margin.Left = -20;
                        margin.Right = -20;

                        await ShowConnectionSucceedbAsync();

                        if (beneficiary == 0)
                        {
                            var hasPendingTransaction = await IsGivingGiftAsync();
                            if (hasPendingTransaction == false)
                            {
                                if (pending != null)
                                {
                                    pending.beneficiary = 1;
                                    await _dbService.Update(pending);
                                    WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(true));
                                    await DisplayAlert(
                                        App.AppLanguage == "en" ? "Gift Pending" : "Cadeau en attente",
                                        App.AppLanguage == "en"
                                            ? "Hang tight! Your gift couldn’t be delivered just yet — it will arrive once data syncing is complete 😇"
                                            : "Patience ! Votre cadeau n’a pas encore pu être livré — il arrivera une fois la synchronisation des données terminée 😇",
                                        "OK");
                                }
                            }
                            else
                            {
                                if (user != null)
                                {
                                    user.save_tokens++;
                                    user.beneficiary++;
                                    await _dbService.Update(user);
                                }
                                await DisplayAlert(
                                    App.AppLanguage == "fr" ? "Profitez !" : "Enjoy !",
                                    App.AppLanguage == "fr" ? "Vous avez obtenu un jeton de sauvegarde gratuitement 😎" : "You have obtained a backup token for free 😎",
                                    "OK");
                            }
                        }

                        await RestoreSubscriptionAsync();

                        pseudo.Text = "";
                        pass.Text = "";
                        isAlertShown = false;
                        userFrame.IsVisible = false;
                        passFrame.IsVisible = false;
                        rememberLayout.IsVisible = false;
                        connectionButton.IsVisible = false;
                        suggestionLayout.IsVisible = false;

                        connectionAnimation.Margin = margin;
                        connectionAnimation.HorizontalOptions = LayoutOptions.Start;
                        connectionAnimation.WidthRequest = 450;

                        connectionAnimation.Source = anim;
                        connectionAnimation.RepeatCount = 0;

                        connectionAnimation.AnimationCompleted += (s, e) =>
                        {
                            if (connectionAnimation.RepeatCount == 0)
                            {
                                connectionAnimation.IsVisible = false;
                                nothingWidget_1.IsVisible = true;
                                nothingWidget_2.IsVisible = true;
                                premiumGrid.IsVisible = true;
                                MainPage.Instance?.UpdateTokenLabels(CancellationToken.None);
                                if (App.AppLanguage == "en")
                                {
                                    premiumLabel_1.Text = "Standard";
                                    premiumLabel_12.Text = "$ 1.99";
                                    premiumLabel_13.Text = "/ Code";
                                    premiumLabel_14.Text = "One token for saving";
                                    premiumLabel_2.Text = "Gold";
                                    premiumLabel_22.Text = "$ 9.99";
                                    premiumLabel_23.Text = "/ Month";
                                    premiumLabel_24.Text = "Unlimited access";
                                    premiumContinueLabel.Text = "Continue without premium access";
                                }
                                else
                                {
                                    premiumLabel_1.Text = "Standard";
                                    premiumLabel_12.Text = "1,99 $";
                                    premiumLabel_13.Text = "/ Code";
                                    premiumLabel_14.Text = "Un jeton pour enregistrer";
                                    premiumLabel_2.Text = "Or";
                                    premiumLabel_22.Text = "9,99 $";
                                    premiumLabel_23.Text = "/ Mois";
                                    premiumLabel_24.Text = "Accès illimité";
                                    premiumContinueLabel.Text = "Continuer sans abonnement premium";
                                }
                            }
                        };
                    }
                    else
                    {
                        connectionAnimation.IsVisible = false;
                        MainThread.BeginInvokeOnMainThread(FailingRefresh);
                        await ShowFailureMessageAsync();
                    }
                }
            }
        }
    }

    private void TapGestureRecognizer_Tapped_2(object sender, TappedEventArgs e)
    {
        pass.IsPassword = !pass.IsPassword;
        invisibilityImage.IsVisible = !invisibilityImage.IsVisible;
        visibilityImage.IsVisible = !visibilityImage.IsVisible;
    }
    private void TapGestureRecognizer_Tapped_3(object sender, TappedEventArgs e)
    {
        pass.IsPassword = !pass.IsPassword;
        invisibilityImage.IsVisible = !invisibilityImage.IsVisible;
        visibilityImage.IsVisible = !visibilityImage.IsVisible;
    }

    private async void premiumContinueLabel_Tapped(object sender, TappedEventArgs e)
    {
        if (App.AppLanguage == "fr")
            await Application.Current.MainPage.DisplayAlert("Un petit redémarrage 😇", "Pour bien terminer la configuration, redémarre juste l’appli. Promis, c’est rapide !", "C’est noté");
        else
            await Application.Current.MainPage.DisplayAlert("Just a Quick Restart 😇", "To finish setting things up, please restart the app. It’ll only take a second!", "Got it");
        Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
    }
    private async void rememberCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        Preferences.Set("RememberMe", rememberCheckBox.IsChecked);
    }

    private async void TapGestureRecognizer_Tapped_4(object sender, TappedEventArgs e)
    {
        if (!await BillingManager.Instance.PurchaseSaveTokenAsync())
        {
            await ShowFailureMessageAsync();
            return;
        }
        if(await UpdateSaveTokensIfNeededAsync())
        {
            await UpdateSaveTokensOffline();
            await UpdateSaveTokensUI();
        }
        else
        {
            await UpdateSaveTokensOffline();
            await UpdateSaveTokensUI();
            if (pending != null)
            {
                pending.save_tokens++;
                await _dbService.Update(pending);
                WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(true));
            }
        }
    }

    public async Task<bool> UpdateSaveTokensIfNeededAsync()
    {
        if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            return false;

        try
        {
            var accounts = await _dbService.GetAllAccountsAsync();
            user = accounts.FirstOrDefault(acc => acc.current && acc.logged_in);

            if (user != null && !string.IsNullOrEmpty(user.linked_email))
            {
                int tokens = await DataService.GetSaveTokenFromDb(user.linked_email).ConfigureAwait(false);
                if (tokens > user.save_tokens)
                {
                    await UpdateSaveTokensOffline(user.linked_email);
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.Info($"Save token check failed: {ex.Message}");
            return false;
        }
    }

    private async void TapGestureRecognizer_Tapped_5(object sender, TappedEventArgs e)
    {
        if (!await BillingManager.Instance.PurchaseSubscriptionAsync())
        {
            await ShowFailureMessageAsync();
            return;
        }
                
        var transactionDate = await RetrievingTransactionDateAsync();
        Log.Info(transactionDate.ToString());
        
        if(transactionDate == DateTime.MinValue)
            transactionDate = await RetrievingTransactionDateAsync();

        if(await UpdateSubscriptionStatusAsync(transactionDate))
        {
            await UpdateSubscriptionOffline(transactionDate);
            await UpdateSubscriptionUI();
        }
        else
        {
            await UpdateSubscriptionOffline(transactionDate);
            await UpdateSubscriptionUI();
            if (pending != null)
            {
                pending.transaction_date = transactionDate;
                await _dbService.Update(pending);
                WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(true));
            }
        }
        await Navigation.PopToRootAsync();

    }

    private async Task RestoreSubscriptionAsync()
    {
        await ShowCheckingSubAsync();
        already = await BillingManager.Instance.RestorePurchasesAsync();

        if (!already)
        {
            await ShowNoSubMessageAsync();
            return;
        }
        var transactionDate = await RetrievingTransactionDateAsync();
        Log.Info(transactionDate.ToString());

        if (transactionDate == DateTime.MinValue)
            transactionDate = await RetrievingTransactionDateAsync();

        if(await UpdateSubscriptionStatusAsync(transactionDate))
        {
            await UpdateSubscriptionOffline(transactionDate);
            await UpdateSubscriptionUI();
        }
        else
        {
            await UpdateSubscriptionOffline(transactionDate);
            await UpdateSubscriptionUI();
            if (pending != null)
            {
                pending.transaction_date = transactionDate;
                await _dbService.Update(pending);
                WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(true));
            }
        }
        await Navigation.PopToRootAsync();
    }

    private async Task<DateTime> RetrievingTransactionDateAsync()
    {
        Log.Info("RetrievingTransactionDateAsync() triggered.");
        var transactionDate = DateTime.MinValue;
        try
        {
            await billing.ConnectAsync(true);
            foreach (var purchase in await billing
                .GetPurchasesAsync(ItemType.Subscription))
            {
                transactionDate = purchase.TransactionDateUtc;                
            }
            return transactionDate;
        }
        catch (Exception ex)
        {
            Log.Info($"Retrieving transaction date failed: {ex.Message}");
            return transactionDate;
        }
        finally
        {
            billing?.DisconnectAsync();
        }
    }

    public async Task<bool> UpdateSubscriptionStatusAsync(DateTime transactionDate)
    {
        if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            return false;

        try
        {
            var accounts = await _dbService.GetAllAccountsAsync();
            user = accounts.FirstOrDefault(acc => acc.current && acc.logged_in);

            if (user != null && !string.IsNullOrEmpty(user.linked_email))
            {
                var (saveTokens, dbTransactionDate) = await DataService.GetProductPurchasesAsync(user.linked_email);
                if (transactionDate.Date > dbTransactionDate?.Date)
                {
                    await UpdateSubscriptionOfflineAndOnline(transactionDate);
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.Info($"Subscription status update failed: {ex.Message}");
            return false;
        }
    }
}
