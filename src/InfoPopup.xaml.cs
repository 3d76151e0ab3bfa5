/*
 * Shows a popup with the offline user's generation tokens, save tokens and remaining subscription
 * days. The constructor sets the label texts for the current app language and resets them whenever
 * a language-change message arrives. It also queues a main-thread load of the offline user's id
 * and record from the local database service to get the linked email. When the check animation
 * finishes a single run, the rows appear with their loading grids and UpdateTokenLabels queries
 * the remote MySQL users table by that email. Each loading grid is then replaced by its value, or
 * on any exception all rows are hidden and a retry message is shown.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using MySql.Data.MySqlClient;

namespace QrXpress;

public partial class InfoPopup : Popup
{
    private OfflineUser user;
    private string id;
    private string email;
    /// <summary>
    /// Local database service that supplies the offline user id and that user's stored record.
    /// </summary>
    private readonly LocalDbService _dbService;

    public InfoPopup(LocalDbService dbService)
    {
        InitializeComponent();
        _dbService = dbService;
        
        // Registered against this popup, so every LanguageChangedMessage rewrites the three row
        // captions in the new language.
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (r, msg) =>
        {
            SetLanguageUI(); // neue Texte setzen
        });

        // Queued rather than awaited, so the constructor returns before id, user and email are
        // filled in.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await InitializeOfflineElementsAsync();
        });

        SetLanguageUI();
        
        // A RepeatCount of 0 means the animation played once; only that completion reveals the
        // rows and starts the server query.
        checkAnimation.AnimationCompleted += (s, e) =>
        {
            // Nur bei Einmal-Abspielung interpretieren
            if (checkAnimation.RepeatCount == 0)
            {
                // Animation ausblenden
                checkAnimation.IsVisible = false;

                closeLabel.IsVisible = true;
                genTokenLayout.IsVisible = true;
                genTokenLabel_.IsVisible = true;
                processingAnimationGrid_1.IsVisible = true;
                saveTokenLayout.IsVisible = true;
                saveTokenLabel_.IsVisible = true;
                processingAnimationGrid_2.IsVisible = true;
                subscriptionLayout.IsVisible = true;
                subscriptionLabel_.IsVisible = true;
                processingAnimationGrid_3.IsVisible = true;
                
                // Nun können wir endlich den Rest auf dem Bildschirm einblenden
                UpdateTokenLabels();
            }
        };
    }
    
    /// <summary>
    /// Runs in order: the stored offline user id, then the record for that id, then the email
    /// copied from its linked_email field.
    /// </summary>
    private async Task InitializeOfflineElementsAsync()
    {
        id = await _dbService.GetOfflineUserIdAsync();
        user = await _dbService.GetInfoAsync(id);
        email = user.linked_email;
    }

    /// <summary>
    /// Only "en" selects English; any other language value falls through to the French captions.
    /// </summary>
    private void SetLanguageUI() {
        if(App.AppLanguage == "en") {
            genTokenLabel.Text = "Generation token(s)";
            saveTokenLabel.Text = "Save token(s)";
            subscriptionLabel.Text = "Gold day(s) left";
        } else {
            genTokenLabel.Text = "Jeton(s) création";
            saveTokenLabel.Text = "Jeton(s) sauvergarde";
            subscriptionLabel.Text = "Jour(s) Or restants";
        }
    }
    
    private async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {

        await CloseAsync();
    }

    /// <summary>
    /// Opens a fresh connection for each call and reads the counts for the row whose email matches
    /// the field set during initialization.
    /// </summary>
    public async Task UpdateTokenLabels()
    {
        try{
            string connectionString = Internal.Assets.Loader.Git.GetCoString();
        
            // UTC_DATE() comes from the database server, so remaining days are measured against
            // the server's date rather than the device clock.
            string query = "SELECT used_gen_tokens, save_tokens, sub_end, UTC_DATE() AS server_date FROM users WHERE email = @email";

            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                await connection.OpenAsync();
                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@email", email);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        // Only the first matching row is used; with no row, the labels and loading
                        // grids keep their current state.
                        if (await reader.ReadAsync())
                        {
                            int genTokenValue = reader.GetInt32(0);
                            int saveTokenValue = reader.GetInt32(1);
                            DateTime serverDate = reader.GetDateTime(3);
                            // A NULL sub_end is replaced by the server date, so a user without a
                            // subscription shows 0 days.
                            DateTime subEnd = reader.IsDBNull(2) ? serverDate : reader.GetDateTime(2);

                            // If sub_end is ten days after the server date, Days is 10; an end
                            // date already past yields a negative count.
                            TimeSpan subTime = subEnd - serverDate;
                            int days = subTime.Days;

                            // Ladeanimation verstecken
                            processingAnimationGrid_1.IsVisible = false;
                            genTokenLabel__.IsVisible = true;
                            // Generation Token befüllen
                            genTokenLabel__.Text = genTokenValue.ToString();

                            // Ladeanimation verstecken
                            processingAnimationGrid_2.IsVisible = false;
                            saveTokenLabel__.IsVisible = true;
                            // Save Token befüllen
                            saveTokenLabel__.Text = saveTokenValue.ToString();

                            // Ladeanimation verstecken
                            processingAnimationGrid_3.IsVisible = false;
                            subscriptionLabel__.IsVisible = true;
                            // Abo Label befüllen
                            subscriptionLabel__.Text = days.ToString();
                        }
                    }
                }
                // Closes the connection explicitly; the using block disposes it afterwards as
                // well.
                await connection.CloseAsync();
            }
        }
        catch (Exception ex){
            // Any failure in opening, querying or reading lands here and is only logged, with the
            // exception message appended.
            Log.Info("Server failed. Could not retrieve data: " + ex.Message);
            // Alle Ladeanimationen verstecken
            processingAnimationGrid_1.IsVisible = false;
            processingAnimationGrid_2.IsVisible = false;
            processingAnimationGrid_3.IsVisible = false;

            // Zeilen verstecken
            genTokenLayout.IsVisible = false;
            saveTokenLayout.IsVisible = false;
            subscriptionLayout.IsVisible = false;

            // Werte verstecken
            genTokenLabel_.IsVisible = false;
            saveTokenLabel_.IsVisible = false;
            subscriptionLabel_.IsVisible = false;
            genTokenLabel__.IsVisible = false;
            saveTokenLabel__.IsVisible = false;
            subscriptionLabel__.IsVisible = false;
            // The refresh row is the only part left visible, carrying a message in English or, for
            // any other language, in French.
            refreshLayout.IsVisible = true;
            if (App.AppLanguage == "en")
            {
                refreshLabel_.Text = "An error has occurred. Please try again.";
            }
            else
            {
                refreshLabel_.Text = "Une erreur s'est produite. Veuillez réessayer.";
            }
        }
    }
}
