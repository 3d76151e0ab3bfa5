/*
 * Lets the signed-in user change the password, and optionally the username, stored in a remote
 * MySQL users table, with texts in English or French. The constructor reads the connection string,
 * follows theme messages and queues loading of the local offline user record on the main thread.
 * On save, changeButton_Clicked hides the form and validates the three password entries. It then
 * checks the current password against the row for the cached email and runs an update, retrying
 * only on MySqlException. Form visibility doubles as state: OnBackButtonPressed blocks going back
 * while the frames are hidden, and otherwise needs two presses within two seconds.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;
using MySql.Data.MySqlClient;
using System.Data;
using Internal.Assets.Loader;
namespace QrXpress;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SecurityPage : ContentPage
{
    /// <summary>
    /// Set by the first back press and cleared by a delayed continuation two seconds later; a
    /// second press while it is true lets the page go back.
    /// </summary>
    private bool isBackPressedOnce = false;
    private readonly string? _connectionString;
    private readonly LocalDbService _dbService;
    private OfflineUser user;
    /// <summary>
    /// Starts as the app's theme when the page is built, or null without a current application, and
    /// is then updated by the ThemeChangedMessage handler registered in the constructor.
    /// </summary>
    public AppTheme? currentTheme = Application.Current?.UserAppTheme;
    /// <summary>
    /// Source for the toast now showing, kept so that the next toast can cancel it before starting
    /// its own.
    /// </summary>
    private CancellationTokenSource? _toastCancellationTokenSource;
	/// <summary>
	/// Filled by InitializeOfflineElementsAsync; email is the key that both SQL statements in
	/// changeButton_Clicked match on.
	/// </summary>
	private string id;
	private string email;
	private string? message;

    public SecurityPage(LocalDbService dbService)
	{
		InitializeComponent ();

        _dbService = dbService;
        // Read once here; each save attempt builds its own connection from this string.
        _connectionString = Git.GetCoString();

        WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, (r, message) =>
        {
            currentTheme = message.Value;
        });

         // A constructor cannot await, so loading is queued; email can still be null when Save is
         // tapped, which the click handler checks for.
         MainThread.BeginInvokeOnMainThread(async () =>
         {
             await InitializeOfflineElementsAsync();
         });

        SetLanguageUI();
    }

	private async Task InitializeOfflineElementsAsync()
	{
		id = await _dbService.GetOfflineUserIdAsync();
		// Needs the id from the previous call, so the two lookups must run in this order.
		user = await _dbService.GetInfoAsync(id);

		email = user.linked_email;	
	}

    private async Task ShowToastMessageAsync(string a_dire)
    {
        // On the first toast the source is null and both calls do nothing.
        _toastCancellationTokenSource?.Cancel();
        _toastCancellationTokenSource?.Dispose();

        _toastCancellationTokenSource = new CancellationTokenSource();

        await ToastHelper.ShowToastAsync(a_dire, fontSize: 14, isLong: true, _toastCancellationTokenSource.Token);
    }

    private async Task ShowFailureMessageAsync()
    {
        // Any language value other than "en" gets the French text.
        message = App.AppLanguage == "en"
            ? "Operation failed. Please try later."
            : "Échec de l'opération. Réessayer plus tard.";

        ShowToastMessageAsync(message);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Runs on every appearance, so the navigation bar stays hidden after returning to this
        // page.
        NavigationPage.SetHasNavigationBar(this, false);

    }

    protected override bool OnBackButtonPressed()
    {

        // changeButton_Clicked hides these frames while a save runs and after success, so a back
        // press then is swallowed and returning true keeps the page.
        if (!userFrame.IsVisible && !passFrame.IsVisible && !newPassFrame.IsVisible)
        {
            message = App.AppLanguage == "en"
            ? "Action not allowed in this context."
            : "Action non autorisée dans ce contexte.";

            Toast.Make(message, ToastDuration.Short, 14).Show();
            return true;
        }

        message = App.AppLanguage == "en"
        ? "Press back again to go back."
        : "Appuyez encore pour revenir.";


        // A second press inside the two-second window falls to the base handler, which does the
        // default back navigation.
        if (isBackPressedOnce)
        {
            return base.OnBackButtonPressed();
        }

        isBackPressedOnce = true;
        Toast.Make(message, ToastDuration.Short, 14).Show();


        // Resets the flag after 2000 ms: presses at 0 s and 1.5 s go back, while presses at 0 s
        // and 2.5 s each only show the toast. The task is discarded and its false result is
        // unused.
        _ = Task.Delay(2000).ContinueWith(_ =>
        {
            isBackPressedOnce = false;
            return false;
        });


        // True marks the press as handled, so the page stays.
        return true;
    }

    private void SetLanguageUI()
    {
        // Only "en" selects English; any other value takes the French branch.
        if (App.AppLanguage == "en")
        {
            // A null, empty or blank session username shows the generic greeting instead.
            if (string.IsNullOrWhiteSpace(UserSession.Instance.Username))
            {
                titleLabel.Text = $"Dear client";
            }
            else
            {
                titleLabel.Text = $"{UserSession.Instance.Username}";
            }

            marketingLabel.Text = $"Touch your security !";

            pseudo.Placeholder = "Username";
            pass.Placeholder = "Password";
            newPass.Placeholder = "New Password";
            pass_confirmed.Placeholder = "Confirmation";
            infoLabel.Text = "(Optional)";
            changeButton.Text = "Save";
        }
        else
        {
            if (string.IsNullOrWhiteSpace(UserSession.Instance.Username))
            {
                titleLabel.Text = $"Cher client";
            }
            else
            {
                titleLabel.Text = $"{UserSession.Instance.Username}";
            }

            marketingLabel.Text = $"Gérez votre sécurité !";

            pseudo.Placeholder = "Nom d'utilisateur";
            pass.Placeholder = "Mot de passe";
            newPass.Placeholder = "Nouveau mot de oasse";
            pass_confirmed.Placeholder = "Confirmation";
            infoLabel.Text = "(Facultatif)";
            changeButton.Text = "Enregistrer";
        }

    }

    /// <summary>
    /// Flips masking of pass and swaps which eye image shows; handler 2 does the same, so either
    /// image toggles the field and the two images stay opposite.
    /// </summary>
    private void TapGestureRecognizer_Tapped_1(object sender, TappedEventArgs e)
    {
        pass.IsPassword = !pass.IsPassword;
        invisibilityImage.IsVisible = !invisibilityImage.IsVisible;
        visibilityImage.IsVisible = !visibilityImage.IsVisible;
    }

    private void TapGestureRecognizer_Tapped_2(object sender, TappedEventArgs e)
    {
        pass.IsPassword = !pass.IsPassword;
        invisibilityImage.IsVisible = !invisibilityImage.IsVisible;
        visibilityImage.IsVisible = !visibilityImage.IsVisible;
    }

    /// <summary>
    /// Same toggle as handlers 1 and 2, applied to newPass and its own image pair.
    /// </summary>
    private void TapGestureRecognizer_Tapped_3(object sender, TappedEventArgs e)
    {
        newPass.IsPassword = !newPass.IsPassword;
        invisibilityImage_.IsVisible = !invisibilityImage_.IsVisible;
        visibilityImage_.IsVisible = !visibilityImage_.IsVisible;
    }

    private void TapGestureRecognizer_Tapped_4(object sender, TappedEventArgs e)
    {
        newPass.IsPassword = !newPass.IsPassword;
        invisibilityImage_.IsVisible = !invisibilityImage_.IsVisible;
        visibilityImage_.IsVisible = !visibilityImage_.IsVisible;
    }

    /// <summary>
    /// Same toggle again, for pass_confirmed and its image pair.
    /// </summary>
    private void TapGestureRecognizer_Tapped_5(object sender, TappedEventArgs e)
    {
        pass_confirmed.IsPassword = !pass_confirmed.IsPassword;
        invisibilityImage__.IsVisible = !invisibilityImage__.IsVisible;
        visibilityImage__.IsVisible = !visibilityImage__.IsVisible;
    }

    private void TapGestureRecognizer_Tapped_6(object sender, TappedEventArgs e)
    {
        pass_confirmed.IsPassword = !pass_confirmed.IsPassword;
        invisibilityImage__.IsVisible = !invisibilityImage__.IsVisible;
        visibilityImage__.IsVisible = !visibilityImage__.IsVisible;
    }

    private async void changeButton_Clicked(object sender, EventArgs e)
    {
        // The form is hidden before any check, so every exit that does not succeed has to show the
        // same six elements again, as the branches below do.
        connectionAnimation.IsVisible = true;

        passFrame.IsVisible = false;
        newPassFrame.IsVisible = false;
        confirmed_passFrame.IsVisible = false;
        infoLabel.IsVisible = false;
        userFrame.IsVisible = false;
        changeButton.IsVisible = false;

        string username = pseudo.Text;
        string password = pass.Text;
        string new_password = newPass.Text;
        string confirmed_password = pass_confirmed.Text;

        // Username is not required: left blank, only the password changes.
        if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(new_password) || string.IsNullOrWhiteSpace(confirmed_password))
        {
            connectionAnimation.IsVisible = false;

            passFrame.IsVisible = true;
            newPassFrame.IsVisible = true;
            confirmed_passFrame.IsVisible = true;
            infoLabel.IsVisible = true;
            userFrame.IsVisible = true;
            changeButton.IsVisible = true;

            if (App.AppLanguage == "fr")
            {
                await DisplayAlert("Attention ❌", "Veuillez remplir tous les champs svp.", "OK");
            }
            else
            {
                await DisplayAlert("Warning ❌", "Please fill in all fields.", "OK");
            }
        }
        else if(newPass.Text != pass_confirmed.Text)
        {
            connectionAnimation.IsVisible = false;

            passFrame.IsVisible = true;
            newPassFrame.IsVisible = true;
            confirmed_passFrame.IsVisible = true;
            infoLabel.IsVisible = true;
            userFrame.IsVisible = true;
            changeButton.IsVisible = true;
            if (App.AppLanguage == "fr")
            {
                await DisplayAlert("Attention ❌", "Le mot de passe doit être strictement identique dans les deux champs.", "OK");
            }
            else
            {
                await DisplayAlert("Warning ❌", "Password must be strictly identical in two fiels.", "OK");
            }

            // Only the two new-password entries are cleared; the current password stays filled.
            newPass.Text = "";
            pass_confirmed.Text = "";
        }
        else
        {
            // Covers a Save tap made before the constructor's queued load has finished.
            if (email == null) await InitializeOfflineElementsAsync();

            string checkQuery = "SELECT COUNT(*) FROM users WHERE email = @email AND password = @password";

			// The username column is written only when a username was typed; the parameter added
			// below follows the same test.
			string updateQuery = string.IsNullOrWhiteSpace(username) ? "UPDATE users SET password = @password WHERE email = @email"
			                                                         : "UPDATE users SET username = @username, password = @password WHERE email = @email";
		

            // Up to three attempts 3000 ms apart; with the 7-second connect timeout, three
            // timeouts and two waits take roughly 27 seconds before the failure toast.
            int maxRetries = 3;
            int delayBetweenRetriesMs = 3000;
            int attempt = 0;
            bool success = false;

            while (attempt < maxRetries && !success)
            {
                try
                {
                    attempt++;

                    // Connect timeout set to 7 seconds, whatever the stored string says.
                    var builder = new MySqlConnectionStringBuilder(_connectionString)
                    {
                        ConnectionTimeout = 7
                    };

                    using (var connection = new MySqlConnection(builder.ConnectionString))
                    {
                        await connection.OpenAsync();

                        using (MySqlCommand checkCommand = new MySqlCommand(checkQuery, connection))
                        {
                            checkCommand.Parameters.AddWithValue("@email", email);
                            checkCommand.Parameters.AddWithValue("@password", password);

                            // Counts rows that match both the email and the current password; zero
                            // means that pair was not found.
                            int count = Convert.ToInt32(await checkCommand.ExecuteScalarAsync());

                            if (count <= 0)
                            {
                                await DisplayAlert(
                                    App.AppLanguage == "fr" ? "Erreur 🚫" : "Error 🚫",
                                    App.AppLanguage == "fr" ? "Utilisateur introuvable!" : "User not found!",
                                    "OK");

                                // Leaves the retry loop with success still false, so the form is
                                // shown again below.
                                break;
                            }
                        }

                        using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, connection))
                        {
                            updateCommand.Parameters.AddWithValue("@password", new_password);
                            updateCommand.Parameters.AddWithValue("@email", email);

							if (!string.IsNullOrWhiteSpace(username))
							{
								updateCommand.Parameters.AddWithValue("@username", username);
							}

                            // The connection was opened above; this reopens it only if it closed
                            // between the two commands.
                            if (connection.State != ConnectionState.Open)
                            {
                                await connection.OpenAsync();
                            }

                            int rowsAffected = await updateCommand.ExecuteNonQueryAsync();

                            if (rowsAffected <= 0)
                            {
                                await DisplayAlert(
                                    App.AppLanguage == "fr" ? "Erreur 🚫" : "Error 🚫",
                                    App.AppLanguage == "fr" ? "Aucune mise à jour effectuée." : "No update was made.",
                                    "OK");                          

                                // Ends the loop without retrying; a zero row count is not treated
                                // as a connection error.
                                break;
                            }

							// This local message hides the field of the same name inside this
							// block.
							string message = string.IsNullOrWhiteSpace(username) ? (App.AppLanguage == "fr" ? "Votre mot de passe a été modifié!" : "Your password has been modified!")
																				 : (App.AppLanguage == "fr" ? "Votre mot de passe ainsi que votre nom d'utilisateur ont été modifiés!" : "Your password and username have been modified!");

                            await DisplayAlert("Succès 😎" ,message, "OK");

                            pass.Text = "";
                            newPass.Text = "";
                            pass_confirmed.Text = "";
                            pseudo.Text = "";

                            userFrame.IsVisible = false;
                            newPassFrame.IsVisible = false;
                            passFrame.IsVisible = false;
                            confirmed_passFrame.IsVisible = false;
                            changeButton.IsVisible = false;

                            await Navigation.PopToRootAsync();

                            // Set after navigating, so it also stops the loop and skips restoring
                            // the form.
                            success = true;
                        }
                    }
                }
                catch (MySqlException)
                {
                    // The third MySqlException shows the failure toast, and the loop ends because
                    // attempt now equals maxRetries.
                    if (attempt >= maxRetries)
                    {
                        await ShowFailureMessageAsync();
                        
                    }
                    else
                    {
                        await Task.Delay(delayBetweenRetriesMs);
                    }
                }
                catch (Exception)
                {
                    // Any other exception is not retried.
                    await ShowFailureMessageAsync();
                    break;
                }
            }

            // Reached after every break and after the final retry fails; all leave success false.
            if (!success)
            {
                connectionAnimation.IsVisible = false;

                passFrame.IsVisible = true;
                newPassFrame.IsVisible = true;
                confirmed_passFrame.IsVisible = true;
                infoLabel.IsVisible = true;
                userFrame.IsVisible = true;
                changeButton.IsVisible = true;
            }
        }

    }
}
