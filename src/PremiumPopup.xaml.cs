/*
 * Shows two purchase options, a single save token and a monthly subscription, and carries each
 * purchase through the billing call, a MySQL update of the users row matched by email, and a
 * matching update of the local user record and Preferences. The constructor loads the local user,
 * its pending record and the session email in the background. It also subscribes to connectivity,
 * transaction-resolving and language messages, so the tap handlers can check the cached _status
 * and _IsTransactionResolving fields. A purchase is refused with a toast when offline or while a
 * transaction is resolving, and leads to SignUpPage when there is no email. When the server update
 * reports no affected row, the local change is still made, the pending record is updated and
 * IsTransactionResolvingMessage(true) is broadcast.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using Internal.Assets.Loader;
using MySql.Data.MySqlClient;
using Plugin.InAppBilling;
using SkiaSharp;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics.Text;
using System;
using System.Threading.Tasks;
using static Microsoft.Maui.ApplicationModel.Platform;

namespace QrXpress;

public partial class PremiumPopup : Popup
{
    private readonly LocalDbService _dbService;
    /// <summary>
    /// id and email are filled by InitializeOfflineElementsAsync, while message is scratch text
    /// that is overwritten before each toast.
    /// </summary>
    private string id, email, message;
    /// <summary>
    /// Used only by RetrievingTransactionDateAsync; the purchases themselves go through
    /// BillingManager.Instance.
    /// </summary>
    private IInAppBilling billing;
    private readonly string _connectionString;
    /// <summary>
    /// Belongs to the toast currently showing and is replaced each time a new toast starts.
    /// </summary>
    private CancellationTokenSource _toastCancellationTokenSource;

    /// <summary>
    /// Last status received from ConnectivityMessage; both purchase handlers go on only when it
    /// equals Connected.
    /// </summary>
    private ConnectivityStatus _status;
    private OfflineUser user;
    /// <summary>
    /// Updated only after a server update fails; when it is null, such a failure leaves no pending
    /// entry.
    /// </summary>
    private PendingTransactions pending;
    /// <summary>
    /// Set from IsTransactionResolvingMessage; while it is true, both purchase handlers stop with
    /// the syncing toast.
    /// </summary>
    private bool _IsTransactionResolving;

    public PremiumPopup(LocalDbService dbService)
	{
        InitializeComponent();
        _dbService = dbService;
        _connectionString = Git.GetCoString();
        billing = CrossInAppBilling.Current;

        // Loading is posted rather than awaited, so id, user, pending and email stay null until it
        // completes; a tap before then sees a blank email and is sent to sign-up.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await InitializeOfflineElementsAsync();
        });

        this.Opened += (s, e) =>
        {
            // Registrations are redone on every Opened, and WeakReferenceMessenger throws when the
            // same recipient registers twice for one message type, so each Register is preceded by
            // Unregister.
            WeakReferenceMessenger.Default.Unregister<IsTransactionResolvingMessage>(this);

            WeakReferenceMessenger.Default.Register<IsTransactionResolvingMessage>(this, (r, m) =>
            {
                // Posted to the main thread so the flag is written on the same thread as the tap
                // handlers that read it.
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

            // Seeds _status right away, because a ConnectivityMessage may not arrive before the
            // first tap.
            UpdateConnectivityUI(ConnectivityService.Instance.GetCurrentStatus());
        };

        // Registered once per instance, not per open, so labels are localized again whenever the
        // language changes.
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (r, msg) =>
        {
            SetLanguageUI();
        });

        SetLanguageUI();

        // The close label, about grid and both purchase frames stay hidden until the animation
        // completes with RepeatCount at 0.
        connectionAnimation.AnimationCompleted += (s, e) =>
        {
            if (connectionAnimation.RepeatCount == 0)
            {
                connectionAnimation.IsVisible = false;

                closeLabel.IsVisible = true;
                aboutGrid.IsVisible = true;
                premiumFrame_1.IsVisible = true;
                premiumFrame_2.IsVisible = true;
            }
        };
    }
    /// <summary>
    /// Only the three listed statuses are copied; any other value leaves _status at its previous
    /// value.
    /// </summary>
    private void UpdateConnectivityUI(ConnectivityStatus status)
    {
        switch (status)
        {
            case ConnectivityStatus.Connected:
                _status = ConnectivityStatus.Connected;
                break;
            case ConnectivityStatus.WaitingForNetwork:
                _status = ConnectivityStatus.WaitingForNetwork;
                break;
            case ConnectivityStatus.Connecting:
                _status = ConnectivityStatus.Connecting;
                break;
        }
    }
    private void UpdateTransactionResolving(bool resolved)
    {
        if (resolved)
            _IsTransactionResolving = true;
        else
            _IsTransactionResolving = false;
    }
    /// <summary>
    /// id is read first because it keys both the user and the pending lookups; email comes from
    /// UserSession, not from the stored user.
    /// </summary>
    private async Task InitializeOfflineElementsAsync()
    {
        id = await _dbService.GetOfflineUserIdAsync();
        user = await _dbService.GetInfoAsync(id);
        pending = await _dbService.GetPendingTransactionsAsync(id);

        email = UserSession.Instance.Email;
    }
    private async Task ShowToastMessageAsync(string a_dire)
    {
        // The previous toast's source is cancelled and disposed before a new one is made, so only
        // the latest message stays on screen.
        _toastCancellationTokenSource?.Cancel();
        _toastCancellationTokenSource?.Dispose();

        _toastCancellationTokenSource = new CancellationTokenSource();
        await ToastHelper.ShowToastAsync(a_dire, 14, true, _toastCancellationTokenSource.Token);
    }
    private async Task ShowFailureMessageAsync()
    {
        // Only the exact value "en" gives English; any other AppLanguage value gets French, as in
        // every message below.
        message = App.AppLanguage == "en" ? "Operation failed. Please try again." : "Échec de l'opération. Veuillez Réessayer.";
        ShowToastMessageAsync(message);
    }
    private async Task ShowNotConnectedMessageAsync()
    {
        message = App.AppLanguage == "en" ?
            "Sign in to access more fantastic features. Hurry up dear!" :
            "Connectez-vous pour accéder à de nouvelles fonctionnalités.";

        await ShowToastMessageAsync(message);
    }
    private async Task IsDataSyncingMessageAsync()
    {
        message = App.AppLanguage == "en" ?
            "Data syncing. Please wait until the operation is complete." :
            "Synchronisation des données. Veuillez patienter.";

        await ShowToastMessageAsync(message);
    }
    private async Task ShowNoInternetMessageAsync()
    {
        message = App.AppLanguage == "en" ?
            "No internet connection. Please check your network." :
            "Aucune connexion internet. Veuillez réssayer.";

        await ShowToastMessageAsync(message);
    }
    /// <summary>
    /// Any language other than "en" shows French; the prices here must stay in step with the HTML
    /// text built in TapGestureRecognizer_Tapped_3.
    /// </summary>
    private void SetLanguageUI()
    {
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
            processingLabel.Text = "Processing...";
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
            processingLabel.Text = "Traitement...";
        }
    }      
    /// <summary>
    /// Adds one token locally and writes the new count to the "save_tokens" preference, e.g. 2
    /// becomes 3 in both places; nothing happens when user is null.
    /// </summary>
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
        // MainPage labels are refreshed before the confirmation toast starts.
        await MainPage.Instance.UpdateTokenLabels(CancellationToken.None);
        ShowToastMessageAsync(message);
    }
    /// <summary>
    /// sub_end is one calendar month after the transaction date, and AddMonths clamps to the
    /// month's end, e.g. 31 January gives 28 February (29 in a leap year), as the server's DATE_ADD
    /// does; "is_subscribed" is set to true.
    /// </summary>
    private async Task UpdateSubscriptionOffline(DateTime transactionDate)
    {
        Log.Info($"UpdateSubscriptionOffline() triggered.");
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
        Log.Info($"UpdateSubscriptionUI() triggered");
        message = App.AppLanguage == "en" ? "Subscription updated successfully!" : "Abonnement mise à jour avec succès!";
        await MainPage.Instance.UpdateTokenLabels(CancellationToken.None);
        ShowToastMessageAsync(message);
    }
    /// <summary>
    /// Makes up to three attempts, each with a 7-second connection timeout and a 3-second pause
    /// after a failed one, so three timeouts wait about 7+3+7+3+7 = 27 seconds. A blank email
    /// returns false at once without retrying. Zero matched rows is not an exception, so it returns
    /// false without a retry.
    /// </summary>
    public async Task<bool> UpdateSaveTokensIfNeededAsync()
    {
        Log.Info($"UpdateSaveTokensIfNeededAsync() triggered.");
        var attemptCount = 0;
        while (attemptCount < 3)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    Log.Info("No email provided. No update performed.");
                    return false;
                }

                // Copies the stored connection string and overrides only ConnectionTimeout.
                var builder = new MySqlConnectionStringBuilder(_connectionString)
                {
                    ConnectionTimeout = 7
                };

                await using var connection = new MySqlConnection(builder.ConnectionString);
                await connection.OpenAsync();

                // Disposing the transaction without a commit rolls it back, so an exception before
                // CommitAsync leaves the row unchanged before the retry.
                await using var transaction = await connection.BeginTransactionAsync();

                // The increment runs in SQL, so the server adds to its own current count instead
                // of overwriting it with a client value.
                const string updateUser = @"UPDATE users SET save_tokens = save_tokens + 1 WHERE email = @Email";

                Log.Info($"Email provided: {email}. Updating 'users'.");
                await using var commandUsers = new MySqlCommand(updateUser, connection, transaction);
                commandUsers.Parameters.AddWithValue("@Email", email);
                int rows = await commandUsers.ExecuteNonQueryAsync();
                Log.Info($"'users' table update: {rows} row(s) affected.");

                await transaction.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                // For example, an email with no users row gives rows = 0 and therefore false,
                // which sends the caller down the pending-record branch.
                bool success = rows > 0;
                Log.Info($"Update result: {(success ? "Success" : "No rows affected")}");
                return success;
            }
            catch (Exception ex)
            {
                attemptCount++;
                Log.Info($"Attempt {attemptCount} failed: {ex.Message}");
                // The third failure returns false; the pause only happens after the first and
                // second failures.
                if (attemptCount >= 3)
                {
                    Log.Info($"Max retry attempts reached. Operation failed.");
                    return false;
                }
                await Task.Delay(3000);
            }
        }
        return false;
    }
    /// <summary>
    /// Save-token handler: the checks run in order (connectivity, then the resolving flag, then
    /// email). After a successful purchase the local count and the UI are updated in both branches;
    /// only the branch where the server update fails also touches the pending record and broadcasts
    /// the resolving message.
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

        if (string.IsNullOrWhiteSpace(email))
        {
            // With no email, the user gets a sign-in toast, SignUpPage is pushed and the popup
            // closes without any purchase.
            ShowNotConnectedMessageAsync();
            await Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.PushAsync(new SignUpPage());
            await this.CloseAsync();
            return;
        }

        // The options are hidden while billing runs, so the same popup cannot start a second
        // purchase.
        MainThread.BeginInvokeOnMainThread(() => SetLoadingState(true));

        bool isBuySuccessful = await BillingManager.Instance.PurchaseSaveTokenAsync();

        if (isBuySuccessful == false)
        {
            await ShowFailureMessageAsync();
            // After a failed purchase the loading state is cleared, so the options reappear and
            // the popup stays open.
            MainThread.BeginInvokeOnMainThread(() => SetLoadingState(false));
            return;
        }

        if (await UpdateSaveTokensIfNeededAsync())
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
                // Grows by one for each purchase whose server update failed, e.g. two such
                // failures add 2 to its earlier value.
                pending.save_tokens += 1;
                await _dbService.Update(pending);
                WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(true));
            }
        }

        await this.CloseAsync();
    }
    /// <summary>
    /// The processing grid and the popup content are shown in turn, never together.
    /// </summary>
    private void SetLoadingState(bool isLoading)
    {
        processingAnimationGrid.IsVisible = isLoading;
        closeLabel.IsVisible = !isLoading; 
        aboutGrid.IsVisible = !isLoading;
        premiumFrame_1.IsVisible = !isLoading;
        premiumFrame_2.IsVisible = !isLoading;
    }
    /// <summary>
    /// Uses the same retry scheme as UpdateSaveTokensIfNeededAsync but has no email check of its
    /// own, so it relies on the caller's check. sub_end is computed server-side with DATE_ADD from
    /// the same date that is used locally.
    /// </summary>
    public async Task<bool> UpdateSubscriptionStatusAsync(DateTime transactionDate)
    {
        Log.Info($"UpdateSubscriptionStatusAsync() triggered.");
        var attemptCount = 0;
        while (attemptCount < 3)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder(_connectionString)
                {
                    ConnectionTimeout = 7 // Tentative de connexion de 7 secondes max
                };
                await using var connection = new MySqlConnection(builder.ConnectionString);
                await connection.OpenAsync();

                await using var transaction = await connection.BeginTransactionAsync();

                const string updateUsers = @"
            UPDATE users 
            SET paid = 1, 
                sub_date = @transactionDate, 
                sub_end = DATE_ADD(@transactionDate, INTERVAL 1 MONTH) 
            WHERE email = @email";

                await using var commandUsers = new MySqlCommand(updateUsers, connection, transaction);
                commandUsers.Parameters.AddWithValue("@transactionDate", transactionDate);
                commandUsers.Parameters.AddWithValue("@email", email);
                int rows = await commandUsers.ExecuteNonQueryAsync();
                Log.Info($"'users' table updated: {rows} row(s) affected.");

                await transaction.CommitAsync();

                Log.Info("Transaction committed. Updating local user object.");
                bool success = rows > 0;
                Log.Info($"Final update result: {(success ? "Success" : "Partial/failed")}");
                return success;
            }
            catch (Exception ex)
            {
                attemptCount++;
                Log.Info($"Attempt {attemptCount} failed: {ex.Message}");
                if (attemptCount >= 3)
                {
                    Log.Info($"Max retry attempts reached. Operation failed.");
                    return false;
                }
                await Task.Delay(3000);
            }
        }
        return false;
    }
    /// <summary>
    /// Connects, lists subscription purchases and keeps the TransactionDateUtc of the last one
    /// enumerated; no purchases or any exception yields DateTime.MinValue, and the disconnect in
    /// finally runs in every case.
    /// </summary>
    private async Task<DateTime> RetrievingTransactionDateAsync()
    {
        Log.Info($"RetrievingTransactionDateAsync() triggered.");
        DateTime transactionDate = DateTime.MinValue;
        try
        {
            await billing.ConnectAsync();
            var purchases = await billing.GetPurchasesAsync(ItemType.Subscription);
            foreach (var purchase in purchases)
                transactionDate = purchase.TransactionDateUtc;
            return transactionDate;
        }
        catch (Exception e)
        {
            Log.Info($"Retrieving transaction date failed: {e.Message}");
            return transactionDate;
        }
        finally { billing?.DisconnectAsync(); }
    }
    /// <summary>
    /// Subscription handler with the same three checks as the save-token handler. When
    /// RestorePurchasesAsync reports an existing premium purchase, the store's subscription
    /// management page is opened instead of buying again, and the popup stays open with loading
    /// cleared.
    /// </summary>
    private async void TapGestureRecognizer_Tapped_1(object sender, TappedEventArgs e)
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

        if (string.IsNullOrWhiteSpace(email))
        {
            ShowNotConnectedMessageAsync();
            await Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.PushAsync(new SignUpPage());
            await this.CloseAsync();
            return;
        }

        MainThread.BeginInvokeOnMainThread(() => SetLoadingState(true));

        bool hasPremiumPurchase = await BillingManager.Instance.RestorePurchasesAsync();

        if (hasPremiumPurchase == true)
        {
            string productId = "subscription_premium";
            string packageName = "com.EvraTia.qrxpress";
            await Launcher.OpenAsync($"https://play.google.com/store/account/subscriptions?sku={productId}&package={packageName}");
            MainThread.BeginInvokeOnMainThread(() => SetLoadingState(false));
            return;
        }

        Log.Info($"Else condition triggered.");

        bool isBuySuccessful = await BillingManager.Instance.PurchaseSubscriptionAsync();

        if (isBuySuccessful == false)
        {
            await ShowFailureMessageAsync();
            MainThread.BeginInvokeOnMainThread(() => SetLoadingState(false));
            return;
        }

        // MinValue means no date was found, so retrieval is tried once more; a second MinValue is
        // passed unchanged to the server and local updates.
        DateTime transactionDate = await RetrievingTransactionDateAsync();
        Log.Info(transactionDate.ToString());

        if (transactionDate == DateTime.MinValue)
            transactionDate = await RetrievingTransactionDateAsync();

        if (await UpdateSubscriptionStatusAsync(transactionDate) == true)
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
                // The pending record keeps the transaction date only when the server update
                // failed.
                pending.transaction_date = transactionDate;
                await _dbService.Update(pending);
                WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(true));
            }
        }

        await this.CloseAsync();
    }
    private async void TapGestureRecognizer_Tapped_2(object sender, TappedEventArgs e)
    {
        await this.CloseAsync();
    }
    /// <summary>
    /// Builds localized HTML describing both options and shows it in TipsPopup through the current
    /// MainPage; if Application.Current or MainPage is null, nothing is shown.
    /// </summary>
    private void TapGestureRecognizer_Tapped_3(object sender, TappedEventArgs e)
    {
        string message;

        if (App.AppLanguage == "en")
        {
            message =
            "<p>Two premium options are available to enhance your experience:</p>" +
            "<ul>" +
                "<li>" +
                    "<b>Standard</b> ($1.99 per code): Grants one save token to store a generated QR Code.<br/>" +
                    "The more tokens you own, the higher your daily generation limit becomes:<br/>" +
                    "→ With 1 token: limit increases from 3 to 5 codes per day.<br/>" +
                    "→ With 2 tokens: limit increases from 5 to 10 codes per day.<br/>" +
                    "→ Beyond 2 tokens: the daily limit remains capped at 10." +
                "</li><br/>" +
                "<li>" +
                    "<b>Gold</b> ($9.99/month): A subscription that unlocks unlimited access to all features, including saving and daily generation." +
                "</li>" +
            "</ul>";
        }
        else
        {
            message =
            "<p>Deux options premium sont disponibles pour améliorer votre expérience :</p>" +
            "<ul>" +
                "<li>" +
                    "<b>Standard</b> (1,99 $ par code) : Donne un jeton pour enregistrer un QR Code généré.<br/>" +
                    "Plus vous avez de jetons, plus votre limite quotidienne de génération augmente :<br/>" +
                    "→ Avec 1 jeton : la limite passe de 3 à 5 codes par jour.<br/>" +
                    "→ Avec 2 jetons : elle passe de 5 à 10 codes par jour.<br/>" +
                    "→ Au-delà de 2 jetons : la limite quotidienne reste plafonnée à 10." +
                "</li><br/>" +
                "<li>" +
                    "<b>Or</b> (9,99 $/mois) : Un abonnement qui débloque un accès illimité à toutes les fonctionnalités, y compris l’enregistrement et la génération quotidienne." +
                "</li>" +
            "</ul>";
        }
        // Créez et affichez votre popup personnalisé
        var popup = new TipsPopup(message);
        Microsoft.Maui.Controls.Application.Current?.MainPage?.ShowPopup(popup);
    }
}
