using System.Timers;
using System.Security.Cryptography;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MySql.Data.MySqlClient;
using ZXing;
using ZXing.Net.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using System.Diagnostics.CodeAnalysis;


namespace QrXpress;

public partial class SignUpPage : ContentPage {

	// Declaration d'attributs necessaires
	bool isAlertShown = false;
	private string verificationCode;
	private string message;
	private string id;
	private OfflineUser user;
	private PendingTransactions? pending;
	private readonly string _connectionString;
	private readonly LocalDbService _dbService;
	private System.Threading.CancellationTokenSource? _toastCancellationTokenSource;
	private bool isVerified = false; // Status of email verification in Memory
	private System.Timers.Timer verificationTimer;
	private bool isBackPressedOnce = false;

	// Initialisation d'une instance statique de la page d'inscription
	public static SignUpPage Instance { get; private set; }

	// Obtenir le theme du systeme du telephone actuel
	public AppTheme? currentTheme = Microsoft.Maui.Controls.Application.Current?.UserAppTheme;

	// Constructeur de la classe SignUpPage
	public SignUpPage() {
		
		InitializeComponent(); // Initialisation
		// Each new SignUpPage replaces the static instance, so it always points to the most
		// recently constructed page.
		Instance = this;
		_dbService = new LocalDbService();
		this._connectionString = Internal.Assets.Loader.Git.GetCoString();
		// Attente de notification de changement de theme
		WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, (r, message) => {
			currentTheme = message.Value; // Application du nouveau theme
		});

		// This runs after the constructor has returned. Until it completes, id and pending stay
		// null, which is why SaveUserToDatabase checks id before linking.
		MainThread.BeginInvokeOnMainThread(async () => {
			await InitializeOfflineElementsAsync();
		});

		// The texts are set once, here. A later change of App.AppLanguage is not reflected until a
		// new page is built.
		SetLanguageUI();
	}

	/// <summary>
	/// Recupere l'identifiant hors ligne et un eventuel resultat contenu dans la base de donnees offline sqlite local/>.
	/// </summary>
	private async Task InitializeOfflineElementsAsync() {
		id = await _dbService.GetOfflineUserIdAsync();
		// This needs the id read on the line above, so the two awaits must stay in this order.
		pending = await _dbService.GetPendingTransactionsAsync(id);
	}
	
	/// <summary>
	/// Configure les textes affichés dans l'interface utilisateur en fonction
	/// de la langue actuellement sélectionnée dans l'application.
	/// </summary>
	private void SetLanguageUI() {
		// English language support
		if (App.AppLanguage == "en")
		{
			sign_titleLabel.Text = "Sign Up";
			marketingLabel.Text = "Become a power user !";

			// Textes des entrees
			pseudo.Placeholder = "Username";
			mail.Placeholder = "Email address";
			pass.Placeholder = "Password";
			pass_confirmed.Placeholder = "Confirm password";
			//.

			// Texte de se Souvenir
			rememberLabel.Text = "Remember me.";
			// .

			saveButton.Text = "Sign Up";

			// Suggestion a la connexion
			askLabel.Text = "Already have an account ? ";
			signin.Text = "Sign in here.";
		}
		// French language support
		else
		{
			sign_titleLabel.Text = "Inscrivez-vous";
			marketingLabel.Text = "Devenez un utilisateur chevronné !";

			// Textes des entrees
			pseudo.Placeholder = "Nom d'utilisateur";
			mail.Placeholder = "Address mail";
			pass.Placeholder = "Mot de passe";
			pass_confirmed.Placeholder = "Confirmer mot de passe";
			//.

			// Texte de se Souvenir
			rememberLabel.Text = "Se souvenir de moi.";
			// .

			saveButton.Text = "S'inscrire";

			// Suggestion a la connexion
			askLabel.Text = "Vous avez déjà un compte ? ";
			signin.Text = "Connectez-vous ici.";
		}
	}
	
	/// <summary>
	/// Affiche un message toast avec le texte spécifié en bas de la page.
	/// </summary>
	/// <param name="a_dire">Texte à afficher dans le toast.</param>
	private async Task ShowToastMessageAsync(string a_dire) {
		// Any toast still running is cancelled and its token source disposed, so at most one toast
		// from this page is live at a time.
		_toastCancellationTokenSource?.Cancel();
		_toastCancellationTokenSource?.Dispose();
		
		_toastCancellationTokenSource = new CancellationTokenSource();

		await ToastHelper.ShowToastAsync(a_dire, 14, true, _toastCancellationTokenSource.Token);
	}
	
	/// <summary>
	/// Affiche un message d'erreur localisé via un toast 
	/// pour signaler l'échec d'une opération utilisateur.
	/// </summary>
	private async Task ShowFailureMessageAsync() {
		message = App.AppLanguage == "en"? "Operation failed. Please try later.": "Échec de l'opération. Réessayer plus tard.";
		ShowToastMessageAsync(message);
	}

	//------------------- EventHandlers of the page and the components in it. ---------------------

	// EventHandler lorsque l'utilisateur est sur le point d'acceder a la page de connexion.
	protected override void OnAppearing()
	{
		base.OnAppearing();
		NavigationPage.SetHasNavigationBar(this, false);
	}

	private async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
	{
		// The first tap tints the link purple and the second tap navigates. Colors are compared as
		// hex strings without alpha, so only the RGB channels have to match.
		if (this.signin.TextColor.ToArgbHex(false) == Microsoft.Maui.Graphics.Color.FromArgb("#6C63FF").ToArgbHex(false)) {
			// The tint is reset before navigating, so the link looks unselected when the user
			// comes back and the next tap starts the two-tap cycle again.
			this.signin.TextColor = Microsoft.Maui.Controls.Application.Current?.UserAppTheme == AppTheme.Dark? Colors.Black: Colors.White;
			await Navigation.PushAsync(new ConnectionPage(this._dbService));
		}
		else this.signin.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#6C63FF");
	}
	
	protected override bool OnBackButtonPressed()
	{
		// All four entry frames are hidden only while a sign-up is in progress or after a
		// successful save. In that state the back button is swallowed by returning true, so the
		// user cannot leave mid-operation.
		if (!userFrame.IsVisible && !mailFrame.IsVisible && !passFrame.IsVisible && !confirmed_passFrame.IsVisible) {
			message = App.AppLanguage == "en" ? "Action not allowed in this context." : "Actions non autorisées dans ce contexte.";
			Toast.Make(message).Show();
			return true;
		}
		message = App.AppLanguage == "en" ? "Press back again to go back." : "Appuyez encore pour revenir.";

		// Leaving needs two presses. The first only shows a toast and returns true to consume the
		// press.
		if (isBackPressedOnce) {
			return base.OnBackButtonPressed();
		}
        
		isBackPressedOnce = true;
		Toast.Make(message).Show();
        
		// The back press is remembered for 2000 ms. A second press inside that window falls
		// through to the base handler and leaves the page. After the window the flag is cleared by
		// a continuation on a thread-pool thread, and the false that the lambda returns is
		// discarded.
		Task.Delay(2000).ContinueWith(_ => { isBackPressedOnce = false; return false; }); 

		return true;
	}

	/// <summary>
	/// Synchronise les données d'un utilisateur hors-ligne avec son compte en ligne
	/// après inscription ou connexion (affectation de l'email aux transactions en attente).
	/// </summary>
	private async Task PendingLinkedEmailAsync() {
		// The session is reloaded so the email comes from stored state. When pending is null
		// nothing is written and no message is sent.
		UserSession.Instance.LoadSession();
		var email = UserSession.Instance.Email?.Trim();
		if (pending != null) {
			pending.linked_email = email;
			await _dbService.Update(pending);
			WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(true));
		}
	}
	
    /// <summary>
    /// Associe un utilisateur hors-ligne à un compte réel en ligne via son email,
    /// mais seulement s’il n’a encore aucun email enregistré.
    /// </summary>
    private async Task LinkOfflineUserToNormalUser(string email, string offlineId) {
        // With a 7-second connection timeout, three attempts and two 3000 ms pauses, the worst
        // case is about 3 × 7 + 2 × 3 = 27 seconds before giving up.
        int maxRetries = 3;
        int delayBetweenRetriesMs = 3000;
        int retriedCount = 0;
        
		// Boucle de tentatives
		while (retriedCount < maxRetries) {
            try {
                var builder = new MySqlConnectionStringBuilder(this._connectionString) {
                    ConnectionTimeout = 7
                };

                await using (var conn = new MySqlConnection(builder.ConnectionString)) {
                    await conn.OpenAsync();

                    string updateQuery =
                                        "UPDATE users_offline SET linked_email = @Email WHERE id = @OfflineId";					

                    await using (var cmd = new MySqlCommand(updateQuery, conn)) {
                        cmd.Parameters.AddWithValue("@Email", email);
                        cmd.Parameters.AddWithValue("@OfflineId", offlineId);
                        int result = await cmd.ExecuteNonQueryAsync();
                        // A count of 0, meaning no row with that id, is only logged. Only
                        // exceptions cause a retry.
                        Log.Info($"LinkOfflineUserToNormalUser: {result} row(s) affected."); 
                    }
                }

                break; // sortir de la boucle si la connexion & requête ont réussi.
            }
			catch (Exception ex) {
				retriedCount++;
				Log.Info($"Attempt {retriedCount} failed: {ex.Message}");

				// After the last failure the method returns normally without throwing, so callers
				// cannot tell that the link was not made.
				if (retriedCount >= maxRetries) {
					Log.Info("Max retry attempts reached. Link failed.");
					break;
				}
				await Task.Delay(delayBetweenRetriesMs);
			}
        }
    }
	
	/// <summary>
	/// Gère la soumission du formulaire d'inscription, valide les champs,
	/// vérifie l’unicité de l’e-mail, insère l'utilisateur et prépare la vérification.
	/// </summary>
	/// <param name="sender">La source de l’événement.</param>
	/// <param name="e">Les arguments de l’événement.</param>
	private async void Button_Clicked(object sender, EventArgs e)
	{
		// The form is hidden while work is in progress. This also makes OnBackButtonPressed block
		// navigation until the form is shown again.
		this.connectionAnimation.IsVisible = true;
		this.userFrame.IsVisible = false;
		this.mailFrame.IsVisible = false;
		this.passFrame.IsVisible = false;
		this.confirmed_passFrame.IsVisible = false;
		this.rememberLayout.IsVisible = false;
		this.saveButton.IsVisible = false;
		this.suggestionLayout.IsVisible = false;
		
		var pseudo = this.pseudo.Text; // Username recuperation
		var email = this.mail.Text;    // Mail recuperation
		var pass = this.pass.Text;     // Password recuperation
			
		// Requête Sql
		string checkQuery = "SELECT COUNT(*) FROM users WHERE email = @email"; // checkQuery is formed to check the existing email.
		
		// On verifie si tous les champs sont renseignes
		if (string.IsNullOrWhiteSpace(pseudo) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pass)) {
			this.connectionAnimation.IsVisible = false;
			this.userFrame.IsVisible = true;
			this.mailFrame.IsVisible = true;
			this.passFrame.IsVisible = true;
			this.confirmed_passFrame.IsVisible = true;
			this.rememberLayout.IsVisible = true;
			this.saveButton.IsVisible = true;
			this.suggestionLayout.IsVisible = true;
			if (App.AppLanguage == "fr") {
				await DisplayAlert("Attention ❌", "Veuillez remplir tous les champs svp.", "OK");
				return;
			}
			await DisplayAlert("Warning ❌", "Please fill in all fields.", "OK");
			return;
		} // On verifie alors que le mot de passe et la confirmation sont identiques.
		else if (this.pass.Text != this.pass_confirmed.Text){
			this.connectionAnimation.IsVisible = false;
			this.userFrame.IsVisible = true;
			this.mailFrame.IsVisible = true;
			this.passFrame.IsVisible = true;
			this.confirmed_passFrame.IsVisible = true;
			this.rememberLayout.IsVisible = true;
			this.saveButton.IsVisible = true;
			this.suggestionLayout.IsVisible = true;
			if (App.AppLanguage == "fr") {
				await DisplayAlert("Attention ❌", "Le mot de passe doit être strictement identique dans les deux champs.", "OK");
			}
			else {
				await DisplayAlert("Warning ❌", "Password must be strictly identical in two fiels.", "OK");
			}
			this.pass.Text = "";
			this.pass_confirmed.Text = "";
			return;
		}
		// Procedure d'inscription
		else
		{
			// Nombre de tentatives de connexion & Delai entre tentatives.
			int maxRetries = 3;
			int delayBetweenRetriesMs = 3000; 
			int attempt = 0; 
			bool success = false; 

			// Only MySqlException is retried. Any other exception shows the failure toast and
			// stops at once.
			while (attempt < maxRetries && !success)
			{
				try
				{
					attempt++; // Incrementation du nombre de tentatives.
					
					var builder = new MySqlConnectionStringBuilder(_connectionString) {
	                    ConnectionTimeout = 7
	                };
					
					using (var conn = new MySqlConnection(builder.ConnectionString)) {
						await conn.OpenAsync();
						
						// Object pour la premiere verification ou le check-up
						using (var cmd = new MySqlCommand(checkQuery, conn)) {
							cmd.Parameters.AddWithValue("@email", email);
							
							var count = Convert.ToInt32(await cmd.ExecuteScalarAsync());
		
							// An existing account breaks out of the whole loop with success still
							// false, so the restore block below runs as well.
							if (count > 0) {
								this.connectionAnimation.IsVisible = false;
								if (App.AppLanguage == "fr") {
										await DisplayAlert("Échec ⛔", "Nous sommes navrés mais cette adresse e-mail est déjà utilisée. Veuillez la remplacer ou connectez-vous au compte existant.", "OK");
								}
								else {
									await DisplayAlert("Failure ⛔", "We are sorry but this particular address is already used. Please change it or connect with the account linked to.", "OK");
								}
								this.pseudo.Text = "";
								this.mail.Text = "";
								this.pass.Text = "";
								this.pass_confirmed.Text = "";
								
								this.userFrame.IsVisible = true;
								this.mailFrame.IsVisible = true;
								this.passFrame.IsVisible = true;
								this.confirmed_passFrame.IsVisible = true;
								this.rememberLayout.IsVisible = true;
								this.saveButton.IsVisible = true;
								this.suggestionLayout.IsVisible = true;
								
								break;
							}
						}
							// Generation du code aleatoire de verification.
							verificationCode = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
							
							
							// The code generated above comes from GetInt32 with an exclusive upper
							// bound, giving 100000 to 999998, always six digits. A failed send is
							// not retried, because only MySqlException leads to another attempt.
							if (!await EmailHelper.SendVerificationCode(email, verificationCode)) {
								this.connectionAnimation.IsVisible = false;
								this.userFrame.IsVisible = true;
								this.mailFrame.IsVisible = true;
								this.passFrame.IsVisible = true;
								this.confirmed_passFrame.IsVisible = true;
								this.rememberLayout.IsVisible = true;
								this.saveButton.IsVisible = true;
								this.suggestionLayout.IsVisible = true;
								
								if (App.AppLanguage == "en") {
									await DisplayAlert("Error 🚫", "Failed to send verification email. Please try again.", "OK");
									break;
								}
								await DisplayAlert("Erreur 🚫", "Impossible d'envoyer un e-mail de vérification. Veuillez réessayer.", "OK");
								break;
							}
							
							// Launch the verification popUp.
							await ShowVerificationPopup(email); 
							// success becomes true once the popup flow ends, whether the code was
							// right, wrong or timed out. ShowVerificationPopup restores the form
							// itself in those cases.
							success = true; // sortir de la boucle.
						}
						
				}
				catch (MySqlException){ // Si exception => Erreur de connexion
					if (attempt >= maxRetries) { // Pour cause, maximum de tentatives atteint
						await ShowFailureMessageAsync();
						break;
					}
					else await Task.Delay(delayBetweenRetriesMs); // reessayer dans delayBetweenRetriesMs millisecondes.
				}
				catch (Exception ex) {
					await ShowFailureMessageAsync();
					break;
				}
			}
			// The form comes back after any failure, so the user can try again.
			if (!success) {
				this.connectionAnimation.IsVisible = false;
				this.userFrame.IsVisible = true;
				this.mailFrame.IsVisible = true;
				this.passFrame.IsVisible = true;
				this.confirmed_passFrame.IsVisible = true;
				this.rememberLayout.IsVisible = true;
				this.saveButton.IsVisible = true;
				this.suggestionLayout.IsVisible = true;
			}
		}
	}	
	
	/// <summary>
	/// Affiche une fenêtre modale demandant à l'utilisateur d'entrer le code
	/// de vérification envoyé à son adresse e-mail. Gère également le délai d'expiration.
	/// </summary>
	/// <param name="email">Adresse e-mail où le code a été envoyé.</param>
	private async Task ShowVerificationPopup(string email)
	{
		VerificationPopup popup = new VerificationPopup();
		await Navigation.PushModalAsync(popup);

		var promptTask = popup.GetResultAsync(); // Tache juste pour recuperer le code de verification
		// The user has two minutes to enter the code. Whichever task finishes first decides the
		// outcome.
		var timeoutTask = Task.Delay(TimeSpan.FromMinutes(2)); // Delai d'attente de verification.

		var completedTask = await Task.WhenAny(promptTask, timeoutTask);

		if (completedTask == timeoutTask)
		{
			this.connectionAnimation.IsVisible = false;
			// The popup is cancelled before it is popped, so its pending result does not complete
			// after the timeout has already been handled.
			popup.Cancel();
			await Navigation.PopModalAsync();
			// On affiche le message correspondant au delai ecoule.
			TimeoutVerification();
			// On efface les entrees de l'utilisateur.
			this.pseudo.Text = "";
			this.mail.Text = "";
			this.pass_confirmed.Text = "";
			this.pass.Text = "";
			this.isAlertShown = false;
				
			this.userFrame.IsVisible = true;
			this.mailFrame.IsVisible = true;
			this.passFrame.IsVisible = true;
			this.confirmed_passFrame.IsVisible = true;
			this.rememberLayout.IsVisible = true;
			this.saveButton.IsVisible = true;
			this.suggestionLayout.IsVisible = true;
			
			return;
		}
		
		await Navigation.PopModalAsync();

		// promptTask has already completed here, so this await returns at once.
		var result = await promptTask; // Obtenir le code de verification d'e-mail.
		
		// Confirmation de verification d'email.
		if (result == this.verificationCode) {
			// isVerified is the only gate SaveUserToDatabase checks. It must be set before the
			// call.
			isVerified = true;
			await SaveUserToDatabase(); // Procedure a suivre apres confirmation d'email.
		}
		else {
			this.connectionAnimation.IsVisible = false;
			this.userFrame.IsVisible = true;
			this.mailFrame.IsVisible = true;
			this.passFrame.IsVisible = true;
			this.confirmed_passFrame.IsVisible = true;
			this.rememberLayout.IsVisible = true;
			this.saveButton.IsVisible = true;
			this.suggestionLayout.IsVisible = true;
			if (App.AppLanguage == "en") {
				await DisplayAlert("Error 🚫", "Invalid verification code.", "OK");
				return;
			}
			else await DisplayAlert("Erreur 🚫", "Code invalide.", "OK");
		}
	}
	
	/// <summary>
	/// Gère le cas où la fenêtre de vérification expire sans entrée de l’utilisateur.
	/// Réinitialise l’état et informe l’utilisateur que le délai est écoulé.
	/// </summary>
	private async void TimeoutVerification() {
		// This is called without awaiting, so the page resets its fields while the alert is still
		// showing.
		this.isVerified = false;
		if (App.AppLanguage == "en") {
			await DisplayAlert("Timeout❗", "Verification timed out. Please try again.", "OK");
			return;
		}
		
		await DisplayAlert("Fin de délai❗", "Délai de vérification écoulé. Veuillez réessayer.", "OK");
	}

	/// <summary>
	/// Sauvegarde les informations de l'utilisateur dans la base de données MySQL,
	/// après confirmation du code de vérification. Affiche un message de bienvenue
	/// et redirige vers la page de connexion.
	/// </summary>
	private async Task SaveUserToDatabase() {
		// This guards against saving an account whose email code was not confirmed in this
		// session.
		if (!isVerified) {
			if (App.AppLanguage == "en") {
				await DisplayAlert("Error 🚫", "Email verification failed.", "OK");
			}
			else await DisplayAlert("Erreur 🚫", "Echec de la vérification de l'email.", "OK");
			return;
		}
		
		//Formation de la requete Sql d'insertion de Username, Password et Email de l'utilisateur.
		string pseudo = this.pseudo.Text;
		string email = this.mail.Text;
		string pass = this.pass.Text;
		
		// Nombre de tentatives de connexion & Delai entre tentatives.
		int maxRetries = 3;
		int delayBetweenRetriesMs = 3000; 
		int attempt = 0; 
		bool success = false; 

		while (attempt < maxRetries && !success)
		{
			try
			{
				attempt++; // Incrementation du nombre de tentatives.
					
				var builder = new MySqlConnectionStringBuilder(_connectionString) {
	                ConnectionTimeout = 7
	            };
				
				using (var conn = new MySqlConnection(builder.ConnectionString)) {
					await conn.OpenAsync();
			
					// New accounts always start unpaid, and their join date comes from the
					// database server clock.
					string insertQuery = "INSERT INTO users (username, email, password, paid, join_date) VALUES (@Username, @Email, @Password, 0, NOW())";
					
					// insertion.
					using (var insertCommand = new MySqlCommand(insertQuery, conn)) {
						insertCommand.Parameters.AddWithValue("@Username", pseudo);
						insertCommand.Parameters.AddWithValue("@Email", email);
						insertCommand.Parameters.AddWithValue("@Password", pass);
						
						await insertCommand.ExecuteNonQueryAsync(); // executer l'insertion.

						// String message a l'utilisateur.
						string message = App.AppLanguage == "fr" ? "Bienvenue à QrXpress cher " + pseudo + "!" : "Welcome to QrXpress dear " + pseudo + "!";
						
						// Lier l'utilisateur hors-ligne en attente, a un compte en ligne.
						if (this.id != null) await LinkOfflineUserToNormalUser(email, this.id); 

						await DisplayAlert("Succès ✅", message, "OK");
						
						// On vide les entrees de l'utlisateur.
						this.pseudo.Text = "";
						this.mail.Text = "";
						this.pass_confirmed.Text = "";
						this.pass.Text = "";
						this.isAlertShown = false;
						
						this.userFrame.IsVisible = false;
						this.mailFrame.IsVisible = false;
						this.passFrame.IsVisible = false;
						this.confirmed_passFrame.IsVisible = false;
						this.rememberLayout.IsVisible = false;
						this.saveButton.IsVisible = false;
						this.suggestionLayout.IsVisible = false;
						
						// The form stays hidden after success, because the user is moved on to
						// ConnectionPage.
						await Navigation.PushAsync(new ConnectionPage(this._dbService));
						
						success = true;
					}
				}
			}
			catch (MySqlException ex){ // Si exception => Erreur de connexion
				if (attempt >= maxRetries) await ShowFailureMessageAsync(); // Pour cause, maximum de tentatives atteint
				else await Task.Delay(delayBetweenRetriesMs); // reessayer dans delayBetweenRetriesMs millisecondes.
			}
			catch (Exception ex) {
				await ShowFailureMessageAsync();
				break;
			}
		}
		// The form comes back with the user's entries when the account could not be saved.
		if (!success) {
			this.connectionAnimation.IsVisible = false;
			this.userFrame.IsVisible = true;
			this.mailFrame.IsVisible = true;
			this.passFrame.IsVisible = true;
			this.confirmed_passFrame.IsVisible = true;
			this.rememberLayout.IsVisible = true;
			this.saveButton.IsVisible = true;
			this.suggestionLayout.IsVisible = true;
		}
	}
	
	private void TapGestureRecognizer_Tapped_2(object sender, TappedEventArgs e)
	{
	   	// Both images are toggled together. If exactly one of them is visible at start, exactly
	   	// one stays visible afterwards.
	   	this.pass.IsPassword = !this.pass.IsPassword;
		this.invisibilityImage.IsVisible = !this.invisibilityImage.IsVisible;
		this.visibilityImage.IsVisible = !this.visibilityImage.IsVisible;
	}
	
	private void TapGestureRecognizer_Tapped_3(object sender, TappedEventArgs e)
	{
	   	// This does the same toggle as the handler above, so the same password field reacts to
	   	// either icon.
	   	this.pass.IsPassword = !this.pass.IsPassword;
		this.invisibilityImage.IsVisible = !this.invisibilityImage.IsVisible;
		this.visibilityImage.IsVisible = !this.visibilityImage.IsVisible;
	}
	

	private void TapGestureRecognizer_Tapped_4(object sender, TappedEventArgs e)
	{
	   	// This is the same toggle for the confirmation field and its own pair of images.
	   	this.pass_confirmed.IsPassword = !this.pass_confirmed.IsPassword;
		this.invisibilityImage_.IsVisible = !this.invisibilityImage_.IsVisible;
		this.visibilityImage_.IsVisible = !this.visibilityImage_.IsVisible;
	}
	
	private void TapGestureRecognizer_Tapped_5(object sender, TappedEventArgs e)
	{
	   	this.pass_confirmed.IsPassword = !this.pass_confirmed.IsPassword;
		this.invisibilityImage_.IsVisible = !this.invisibilityImage_.IsVisible;
		this.visibilityImage_.IsVisible = !this.visibilityImage_.IsVisible;
	}
	
	private async void pass_TextChanged(object sender, TextChangedEventArgs e)
	{
	    // When both fields are empty the alert flag is cleared, so the next violation can warn
	    // again.
	    if(string.IsNullOrWhiteSpace(this.pass.Text) && string.IsNullOrWhiteSpace(this.pass_confirmed.Text)) {
			this.isAlertShown = false;
			return;
		}
		else if (string.IsNullOrWhiteSpace(this.pass.Text)) {
			// isAlertShown stops repeated alerts. Clearing pass_confirmed below raises its
			// TextChanged event, which would otherwise warn a second time.
			if (!isAlertShown){
				this.isAlertShown = true;
				message = App.AppLanguage == "en" ? "Please fill in the password field before confirming." : "Veuillez remplir le champ du mot de passe avant de confirmer.";
				await DisplayAlert("Info ⚠️", message, "OK");
			};
                // The confirmation field may not hold text while the password field is empty.
                // Focus goes back to the password field.
                this.pass_confirmed.Text = string.Empty;
                this.pass.Focus();
			return;
		}
		this.isAlertShown = false;
	}
	
	private async void pass_confirmed_TextChanged(object sender, TextChangedEventArgs e)
	{
		// Typing into the confirmation field before the password field is filled is undone here.
		if (string.IsNullOrWhiteSpace(this.pass.Text)) {
			if (!isAlertShown){
					this.isAlertShown = true;
					message = App.AppLanguage == "en" ? "Please fill in the password field before confirming." : "Veuillez remplir le champ du mot de passe avant de confirmer.";
					await DisplayAlert("Info ⚠️", message, "OK");
				};
                this.pass_confirmed.Text = string.Empty;
                this.pass.Focus();
			return;
		}
		this.isAlertShown = false;
	}
	
	private async void TapGestureRecognizer_Tapped_6(object sender, TappedEventArgs e)
	{
	    // A tap on the confirmation area follows the same rule: the password must be filled first.
	    if (string.IsNullOrWhiteSpace(this.pass.Text)) {
			if (!isAlertShown){
				this.isAlertShown = true;
				message = App.AppLanguage == "en" ? "Please fill in the password field before confirming." : "Veuillez remplir le champ du mot de passe avant de confirmer.";
				await DisplayAlert("Info ⚠️", message, "OK");
				};
                this.pass_confirmed.Text = string.Empty;
                this.pass.Focus();
			return;
		}
		this.isAlertShown = false;
	}
}
