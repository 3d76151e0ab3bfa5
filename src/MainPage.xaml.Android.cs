/*
 * Builds the QR code image on the main page. The Generate handler reads the chosen data type and
 * its form fields to compose a payload (vCard, mailto, sms, Wi-Fi, URL or plain text). It maps
 * localized colour, gradient and error-correction labels to Skia colours and ZXing levels, then
 * checks token, connection and sync state before rendering. SaveQrCodeToCacheAsync encodes the
 * payload with ZXing and composes margin, background, an optional gradient frame and an optional
 * EXIF-corrected centred logo on the main thread. It writes the result to one fixed cache file and
 * hands that path back through a TaskCompletionSource. The shared fields lastCachedQrCode,
 * _isSaved and the current_* settings carry state between generate, save and re-generate.
 */
namespace QrXpress;

using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using Plugin.InAppBilling;
using ZXing.QrCode.Internal;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Controls;
using System.Net.NetworkInformation;
using QrXpress.Platforms.Android.Services;
using QrXpress.Platforms.Android;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;

using System.Net.Mail;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Core;

using CommunityToolkit.Maui.Alerts;

using System.Threading;
using System.Security.Cryptography;
using MySqlX.XDevAPI;
using CommunityToolkit.Maui.Views;


using System.Collections;
using MySqlX.XDevAPI.Relational;
using Google.Protobuf.WellKnownTypes;


using MySqlX.XDevAPI.CRUD;

using SkiaSharp.Extended.UI.Controls;


public partial class MainPage : ContentPage
{
    async Task ShowToastMessageAsync(string a_dire)
    {
        // Cancels the toast still pending from an earlier call before its source is disposed, so
        // only the newest message holds a live token; the null-conditional covers the first call,
        // when no source exists yet.
        _toastCancellationTokenSource?.Cancel();
        _toastCancellationTokenSource?.Dispose();
        _toastCancellationTokenSource = new CancellationTokenSource();

        await ToastHelper.ShowToastAsync(a_dire, 14, true, _toastCancellationTokenSource.Token);
    }

    /// <summary>
    /// Shows the English text only when AppLanguage is exactly "en"; any other value, null
    /// included, gets the French text.
    /// </summary>
    async Task ShowDailyLimitReachedMessageAsync()
    {
        if (App.AppLanguage == "en")
        {

            var message = "You reached your daily QR code generation limit. Please try later.";

            await ShowToastMessageAsync(message);
        }
        else
        {
            var message = "Limite quotidienne de génération atteinte. Veuillez réessayer plus tard.";


            await ShowToastMessageAsync(message);

        }

    }

    /// <summary>
    /// Unlike the other helpers, this one starts the toast with a discard instead of awaiting it,
    /// so its task completes as soon as the toast has been started.
    /// </summary>
    async Task ShowFailureMessageAsync()
    {
        if (App.AppLanguage == "en")
        {


            var message = "Operation failed. Please try again.";



            _ = ShowToastMessageAsync(message);

        }
        else
        {
            var message = "Échec de l'opération. Veuillez Réessayer.";

            _ = ShowToastMessageAsync(message);

        }

    }

    /// <summary>
    /// Each of these helpers picks one of two fixed strings by AppLanguage and routes it through
    /// ShowToastMessageAsync, so it replaces any toast already showing.
    /// </summary>
    async Task ShowNoConnectionMessageAsync()
    {
        string message = (App.AppLanguage == "en") ? "Operation failed. Please check your internet connection." : "L'opération a échoué. Veuillez vérifier votre connexion internet.";

        await ShowToastMessageAsync(message);
    }

    async Task IsDataSyncingMessageAsync()
    {
        string message = (App.AppLanguage == "en") ? "Data syncing. Please wait until the operation is complete." : "Synchronisation des données. Veuillez patienter.";

        await ShowToastMessageAsync(message);
    }

    async Task GenerationFailedMessageAsync()
    {
        string message = (App.AppLanguage == "en") ? "Generation failed. Please check your internet connection or try later." : "Échec de génération. Vérifiez votre connexion ou réessayez plus tard.";

        await ShowToastMessageAsync(message);

    }

    /// <summary>
    /// Runs in a fixed order: validate the data type, build the payload, resolve colours, gradient,
    /// margin and error correction, then pass the token, connection and sync gates before
    /// rendering. Several of the early returns show no message at all.
    /// </summary>
    private async void GenerateAndShowQrCode(object sender, EventArgs e)
    {
        var dataType = dataTypeEntry.Text;

        // A blank data type stops the handler before any field is read; the alert title and text
        // follow AppLanguage.
        if (string.IsNullOrWhiteSpace(dataType))
        {
            if (App.AppLanguage == "en")
            {
                await DisplayAlert("Error 🚫", "Please choose a data type", "OK");

            }
            else
            {
                await DisplayAlert("Erreur 🚫", "Veuillez choisir un type de données", "OK");

            }
            return;
        }

        // Each case yields null when its required field is blank, so the single null check below
        // covers every missing-input case; English and French labels share the same payload
        // formats. Example: security "WPA", SSID "Home" and password "pw" give
        // "WIFI:T:WPA;S:Home;P:pw;;". Email and SMS require only the message body, and the website
        // case prefixes httpButton.Text to the address. Any label not listed yields null.
        string? content = dataType switch
        {
            "Contact Number" => string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null :
                               $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD",

            "Custom Data" => string.IsNullOrWhiteSpace(customDataEntry.Text) ? null :
                            customDataEntry.Text,

            "Email" => string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null :
                      $"mailto:{email_recipientEditor.Text}?subject={Uri.EscapeDataString(email_subjectEditor.Text)}&body={Uri.EscapeDataString(email_smsEditor.Text)}",

            "SMS" => string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null :
                    "sms:" + $"{smsNumberEntry.Text}" + $"?body=" + Uri.EscapeDataString(email_smsEditor.Text),

            "Simple Text" => string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null :
                            simpleTextEntry.Text,

            "Website URL" => string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null :
                             $"{httpButton.Text}" + $"{simpleTextEntry.Text}",

            "Wifi Credentials" => string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) ||
                                 string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null :
                                 $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;",

            // French cases  
            "Téléphone" => string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null :
                          $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD",

            "Donnée Inédite" => string.IsNullOrWhiteSpace(customDataEntry.Text) ? null :
                                    customDataEntry.Text,

            "Texte Simple" => string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null :
                              simpleTextEntry.Text,

            "URL Site Internet" => string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null :
                                 $"{httpButton.Text}" + $"{simpleTextEntry.Text}",

            "Connexion Wifi" => string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) ||
                               string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null :
                               $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;",

            _ => null
        };

        // This message switch mirrors the payload switch label for label; a label that is not
        // listed gets "Invalid data type".
        if (content == null)
        {
            var message = dataType switch
            {
                "Contact Number" => "Please fill in all contact number fields",
                "Custom Data" => "Please fill in the custom data field",
                "Email" => "Please fill in all email fields",
                "SMS" => "Please fill in all sms fields",
                "Simple Text" => "Please fill in the simple text field",
                "Website URL" => "Please fill in the website URL field",
                "Wifi Credentials" => "Please fill in all wifi credential fields",

                // French cases  
                "Téléphone" => "Veuillez remplir tous les champs de contact",
                "Donnée Inédite" => "Veuillez remplir le champ de données personnalisé",
                "Texte Simple" => "Veuillez remplir le champ de texte simple",
                "URL Site Internet" => "Veuillez remplir le champ URL du site",
                "Connexion Wifi" => "Veuillez remplir tous les champs d'identification wifi",

                _ => "Invalid data type"
            };

            if (App.AppLanguage == "en")
            {
                await DisplayAlert("Error 🚫", message, "OK");

            }
            else
            {
                await DisplayAlert("Erreur 🚫", message, "OK");
            }
            return;
        }

        // current_content is stored here, before the colour and gradient checks, so it is updated
        // even when a later step returns early.
        current_content = content;

        string colorName;
        string backgroundColorName;
        string marginColorName;
        string marginColorName_2;
        // In French the displayed colour names are matched by value, trimmed and case-insensitive,
        // against App.ColorTranslations, and the key becomes the colorMap lookup name.
        if (App.AppLanguage == "fr")
        {


            // Get color name with null check
            var foregroundKv = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), foregroundEntry.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
            var backgroundKv = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), backgroundEntry.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));

            var marginKv = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), marginColorEntry.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));

            var margin_2_Kv = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), marginColorEntry_2.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));


            // A translation whose Key is null or empty stops the handler without any message, for
            // each of the four pickers.
            if (!string.IsNullOrEmpty(foregroundKv.Key)) colorName = foregroundKv.Key; else return;
            if (!string.IsNullOrEmpty(backgroundKv.Key)) backgroundColorName = backgroundKv.Key; else return;

            if (!string.IsNullOrEmpty(marginKv.Key)) marginColorName = marginKv.Key; else return;

            if (!string.IsNullOrEmpty(margin_2_Kv.Key)) marginColorName_2 = margin_2_Kv.Key; else return;
        }
        else
        {
            // English labels are used directly as colorMap keys. The Black and White defaults
            // apply only when Text is null; an unknown name falls back later, at the ContainsKey
            // checks.
            colorName = foregroundEntry.Text?.Trim() ?? "Black";
            backgroundColorName = backgroundEntry.Text?.Trim() ?? "White";

            marginColorName = marginColorEntry.Text?.Trim() ?? "White";

            marginColorName_2 = marginColorEntry_2.Text?.Trim() ?? "White";
        }
        var isGradient = gradientCheckBox.IsChecked;

        SKColor foregroundColor, backgroundColor;
         SKColor marginColor;

        SKColor gradientStartColor, gradientEndColor;

        GradientType gradientType;

        // In gradient mode the margin becomes transparent and the two margin pickers supply the
        // gradient's start and end colours.
        if (isGradient == true)
        {
            foregroundColor = colorMap.ContainsKey(colorName) ? colorMap[colorName] : SKColors.Black;
            backgroundColor = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;

            marginColor = SKColors.Transparent;
            gradientStartColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
            gradientEndColor = colorMap.ContainsKey(marginColorName_2) ? colorMap[marginColorName_2] : SKColors.White;


            // The gradient label must map to Linear, Radial or Fade in either language; an empty
            // or unknown label returns silently.
            if (!string.IsNullOrEmpty(marginOptionLabel.Text))
            {
                gradientType = marginOptionLabel.Text switch
                {
                    "Linear" or "Linéaire" => GradientType.Linear,
                    "Radial" or "Radiale" => GradientType.Radial,
                    "Fade" or "Dégradé" => GradientType.Fade,
                    _ => GradientType.None // Default value if neither match

                };

                if (gradientType == GradientType.None)
                    return;
            }
            else
                return;
        }
        else
        {
            // Normal mode uses a flat margin colour, and GradientType.None with transparent
            // gradient colours keeps the renderer's gradient branch unused.
            foregroundColor = colorMap.ContainsKey(colorName) ? colorMap[colorName] : SKColors.Black;
            backgroundColor = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
            marginColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;


            gradientStartColor = SKColors.Transparent;
            gradientEndColor = SKColors.Transparent;


            gradientType = GradientType.None;

        }

        // Deletes the previous render and clears the saved flag, so Save cannot act on an image
        // built from older settings.
        if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && File.Exists(lastCachedQrCode))
        {

            File.Delete(lastCachedQrCode);

            lastCachedQrCode = null;

            _isSaved = false;
        }

        // A failed parse leaves 0, which means no margin. The label is divided by 200, so a label
        // of "20" gives marginFactor 0.1.
        _ = double.TryParse(sliderValueLabel.Text, out double value);
        double marginFactor = value / 200;

        // A failed parse gives 0, so the rounded rectangle around the code has square corners.
        _ = float.TryParse(cornerValueLabel.Text, out float cornerFactor);

        ErrorCorrectionLevel errorCorrectionLevel;

        // Labels in both languages map to the four ZXing levels; French "F (Faible)" maps to L and
        // "E (Elevé)" to H. Any other text returns without a message.
        if (errorCorrectionEntry.Text == "L (Low)" || errorCorrectionEntry.Text == "F (Faible)")
            errorCorrectionLevel = ErrorCorrectionLevel.L;
        else if (errorCorrectionEntry.Text == "M (Medium)" || errorCorrectionEntry.Text == "M (Moyen)")
            errorCorrectionLevel = ErrorCorrectionLevel.M;
        else if (errorCorrectionEntry.Text == "Q (Quality)" || errorCorrectionEntry.Text == "Q (Qualité)")
            errorCorrectionLevel = ErrorCorrectionLevel.Q;
        else if (errorCorrectionEntry.Text == "H (High)" || errorCorrectionEntry.Text == "E (Elevé)")
            errorCorrectionLevel = ErrorCorrectionLevel.H;
        else
            return;


        // Keeps the resolved settings in fields shared with other members of this partial class.
        current_marginFactor = marginFactor;
        current_cornerFactor = cornerFactor;
        current_correctionLevel = errorCorrectionLevel;

        

        // Generation needs both token labels visible, then a true result from OnQRCodeGenerated,
        // then _isConnected, then no transaction resolving. The first gate that fails picks the
        // message: syncing, daily limit, no connection or syncing.
        if (genTokenLabel.IsVisible && saveTokenLabel.IsVisible)
        {
            if (OnQRCodeGenerated().Result)
            {
                if (_isConnected)
                {



                    if (!_IsTransactionResolving)
                    {
                        // The Generate, Export and Save buttons are disabled and the old image
                        // hidden before the token update, so a second tap cannot start a parallel
                        // generation.
                        genButton.IsEnabled = false;
                        exportButton.IsEnabled = false;
                        saveButton.IsEnabled = false;
                        QrCodeImage.IsVisible = false;

                        // The buttons and image stay disabled from here until a successful render;
                        // on failure only Generate is turned back on, so the user can try again.
                        var generationResult = await UpdateUsedGenTokensIfNeededAsync();

                        if (generationResult)
                        {

                            // The cached file is checked and deleted again here, after
                            // OnQRCodeGeneratedGo and just before the new render.
                            await OnQRCodeGeneratedGo();
                            if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && File.Exists(lastCachedQrCode))
                            {

                                File.Delete(lastCachedQrCode);

                                lastCachedQrCode = null;

                                _isSaved = false;
                            }

                            // Passes cornerFactor as the corner radius in pixels and uses the
                            // logoPath field for the optional centred logo.
                            var filePath = await SaveQrCodeToCacheAsync(content, foregroundColor, backgroundColor, marginColor, isGradient, gradientStartColor, gradientEndColor, gradientType, marginFactor, errorCorrectionLevel, cornerFactor, logoPath);

                            lastCachedQrCode = filePath; // Store the file path

                            // Display QR code as an image
                            QrCodeImage.Source = ImageSource.FromFile(lastCachedQrCode);
                            // Export and Save appear only once a file path exists, so
                            // SaveQrCode_Clicked_ always follows a successful render.
                            QrCodeImage.IsVisible = true;

                            // Show QR code, export and save buttons
                            exportButton.IsVisible = true;
                            saveButton.IsVisible = true;


                            // Scrolls 100 units below the current offset, animated.
                            await bodyScrollView.ScrollToAsync(0, bodyScrollView.ScrollY + 100, true);

                            genButton.Text = "Re-generate QR Code";
                            genButton.IsEnabled = true;
                            exportButton.IsEnabled = true;
                            saveButton.IsEnabled = true;
                        }
                        else
                        {
                            // The loading grid is hidden here; on the success path this method
                            // does not touch it.
                            loadingAnimationGrid.IsVisible = false;
                            genButton.IsEnabled = true;

                            await GenerationFailedMessageAsync();
                        }



                    }
                    else
                    {
                        await IsDataSyncingMessageAsync();
                    }


                }
                else
                {
                    await ShowNoConnectionMessageAsync();
                }
            }
            else
            {
                // Clears only the path reference, without deleting any file, and resets the image,
                // the button text and the Export and Save buttons.
                await ShowDailyLimitReachedMessageAsync();

                lastCachedQrCode = null;

                QrCodeImage.Source = ImageSource.FromFile(lastCachedQrCode);
                QrCodeImage.IsVisible = false;

                genButton.Text = "Generate QR Code";

                exportButton.IsVisible = false;
                saveButton.IsVisible = false;
            }
        
    }
        else
        {
            await IsDataSyncingMessageAsync();

        }
    }

    /// <summary>
    /// Uses the dark variants when currentTheme is Dark, or when it is Unspecified and the system
    /// requests Dark. Both branches set the same seven arrow icons and the same two checkbox and
    /// label pairs.
    /// </summary>
    void InitializeThemeSwitch()
    {
        if (currentTheme == AppTheme.Dark || (currentTheme == AppTheme.Unspecified && Application.Current?.RequestedTheme == AppTheme.Dark))
        {
            // Assume dark mode is already enabled

            dataTypeImageButton.Source = "keyboard_arrow_down_light.svg";
            errorCorrectionImageButton.Source = "keyboard_arrow_down_light.svg";
            foregroundImageButton.Source = "keyboard_arrow_down_light.svg";
            backgroundImageButton.Source = "keyboard_arrow_down_light.svg";
            marginColorImageButton.Source = "keyboard_arrow_down_light.svg";
            marginColorImageButton_2.Source = "keyboard_arrow_down_light.svg";
            wifiSecurityButton.Source = "keyboard_arrow_down_light.svg";

            // The checked option of the normal/gradient pair gets the full-contrast colour, White
            // here and Black in light mode, and the unchecked one gets gray.
            if (normalCheckBox.IsChecked)
            {
                gradientCheckBox.Color = Colors.LightGray;
                gradientLabel.TextColor = Colors.LightGray;

                normalCheckBox.Color = Colors.White;
                normalLabel.TextColor = Colors.White;
            }
            else
            {
                normalCheckBox.Color = Colors.LightGray;
                normalLabel.TextColor = Colors.LightGray;

                gradientCheckBox.Color = Colors.White;
                gradientLabel.TextColor = Colors.White;
            }
        }
        else
        {


            dataTypeImageButton.Source = "keyboard_arrow_down.svg";
            errorCorrectionImageButton.Source = "keyboard_arrow_down.svg";
            foregroundImageButton.Source = "keyboard_arrow_down.svg";
            backgroundImageButton.Source = "keyboard_arrow_down.svg";
            marginColorImageButton.Source = "keyboard_arrow_down.svg";
            marginColorImageButton_2.Source = "keyboard_arrow_down.svg";
            wifiSecurityButton.Source = "keyboard_arrow_down.svg";

            if (normalCheckBox.IsChecked)
            {
                gradientCheckBox.Color = Colors.DarkGray;
                gradientLabel.TextColor = Colors.DarkGray;

                normalCheckBox.Color = Colors.Black;
                normalLabel.TextColor = Colors.Black;
            }
            else
            {
                normalCheckBox.Color = Colors.DarkGray;
                normalLabel.TextColor = Colors.DarkGray;


                gradientCheckBox.Color = Colors.Black;
                gradientLabel.TextColor = Colors.Black;
            }

        }

    }
    /// <summary>
    /// Copies the cached render to the gallery under the "QrXpress" album name. SaveOperationFinish
    /// is queued to the main thread without waiting, and lastSavedQrCode is set only after the user
    /// dismisses the alert.
    /// </summary>
    private async void SaveQrCode_Clicked_(object sender, EventArgs e)
    {


        var newFilePath = await FileSaver.SaveImageToGalleryAsync(lastCachedQrCode, "QrXpress");

        MainThread.BeginInvokeOnMainThread(SaveOperationFinish);


        if (App.AppLanguage == "en")
        {
            await DisplayAlert("Success 😎", "QR Code saved in your phone gallery, you can access it also in the History tab!", "OK");

        }
        else
        {
            await DisplayAlert("Succès 😎", "QR Code enregistré dans la galerie de votre téléphone, vous pouvez y accéder aussi dans l'onglet Récent!", "OK");
        }

        lastSavedQrCode = newFilePath;




    }

    /// <summary>
    /// Renders a fixed sample code with level Q, margin 0.1, square corners and no gradient, using
    /// the current logoPath. It touches only the image, not the buttons, tokens or saved flag.
    /// </summary>
    private async void GenerateAndShowQrCode_(object sender, EventArgs e)
    {
        string fixedText = "Join us and test QrXpress!";

        // The foreground is parsed from a fixed hex string, not taken from colorMap.
        SKColor fixedForegroundColor = SKColor.Parse("#0c0d0e");
        SKColor fixedBackgroundColor = SKColors.White;

        SKColor mar = SKColors.White;

        SKColor gs = SKColors.Transparent;
        SKColor ge = SKColors.Transparent;

        bool isGradient = false;

        GradientType gt = GradientType.None;

        double marginFactor = 0.1;

        ErrorCorrectionLevel errorCorrectionLevel = ErrorCorrectionLevel.Q;

        float cornerFactor = 0.0f;

        var filePath = await SaveQrCodeToCacheAsync(fixedText, fixedForegroundColor, fixedBackgroundColor, mar,isGradient, gs, ge, gt, marginFactor, errorCorrectionLevel, cornerFactor, logoPath);


        lastCachedQrCode = filePath; // Store the file path

        // Display QR code as an image
        QrCodeImage.Source = ImageSource.FromFile(lastCachedQrCode);
        QrCodeImage.IsVisible = true;
    }

    /// <summary>
    /// Returns null when the encoder produces no bitmap. Otherwise the drawing runs in a
    /// main-thread callback, and the returned task completes only when that callback sets the
    /// result to the cache path.
    /// </summary>
    public async Task<string> SaveQrCodeToCacheAsync(string text, SKColor foregroundColor, SKColor backgroundColor,

                                                    SKColor marginColor,
        bool isGradient, SKColor gradientStartColor, SKColor gradientEndColor, GradientType gradientType,
        double marginFactor, ErrorCorrectionLevel errorCorrectionLevel, float cornerRadius = 0f,
        string? logoPath = null)
    {
    

        // Bridges the main-thread callback back to the awaiting caller, since
        // BeginInvokeOnMainThread itself returns immediately.
        TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();


        // ZXing's own margin is 0 because the quiet zone is drawn by the code below from
        // marginFactor; the renderer is given the same colours and gradient settings.
        var encoder = new ZXing.BarcodeWriter<SKBitmap>
        {
            Format = ZXing.BarcodeFormat.QR_CODE,
            Options = new ZXing.QrCode.QrCodeEncodingOptions
            {
                Width = 512,
                Height = 512,
                Margin = 0,
                ErrorCorrection = errorCorrectionLevel,
            },
            Renderer = new SKBitmapRenderer
            {
                Foreground = foregroundColor,
                Background = backgroundColor,

                MarginColor = marginColor,

                MarginFactor = marginFactor,
                customMargin = false,


                IsGradient = isGradient,
                GradientStartColor = gradientStartColor,
                GradientEndColor = gradientEndColor,
                GradientType = gradientType
            }
        };

        var pixelData = encoder.Write(text);

        if (pixelData == null)
        {
            return null;
        }

        // The canvas takes the encoder's output size, 512 by 512 with these options.
        int targetWidth = pixelData.Width;
        int targetHeight = pixelData.Height;


        using var paint = new SKPaint { IsAntialias = true };

        // Every render writes to this one fixed name, so each new render overwrites the previous
        // file.
        string tempFilePath = Path.Combine(FileSystem.CacheDirectory, "qr_temp.png");

        // Wrap everything inside the main thread


        MainThread.BeginInvokeOnMainThread(async () =>
        {


            using (var qrBitmap = new SKBitmap(targetWidth, targetHeight, SKColorType.Alpha8, SKAlphaType.Premul))
            {
                // The rendered code becomes an alpha mask: opaque on the foreground modules only.
                qrBitmap.Pixels = pixelData.Pixels.Select(p => p == foregroundColor ? SKColors.Black : SKColors.Transparent).ToArray();


                // Size of the mask bitmap, equal to the target size, used for every coordinate
                // below.
                int imageWidth = qrBitmap.Width;
                int imageHeight = qrBitmap.Height;

      

                // The shorter side sets the radial gradient's radius (half of it). The shader
                // below runs top-left to bottom-right for Linear, spreads from the centre for
                // Radial, and sweeps around the centre for Fade.
                int borderWidth = Math.Min(imageWidth, imageHeight);

                using var surface = SKSurface.Create(new SKImageInfo(targetWidth, targetHeight));
                var canvas = surface.Canvas;


                // The shader is built only in gradient mode, where it paints the margin frame only;
                // the modules keep the flat foreground colour.
                var shader = isGradient ? gradientType switch
                {
                    GradientType.Linear => SKShader.CreateLinearGradient(
                                                new SKPoint(0, 0), new SKPoint(imageWidth, imageHeight),
                                                new SKColor[] { gradientStartColor, gradientEndColor },
                                                null,
                                                SKShaderTileMode.Clamp),

                    GradientType.Radial => SKShader.CreateRadialGradient(
                                                new SKPoint(imageWidth / 2, imageHeight / 2), borderWidth / 2,
                                                new SKColor[] { gradientStartColor, gradientEndColor },
                                                null,
                                                SKShaderTileMode.Clamp),

                    GradientType.Fade => SKShader.CreateSweepGradient(
                                            new SKPoint(imageWidth / 2, imageHeight / 2),
                                            new SKColor[] { gradientStartColor, gradientEndColor },
                                            null),

                    _ => null, // Default case
                } : null;




                if (isGradient)
                {
                    paint.Color = SKColors.Transparent;
                }




                // Normal mode draws in layers: margin colour over the whole canvas, background in
                // the rounded rectangle, then the tinted modules clipped to it.
                if (!isGradient)
                {
                        // Create the elliptical border with rounded corners

                        // The margin colour fills the canvas; the background is drawn only inside
                        // the code's rounded rectangle below.
                        canvas.Clear(marginColor);


                        // Shrinks the QR area so that the code plus a margin of marginFactor on
                        // each side fills the image. Example: 512 px with marginFactor 0.1 gives
                        // 512 / 1.2 ≈ 427 px inside, centred, so 42.5 px of margin on every side.
                        int innerWidth = (int)Math.Round(imageWidth / (1.0f + (2 * marginFactor)));
                        int innerHeight = (int)Math.Round(imageHeight / (1.0f + (2 * marginFactor)));
                        // The code rectangle is centred; with 512 px and an inner size of 427 px
                        // its corner sits at (42.5, 42.5).
                        var codeRect = SKRect.Create((imageWidth - innerWidth) / 2f, (imageHeight - innerHeight) / 2f, innerWidth, innerHeight);

                        // Create a shader from the bitmap to apply foreground color
                        using var foregroundPaint = new SKPaint { IsAntialias = true };
                        // The bitmap shader feeds the alpha mask, and the SrcATop colour filter
                        // replaces its colour with foregroundColor while keeping the mask's alpha.
                        // Modules therefore come out in the foreground colour, and the gaps stay
                        // transparent over the background.
                        foregroundPaint.Shader = SKShader.CreateBitmap(qrBitmap, SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
                        foregroundPaint.ColorFilter = SKColorFilter.CreateBlendMode(foregroundColor, SKBlendMode.SrcATop);

                        // Define margins based on selection
                        using var roundedRectPath = new SKPath();
                        // The corner radius is in pixels on both axes; 0 gives a plain rectangle.
                        roundedRectPath.AddRoundRect(new SKRoundRect(codeRect, cornerRadius, cornerRadius));

                        // Draw the background
                        paint.Color = backgroundColor;
                        // The background fills only the rounded rectangle, so the margin colour
                        // stays visible outside it.
                        canvas.DrawPath(roundedRectPath, paint);

                        // This clip is never restored, so it also limits the logo drawing further
                        // down in normal mode.
                        canvas.ClipPath(roundedRectPath,SKClipOperation.Intersect);

                        // Draw the QR code with proper margin and rounded corners
                        canvas.DrawBitmap(qrBitmap, codeRect, foregroundPaint);
                }

                else
                {                   
                    // Draw the background
                    // Define background color with transparency for margins
                    canvas.Clear(backgroundColor);


                    // Draw the QR code foreground
                    paint.Color = foregroundColor;
                    // The gradient branch insets the code by marginFactor of each side instead of
                    // dividing the size: 512 px with 0.1 gives a 51.2 px inset and a 409.6 px
                    // code. Skia draws an alpha-only bitmap in the paint's colour, so the modules
                    // take foregroundColor.
                    canvas.DrawBitmap(qrBitmap, new SKRect((float)(marginFactor * imageWidth), (float)(marginFactor * imageHeight), imageWidth - (float)(marginFactor * imageWidth), imageHeight - (float)(marginFactor * imageHeight)), paint);

                    // Create a shader from the bitmap to apply foreground color
                    using var mPaint = new SKPaint { IsAntialias = true };
                    // mPaint carries the gradient shader and is used only to fill the margin
                    // frame.
                    mPaint.Shader = shader;

                    // Clip the QR code within the rounded path
                    using var marginPath = new SKPath();
                    using (var innerPath = new SKPath())
                    {
                        // The four rectangles form a frame without overlaps: full-width top and
                        // bottom bands, and left and right bands between them. With 512 px and 0.1
                        // these are rows 0–51.2 and 460.8–512, and columns 0–51.2 and 460.8–512
                        // for rows 51.2–460.8.
                        innerPath.AddRect(new SKRect(0, 0, imageWidth, (float)(marginFactor * imageHeight)));                        
                        marginPath.AddPath(innerPath, SKPathAddMode.Append);

                    }
                    using (var innerPath = new SKPath())
                    {
                        innerPath.AddRect(new SKRect(0, (imageHeight - ((float)(marginFactor * imageHeight))), imageWidth, (imageHeight)));

                        marginPath.AddPath(innerPath, SKPathAddMode.Append);

                    }


                    using (var innerPath = new SKPath())
                    {
                        innerPath.AddRect(new SKRect(0, (float)(marginFactor * imageHeight), ((float)(marginFactor * imageWidth)), ((imageHeight - ((float)(marginFactor * imageHeight))))));

                        marginPath.AddPath(innerPath, SKPathAddMode.Append);

                    }
                    using (var innerPath = new SKPath())
                    {
                        innerPath.AddRect(new SKRect((imageWidth - ((float)(marginFactor * imageWidth))), (float)(marginFactor * imageHeight), (imageWidth), ((imageHeight - ((float)(marginFactor * imageHeight))))));

                        marginPath.AddPath(innerPath, SKPathAddMode.Append);

                    }

                    // Draw the QR code with proper margin and rounded corners

                    canvas.Save();
                    // Save and Restore bracket the frame clip, so the gradient covers only the
                    // margin and the later logo drawing is not limited by it.
                    canvas.ClipPath(marginPath,SKClipOperation.Intersect);
                    canvas.DrawRect(SKRect.Create(0, 0, imageWidth, imageHeight), mPaint);
                    canvas.Restore();

                    // Maks ends


                }

                // Add logo if logoPath is provided
                if (!string.IsNullOrEmpty(logoPath))
                {
                    // Load the logo using FileSystem.OpenAppPackageFileAsync
                    using var logoStream = File.Open(logoPath, FileMode.Open, FileAccess.Read);

                    // The logo file is opened from logoPath on each render, and decoding happens
                    // before the orientation correction.
                    using var originalLogo = SKBitmap.Decode(logoStream);


                    // Scale the logo down while keeping aspect ratio
                    int originalLogoWidth = originalLogo.Width;
                    int originalLogoHeight = originalLogo.Height;

                    // Apply EXIF orientation correction

                    using var orientedLogoBitmap = ApplyExifOrientation(logoPath, originalLogo);


                    // The dimensions are read after orientation, so for the 90° and 270° cases
                    // they are the source's height and width swapped.
                    int logoWidth = orientedLogoBitmap.Width;
                    int logoHeight = orientedLogoBitmap.Height;

                    // An oriented logo of zero width or height leaves the callback here, before
                    // the image is encoded or the result is set.
                    if (logoWidth != 0 && logoHeight != 0)

                    {
                        // Calculate scaling factor to fit within QR code while keeping aspect ratio
                        float scaleFactor = Math.Min((float)imageWidth / (6 * logoWidth), (float)imageHeight / (6 * logoHeight));


                        // The scale fits the logo within one sixth of each side while keeping its
                        // aspect. Example: a 1200×800 logo on 512 px gives min(512/7200, 512/4800)
                        // ≈ 0.0711, hence 85×56.
                        int scaledLogoWidth = (int)(logoWidth * scaleFactor);
                        int scaledLogoHeight = (int)(logoHeight * scaleFactor);



                        // Compute position to center the logo
                        int logoX = (imageWidth - scaledLogoWidth) / 2;
                        // Centres the logo; the 85×56 example lands at (213, 228).
                        int logoY = (imageHeight - scaledLogoHeight) / 2;

                        // Calculate square size for cropping
                        int squareSize = Math.Min(logoWidth, logoHeight);

                        // Create an intermediary bitmap (square)
                        using var squareBitmap = new SKBitmap(squareSize, squareSize);
                        // A centred square is cut from the oriented logo. For 1200×800 the square
                        // is 800 with cropX 200 and cropY 0; it is later drawn into the non-square
                        // scaled rectangle, so the square is stretched to the logo's aspect.
                        using var squareCanvas = new SKCanvas(squareBitmap);

                        // Calculate crop position
                        int cropX = (logoWidth - squareSize) / 2;
                        int cropY = (logoHeight - squareSize) / 2;

                        // Draw scaled original logo inside the square bitmap
                        squareCanvas.DrawBitmap(orientedLogoBitmap,
                            new SKRect(cropX, cropY, cropX + squareSize, cropY + squareSize),
                            new SKRect(0, 0, squareSize, squareSize));


                        // The radius is 20% of the image height, 102 px at 512, which is larger
                        // than a small logo. SKRoundRect scales oversized radii down to fit, so an
                        // 85×56 logo becomes an ellipse.
                        int roundedBorderRadius = (int)(0.2 * imageHeight); // Percent radius

                        // Clip the logo within a rounded rectangle
                        using var logoPath = new SKPath();
                        logoPath.AddRoundRect(new SKRoundRect(new SKRect(logoX, logoY, logoX + (scaledLogoWidth), logoY + (scaledLogoHeight)), roundedBorderRadius, roundedBorderRadius));
                        // ClipPath intersects with any clip already set, so in normal mode the
                        // logo is also limited to the rounded code area.
                        canvas.ClipPath(logoPath);





                        // Draw the logo onto the main QR code canvas with rounded borders
                        canvas.DrawBitmap(squareBitmap,
                            new SKRect(0, 0, squareBitmap.Width, squareBitmap.Height),
                            new SKRect(logoX, logoY, logoX + scaledLogoWidth, logoY + scaledLogoHeight));


                    }
                    else
                    {
                        return;
                    }
                }


                // Snapshot captures everything drawn so far, including the frame and logo, before
                // PNG encoding.
                using var skImage = surface.Snapshot();

                using var qrImage = SKBitmap.FromImage(skImage);



                // File.Create truncates any existing file at the fixed path. The PNG is encoded
                // fully into memory first and then written in one step.
                using var fileStream = File.Create(tempFilePath);

                using var stream = new MemoryStream();

                qrImage.Encode(stream, SKEncodedImageFormat.Png, 100);

                stream.WriteTo(fileStream);
            }

            // Runs after the using block has disposed the bitmaps and streams, so the file is
            // complete when the awaiting caller resumes.
            tcs.TrySetResult(tempFilePath);
        });
    
        // Return the file path after successful execution
    return await tcs.Task;
    }


    /// <summary>
    /// Reads the metadata again from the file path and takes the first EXIF IFD0 directory; without
    /// one, the orientation is 1 (as stored).
    /// </summary>
    SKBitmap ApplyExifOrientation(string imagePath, SKBitmap originalBitmap)
    {
        // Read the EXIF metadata
        IEnumerable<ExifIfd0Directory> exifDirectories = ImageMetadataReader.ReadMetadata(imagePath).OfType<ExifIfd0Directory>();
        ExifIfd0Directory? ifd0 = exifDirectories.FirstOrDefault();
        ushort orientation = ifd0?.GetUInt16(ExifDirectoryBase.TagOrientation) ?? 1; // Default to normal orientation

        return TransformBitmap(originalBitmap, orientation);
    }

    /// <summary>
    /// Sets the canvas transform so that drawing the source at the origin lands it upright. Values
    /// 5 to 8 swap the output width and height, and any value outside 2 to 8, 1 included, gives an
    /// unchanged copy. A new bitmap is always returned, and the caller owns it.
    /// </summary>
    SKBitmap TransformBitmap(SKBitmap source, int orientation)
    {
        SKImageInfo info = new SKImageInfo(source.Width, source.Height);


        if (orientation >= 5 && orientation <= 8)
        {
            // Example for case 6: a 300×200 source gives a 200×300 output. Translate(200,0) plus a
            // 90° rotation maps (x,y) to (200−y, x), so (0,0) goes to (200,0) and (300,200) to
            // (0,300), filling the surface exactly.
            info = new SKImageInfo(source.Height, source.Width); // For 90/270 transformations
        }


        using SKSurface surface = SKSurface.Create(info);
        SKCanvas canvas = surface.Canvas;



        switch (orientation)
        {
            case 2: // Flip horizontally
                canvas.Scale(-1, 1);
                canvas.Translate(-source.Width, 0);
                break;
            case 3: // Rotate 180°
                canvas.RotateDegrees(180, source.Width / 2f, source.Height / 2f);
                break;
            case 4: // Flip vertically
                canvas.Scale(1, -1);
                canvas.Translate(0, -source.Height);
                break;
            case 5: // Rotate 90° CW + Flip vertically
                canvas.Translate(source.Height, 0);
                canvas.RotateDegrees(90);
                canvas.Scale(1, -1);
                canvas.Translate(0, -source.Height);
                break;
            case 6: // Rotate 90° CW
                canvas.Translate(source.Height, 0);
                canvas.RotateDegrees(90);
                break;
            case 7: // Rotate 90° CW + Flip horizontally
                canvas.Translate(source.Height, 0);
                canvas.RotateDegrees(90);
                canvas.Scale(-1, 1);
                canvas.Translate(-source.Width, 0);
                break;
            case 8: // Rotate 270° CW (90° CCW)
                // For case 8, the 270° rotation plus Translate(0, width) maps (x,y) to (y,
                // width−x), which keeps the 300×200 example inside the 200×300 surface.
                canvas.Translate(0, source.Width);
                canvas.RotateDegrees(270);
                break;
        }

        canvas.DrawBitmap(source, 0, 0);


        using SKImage skImage = surface.Snapshot()!;


        return SKBitmap.FromImage(skImage!);

    }

    private Dictionary<string, SKColor> GetAllMauiColors()
    {
        // Collects every public static field of Colors typed as Color, keyed by the exact field
        // name, as Skia colours.
        return typeof(Colors).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                             .Where(f => f.FieldType == typeof(Color))
                             .ToDictionary(k => k.Name, v => ConvertMauiColorToSkia((Color)v.GetValue(null)));
    }


    private SKColor ConvertMauiColorToSkia(Color mauiColor)
    {
        // Each 0–1 component is multiplied by 255 and truncated, not rounded: 0.5 becomes 127.
        return new SKColor(
        (byte)(mauiColor.Red * 255),    // Red
        (byte)(mauiColor.Green * 255),  // Green
        (byte)(mauiColor.Blue * 255),   // Blue
        (byte)(mauiColor.Alpha * 255)   // Alpha
);


    }


}
