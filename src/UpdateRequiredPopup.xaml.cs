/*
 * Shows a popup that compares the installed app version with a version string fetched over HTTPS,
 * then shows an update prompt, a retry message, or a gift animation. When the popup opens, it
 * loads the offline user from the local database and then runs the version check on the main
 * thread. While the popup is open, connectivity messages start the check again, but only if no
 * remote version has been fetched yet. A flag stops two checks from running at once, and closing
 * the popup unregisters it from the messenger.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace QrXpress;

public partial class UpdateRequiredPopup : Popup
{
    /// <summary>
    /// Set for the duration of a check so that a second trigger, from Opened or a connectivity
    /// message, returns at once instead of toggling the grids at the same time.
    /// </summary>
    bool isCheckingVersion = false;



    /// <summary>
    /// Stays null or blank until a fetch succeeds; the connectivity handler uses that to decide
    /// whether to retry.
    /// </summary>
    string remoteVersion;
    string currentVersion;

    string id;
    OfflineUser user;
    /// <summary>
    /// A value of 0 leads to the gift animation when the versions match; any other value closes the
    /// popup.
    /// </summary>
    int beneficiary;

    readonly LocalDbService _dbService;



    public UpdateRequiredPopup(LocalDbService dbService)
    {
        InitializeComponent();
        _dbService = dbService;


        // Any language other than "en" gets the French texts.
        if(App.AppLanguage == "en")
        {
            updateLabel.Text = "A new version is available. Please update the app to continue.";
            processingLabel.Text = "Processing...";
            refreshLabel_.Text = "An error has occurred. Please check your internet connection.";
            giftLabel.Text = "Enjoy an exceptional gift by signing in 😎";
        }
        else
        {
            updateLabel.Text = "Nouvelle version disponible. Mettez à jour l'application pour continuer.";
            processingLabel.Text = "Traitement...";
            refreshLabel_.Text = "Une erreur s'est produite. Veuillez vérifier votre connexion internet.";
            giftLabel.Text = "Bénéficiez d'un cadeau exceptionnel en vous connectant 😎";
        }



        this.Opened += (sender, e) =>
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await InitializeOfflineElementsAsync();

                await CheckVersion();
            });

            // Unregistering first avoids registering this popup twice for the same message type if
            // it opens again.
            WeakReferenceMessenger.Default.Unregister<ConnectivityMessage>(this);
            WeakReferenceMessenger.Default.Register<ConnectivityMessage>(this, (r, m) =>
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    if (m.Value == ConnectivityStatus.Connected && string.IsNullOrWhiteSpace(remoteVersion))
                    {
                        await CheckVersion();
                    }
                });
            });
        };

        this.Closed += (sender, e) =>
        {
            WeakReferenceMessenger.Default.Unregister<ConnectivityMessage>(this);
        };
    }






    //USER OFFLINE ELEMENTS

    private async Task<bool> InitializeOfflineElementsAsync()
    {
        // An empty id means no offline user is stored yet, so the method returns false.
        id = await _dbService.GetOfflineUserIdAsync();

        if(!string.IsNullOrWhiteSpace(id))
        {
            user = await _dbService.GetInfoAsync(id);
            beneficiary = user.beneficiary;

            Log.Info($"Id: {id}");

            return true;
        }

        else
        {
            return false;
        }

    }







    private async Task CheckVersion()
    {
        if (isCheckingVersion)
            return;

        isCheckingVersion = true;

        try
        {
            mainGrid.IsVisible = false;
            processingAnimationGrid.IsVisible = true;
            refreshGrid.IsVisible = false;

            bool initialized = false;

            // Polls every 500 ms and does not continue until an offline user id exists.
            while (!initialized)
            {
                initialized = await InitializeOfflineElementsAsync();

                if (!initialized)
                {
                    await Task.Delay(500);
                }
            }


            remoteVersion = await GetRemoteVersionAsync();
            Log.Info($"Remote version: {remoteVersion}");

            // Equality is an exact string match, so "1.2" and "1.2.0" count as different and show
            // the update prompt.
            currentVersion = AppInfo.Current.VersionString;

            // A null or blank result means all fetch attempts failed, so the refresh message is
            // shown instead.
            if (string.IsNullOrWhiteSpace(remoteVersion))
            {
                mainGrid.IsVisible = false;
                processingAnimationGrid.IsVisible = false;
                refreshGrid.IsVisible = true;
            }

			else if (currentVersion != remoteVersion)
			{
				mainGrid.IsVisible = true;
				processingAnimationGrid.IsVisible = false;
				refreshGrid.IsVisible = false;
			}
			else
			{
				processingAnimationGrid.IsVisible = false;
				refreshGrid.IsVisible = false;

				mainGrid.IsVisible = false;

				if (beneficiary == 0)
				{
					partyAnimationGrid.IsVisible = true;

					// Waits 2 seconds before loading the animation file.
					await Task.Delay(2000);

					var source = new SkiaSharp.Extended.UI.Controls.SKFileLottieImageSource { File = "party.json" };
					partyAnimation.Source = source;

					partyAnimation.RepeatCount = 0;
					// When the animation finishes, it is hidden and the gift grid is shown in its
					// place.
					partyAnimation.AnimationCompleted += (s, e) =>
					{
						if (partyAnimation.RepeatCount == 0)
						{
							partyAnimation.IsVisible = false;
							giftGrid.IsVisible = true;
						}
					};

				}
				else
				{
					await this.CloseAsync();
				}
			}
		}
		finally
		{
			// Resetting the flag in finally lets later triggers run again even after an exception.
			isCheckingVersion = false;
		}
	}

    /// <summary>
    /// Makes three attempts, each with a 7-second timeout and 3 seconds between them, so the worst
    /// case is about 3×7+2×3 = 27 seconds before it returns null. The version text is trimmed of
    /// surrounding whitespace.
    /// </summary>
    public async Task<string> GetRemoteVersionAsync()
    {
        string versionFileUrl = "https://" + Internal.Assets.Loader.Git.GetMvString() + ".txt";

        // Essayez la requête plusieurs fois
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(7) };
                var responseString = await httpClient.GetStringAsync(versionFileUrl);
                return responseString.Trim(); // Retourne la version récupérée
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt} failed (RemoteVersion): {ex.Message}");
                if (attempt == 3)
                {
                    return null; // Échec après 3 tentatives
                }
                await Task.Delay(3000); // Attendre 3 secondes avant de réessayer
            }
        }

        return null; // Retourne null en cas d'échec après les tentatives
    }









    private async void OnOkClicked_1(object sender, EventArgs e)
    {
        await this.CloseAsync();
    }



    private void OnOkClicked(object sender, EventArgs e)
    {
        string androidChannelUpdate = "https://play.google.com/store/apps/details?id=com.EvraTia.qrxpress";

        var intent = new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(androidChannelUpdate));
        // The NewTask flag is needed because the activity is started from the application context
        // rather than from an activity.
        intent.AddFlags(Android.Content.ActivityFlags.NewTask);
        Android.App.Application.Context.StartActivity(intent);

        // The 1-second delay gives the store page time to launch before this process is ended.
        Task.Delay(1000).ContinueWith(_ =>
        {
			Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
		});
    }
	
}
