using CommunityToolkit.Mvvm.Messaging;
using MySql.Data.MySqlClient;
using SkiaSharp.Extended.UI.Controls;
using Plugin.InAppBilling;
using Google.Protobuf;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Maui.Controls;
using System.Text;
using SkiaSharp.Views.Maui.Controls;
using Microsoft.Maui.Platform;
using System.Data.Common;
using System.Net;
using SkiaSharp;
using SkiaSharp.Extended;
using System.Net.Mail;
using System.Threading.Tasks;
using SQLite;
using MetadataExtractor.Formats.Jpeg;
using static Microsoft.Maui.ApplicationModel.Permissions;
using System.Net.NetworkInformation;
using Internal.Assets.Loader;
#if ANDROID
using Android.Views.InputMethods;
#endif

namespace QrXpress;

/// <summary>
/// A page that allows the user to log in to the app
/// </summary>
public partial class ConnectionPage : ContentPage
{
    private bool InternetConnectionAlert = true;
    private bool isAdmin;
    private bool passwordVisible = false;

    private Label BackLabel;
    private AutoResizingLabel signinLabel;
    private AutoResizingLabel marketingLabel;
    private Frame userFrame;
    private Entry pseudo;
    private Frame passFrame;
    private Entry pass;
    private Image invisibilityImage;
    private Image visibilityImage;
    private SKLottieView connectionAnimation;
    private Grid processingAnimationGrid;
    private SKLottieView processingAnimation;
    private StackLayout nothingWidget_1;
    private Label nothingLabel_1;
    private StackLayout nothingWidget_2;
    private Label nothingLabel_2;
    private Grid premiumGrid;
    private Frame premiumFrame_1;
    private Label premiumLabel_1;
    private Label premiumLabel_12;
    private Label premiumLabel_13;
    private Label premiumLabel_14;
    private Frame premiumFrame_2;
    private Label premiumLabel_2;
    private Label premiumLabel_22;
    private Label premiumLabel_23;
    private Label premiumLabel_24;
    private HorizontalStackLayout premiumLayout;
    private Label premiumContinueLabel;
    private HorizontalStackLayout rememberLayout;
    private CheckBox rememberCheckBox;
    private Label rememberLabel;
    private Button connectionButton;
    private Button devModeButton;
    private Grid suggestionLayout;
    private Label askLabel;
    private Label signup;

    private readonly LocalDbService _dbService;
    private readonly string _connectionString;
    private readonly IInAppBilling billing;
    private string email, id, verificationCode, hint, message;
    private OfflineUser user;
    private PendingTransactions pending;
    private int beneficiary;
    private bool isVerified, isAlertShown, rememberMe, already;

    /// <summary>
    /// Sign-in page; this device's offline user and pending row are loaded once it is built.
    /// </summary>
    public ConnectionPage(LocalDbService dbService)
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);

        _dbService = dbService;
        _connectionString = Git.GetCoString();
        billing = CrossInAppBilling.Current;

        SetLanguageUI();
        MainThread.BeginInvokeOnMainThread(async () => await InitializeOfflineElementsAsync());
    }

    private async Task InitializeOfflineElementsAsync()
    {
        id = await _dbService.GetOfflineUserIdAsync();
        user = await _dbService.GetInfoAsync(id);
        pending = await _dbService.GetPendingTransactionsAsync(id);
        beneficiary = user?.beneficiary ?? 0;
    }

    private void SetLanguageUI()
    {
        bool en = App.AppLanguage == "en";
        signinLabel.Text = en ? "Sign In" : "Connexion";
        marketingLabel.Text = en ? "Welcome back to QrXpress" : "Bon retour sur QrXpress";
        pseudo.Placeholder = en ? "Email" : "Adresse mail";
        pass.Placeholder = en ? "Password" : "Mot de passe";
        rememberLabel.Text = en ? "Remember me" : "Se souvenir de moi";
        askLabel.Text = en ? "Don't have an account yet?" : "Pas encore de compte ?";
        signup.Text = en ? "Sign up" : "S'inscrire";
        connectionButton.Text = UserSession.Instance.IsLoggedIn ? (en ? "Sign Out" : "Déconnexion") : (en ? "Sign In" : "Connexion");
    }

    // Puts the sign-in form back after an aborted attempt.
    private void AbordingConnexion()
    {
        connectionAnimation.IsVisible = false;
        nothingLabel_1.IsVisible = false;
        nothingLabel_2.IsVisible = false;
        userFrame.IsVisible = true;
        passFrame.IsVisible = true;
        rememberLayout.IsVisible = true;
        connectionButton.IsVisible = true;
        suggestionLayout.IsVisible = true;
    }

    // Puts the sign-in form back, emptied, after a failed attempt.
    private void FailingRefresh()
    {
        AbordingConnexion();
        pseudo.Text = string.Empty;
        pass.Text = string.Empty;
    }

    private async Task ShowToastMessageAsync(string a_dire)
    {
        await ToastHelper.ShowToastAsync(a_dire, 14, true);
    }

    private async Task ShowConnectionSucceededAsync()
    {
        message = App.AppLanguage == "en" ? "Connection succeeded!" : "Connexion réussie !";
        await ShowToastMessageAsync(message);
    }

    private async Task ShowFailureMessageAsync()
    {
        message = App.AppLanguage == "en" ? "Operation failed. Please try again." : "Échec de l'opération. Veuillez Réessayer.";
        await ShowToastMessageAsync(message);
    }

    private async Task ShowCheckingSubAsync()
    {
        message = App.AppLanguage == "en" ? "Checking your subscription..." : "Vérification de votre abonnement...";
        await ShowToastMessageAsync(message);
    }

    private async Task ShowNoSubMessageAsync()
    {
        message = App.AppLanguage == "en" ? "No active subscription found." : "Aucun abonnement actif trouvé.";
        await ShowToastMessageAsync(message);
    }

    // The e-mail does not match the one this device is linked to.
    private async Task IsEmailsMatchedAsync()
    {
        hint = App.AppLanguage == "en" ? "Failure" : "Échec";
        message = App.AppLanguage == "en"
            ? "This device is not linked to this email address."
            : "Cet appareil n'est pas lié à cette adresse e-mail.";
        await DisplayAlert($"{hint} ❌", message, "OK");
    }

    private async Task UpdateSaveTokensOffline()
    {
        if (user != null)
        {
            user.save_tokens += 1;
            await _dbService.Update(user);
            Preferences.Set("save_tokens", user.save_tokens);
        }
    }

    private async Task UpdateSaveTokensUI()
    {
        message = App.AppLanguage == "en" ? "Save tokens updated successfully!" : "Jetons de sauvergarde mis à jour!";
        await MainPage.Instance.UpdateTokenLabels(CancellationToken.None);
        await ShowToastMessageAsync(message);
    }

    private async Task UpdateSubscriptionOffline(DateTime transactionDate)
    {
        if (user != null)
        {
            user.paid = 1;
            user.sub_date = transactionDate;
            user.sub_end = transactionDate.AddMonths(1);
            await _dbService.Update(user);
            Preferences.Set("is_subscribed", true);
        }
    }

    private async Task UpdateSubscriptionUI()
    {
        message = App.AppLanguage == "en" ? "Subscription updated successfully!" : "Abonnement mise à jour avec succès!";
        await MainPage.Instance.UpdateTokenLabels(CancellationToken.None);
        await ShowToastMessageAsync(message);
    }

    protected override bool OnBackButtonPressed()
    {
        return true;
    }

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
        bool codeSent = false;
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
                                codeSent = true;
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
                // Once a code was mailed, a failure is not retried, so no second code or popup follows.
                if (attempt >= 3 || codeSent)
                {
                    message = App.AppLanguage == "fr"
                        ? "Une erreur s'est produite lors de la connexion. Veuillez réessayer."
                        : "An error occurred while connecting. Please try again.";
                    hint = App.AppLanguage == "en" ? "Error" : "Erreur";
                    connectionAnimation.IsVisible = false;
                    MainThread.BeginInvokeOnMainThread(FailingRefresh);
                    await DisplayAlert($"{hint} 🚫", message, "OK");
                    break;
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
        string password = pass.Text.Trim();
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

                        await ShowConnectionSucceededAsync();

                        if (beneficiary == 0)
                        {
                            var isGiftGiven = await IsGivingGiftAsync();
                            if (!isGiftGiven)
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

                        EventHandler onStarShown = null;
                        onStarShown = (s, e) =>
                        {
                            if (connectionAnimation.RepeatCount == 0)
                            {
                                // Removed once run, so a later sign-in on this page adds the only one.
                                connectionAnimation.AnimationCompleted -= onStarShown;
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
                        connectionAnimation.AnimationCompleted += onStarShown;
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

    private async Task<bool> DeleteGeneratedId()
    {
        Log.Info("DeleteGeneratedId() triggered.");

        const int maxRetries = 3;
        const int connectionTimeoutSeconds = 7;

        int rowsAffected = -1;

        var computedTimeoutString = $"{_connectionString};Connection Timeout={connectionTimeoutSeconds}";

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                // A new connection is opened on each attempt so a failed one is not reused; the
                // appended timeout limits how long opening can take, about 7 seconds here.
                await using var connection = new MySqlConnection(computedTimeoutString);
                await connection.OpenAsync();

                await using var transaction = await connection.BeginTransactionAsync();

                Log.Info($"Id provided: {id}. Deleting 'users_offline'.");

                await using (var cmd = new MySqlCommand("DELETE FROM users_offline WHERE id = @Id", connection, transaction))
                {
                    cmd.Parameters.AddWithValue("@Id", id);

                    rowsAffected = await cmd.ExecuteNonQueryAsync();
                    Log.Info($"'users' table delete: {rowsAffected} row(s) affected.");
                }

                await transaction.CommitAsync();
                Log.Info("Transaction committed. Delete logic completed.");

                // Zero deleted rows counts as failure even though the commit succeeded, for
                // example when the id was already removed.
                bool success = rowsAffected > 0;
                Log.Info($"Update result: {(success ? "Success" : "No rows affected")}");

                return success;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt}/{maxRetries} failed: {ex.Message}");

                if (attempt >= maxRetries)
                {
                    Log.Info("Max retry attempts reached. Returning false.");
                    return false;
                }

                // The fixed 3-second wait plus up to 7 seconds per open means a fully failing call
                // can take roughly 3 × 7 + 2 × 3 = 27 seconds.
                await Task.Delay(3000);
            }
        }

        // Reached only if the loop ends without returning, which the returns inside it never
        // allow.
        return false;
    }
    
    private async Task<bool> IsEmailsTheSame(string email)
    {
        const int maxRetries = 3;
        const int connectionTimeoutSeconds = 7;    

        var connectionBuilder = new MySqlConnectionStringBuilder(_connectionString)
            {
                ConnectionTimeout = connectionTimeoutSeconds
            };

        // The counter advances only in the catch, so a successful open and query ends the loop by
        // returning; only thrown exceptions use up the three attempts.
        for (int attempt = 0; attempt < maxRetries;)
        {
            try
            {
                await using var connection = new MySqlConnection(connectionBuilder.ConnectionString);
                await connection.OpenAsync();

                const string query = "SELECT linked_email FROM users_offline WHERE id = @id";

                await using var command = new MySqlCommand(query, connection);
                command.Parameters.AddWithValue("@id", id);

                await using var reader = await command.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                {
                    string emailToCheck = reader.IsDBNull(0) ? null : reader.GetString(0);

                    // Compare against the original email being passed in.
                    if (emailToCheck == email)
                    {
                        // Emails match.
                        return true;
                    }
                    else
                    {
                        // A row whose linked email differs, including a null one, returns false
                        // without retrying, since only exceptions are retried.
                        await IsEmailsMatchedAsync();
                        return false;
                    }
                }
                else
                {
                    // No row for this id is treated as a failure at once and is not retried.
                    await ShowFailureMessageAsync();
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {++attempt} failed: {ex.Message}");

                if (attempt >= maxRetries)
                {
                    Log.Info("Max retry attempts reached. Comparison failed.");
                    await ShowFailureMessageAsync();
                    return false;
                }

                await Task.Delay(3000);
            }
        }

        await ShowFailureMessageAsync();
        return false;
    }

    private async Task<bool> IsGivingGiftAsync()
    {
        Log.Info("IsGivingGiftAsync() triggered.");
        email = pseudo.Text.Trim();

        for (int retryCount = 0; retryCount < 3; retryCount++)
        {
            try
            {
                string connectionString = $"{_connectionString};Connection Timeout=7";
                await using (var connection = new MySqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    await using (var transaction = await connection.BeginTransactionAsync())
                    {
                        int updateUsersRowsAffected = 0;
                        int updateUsersOfflineRowsAffected = 0;

                        Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                        // 1.  Update users to "save_tokens = save_tokens + 1, beneficiary = 1" where email 
                        await using (var updateUsersCommand = new MySqlCommand(
                            "UPDATE users SET save_tokens = save_tokens + 1, beneficiary = 1 WHERE email = @Email",
                            connection, transaction))
                        {
                            updateUsersCommand.Parameters.AddWithValue("@Email", email);
                            updateUsersRowsAffected = await updateUsersCommand.ExecuteNonQueryAsync();
                            Log.Info($"'users' table update: {updateUsersRowsAffected} row(s) affected.");
                        }

                        // 2. Update users_offline to "beneficiary = 1" where id
                        await using (var updateUsersOfflineCommand = new MySqlCommand(
                            "UPDATE users_offline SET beneficiary = 1 WHERE id = @Id",
                            connection, transaction))
                        {
                            updateUsersOfflineCommand.Parameters.AddWithValue("@Id", id);
                            updateUsersOfflineRowsAffected = await updateUsersOfflineCommand.ExecuteNonQueryAsync();
                            Log.Info($"'users_offline' table update: {updateUsersOfflineRowsAffected} row(s) affected.");
                        }

                        // Commit the transaction only if all updates succeeded; else it is rolled back.
                        bool isSuccess = updateUsersRowsAffected > 0 && updateUsersOfflineRowsAffected > 0;
                        if (isSuccess)
                        {
                            await transaction.CommitAsync();
                            Log.Info("Transaction committed. Update logic completed.");
                        }

                        Log.Info("Update result: " + (isSuccess ? "Success" : "No rows affected"));

                        return isSuccess;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {retryCount + 1}/3 failed: {ex.Message}");
                if (retryCount + 1 >= 3)
                {
                    Log.Info("Max retry attempts reached. Returning false.");
                    return false;
                }
                await Task.Delay(3000); // Wait before retrying
            }
        }
        return false; // If all retries fail
    }

    private async Task<bool> UpdateSaveTokensIfNeededAsync()
    {
        Log.Info("UpdateSaveTokensIfNeededAsync() triggered.");

        int retryCount = 0;
        while (retryCount < 3)
        {
            try
            {
                // The signed-in e-mail: the sign-in empties pseudo before the premium tiles show.
                if (string.IsNullOrWhiteSpace(email))
                {
                    Log.Info("No email provided. No update performed.");
                    return false;
                }

                var connectionBuilder = new MySqlConnectionStringBuilder(_connectionString)
                {
                    ConnectionTimeout = 7
                };

                await using (var connection = new MySqlConnection(connectionBuilder.ConnectionString))

                {
                    await connection.OpenAsync();
                    await using (var transaction = await connection.BeginTransactionAsync())
                    {
                        Log.Info($"Email provided: {email}. Updating 'users'.");
                        await using (var updateCommand = new MySqlCommand("UPDATE users SET save_tokens = save_tokens + 1 WHERE email = @Email", connection, transaction))
                        {
                            updateCommand.Parameters.AddWithValue("@Email", email);
                            int usersTableRowsAffected = await updateCommand.ExecuteNonQueryAsync();
                            Log.Info($"'users' table update: {usersTableRowsAffected} row(s) affected.");

                            // Commit the transaction if all updates succeeded.
                            await transaction.CommitAsync();
                            Log.Info("Transaction committed. Update logic completed.");

                            bool success = usersTableRowsAffected > 0;
                            Log.Info("Update result: " + (success ? "Success" : "No rows affected"));
                            return success;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retryCount++;
                Log.Info($"Attempt {retryCount} failed: {ex.Message}");
                if (retryCount >= 3)
                {
                    Log.Info("Max retry attempts reached. Operation failed.");
                    return false;
                }
                await Task.Delay(3000);
            }
        }
        return false;
    }

    private async Task<bool> UpdateSubscriptionStatusAsync(DateTime transactionDate)
    {
        Log.Info("UpdateSubscriptionStatusAsync() triggered.");
        const int maxAttempts = 3;
        int attempt = 0;

        while (attempt < maxAttempts)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder(_connectionString) { ConnectionTimeout = 7 };
                await using var connection = new MySqlConnection(builder.ConnectionString);
                await connection.OpenAsync();
                await using var transaction = await connection.BeginTransactionAsync();
                await using var command = new MySqlCommand(@"
        UPDATE users 
        SET paid = 1, 
            sub_date = @transactionDate, 
            sub_end = DATE_ADD(@transactionDate, INTERVAL 1 MONTH) 
        WHERE email = @email", connection, transaction);

                command.Parameters.AddWithValue("@transactionDate", transactionDate);
                command.Parameters.AddWithValue("@email", email);

                int rowsAffected = await command.ExecuteNonQueryAsync();
                Log.Info($"'users' table updated: {rowsAffected} row(s) affected.");

                await transaction.CommitAsync();
                Log.Info("Transaction committed. Updating local user object.");

                bool success = rowsAffected > 0;
                Log.Info("Final update result: " + (success ? "Success" : "Partial/failed"));
                return success;
            }
            catch (Exception ex)
            {
                attempt++;
                Log.Info($"Attempt {attempt} failed: {ex.Message}");

                if (attempt >= maxAttempts)
                {
                    Log.Info("Max retry attempts reached. Operation failed.");
                    return false;
                }

                await Task.Delay(3000);
            }
        }

        return false;
    }

    private async Task<bool> UpdateTokensAsync()
    {
        Log.Info("UpdateTokensAsync() triggered.");
        const int maxAttempts = 3;
        const int connectionTimeoutSeconds = 7;
        int rowsAffected = -1;
        int tokensRead = -1;
        int attempt = 0;
        int usedGenTokens = user.used_gen_tokens;

        while (attempt < maxAttempts)
        {
            attempt++;
            try
            {
                string connectionString = $"{_connectionString};Connection Timeout={connectionTimeoutSeconds}";
                await using var connection = new MySqlConnection(connectionString);
                await connection.OpenAsync();
                await using var transaction = await connection.BeginTransactionAsync();

                await using (var updateCommand = new MySqlCommand("UPDATE users SET used_gen_tokens = @usedGenTokens WHERE email = @Email", connection, transaction))
                {
                    updateCommand.Parameters.AddWithValue("@usedGenTokens", usedGenTokens);
                    updateCommand.Parameters.AddWithValue("@Email", email);
                    rowsAffected = await updateCommand.ExecuteNonQueryAsync();
                    Log.Info($"'users' table update: {rowsAffected} row(s) affected.");
                }

                await using (var selectCommand = new MySqlCommand("SELECT save_tokens FROM users WHERE email = @Email", connection, transaction))
                {
                    selectCommand.Parameters.AddWithValue("@Email", email);
                    using (var reader = await selectCommand.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            user.save_tokens = reader.GetInt32(0);
                            await _dbService.Update(user);
                            tokensRead = 1;
                        }
                    }
                }

                await transaction.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                bool success = rowsAffected > 0 && tokensRead > 0;
                Log.Info("Update result: " + (success ? "Success" : "No rows affected"));
                return success;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt}/{maxAttempts} failed: {ex.Message}");

                if (attempt >= maxAttempts)
                {
                    Log.Info("Max retry attempts reached. Returning false.");
                    return false;
                }

                await Task.Delay(3000);
            }
        }

        return false;
    }

    private void ShowPassword_Tapped(object sender, TappedEventArgs e)
    {
        pass.IsPassword = false;
        passwordVisible = true;
        visibilityImage.IsVisible = true;
        invisibilityImage.IsVisible = false;
    }

    private void HidePassword_Tapped(object sender, TappedEventArgs e)
    {
        pass.IsPassword = true;
        passwordVisible = false;
        visibilityImage.IsVisible = false;
        invisibilityImage.IsVisible = true;
    }

    private void HidePremiumGrid_Tapped(object sender, TappedEventArgs e)
    {
        premiumGrid.IsVisible = false;
    }

    private void OpenSubscriptionTerms_Tapped(object sender, TappedEventArgs e)
    {
        Launcher.OpenAsync("https://terms.example/cgu_subscription.htm");
    }

    private async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        Page next = new SignUpPage();
        await Navigation.PushAsync(next);
    }

    #region Layout

    private static void SetThemeColor(BindableObject element, BindableProperty property)
    {
        element.SetAppThemeColor(property, Colors.White, Colors.Black);
    }

    private void InitializeComponent()
    {
        Shell.SetNavBarIsVisible(this, false);
        BackgroundColor = Color.FromArgb("#00C9A7");

        var mainGrid = new Grid { Margin = new Thickness(20) };
        for (int i = 0; i < 7; i++)
        {
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // Header
        var headerLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
        Grid.SetRow(headerLayout, 0);
        BackLabel = new Label
        {
            HeightRequest = 50,
            Padding = new Thickness(0, 0, 0, 25),
            Margin = new Thickness(0, 0, 10, 0),
            BackgroundColor = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        headerLayout.Children.Add(BackLabel);
        headerLayout.Children.Add(new Image
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 0, 0, 20),
            WidthRequest = 60,
            HeightRequest = 30
        });
        mainGrid.Children.Add(headerLayout);

        // Logo and titles
        var logoGrid = new Grid { Margin = new Thickness(0, 0, 0, 20), ColumnSpacing = 20 };
        Grid.SetRow(logoGrid, 1);
        logoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        logoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        logoGrid.Children.Add(new Image
        {
            Source = ImageSource.FromFile("qrxpress_logo.svg"),
            VerticalOptions = LayoutOptions.Center,
            WidthRequest = 80,
            HeightRequest = 80,
            Background = Brush.Transparent
        });

        var titleLayout = new StackLayout();
        Grid.SetColumn(titleLayout, 1);
        signinLabel = new AutoResizingLabel { FontAttributes = FontAttributes.Bold };
        SetThemeColor(signinLabel, Label.TextColorProperty);
        titleLayout.Children.Add(signinLabel);
        marketingLabel = new AutoResizingLabel { FontFamily = "VerilySerifMono" };
        SetThemeColor(marketingLabel, Label.TextColorProperty);
        titleLayout.Children.Add(marketingLabel);
        logoGrid.Children.Add(titleLayout);
        mainGrid.Children.Add(logoGrid);

        // Username
        userFrame = new Frame
        {
            Padding = new Thickness(10, 0),
            BorderColor = Color.FromArgb("#ECECEC"),
            Margin = new Thickness(0, 0, 0, 20),
            BackgroundColor = Color.FromArgb("#ECECEC")
        };
        Grid.SetRow(userFrame, 2);
        pseudo = new Entry { BackgroundColor = Colors.Transparent, FontSize = 14 };
        SetThemeColor(pseudo, Entry.TextColorProperty);
        userFrame.Content = pseudo;
        mainGrid.Children.Add(userFrame);

        // Password
        passFrame = new Frame
        {
            Padding = new Thickness(10, 0),
            BorderColor = Color.FromArgb("#ECECEC"),
            Margin = new Thickness(0, 0, 0, 20),
            BackgroundColor = Color.FromArgb("#ECECEC")
        };
        Grid.SetRow(passFrame, 3);
        var passLayout = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            VerticalOptions = LayoutOptions.Center
        };
        pass = new Entry { IsPassword = true, BackgroundColor = Colors.Transparent, FontSize = 14 };
        SetThemeColor(pass, Entry.TextColorProperty);
        passLayout.Children.Add(pass);

        invisibilityImage = new Image
        {
            Source = new FontImageSource { FontFamily = "MaterialIcons-Regular", Glyph = "\uE8F5", Color = Colors.Black },
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.EndAndExpand,
            WidthRequest = 24,
            HeightRequest = 24
        };
        Grid.SetColumn(invisibilityImage, 1);
        var showPasswordTap = new TapGestureRecognizer();
        showPasswordTap.Tapped += TapGestureRecognizer_Tapped_2;
        invisibilityImage.GestureRecognizers.Add(showPasswordTap);
        passLayout.Children.Add(invisibilityImage);

        visibilityImage = new Image
        {
            IsVisible = false,
            Source = new FontImageSource { FontFamily = "MaterialIcons-Regular", Glyph = "\uE8F4", Color = Colors.Black },
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.EndAndExpand,
            WidthRequest = 24,
            HeightRequest = 24
        };
        Grid.SetColumn(visibilityImage, 1);
        var hidePasswordTap = new TapGestureRecognizer();
        hidePasswordTap.Tapped += TapGestureRecognizer_Tapped_3;
        visibilityImage.GestureRecognizers.Add(hidePasswordTap);
        passLayout.Children.Add(visibilityImage);

        passFrame.Content = passLayout;
        mainGrid.Children.Add(passFrame);

        // Connection animation
        connectionAnimation = new SKLottieView
        {
            Source = new SKFileLottieImageSource { File = "pin_connection.json" },
            IsVisible = false,
            Padding = new Thickness(0, 30, 0, 0),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Background = Brush.Transparent,
            HeightRequest = 350,
            RepeatCount = -1
        };
        Grid.SetRow(connectionAnimation, 5);
        mainGrid.Children.Add(connectionAnimation);

        // Processing animation
        processingAnimationGrid = new Grid { BackgroundColor = Colors.Transparent, IsVisible = false };
        Grid.SetRow(processingAnimationGrid, 5);
        processingAnimationGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        var processingLayout = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent
        };
        processingAnimation = new SKLottieView
        {
            Source = new SKFileLottieImageSource { File = "evmevex_loading.json" },
            Padding = new Thickness(0, 0, 0, 20),
            Margin = new Thickness(0, 0, 0, -110),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Background = Brush.Transparent,
            HeightRequest = 250,
            WidthRequest = 150,
            RepeatCount = -1
        };
        processingLayout.Children.Add(processingAnimation);
        processingLayout.Children.Add(new Label
        {
            Text = "Processing...",
            TextColor = Color.FromArgb("#00C9A7"),
            FontAttributes = FontAttributes.Bold,
            VerticalTextAlignment = TextAlignment.Start,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0)
        });
        processingAnimationGrid.Children.Add(processingLayout);
        mainGrid.Children.Add(processingAnimationGrid);

        // Error messages
        nothingWidget_1 = new StackLayout { Orientation = StackOrientation.Horizontal, IsVisible = false };
        Grid.SetRow(nothingWidget_1, 3);
        nothingLabel_1 = new Label
        {
            HeightRequest = 50,
            Padding = new Thickness(0, 0, 0, 25),
            Margin = new Thickness(0, 0, 10, 0),
            BackgroundColor = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        nothingWidget_1.Children.Add(nothingLabel_1);
        nothingWidget_1.Children.Add(new Image
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 0, 0, 20),
            WidthRequest = 60,
            HeightRequest = 30
        });
        mainGrid.Children.Add(nothingWidget_1);

        nothingWidget_2 = new StackLayout { Orientation = StackOrientation.Horizontal, IsVisible = false };
        Grid.SetRow(nothingWidget_2, 4);
        nothingLabel_2 = new Label
        {
            HeightRequest = 50,
            Padding = new Thickness(0, 0, 0, 25),
            Margin = new Thickness(0, 0, 10, 0),
            BackgroundColor = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        nothingWidget_2.Children.Add(nothingLabel_2);
        nothingWidget_2.Children.Add(new Image
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 0, 0, 20),
            WidthRequest = 60,
            HeightRequest = 30
        });
        mainGrid.Children.Add(nothingWidget_2);

        // Premium offer
        premiumGrid = new Grid
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            ColumnSpacing = 10,
            RowSpacing = 20,
            BackgroundColor = Colors.Transparent,
            IsVisible = false
        };
        Grid.SetRow(premiumGrid, 5);
        premiumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        premiumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        premiumGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        premiumGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        premiumFrame_1 = new Frame
        {
            HeightRequest = 190,
            WidthRequest = 160,
            BorderColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End
        };
        premiumFrame_1.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#343434"), Colors.White);
        Grid.SetRow(premiumFrame_1, 0);
        Grid.SetColumn(premiumFrame_1, 0);
        var saveTokenTap = new TapGestureRecognizer();
        saveTokenTap.Tapped += TapGestureRecognizer_Tapped_4;
        premiumFrame_1.GestureRecognizers.Add(saveTokenTap);

        var premiumContent_1 = new Grid
        {
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(-10)
        };
        for (int i = 0; i < 4; i++)
        {
            premiumContent_1.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        }
        premiumLabel_1 = new Label
        {
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 18,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(0, 0, 0, 10)
        };
        SetThemeColor(premiumLabel_1, Label.TextColorProperty);
        Grid.SetRow(premiumLabel_1, 0);
        premiumContent_1.Children.Add(premiumLabel_1);
        premiumLabel_12 = new Label
        {
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 22,
            FontAttributes = FontAttributes.Bold
        };
        SetThemeColor(premiumLabel_12, Label.TextColorProperty);
        Grid.SetRow(premiumLabel_12, 1);
        premiumContent_1.Children.Add(premiumLabel_12);
        premiumLabel_13 = new Label
        {
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.End,
            FontSize = 18
        };
        SetThemeColor(premiumLabel_13, Label.TextColorProperty);
        Grid.SetRow(premiumLabel_13, 2);
        premiumContent_1.Children.Add(premiumLabel_13);
        premiumLabel_14 = new Label
        {
            VerticalTextAlignment = TextAlignment.End,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 12,
            FontFamily = "VerilySerifMono"
        };
        SetThemeColor(premiumLabel_14, Label.TextColorProperty);
        Grid.SetRow(premiumLabel_14, 3);
        premiumContent_1.Children.Add(premiumLabel_14);
        premiumFrame_1.Content = premiumContent_1;
        premiumGrid.Children.Add(premiumFrame_1);

        premiumFrame_2 = new Frame
        {
            BackgroundColor = Colors.Gold,
            HeightRequest = 190,
            WidthRequest = 160,
            BorderColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Start
        };
        Grid.SetRow(premiumFrame_2, 0);
        Grid.SetColumn(premiumFrame_2, 1);
        var subscriptionTap = new TapGestureRecognizer();
        subscriptionTap.Tapped += TapGestureRecognizer_Tapped_5;
        premiumFrame_2.GestureRecognizers.Add(subscriptionTap);

        var premiumContent_2 = new Grid
        {
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
            Margin = new Thickness(-10)
        };
        for (int i = 0; i < 4; i++)
        {
            premiumContent_2.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        }
        premiumLabel_2 = new Label
        {
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 18,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(0, 0, 0, 10)
        };
        SetThemeColor(premiumLabel_2, Label.TextColorProperty);
        Grid.SetRow(premiumLabel_2, 0);
        premiumContent_2.Children.Add(premiumLabel_2);
        premiumLabel_22 = new Label
        {
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 22,
            FontAttributes = FontAttributes.Bold
        };
        SetThemeColor(premiumLabel_22, Label.TextColorProperty);
        Grid.SetRow(premiumLabel_22, 1);
        premiumContent_2.Children.Add(premiumLabel_22);
        premiumLabel_23 = new Label
        {
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.End,
            FontSize = 18
        };
        SetThemeColor(premiumLabel_23, Label.TextColorProperty);
        Grid.SetRow(premiumLabel_23, 2);
        premiumContent_2.Children.Add(premiumLabel_23);
        premiumLabel_24 = new Label
        {
            VerticalTextAlignment = TextAlignment.End,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 12,
            FontFamily = "VerilySerifMono"
        };
        SetThemeColor(premiumLabel_24, Label.TextColorProperty);
        Grid.SetRow(premiumLabel_24, 3);
        premiumContent_2.Children.Add(premiumLabel_24);
        premiumFrame_2.Content = premiumContent_2;
        premiumGrid.Children.Add(premiumFrame_2);

        premiumLayout = new HorizontalStackLayout
        {
            Background = Brush.Transparent,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 5
        };
        Grid.SetRow(premiumLayout, 1);
        Grid.SetColumnSpan(premiumLayout, 2);
        premiumContinueLabel = new Label
        {
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Color.FromArgb("#6C63FF")
        };
        var continueTap = new TapGestureRecognizer();
        continueTap.Tapped += premiumContinueLabel_Tapped;
        premiumContinueLabel.GestureRecognizers.Add(continueTap);
        premiumLayout.Children.Add(premiumContinueLabel);
        premiumLayout.Children.Add(new Image
        {
            VerticalOptions = LayoutOptions.Center,
            WidthRequest = 25,
            HeightRequest = 25,
            Background = Brush.Transparent,
            Source = new FontImageSource { FontFamily = "MaterialIcons-Regular", Glyph = "\uE5C8", Color = Color.FromArgb("#6C63FF") }
        });
        premiumGrid.Children.Add(premiumLayout);
        mainGrid.Children.Add(premiumGrid);

        // Remember me
        rememberLayout = new HorizontalStackLayout { Margin = new Thickness(0, 10, 0, 0) };
        Grid.SetRow(rememberLayout, 4);
        rememberCheckBox = new CheckBox();
        SetThemeColor(rememberCheckBox, CheckBox.ColorProperty);
        rememberCheckBox.CheckedChanged += rememberCheckBox_CheckedChanged;
        rememberLayout.Children.Add(rememberCheckBox);
        rememberLabel = new Label { FontSize = 13, Padding = new Thickness(0, 11) };
        SetThemeColor(rememberLabel, Label.TextColorProperty);
        rememberLayout.Children.Add(rememberLabel);
        mainGrid.Children.Add(rememberLayout);

        // Buttons
        var buttonsLayout = new VerticalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent
        };
        Grid.SetRow(buttonsLayout, 5);
        connectionButton = new Button
        {
            WidthRequest = 250,
            Margin = new Thickness(0, 40, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb("#6C63FF")),
            FontSize = 16
        };
        SetThemeColor(connectionButton, Button.TextColorProperty);
        connectionButton.Clicked += Button_Clicked;
        buttonsLayout.Children.Add(connectionButton);
        devModeButton = new Button
        {
            WidthRequest = 250,
            Margin = new Thickness(0, 40, 0, 0),
            Background = Brush.Red,
            IsEnabled = false,
            IsVisible = false,
            FontSize = 16
        };
        SetThemeColor(devModeButton, Button.TextColorProperty);
        buttonsLayout.Children.Add(devModeButton);
        mainGrid.Children.Add(buttonsLayout);

        // Account suggestion
        suggestionLayout = new Grid
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(10, 0, 10, 0)
        };
        Grid.SetRow(suggestionLayout, 6);
        suggestionLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        suggestionLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        askLabel = new Label
        {
            FontSize = 13,
            Background = Brush.Transparent,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 10, 0, 0)
        };
        SetThemeColor(askLabel, Label.TextColorProperty);
        suggestionLayout.Children.Add(askLabel);
        signup = new Label
        {
            FontSize = 13,
            BackgroundColor = Colors.Transparent,
            HeightRequest = 50,
            HorizontalOptions = LayoutOptions.Center,
            TextColor = Color.FromArgb("#6C63FF"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        Grid.SetColumn(signup, 1);
        var signupTap = new TapGestureRecognizer();
        signupTap.Tapped += TapGestureRecognizer_Tapped;
        signup.GestureRecognizers.Add(signupTap);
        suggestionLayout.Children.Add(signup);
        mainGrid.Children.Add(suggestionLayout);

        Content = mainGrid;
    }

    #endregion
}
