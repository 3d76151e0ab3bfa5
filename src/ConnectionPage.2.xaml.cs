using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Maui.Controls;
using MySql.Data.MySqlClient;
using System.Text;
using SkiaSharp.Views.Maui.Controls;
using Microsoft.Maui.Platform;
using System.Data.Common;
using QrXpress.DB;
using QrXpress.Utils;
using System.Security.Cryptography;
using System.Net;
using SkiaSharp;
using SkiaSharp.Extended;
using SkiaSharp.Extended.UI.Controls;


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
    DatabaseConnection db;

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

    /// <summary>
    /// A page that allows the user to log in to the app
    /// </summary>
    public ConnectionPage()
	{
		InitializeComponent();

        NavigationPage.SetHasNavigationBar(this, false);

        this.Dispatcher.Dispatch(async () =>
        {
            await Task.Delay(200);
            supMsgOnlyOneTimePerDay();
        });

        userFrame.HeightRequest = Default.TEXTBOXHEIGHT;
        passFrame.HeightRequest = Default.TEXTBOXHEIGHT;

        db = new DatabaseConnection(Default.MYSQLUSER, Default.MYSQLPASS, Default.MYSQLDB);

        // Display connection elements
        SetVisibilityOfElements(true);

        LoadInformationInLang(Default.MYSQLDB, "connectionPage");

        // Create page elements
        CreateCacheElements();
        CreateSuggestionPage();
        CreatePremiumPage(true);
        CreateConnectionAnimation();

        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            db.ToggleInternetState(false);
            _ = GoToOfflinePage();
        }

    }

    // One time per day, we show the user a message with the price for supporters
    async void supMsgOnlyOneTimePerDay()
    {
        if(Preferences.Get("supporter", false) == false && Preferences.Get("lastSubscribersCounter", DateTime.MinValue.ToString()) != DateTime.Now.ToShortDateString())
        {
            int count = await db.UpdateCheckCounter(Default.CHECK_COUNTER);
            int result = await SetProductPrice(await db.GetCheckCounter(Default.CHECK_COUNTER));
            if (Default.ALL_COUNTER_CHECK > count)
            {
                if (result == 1)
                {
                    await DisplayAlert(LangManager.SubscribersPriceMessageTitle, LangManager.SubscribersPriceMessage, LangManager.OK);
                    Preferences.Set("lastSubscribersCounter", DateTime.Now.ToShortDateString());
                }
                else
                {
                    await DisplayAlert(LangManager.SubscribersStopOfPriceMessageTitle, LangManager.SubscribersStopOfPriceMessage, LangManager.OK);
                    Preferences.Set("lastSubscribersCounter", DateTime.Now.ToShortDateString());
                }
            }
        }
    }

    async Task<int> SetProductPrice(int counterChecNumber)
    {
        db.CheckWtiPrice();
        string productID = Default.CURRENCY == "EUR" ? "2_euros" : Default.CURRENCY == "GBP" ? Default.CURRENCY == "CAD" || Default.CURRENCY == "AUD" ? "2_dollars" : "2_pounds" : "2_dollars";

        if (counterChecNumber <= 10) return 1;

        CROSS_PURCHASE_SERVICE = new InAppPurchaseService();

        try
        {
            var product = await CROSS_PURCHASE_SERVICE.GetProductInfoAsync(productID);

            string priceText = product.LocalizedPrice;
            string decimalPart = priceText.Split('.')[1];
            if (decimalPart == "99")
            {
                PRICE_SUBS = priceText; //6.99€
            }
            else
            {
                PRICE_SUBS = priceText.Split('.')[0] + LangManager.Currency; //9€
            }

            string price = (await CROSS_PURCHASE_SERVICE.GetProductInfoAsync(productID)).LocalizedPrice;
            Preferences.Set("product_subscribers_price", price);

            return 1;
        }
        catch
        {
            return 0;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        return true;
    }

    private void CONNECT()
    {
        string message, username, password;
        username = pseudo.Text;
        password = pass.Text;

        GetConnectionInfo(false);

        AFFICHER_ERROR(0);

        if (ERROR == 0)
        {
            connectionAnimation.IsVisible = false;
            processingAnimationGrid.IsVisible = true;
            nothingWidget_1.IsVisible = false;

            if (username == Default.ADMIN_USERNAME && password == Default.ADMIN_PASSWORD)
            {
                CONNECTION_TO_DB_ADMIN(username, password);
            }
            else
            {
                CONNECTION_TO_DB(username, password);
            }

            if (Preferences.Get("supporter", false) == true)
            {
                if (rememberCheckBox.IsChecked == true)
                {
                    Preferences.Set("username", HashDataTo64(EncodeDataTo64(username)));
                    Preferences.Set("password", HashDataTo64(EncodeDataTo64(password)));
                    Preferences.Set("checked", "true");
                }
                else
                {
                    Preferences.Set("username", "");
                    Preferences.Set("password", "");
                    Preferences.Set("checked", "false");
                }
            }
        }
    }

    private async void PrintErrorMessage(string message)
    {
        var isSupporter = Preferences.Get("supporter", false);
        VisualElement? widget = null;
        VisualElement? label = null;

        if (isSupporter)
        {
            widget = nothingWidget_1;
            label = nothingLabel_1;

            nothingWidget_1.IsVisible = true;
            nothingLabel_1.Text = message;

            Dispatcher.Dispatch(async () =>
            {
                await Task.Delay(300);
                await nothingWidget_1.TranslateTo(0, -((double)label.Height + (double)widget.Height + 30), 700, Easing.CubicIn);
                await Task.Delay(1000);
                await nothingWidget_1.TranslateTo(0, 0, 700, Easing.CubicIn);
                await Task.Delay(300);
                nothingWidget_1.IsVisible = false;
            });

        }
        else
        {
            widget = nothingWidget_2;
            label = nothingLabel_2;

            nothingWidget_2.IsVisible = true;
            nothingLabel_2.Text = message;

            Dispatcher.Dispatch(async () =>
            {
                await Task.Delay(300);
                await nothingWidget_2.TranslateTo(0, -((double)label.Height + (double)widget.Height + 30), 700, Easing.CubicIn);
                await Task.Delay(1000);
                await nothingWidget_2.TranslateTo(0, 0, 700, Easing.CubicIn);
                await Task.Delay(300);
                nothingWidget_2.IsVisible = false;
            });
        }
    }

    private void CreateConnectionAnimation()
    {
        // Create a animation while loading

        connectionAnimation.RepeatCount = -1;
        connectionAnimation.Source = "pin_connection.json";

        processingAnimation.RepeatCount = -1;
        processingAnimation.Source = "evmevex_loading.json";
    }

    private async Task ClearLayout()
    {
        var tasks = new List<Task>
        {
            Dispatcher.DispatchAsync(() =>
            {
                suggestionLayout.Children.Clear();
            })
        };

        await Task.WhenAll(tasks);
    }
    private void CreatePremiumPage(bool alreadyChecked)
    {
#if ANDROID
        CROSS_PURCHASE_SERVICE = new InAppPurchaseService();
#endif
        connectionButton.IsEnabled = alreadyChecked;

        string priceSubs = "";

        Dispatcher.Dispatch(async () =>
        {
            if (LangManager.LANG == "EN")
            {
                premiumLabel_1.Text = "Exclusive collections";
                premiumLabel_12.Text = "Discover more features";
                premiumLabel_13.Text = "Key generation";
                premiumLabel_2.Text = "No ads";
                premiumLabel_22.Text = "Improve your experience";
                premiumLabel_23.Text = "Import/Export";
                premiumContinueLabel.Text = "Accept offer";
                rememberLabel.Text = "Remember me";
                signup.Text = "Check results as guest";
                askLabel.Text = "Don't have an account yet? Want to be a supporter?";
                connectionButton.Text = "Connection";

                priceSubs = Preferences.Get("product_subscribers_price", string.Empty);
                WhatIsPremiumButton.Text = $"Upon subscription, you'll pay {PRICE_SUBS}/year (non-subscription price: " + priceSubs + " )";
            }
            else
            {
                if(LangManager.RETURN_THE_LANG()== "fr")
                {
                    premiumLabel_1.Text = "Collections exclusives";
                    premiumLabel_12.Text = "Découvrez plus de fonctionnalités";
                    premiumLabel_13.Text = "Génération de clés";
                    premiumLabel_2.Text = "Aucune publicité";
                    premiumLabel_22.Text = "Améliorez votre expérience";
                    premiumLabel_23.Text = "Import/Export";
                    premiumContinueLabel.Text = "Accepter l'offre";
                    rememberLabel.Text = "Se souvenir de moi";
                    signup.Text = "Voir résultats en tant que client";

                    priceSubs = Preferences.Get("product_subscribers_price", string.Empty);
                    WhatIsPremiumButton.Text = $"À l'abonnement, vous paierez {PRICE_SUBS}/an (prix non-abonné: " + priceSubs + " )";
                }
                else
                {
                    premiumLabel_1.Text = "Collezioni esclusive";
                    premiumLabel_12.Text = "Scopri più funzioni";
                    premiumLabel_13.Text = "Generazione di chiavi";
                    premiumLabel_2.Text = "Nessuna pubblicità";
                    premiumLabel_22.Text = "Migliora la tua esperienza";
                    premiumLabel_23.Text = "Import/Export";
                    premiumContinueLabel.Text = "Accetta offerta";
                    rememberLabel.Text = "Ricordati di me";
                    signup.Text = "Accetta l'offerta";
                    askLabel.Text = "Non hai ancora un account? Vuoi diventare un supporter?";
                    connectionButton.Text = "Connessione";

                    priceSubs = Preferences.Get("product_subscribers_price", string.Empty);
                    WhatIsPremiumButton.Text = LangManager.KnowMorePriceSupporterButton + $"{PRICE_SUBS}/year (non-subscription price: " + priceSubs + " )";
                }
            }
        });
    }

    private void CreateSuggestionPage()
    {
        // Grid to display suggestion

        int nbCol = 3; // number of columns
        int nbRow = (Default.suggestionCollection.Length + nbCol - 1) / nbCol;

        for (int row = 0; row < nbRow; row++)
        {
            RowDefinition rowDef = new RowDefinition
            {
                Height = GridLength.Auto // Définir la hauteur de chaque ligne à Auto pour qu'elle puisse s'ajuster en fonction du contenu
            };
            suggestionLayout.RowDefinitions.Add(rowDef);

            for (int col = 0; col < nbCol; col++)
            {
                int index = row * nbCol + col;
                if (index < Default.suggestionCollection.Length)
                {
                    var arrayParts = Default.suggestionCollection[index].Split(',');
                    if (arrayParts.Length >= 3)
                    {
                        Frame frame = new Frame
                        {
                            BorderColor = Colors.Black,
                            CornerRadius = 10,
                            Margin = new Thickness(5),
                            Padding = new Thickness(5),
                            Content = new Label
                            {
                                Text = arrayParts[0],
                                HorizontalTextAlignment = TextAlignment.Center,
                                VerticalTextAlignment = TextAlignment.Center,
                                TextColor = Colors.Black,
                                FontSize = 16,
                            },
                            BackgroundColor = Color.FromArgb("#" + arrayParts[1])
                        };

                        Grid.SetRow(frame, row);
                        Grid.SetColumn(frame, col);

                        // Ajouter le cadre à la grille
                        suggestionLayout.Children.Add(frame);
                    }
                }
            }
        }
    }

    private void CreateCacheElements()
    {
        //This permit to load page before because they are not created immediately
        
        processingAnimationGrid.IsVisible = false;
        nothingWidget_1.IsVisible = false;
        nothingWidget_2.IsVisible = false;
        premiumGrid.IsVisible = false;
        processingAnimation.IsVisible = false;
        pass.IsPassword = true;
        pseudo.Text = "";
        pass.Text = "";

        signinLabel.Text = LangManager.Signup;
        marketingLabel.Text = LangManager.Marketing;
    }

    private void LoadPageLang()
    {
        LoadInformationInLang(Default.MYSQLDB, "connectionPage");

        signinLabel.Text = LangManager.Signup;
        marketingLabel.Text = LangManager.Marketing;

        nothingLabel_1.Text = LangManager.NothingInput;
        nothingLabel_2.Text = LangManager.NothingInput;
        premiumLabel_1.Text = LangManager.GetMore;
        premiumLabel_12.Text = LangManager.GetMore3;
        premiumLabel_13.Text = LangManager.KeyGenerator;
        premiumLabel_2.Text = LangManager.GetMore2;
        premiumLabel_22.Text = LangManager.GetMore4;
        premiumLabel_23.Text = LangManager.ImportExport;
        premiumContinueLabel.Text = LangManager.AcceptOffer;
        rememberLabel.Text = LangManager.RememberMe;
        signup.Text = LangManager.CheckResultGuest;
        askLabel.Text = LangManager.AskUserAccount;
        connectionButton.Text = LangManager.Connect;
        pseudo.Placeholder = LangManager.Username;
        pass.Placeholder = LangManager.Password;
    }

    private void OpenChangeLog()
    {
        Dispatcher.Dispatch(async () =>
        {
            string message = "V1.0.2";
            await DisplayAlert("QrXpress", message, LangManager.OK);
        });
    }

    /// <summary>
    /// Hide/Display a group of elements on the page
    /// </summary>
    /// <param name="state">visible/invisible state</param>
    private void SetVisibilityOfElements(bool state)
    {
        marketingLabel.IsVisible = state;
        signinLabel.IsVisible = state;
        rememberLayout.IsVisible = state;
        rememberCheckBox.IsVisible = state;
        rememberLabel.IsVisible = state;
        userFrame.IsVisible = state;
        passFrame.IsVisible = state;
    }


    #region Misc connection methods

    private async void DisplayAccountHasBeenCreatedW3WSuccessMessage()
    {
        await DisplayAlert(LangManager.W3wConvertTitle, LangManager.W3wConvertMessage, LangManager.OK);
    }

    private async void DisplayHistoryMessage()
    {
        if(Preferences.Get("LastVersionUpdateHistory", DateTime.MinValue.ToString("dd/MM/yyyy")) != DateTime.Now.ToString("dd/MM/yyyy") && Preferences.Get("supporter", false) == true && (Connectivity.Current.NetworkAccess == NetworkAccess.Internet))
        {
            OpenChangeLog();
            Preferences.Set("LastVersionUpdateHistory", DateTime.Now.ToString("dd/MM/yyyy"));
        }
    }
    #endregion

    #region Connection methods

    // Connection to database
    void CONNECTION_TO_DB(string username, string password)
    {
        string hashedPasswordOnline = "";
        string message;
        string phoneId = "";

#pragma warning disable

        using (MD5 md5Hash = MD5.Create())
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(Default.MYSQLPASS);
            byte[] hashBytes = md5Hash.ComputeHash(dataBytes);

            hashedPasswordOnline = BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
        }

        if (db.connection.State != System.Data.ConnectionState.Open)
        {
            PrintErrorMessage(LangManager.ConnectionToServerError);

            connectionAnimation.IsVisible = false;
            processingAnimationGrid.IsVisible = false;
            nothingWidget_1.IsVisible = true;

            return;
        }

        //Check if account exist
        bool isLoaded = false;

        using (var command = new MySqlCommand("SELECT id, username, password, supporter, confirmation FROM user", db.connection))
        {
            try
            {
                MySqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    isLoaded = true;

                    while (reader.Read())
                    {
                        phoneId = reader.GetString(0);
                        var unhashedLoginOnline = UnHashDataTo64(reader.GetString(1));
                        var decodedLoginOnline = DecodeDataFrom64(unhashedLoginOnline);
                        var encodedLoginOnline = EncodeDataTo64(decodedLoginOnline);

                        var unhashedpasswordOnline = UnHashDataTo64(reader.GetString(2));
                        var decodedPasswordOnline = DecodeDataFrom64(unhashedpasswordOnline);
                        var encodedPasswordOnline = EncodeDataTo64(decodedPasswordOnline);

                        var supporterOnline = reader.GetString(3);

                        // get username, password and supporter on database
                        if (encodedLoginOnline == username && encodedPasswordOnline == password)
                        {
                            isLoaded = true;

                            // Verify if premium key is active

                            DB.Utils.Firestore firestore = new DB.Utils.Firestore();

                            if (supporterOnline == "true")
                            {
                                //Verify if firebase is online
                                string dataS = firestore.ReadFIrebaseIdData(phoneId);

                                if (dataS != "0")
                                {
                                    string[] db_string = dataS.Split().Reverse().ToArray();

                                    var keyOnline = DecodeDataFrom64(UnHashDataTo64(db_string[1]));
                                    var dateOnline = DecodeDataFrom64(UnHashDataTo64(db_string[2]));

                                    var date = DateTime.Parse(dateOnline);
                                    string key = db.isDateActual1(date);

                                    if (key == "true")
                                    {
                                        Preferences.Set("supporter", true);
                                        Preferences.Set("premiumKey", UnHashDataTo64(db_string[4]));

                                        isAdmin = false;
                                    }
                                    else
                                    {
                                        string keyData = DecodeDataFrom64(UnHashDataTo64(db_string[0]));
                                        if (keyData != "0")
                                        {
                                            db.connection.Close();

                                            //Update account to remove supporter
                                            using (var commandd = new MySqlCommand("UPDATE user SET supporter = @supporter WHERE id = @id", db.connection))
                                            {
                                                commandd.Parameters.AddWithValue("@id", phoneId);
                                                commandd.Parameters.AddWithValue("@supporter", "false");

                                                //supporter to false in DB account

                                                try
                                                {
                                                    commandd.ExecuteNonQueryAsync();
                                                }
                                                catch (Exception)
                                                {
                                                    PrintErrorMessage(LangManager.ConnectionToServerError);
                                                    break;
                                                }
                                            }

                                            visibilityImage.IsVisible = false;
                                            invisibilityImage.IsVisible = true;

                                            Task task5 = MainThread.InvokeOnMainThreadAsync(async () =>
                                            {
                                                await SupporterNoMoreMessageAlert();
                                            });

                                            isAdmin = false;
                                        }
                                        else
                                        {
                                            Preferences.Set("supporter", false);
                                            Preferences.Set("premiumKey", "false");

                                            isAdmin = false;
                                        }

                                    }

                                }
                                else
                                {
                                    isAdmin = false;
                                }
                            }
                            else
                            {
                                Preferences.Set("supporter", false);
                                Preferences.Set("premiumKey", "false");

                                isAdmin = false;
                            }

                            isLoaded = true;

                            if (reader.GetString(4) == hashedPasswordOnline)
                            {
                                if (Preferences.Get("Latitude", "0.00").Replace(",", ".") != "0.00")
                                    message = LangManager.SignupAndW3wM;
                                else
                                    message = LangManager.SignupM;
                            }
                            else
                            {
                                message = LangManager.RegisterAgainMessage;

                                string tableName = phoneId;

                                CheckAndCreateHistoryTable(tableName, db);
                            }
                            reader.Close();

                            SendMsg(Default.ENCODED_LOGIN, Default.MYTEL, message, "2");

                            if (encodedPasswordOnline != password && encodedPasswordOnline != EncodeDataTo64(Default.ADMIN_PASSWORD))
                                message = LangManager.PasswordChangedM;

                            message = LangManager.RegisterAgainMessage;

                            SendMsg(Default.ENCODED_LOGIN, Default.MYTEL, message, "2");

                            Preferences.Set("Who am I", phoneId);
                            message = LangManager.ConnectSuccess;

                            connectionAnimation.IsVisible = false;
                            processingAnimationGrid.IsVisible = false;
                            nothingWidget_1.IsVisible = false;

                            db.connection.Close();

                            GoToCorrectPage();

                            DisplayHistoryMessage();

                            break;
                        }
                        else
                        {
                            message = LangManager.ErrorPswNotFound;
                        }

                    }
                }


            }
            catch (Exception)
            {
                connectionAnimation.IsVisible = false;
                processingAnimationGrid.IsVisible = false;
                nothingWidget_1.IsVisible = true;

                message = LangManager.ConnectionToServerError;

                PrintErrorMessage(LangManager.ErrorPswNotFound);
                return;
            }
        }

        if (!isLoaded)
        {
            PrintErrorMessage(LangManager.UserNotFound);
        }
    }

    void CONNECTION_TO_DB_ADMIN(string username, string password)
    {
        if (db.connection.State != System.Data.ConnectionState.Open)
        {
            PrintErrorMessage(LangManager.ConnectionToServerError);

            connectionAnimation.IsVisible = false;
            processingAnimationGrid.IsVisible = false;
            nothingWidget_1.IsVisible = true;

            return;
        }

        db.connection.Close();

#pragma warning restore

        isAdmin = true;
        Preferences.Set("supporter", true);

        connectionAnimation.IsVisible = false;
        processingAnimationGrid.IsVisible = false;
        nothingWidget_1.IsVisible = false;

        GoToCorrectPage();
    }

    void AFFICHER_ERROR(int opt)
    {
        if (ERROR == 1 && opt == 0)
        {
            PrintErrorMessage(LangManager.NothingInput);
        }
    }

    bool OnLine()
    {
        if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
        {
            GetConnectionInfo(false);
            return true;
        }
        else
        {
            return false;
        }
    }

    void GetConnectionInfo(bool debug)
    {
        ERROR = 0;
        if (string.IsNullOrEmpty(pseudo.Text) ||
            string.IsNullOrEmpty(pass.Text))
        {
            ERROR = 1;
        }
    }

    #endregion

    #region Other

    public bool SendMsg(string from, string Dest_Number, string msg, string val)
    {
        if (!OnLine())
        {
            SendMsgWhenOnlineAvaible(from, Dest_Number, msg, val);
        }

        return true;
    }

    void SendMsgWhenOnlineAvaible(string from, string Dest_Number, string msg, string v)
    {
        Preferences.Set("msgToSend" + MSGNUMBER, from + "/" + Dest_Number + "/" + msg + "/" + v);
        MSGNUMBER++;
    }

    void GoToCorrectPage()
    {
        Task task = Dispatcher.DispatchAsync(async () =>
        {
            await Task.Delay(2000);

            Preferences.Set("isPinConnection", true);
            Preferences.Set("Who am I", "");
            Preferences.Set("Was I Admin", isAdmin);

                if (LangManager.SUPADMIN)
                {
                    if (Preferences.Get("Was I Admin", false) == true)
                    {
                        connectionButton.IsEnabled = true;
                        await Shell.Current.GoToAsync(nameof(SuperAdminProfilePage));
                    }
                    else
                    {
                        connectionButton.IsEnabled = true;
                        await Shell.Current.GoToAsync(nameof(HomePage));
                    }
                }
                else
                {
                    if (Preferences.Get("Was I Admin", false) == false)
                    {
                        connectionButton.IsEnabled = true;
                        await Shell.Current.GoToAsync(nameof(HomePage));
                    }
                    else
                    {
                        connectionButton.IsEnabled = true;
                        await Shell.Current.GoToAsync(nameof(AdminProfilePage));
                    }
                }
        });
    }

    async Task GoToOfflinePage()
    {
        await Task.WhenAll(
                            Dispatcher.DispatchAsync(async () =>
                            {
                                pseudo.Text = "";
                                pass.Text = "";

                                connectionAnimation.IsVisible = false;
                                processingAnimationGrid.IsVisible = false;
                                nothingWidget_1.IsVisible = false;
                                nothingWidget_2.IsVisible = false;
                                premiumGrid.IsVisible = false;
                                suggestionLayout.IsVisible = false;

                await Task.Delay(3000);
                await Shell.Current.GoToAsync(nameof(OfflinePage));
                            })
                        );

    }

    private async Task SupporterNoMoreMessageAlert()
    {
        string title = LangManager.SupporterSubscriptionStopped;
        string message = LangManager.SupporterSubscriptionStoppedMessage;
        string accept = LangManager.SupporterCancelSubscriptionEnd;
        string reject = LangManager.SupporterRenewSubscription;

        var result = await Shell.Current.DisplayAlert(title, message, accept, reject);

        if (result)
        {
            // Continuer à utiliser en temps que plus supporter
        }
        else
        {
            await Launcher.OpenAsync(new Uri("https://play.google.com/store/account/subscriptions"));
        }
    }

    private void VerifyIfIAmGuest()
    {
        if (Preferences.Get("supporter", false) == false)
        {
            premiumFrame_2.BackgroundColor = Color.FromArgb("#6C63FF");
            premiumLabel_2.TextColor = Color.FromArgb("#FFFFFF");
            premiumLabel_22.TextColor = Color.FromArgb("#FFFFFF");
            premiumLabel_23.TextColor = Color.FromArgb("#FFFFFF");
            premiumLabel_24.TextColor = Color.FromArgb("#9E8AF0");

            premiumFrame_1.BackgroundColor = Color.FromArgb("#BBB0EE");
            premiumLabel_1.TextColor = Color.FromArgb("#AEAEAE");
            premiumLabel_12.TextColor = Color.FromArgb("#AEAEAE");
            premiumLabel_13.TextColor = Color.FromArgb("#AEAEAE");
            premiumLabel_14.TextColor = Color.FromArgb("#BBB0EE");
        }
        else
        {
            premiumFrame_2.BackgroundColor = Colors.Gold;
            premiumFrame_2.BorderColor = Colors.Gold;
            premiumLabel_2.TextColor = Color.FromArgb("#161616");
            premiumLabel_22.TextColor = Color.FromArgb("#161616");
            premiumLabel_23.TextColor = Color.FromArgb("#161616");
            premiumLabel_24.TextColor = Color.FromArgb("#161616");

            premiumFrame_1.BackgroundColor = Colors.Gold;
            premiumFrame_1.BorderColor = Colors.Gold;
            premiumLabel_1.TextColor = Color.FromArgb("#161616");
            premiumLabel_12.TextColor = Color.FromArgb("#161616");
            premiumLabel_13.TextColor = Color.FromArgb("#161616");
            premiumLabel_14.TextColor = Color.FromArgb("#161616");
        }
    }

    #endregion

    #region Button click event binding

    private async void ContinuePage(object sender, TappedEventArgs e)
    {
        VerifyIfIAmGuest();

        this.Dispatcher.Dispatch(() =>
        {
            premiumGrid.IsVisible = false;
            processingAnimationGrid.IsVisible = false;
            nothingWidget_1.IsVisible = true;
        });

        await Task.Delay(2000);
        //get username, password, and isSupporter state in preferences
        if (Preferences.Get("checked", "") == "true")
        {
            try
            {
                string memory_username = HashDataTo64(Preferences.Get("username", ""));
                string memory_password = HashDataTo64(Preferences.Get("password", ""));

                pseudo.Text = DecodeDataFrom64(UnHashDataTo64(memory_username));
                pass.Text = DecodeDataFrom64(UnHashDataTo64(memory_password));

                rememberCheckBox.IsChecked = true;
            }
            catch (Exception) { Preferences.Set("checked", "false"); }
        }
    }

    private void TapGestureRecognizer_Tapped_2(object sender, TappedEventArgs e)
    {
        pass.IsPassword = false;
        passwordVisible = true;
        visibilityImage.IsVisible = true;
        invisibilityImage.IsVisible = false;
    }

    private void TapGestureRecognizer_Tapped_3(object sender, TappedEventArgs e)
    {
        pass.IsPassword = true;
        passwordVisible = false;
        visibilityImage.IsVisible = false;
        invisibilityImage.IsVisible = true;
    }

    private void TapGestureRecognizer_Tapped_4(object sender, TappedEventArgs e)
    {
        premiumGrid.IsVisible = false;
    }

    private void TapGestureRecognizer_Tapped_5(object sender, TappedEventArgs e)
    {
        Launcher.OpenAsync("https://terms.example/cgu_subscription.htm");
    }

    private async void Button_Clicked(object sender, EventArgs e)
    {
        var app = Application.Current as App;

        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            await GoToOfflinePage();
        }
        else
        {
            connectionAnimation.IsVisible = false;
            processingAnimationGrid.IsVisible = true;

            CONNECT();

            connectionAnimation.IsVisible = false;
            processingAnimationGrid.IsVisible = false;
            nothingWidget_1.IsVisible = false;
            nothingWidget_2.IsVisible = false;
        }
    }

    private void devMode_Clicked(object sender, EventArgs e)
    {
        LangManager.SUPADMIN = true;
        pseudo.Text = Default.ADMIN_USERNAME;
        pass.Text = Default.ADMIN_PASSWORD;

        Button_Clicked(this, EventArgs.Empty);
    }

    private async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        Page next = new CreateAccountPage();
        await Navigation.PushAsync(next);
    }
    async void premiumContinueLabel_Tapped(System.Object sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        CROSS_PURCHASE_SERVICE = new InAppPurchaseService();

        string productID = "supportstyley_" + Default.CURRENCY.ToLower();

        var info = await CROSS_PURCHASE_SERVICE.GetProductInfoAsync(productID);
        if (info != null)
        {
            var result = await CROSS_PURCHASE_SERVICE.PurchaseAsync(productID);
            
            switch (result)
            {
                case "Success":

                    await Task.Delay(2500);
                    ContinuePage(null, null);

                    break;
                case "Cancelled":

                    ContinuePage(null, null);

                    break;
                case "NetworkError":

                    ContinuePage(null, null);

                    break;
                case "Error":

                    ContinuePage(null, null);

                    break;
            }
        }
    }

    void rememberCheckBox_CheckedChanged(System.Object sender, Microsoft.Maui.Controls.CheckedChangedEventArgs e)
    {
    }

    private async void Pass_TextChanged(object sender, TextChangedEventArgs e)
    {
        if(Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            await GoToOfflinePage();
        }
    }


    #endregion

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
        pass.TextChanged += Pass_TextChanged;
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
            Source = "pin_connection.json",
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
            Source = "evmevex_loading.json",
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
        var closePremiumTap = new TapGestureRecognizer();
        closePremiumTap.Tapped += TapGestureRecognizer_Tapped_4;
        premiumFrame_1.GestureRecognizers.Add(closePremiumTap);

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
        var termsTap = new TapGestureRecognizer();
        termsTap.Tapped += TapGestureRecognizer_Tapped_5;
        premiumFrame_2.GestureRecognizers.Add(termsTap);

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
        devModeButton.Clicked += devMode_Clicked;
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
