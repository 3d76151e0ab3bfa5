/*
 * Shows a popup where a user who lost their device enters a previous email address and device
 * name, then opens a mail client with a prefilled account-recovery request. The constructor stores
 * a timestamp and an id for the message's reference line, subscribes to connectivity and language
 * messages through the weak-reference messenger, and applies the current state of both at once.
 * The connectivity handler keeps the latest status in _status, which the click handler checks
 * before composing the email. The same label texts shown on screen are reused as field names in
 * the email body.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using Google.Protobuf.WellKnownTypes;
using Internal.Assets.Loader;

namespace QrXpress;


public partial class LostMyPhonePopup : Popup
{
	/// <summary>
	/// Latest connectivity status, set only by UpdateConnectivityUI and read by
	/// retrieveButton_Clicked.
	/// </summary>
	private ConnectivityStatus _status;
	private string message;
	/// <summary>
	/// Source for the toast currently showing; replaced each time a toast is shown.
	/// </summary>
	private CancellationTokenSource _toastCancellationTokenSource;
    private readonly Timestamp _created_at;
    private readonly string _id;
    
    public LostMyPhonePopup(Timestamp created_at, string id)
    {
        InitializeComponent();

        _created_at = created_at;
        _id = id;

        // WeakReferenceMessenger throws if the same recipient registers the same message type
        // twice, so any earlier registration is removed first.
        WeakReferenceMessenger.Default.Unregister<ConnectivityMessage>(this);
        WeakReferenceMessenger.Default.Register<ConnectivityMessage>(this, (r, m) =>
        {
            // Messages may arrive off the UI thread, so the update is marshalled to the main
            // thread.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                UpdateConnectivityUI(m.Value);
            });
        });

        // Seeds _status right away instead of waiting for the next connectivity message.
        UpdateConnectivityUI(ConnectivityService.Instance.GetCurrentStatus());

        // Abonnement au message de changement de langue
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (r, msg) =>
        {
            SetLanguageUI();
        });

        // The subscription only reacts to later changes, so the current language is applied here.
        SetLanguageUI();
    }

    // METHODS ///////////////////////////////////////////////////
    private void SetLanguageUI()
    {
        // Any value other than "en" gets the French texts.
        if (App.AppLanguage == "en")
        {
            emailAddressLabel.Text = "Previous email address ";
            emailAddressEntry.Placeholder = "e.g. johndoe@example.com";
            
            deviceNameLabel.Text = "Previous device name ";
            deviceNameEntry.Placeholder = "e.g. Google Pixel 8";
            
            retrieveButton.Text = "Retrieve my account";
        }
        else
        {
            emailAddressLabel.Text = "Ancienne adresse e-mail ";
            emailAddressEntry.Placeholder = "ex. johndoe@exemple.com";

            deviceNameLabel.Text = "Nom de l'ancien appareil ";
            deviceNameEntry.Placeholder = "ex. Google Pixel 8";
            
            retrieveButton.Text = "Récupérer mon compte";
        }
    }

    // CONNECTIVITY SERVICE //////////////////////////////////////
    private void UpdateConnectivityUI(ConnectivityStatus status)
    {
        // A status not listed here leaves _status unchanged.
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

    // Toasts ///////////////////////////////////////////////////
    private async Task ShowToastMessageAsync(string a_dire)
    {
        // Cancel and dispose the previous token source before making a new one, so a second
        // toast cuts the first short instead of stacking.
        _toastCancellationTokenSource?.Cancel();
        _toastCancellationTokenSource?.Dispose();
        _toastCancellationTokenSource = new CancellationTokenSource();

        // Passing the token lets a later call to this method cancel this toast.
        await ToastHelper.ShowToastAsync(a_dire, fontSize: 14, isLong: true, cancellationToken: _toastCancellationTokenSource.Token);
    }

    private async Task ShowNoInternetMessageAsync()
    {
        message = App.AppLanguage == "en" ? 
            "No internet connection. Please check your network." : 
            "Aucune connexion internet. Veuillez réssayer.";

        await ShowToastMessageAsync(message);
    }

    private async void retrieveButton_Clicked(object sender, EventArgs e)
    {
        // Any status but Connected, including Connecting, only shows the toast and keeps the popup
        // open.
        if (_status != ConnectivityStatus.Connected)
        {
            await ShowNoInternetMessageAsync();
            return;
        }
        
        var supportEmail = Git.GetSString();
        
        // Subject and body are escaped so that spaces, accents, newlines and '&' stay intact
        // inside the mailto query.
        string subject = App.AppLanguage == "en" ? 
            Uri.EscapeDataString("Old Account Request") :
            Uri.EscapeDataString("Demande d'accès à un ancien compte");
        
        // The reference joins the timestamp's string form, the id and a fixed suffix with no
        // separator. Each field name is a label's text, which ends with the trailing space set in
        // SetLanguageUI.
        string body = App.AppLanguage == "en" ? 
            Uri.EscapeDataString(
                $"Dear team,\n\n" +
                $"I would like to request access to my old account.\n\n" +
                $"Here are the details:\n" +
                $"Reference: {_created_at}{_id}LS::T\n{emailAddressLabel.Text}: {emailAddressEntry.Text}\n{deviceNameLabel.Text}: {deviceNameEntry.Text}\n\n" +
                $"Thank you in advance.\n"
            ) : 
            Uri.EscapeDataString(
                $"Chère équipe,\n\n" +
                $"Je souhaite demander l'accès à mon ancien compte.\n\n" +
                $"Voici les informations :\n" +
                $"Référence: {_created_at}{_id}LS::T\n{emailAddressLabel.Text} : {emailAddressEntry.Text}\n{deviceNameLabel.Text} : {deviceNameEntry.Text}\n\n" +
                $"Merci d'avance.\n"
            );
        
        Launcher.OpenAsync($"mailto:{supportEmail}?subject={subject}&body={body}");
        
        // The popup closes right after the mail client launch is requested.
        await CloseAsync();
    }
}
