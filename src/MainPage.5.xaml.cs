using SkiaSharp.Extended.UI.Controls;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.SkiaSharp;
using ZXing.QrCode.Internal;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using MetadataExtractor;
using Plugin.InAppBilling;
using System.Security.Cryptography;
using Microsoft.Maui.Storage;
using MetadataExtractor.Formats.Xmp;

namespace QrXpress
{
    public partial class MainPage : ContentPage
    {
        // Widgets generation.

        private async void widgetsGeneration()
        {
            // Variables "dataType"
            
            // A variable is retrieving the selected item in dataTypeEntry.
            string? dataType = dataTypeEntry.Text;

            // If the selected item in dataTypeEntry is null, exit the function.
            if (string.IsNullOrWhiteSpace(dataType))
            {
                return;
            }
            
            // Variables "data"

            // A variable data is initialized to hold the content that will be generated.
            string? data = null;

            // A switch statement which handles data formatting based on the user's chosen data type.
            switch (dataType)
            {
                case "Contact Number":
                    {
                        // Only the phone number is required; a name or e-mail left blank is
                        // written as an empty vCard field.
                        if (!string.IsNullOrWhiteSpace(contactNumberEntry.Text))
                            data =
                                $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD";
                        break;
                    }
                case "Custom Data":
                    {
                        if (!string.IsNullOrWhiteSpace(customDataEntry.Text))
                            data = customDataEntry.Text;
                        break;
                    }
                case "Email":
                    {
                        if (!string.IsNullOrWhiteSpace(email_smsEditor.Text))
                            data =
                                $"mailto:{email_recipientEditor.Text}?subject={Uri.EscapeDataString(email_subjectEditor.Text)}&body={Uri.EscapeDataString(email_smsEditor.Text)}";
                        break;
                    }
                case "SMS":
                    {
                        if (!string.IsNullOrWhiteSpace(email_smsEditor.Text))
                            data = "sms:" + smsNumberEntry.Text + "?body=" + Uri.EscapeDataString(email_smsEditor.Text);
                        break;
                    }
                case "Simple Text":
                    {
                        if (!string.IsNullOrWhiteSpace(simpleTextEntry.Text))
                            data = simpleTextEntry.Text;
                        break;
                    }
                case "Website URL":
                    {
                        if (!string.IsNullOrWhiteSpace(simpleTextEntry.Text))
                            data = httpButton.Text + simpleTextEntry.Text;
                        break;
                    }
                case "Wifi Credentials":
                    {
                        // Both the SSID and the password must be filled in; an empty password
                        // leaves data null and nothing is generated.
                        if (!string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) &&
                            !string.IsNullOrWhiteSpace(wifi_passwordEntry.Text))
                            data =
                                $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;";
                        break;
                    }
                // The French data types build the same payloads as their English counterparts;
                // only the label that is matched changes.
                case "Téléphone":
                    {
                        if (!string.IsNullOrWhiteSpace(contactNumberEntry.Text))
                            data =
                                $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD";
                        break;
                    }
                case "Donnée Particulière":
                    {
                        if (!string.IsNullOrWhiteSpace(customDataEntry.Text))
                            data = customDataEntry.Text;
                        break;
                    }
                case "Texte Simple":
                    {
                        if (!string.IsNullOrWhiteSpace(simpleTextEntry.Text))
                            data = simpleTextEntry.Text;
                        break;
                    }
                case "URL Site Internet":
                    {
                        if (!string.IsNullOrWhiteSpace(simpleTextEntry.Text))
                            data = httpButton.Text + simpleTextEntry.Text;
                        break;
                    }
                case "Connexion Wifi":
                    {
                        if (!string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) &&
                            !string.IsNullOrWhiteSpace(wifi_passwordEntry.Text))
                            data =
                                $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;";
                        break;
                    }
            }
            
            // If data is null, exit the function.
            if (data == null)
            {
                // Also reached when the data type text matches no case, which leaves data null.
                return;
            }
            
            // Here, we assign the content of data to current_content. current_content is being used to detect
            // when use has made changes, so that we execute the re-generation of widgets.
            current_content = data;

            // Color names (English keys) that are looked up in colorMap.
            string marginName10Dot, marginName20Dot, marginNameDot, marginName, marginName_2;
            
            // Checks if user has switched his mobile phone language settings to French ("fr").
            if (App.AppLanguage == "fr")
            {
                // Variables if "AppLanguage" is French.

                // Variable colorForeground, colorBackground, and marginColor allow the retrieval of the key color
                // in the translation map, which correspond to the French translation associated with these colors.
                // For example, if the user has chosen "Blanc" as the value in backgroundEntry, the variable
                // "colorBackground" will retrieve the Key "White" from the associated French translation "Blanc".
                var colorForeground = App.ColorTranslations.FirstOrDefault(x =>
                    string.Equals(x.Value.Trim(), foregroundEntry.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
                // FirstOrDefault returns a default pair with a null Key when no translation
                // matches, and the Key checks below catch that case.
                var colorBackground = App.ColorTranslations.FirstOrDefault(x =>
                    string.Equals(x.Value.Trim(), backgroundEntry.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
                var marginColor = App.ColorTranslations.FirstOrDefault(x =>
                    string.Equals(x.Value.Trim(), marginColorEntry.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
                var marginColor_2 = App.ColorTranslations.FirstOrDefault(x =>
                    string.Equals(x.Value.Trim(), marginColorEntry_2.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
                
                // Each key is checked before it is used; if a translation is not found, the function exits.
                if (!string.IsNullOrEmpty(colorForeground.Key))
                {
                    // The Key of the KeyValuePair is the English color name (for example Key "Black" and value "Noir"),
                    // which allows the application to detect the color chosen by the user, either in English or French.
                    marginName10Dot = colorForeground.Key;
                }
                else
                {
                    // When one colour name in the French list has no translation, nothing is
                    // generated, including the colour and margin settings.
                    return;
                }
                
                if (!string.IsNullOrEmpty(colorBackground.Key))
                {
                    marginName20Dot = colorBackground.Key;
                }
                else
                {
                    return;
                }
                
                if (!string.IsNullOrEmpty(marginColor.Key))
                {
                    marginNameDot = marginColor.Key;
                }
                else
                {
                    return;
                }
                
                // Repeats the marginColor check because marginNameDot and marginName both come
                // from the same margin entry.
                if (!string.IsNullOrEmpty(marginColor.Key))
                {
                    marginName = marginColor.Key;
                }
                else
                {
                    return;
                }
                
                if (!string.IsNullOrEmpty(marginColor_2.Key))
                {
                    marginName_2 = marginColor_2.Key;
                }
                else
                {
                    return;
                }
            }
            else
            {
                // Variables if "AppLanguage" is in English.

                // These variables store the names of the colors chosen by the user, which are already in English.
                marginName10Dot = foregroundEntry.Text?.Trim() ?? "Black";
                // The English names are passed as written; a name missing from colorMap later
                // falls back to a default colour.
                marginName20Dot = backgroundEntry.Text?.Trim() ?? "White";
                marginNameDot = marginColorEntry.Text?.Trim() ?? "White";
                // marginName and marginNameDot both come from marginColorEntry; marginName is used
                // for the key check and marginNameDot for the lookup.
                marginName = marginColorEntry.Text?.Trim() ?? "White";
                marginName_2 = marginColorEntry_2.Text?.Trim() ?? "White";
            }

            // Variable gradientCheckBox

            // Variable isChecked is retrieving the state of gradientCheckBox.
            var isChecked = gradientCheckBox.IsChecked;

            SKColor colorForegroundInHashTable;
            SKColor colorBackgroundInHashTable;
            SKColor colorMarginInHashTable;
            SKColor gradientColor1;
            SKColor gradientColor2;
            GradientType gradientType;
            
            // If gradientCheckBox is Checked, the color names are used to retrieve the color values
            // from the hash table, and the margin colors are passed as gradient colors.
            if (isChecked)
            {
                // If a name is not a key of the hash table, the default color is used instead.
                colorForegroundInHashTable = colorMap.ContainsKey(marginName10Dot) ? colorMap[marginName10Dot] : SKColors.Black;
                colorBackgroundInHashTable = colorMap.ContainsKey(marginName20Dot) ? colorMap[marginName20Dot] : SKColors.White;
                // With a gradient the margin paints its two gradient colours, so the solid margin
                // colour is left transparent.
                colorMarginInHashTable = SKColors.Transparent;
                // The first gradient colour is the first margin colour; when marginName is not a
                // colorMap key, white is used instead.
                gradientColor1 = colorMap.ContainsKey(marginName) ? colorMap[marginNameDot] : SKColors.White;
                // Uses the same name-presence rule as the margin lookup: when marginName_2 is not
                // a colorMap key, the second gradient colour falls back to white.
                gradientColor2 = colorMap.ContainsKey(marginName_2) ? colorMap[marginColorName_2] : SKColors.White;
                
                // The gradient style chosen in the settings menu must not be empty.
                if (!string.IsNullOrEmpty(marginOptionLabel.Text))
                {
                    // Linear display case, where the next lines are allowing the generation of the QR Code with the
                    // style "Linear" which was chosen by the user in the setting menu.
                    if (marginOptionLabel.Text == "Linear" || marginOptionLabel.Text == "Linéaire")
                    {
                        gradientType = GradientType.Linear;
                    }
                    
                    // Radial display case, where the next two lines are allowing the generation of the QR Code with the
                    // style "Radial" which was chosen by the user in the setting menu.
                    else if (marginOptionLabel.Text == "Radial" || marginOptionLabel.Text == "Radiale")
                    {
                        gradientType = GradientType.Radial;
                    }
                    
                    // Fade display case, where the next two lines are allowing the generation of the QR Code with the
                    // style "Fade" which was chosen by the user in the setting menu.
                    else if (marginOptionLabel.Text == "Fade" || marginOptionLabel.Text == "Dégradé")
                    {
                        gradientType = GradientType.Fade;
                    }
                    else
                    {
                        // A gradient style that is not recognised stops generation instead of
                        // drawing without a gradient.
                        return;
                    }
                }
                else
                {
                    // When the gradient box is checked, an empty style label also stops
                    // generation.
                    return;
                }
            }
            else
            {
                // Without gradient, the margin gets a single solid color and the gradient colors are transparent.
                colorForegroundInHashTable = colorMap.ContainsKey(marginName10Dot) ? colorMap[marginName10Dot] : SKColors.Black;
                colorBackgroundInHashTable  = colorMap.ContainsKey(marginName20Dot)  ? colorMap[marginName20Dot]  : SKColors.White;
                colorMarginInHashTable = colorMap.ContainsKey(marginNameDot)   ? colorMap[marginNameDot]  : SKColors.White;
                gradientColor1 = SKColors.Transparent;
                gradientColor2 = SKColors.Transparent;
                
                // Without a gradient, the margin uses colorMarginInHashTable and the gradient
                // colours are not shown.
                gradientType = GradientType.None;
            }
            
            // Here, the code attempts to convert the margin label text into a double.
            double.TryParse(sliderValueLabel.Text, out var newMarginAmount);
            
            // The margin factor is the margin amount divided by 200, which is the maximum value that the slider can reach.
            var marginFactor = (newMarginAmount / 200);
            
            // Variables that handle the data received by the corner radius slider.
            
            float.TryParse(cornerValueLabel.Text, out var cornerFloat);
            
            // The corner radius returned by the slider.
            float cornerRadius = cornerFloat;
            
            // Saving a variable for the error correction level that sends the correct enum into the
            // next method following the required format.
            ErrorCorrectionLevel errorCorrectionLevel;
            // The French and English labels map to the same level; any other text stops
            // generation, so every new picker label must be added here.
            if (errorCorrectionEntry.Text == "L (Low)" || errorCorrectionEntry.Text == "F (Faible)")
            {
                errorCorrectionLevel = ErrorCorrectionLevel.L;
            }
            else if (errorCorrectionEntry.Text == "M (Medium)" || errorCorrectionEntry.Text == "M (Moyen)")
            {
                errorCorrectionLevel = ErrorCorrectionLevel.M;
            }
            else if (errorCorrectionEntry.Text == "Q (Quality)" || errorCorrectionEntry.Text == "Q (Qualité)")
            {
                errorCorrectionLevel = ErrorCorrectionLevel.Q;
            }
            else if (errorCorrectionEntry.Text == "H (High)" || errorCorrectionEntry.Text == "E (Elevé)")
            {
                // The French label "E (Elevé)" maps to level H.
                errorCorrectionLevel = ErrorCorrectionLevel.H;
            }
            else
            {
                return;
            }
            
            // Saving a variable for the logo path. 
            var foreground = logoPath;
            
            // Stored before the generation check so the latest slider margin is kept even when
            // this pass does not call IsGenerateAsync.
            current_marginFactor = marginFactor;
            
            // The generation proceeds only if the content and the correction level are still the current ones.
            if (current_content == data && current_correctionLevel == errorCorrectionLevel)
            {
                // The previously cached QR Code is deleted before a new one is generated.
                if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && File.Exists(lastCachedQrCode))
                {
                    // Deletes the file on disk first, then clears the path and the saved flag, so
                    // a later pass never points at a deleted image.
                    File.Delete(lastCachedQrCode);
                    lastCachedQrCode = null;
                    // The new image has not been saved yet, so the saved state goes back to false.
                    _isSaved = false;
                }

                // Runs only when the content and correction level match current_content and
                // current_correctionLevel; otherwise the request ends here without drawing.
                await IsGenerateAsync(data, colorForegroundInHashTable, colorBackgroundInHashTable, colorMarginInHashTable,
                    isChecked, gradientColor1, gradientColor2, gradientType, marginFactor, errorCorrectionLevel, cornerRadius, foreground);
            }
        }
        
        // Account button functions.
        
        private void accountButton_clicked(object sender, EventArgs e)
        {
            // The variable popup receive functions of this method to create an 
            // action as when a user has clicked on this button. 
            var popup = new AccountPopup(_dbService);
                
            // The popup will be anchored on this frame, so that the box is located
            // inside it. Without anchored, the popup will be placed randomly between 3 corners.
            popup.Anchor = accountFrame;
                
            // Then, this.ShowPopup(popup); is called to show the popup.
            this.ShowPopup(popup);
        }

        private void accountFrame_tapped(object sender, TappedEventArgs e)
        {
            // Same thing here, but for the accountFrame, our frame that makes the accountButton perfectly circular.
            var popup = new AccountPopup(_dbService);
            popup.Anchor = accountFrame;
            // Unlike accountButton_clicked, this uses ShowPopupAsync without awaiting it; the
            // popup opens the same way.
            this.ShowPopupAsync(popup);
        }

        // Language selection function when this button clicked.
        
        private void languageSelectionClicked(object sender, EventArgs e)
        {
            // This list of string contains the files reference of the related pictures.
            var items = new List<string>() { "france_96.png", "usa_96.png" };

            // popup variable is about the list that contains other language, defined above.
            var popup = new LanguagePopup(items, selectedText =>
            {
                // The selected flag file name becomes the button icon and also sets the language
                // below.
                langImageButton.Source = ImageSource.FromFile(selectedText);
                
                // The variable "selectedText" is either from France or USA picture,
                // and is assigned to the language.
                // If "selectedText is equal to "france_96.png"... do this.

                if (selectedText == "france_96.png")
                {
                    App.SetLanguage("fr");
                }
                else
                {
                    App.SetLanguage("en");
                }
                
                // Called after SetLanguage so the texts are rebuilt in the newly chosen language.
                SetLanguageUI();
            })
            {
                // Finally, we set 'popup.CanBeDismissedByTappingOutsideOfPopup = false;' for language list popup,
                // which prevents it from being dismissed due to when tapping the screen.
                
                CanBeDismissedByTappingOutsideOfPopup = false
            };

            this.ShowPopup(popup);
        }
        
        // This function is returning bottom tips related to QR Code generation result expectations/warnings.
        
        private async void speedInfo_clicked(object sender, TappedEventArgs e)
        {
            string popupMessage;
            if (App.AppLanguage == "en")
            {
                popupMessage =
                    "Real-time QR Code generation offers faster results but consumes generation tokens quickly. It is not recommended for low-end devices. For optimal performance, use devices with Snapdragon 845 or newer. It has also been tested with excellent speed on the Helio P99 Ultimate. This feature cannot be disabled at the moment — an option to do so will be available in a future update.";
            }
            else
            {
                popupMessage =
                    "La génération de QR Code en temps réel offre une vitesse accrue mais consomme rapidement les jetons de génération. Elle n'est pas recommandée pour les appareils d’entrée de gamme. Pour de meilleures performances, utilisez des appareils équipés d’un Snapdragon 845 ou plus récent. Testée également avec une excellente rapidité sur le Helio P99 Ultimate. Cette fonctionnalité ne peut pas être désactivée pour le moment — une option sera disponible dans une prochaine mise à jour.";
            }
            
            // Create the popup and set its anchor to the info button.
            var popup = new TipsPopup(popupMessage);
            popup.Anchor = speedInfoButton;

            // Ensure the popup is properly shown on all platforms.
            
            // First, we have to set the focus.
            speedInfoButton.Focus();
            
            // Then, we allow "this" to show the popup.
            this.ShowPopup(popup);
        }
        
        // This function is used to display messages related to informations that
        // have be shown to inform the user about what type of data does the QR Code makes.
        
        private async void dataInfo_clicked(object sender, TappedEventArgs e)
        {
            string popupMessage;
            if (App.AppLanguage == "en")
            {
                popupMessage =
                    "The data type determines the kind of information encoded in the QR code. It can be text, URL, contact details (vCard), email, phone number, SMS, Wi-Fi credentials, or custom data. Selecting the right data type ensures compatibility with QR code scanners and proper data retrieval.";
            }
            else
            {
                popupMessage =
                    "Le type de donnée détermine les informations encodées dans le QR code. Il peut s’agir de texte, URL, contact (vCard), e-mail, numéro de téléphone, SMS, identifiants Wi-Fi ou données inédites. Choisir le bon type garantit une compatibilité optimale avec les scanners de QR codes.";
            }
            
            // Create the popup and set its anchor to the info button.
            var popup = new TipsPopup(popupMessage);
            popup.Anchor = dataInfoButton;

            // Ensure the popup is properly shown on all platforms.
            
            // First, we have to set the focus.
            dataInfoButton.Focus();
            
            // Then, we allow "this" to show the popup.
            this.ShowPopup(popup);
        }
        
        // This function is displaying messages about the error correction
        // levels of the QR Code.
        
        private async void errorInfo_clicked(object sender, TappedEventArgs e)
        {
            string popupMessage;
            if (App.AppLanguage == "en")
            {
                popupMessage =
                    "QR codes use error correction to remain scannable even if they are partially damaged.<br><br><b>L (Low)</b>: Restores up to <b>7%</b> of lost data.<br><b>M (Medium)</b>: Restores up to <b>15%</b> of lost data.<br><b>Q (Quartile)</b>: Restores up to <b>25%</b> of lost data.<br><b>H (High)</b>: Restores up to <b>30%</b> of lost data.<br><br>A higher error correction level improves readability but increases the QR code’s complexity.";
            }
            else
            {
                popupMessage =
                    "Les QR codes utilisent la correction d'erreur pour rester scannables même s'ils sont partiellement endommagés.<br><br><b>L (Faible)</b> : Restaure jusqu'à <b>7%</b> des données perdues.<br><b>M (Moyen)</b> : Restaure jusqu'à <b>15%</b> des données perdues.<br><b>Q (Quartile)</b> : Restaure jusqu'à <b>25%</b> des données perdues.<br><b>H (Élevé)</b> : Restaure jusqu'à <b>30%</b> des données perdues.<br><br>Un niveau de correction plus élevé améliore la lisibilité, mais augmente la complexité du QR code.";
            }
            
            // Create the popup and set its anchor to the info button.
            var popup = new TipsPopup(popupMessage);
            popup.Anchor = errorInfoButton;

            // Ensure the popup is properly shown on all platforms.
            
            // First, we have to set the focus.
            errorInfoButton.Focus();
            
            // Then, we allow "this" to show the popup.
            this.ShowPopup(popup);
        }
        
        // This function is displaying messages about the user selection of the foreground
        // color that can be customized for application's QR Code format.
        
        private void foregroundInfo_clicked(object sender, TappedEventArgs e)
        {
            string popupMessage;
            if (App.AppLanguage == "en")
            {
                popupMessage =
                    "This is the color of the QR code’s modules (dots). The foreground should always have high contrast against the background to ensure proper scanning. Typically, black is used, but other dark colors can work as long as they contrast well.";
            }
            else
            {
                popupMessage =
                    "Il s’agit de la couleur des modules (points) du QR code. La couleur de premier plan doit contraster fortement avec l’arrière-plan pour assurer une lecture correcte. Le noir est généralement utilisé, mais d’autres couleurs sombres peuvent convenir tant qu’elles offrent un bon contraste.";
            }
            
            // Create the popup and set its anchor to the info button.
            var popup = new TipsPopup(popupMessage);
            popup.Anchor = foregroundInfoButton;

            // Ensure the popup is properly shown on all platforms.
            
            // First, we have to set the focus.
            foregroundInfoButton.Focus();
            
            // Then, we allow "this" to show the popup.
            this.ShowPopup(popup);
        }

        // This function is displaying messages about the user selection of the background
        // color that can be customized.
        
        private void backgroundInfo_clicked(object sender, TappedEventArgs e)
        {
            string popupMessage;
            if (App.AppLanguage == "en")
            {
                popupMessage =
                    "The background color is the space behind the QR code. It should be lighter than the foreground color for good readability. White is commonly used, but light colors can be chosen as long as they maintain contrast with the foreground.";
            }
            else
            {
                popupMessage =
                    "La couleur de fond est celle située derrière le QR code. Elle doit être plus claire que la couleur de premier plan pour une lisibilité optimale. Le blanc est souvent privilégié, mais d’autres couleurs claires peuvent être utilisées tant qu’elles conservent un contraste suffisant.";
            }
            
            // Create the popup and set its anchor to the info button.
            var popup = new TipsPopup(popupMessage);
            popup.Anchor = backgroundInfoButton;

            // Ensure the popup is properly shown on all platforms.
            
            // First, we have to set the focus.
            backgroundInfoButton.Focus();
            
            // Then, we allow "this" to show the popup.
            this.ShowPopup(popup);
        }

        // This function is displaying messages about the logo upload.
        
        private void logoInfo_clicked(object sender, TappedEventArgs e)
        {
            string popupMessage;
            if (App.AppLanguage == "en")
            {
                popupMessage =
                    "You can embed an image in the center of the QR Code, which is particularly useful for businesses wanting to integrate their logo. Ensure the logo does not cover too much of the code to maintain scannability.";
            }
            else
            {
                popupMessage =
                    "Vous pouvez insérer une image au centre du QR Code, ce qui est particulièrement utile pour les entreprises souhaitant intégrer leur logo. Assurez-vous que le logo ne couvre pas une trop grande partie du code pour garantir une bonne lisibilité.";
            }
            
            // Create the popup and set its anchor to the info button.
            var popup = new TipsPopup(popupMessage);
            popup.Anchor = logoInfoButton;

            // Ensure the popup is properly shown on all platforms.
            
            // First, we have to set the focus.
            logoInfoButton.Focus();
            
            // Then, we allow "this" to show the popup.
            this.ShowPopup(popup);
        }

        // This function is displaying information about
        // the margin amount available from user's input.
        
        private void marginInfo_clicked(object sender, TappedEventArgs e)
        {
            string popupMessage;
            if (App.AppLanguage == "en")
            {
                popupMessage =
                    "The margin represents the outer space around the QR Code. Adjust it to ensure proper visibility and scannability.";
            }
            else
            {
                popupMessage =
                    "La marge représente l’espace extérieur autour du QR Code. Ajustez-la pour garantir une bonne visibilité et une lecture optimale.";
            }
            
            // Create the popup and set its anchor to the info button.
            var popup = new TipsPopup(popupMessage);
            popup.Anchor = marginInfoButton;

            // Ensure the popup is properly shown on all platforms.
            
            // First, we have to set the focus.
            marginInfoButton.Focus();
            
            // Then, we allow "this" to show the popup.
            this.ShowPopup(popup);
        }

        // This function is displaying message relate to
        // the scale of the corner radius.
        
        private void cornerInfo_clicked(object sender, TappedEventArgs e)
        {
            string popupMessage;
            if (App.AppLanguage == "en")
            {
                popupMessage = "The corner radius adjusts the roundness of the QR Code’s corners. A higher radius creates a softer design but may affect readability. For a better visual effect, consider adjusting the margin alongside the corner radius.";
            }
            else
            {
                popupMessage = "Le rayon des coins ajuste l’arrondi des coins du QR Code. Un rayon plus élevé donne un design plus doux, mais peut affecter la lisibilité. Pour un meilleur rendu visuel, envisagez d’ajuster la marge en même temps que le rayon des coins.";
            }
            
            // Create the popup and set its anchor to the info button.
            var popup = new TipsPopup(popupMessage);
            popup.Anchor = cornerInfoButton;

            // Ensure the popup is properly shown on all platforms.
            
            // First, we have to set the focus.
            cornerInfoButton.Focus();
            
            // Then, we allow "this" to show the popup.
            this.ShowPopup(popup);
        }

        // This function is called when http button is selected, to ask if
        // the user want its entry to be http or https.
        
        private void httpButton_clicked(object sender, EventArgs e)
        {
            // The two prefixes the user can choose from.
            var items = new List<string> { "http://", "https://" };
        
            // Create the popup; the selected prefix becomes the text of the http button.
            var popup = new DataPopup(items, selectedText =>
            {
                // The chosen prefix is stored in the button text, which widgetsGeneration reads
                // when it builds a Website URL.
                httpButton.Text = selectedText;
            }, false, "120");
            
            // Set its anchor to http button, so that the popup
            // is placed next to it.
            popup.Anchor = httpButton;
            
            // Then, app will not dismiss popup by tapping
            // outside of it.
            popup.CanBeDismissedByTappingOutsideOfPopup = false;
            
            // Then, we allow "this" which is the current page to show the popup.
            this.ShowPopup(popup);
        }
        
        // Premium access is the clickable element where the user can
        // see what are the Premium features.
        
        private async void premiumAcces_clicked(object sender, EventArgs e)
        {
            // First, we are creating the popup.
            var popup = new PremiumPopup(_dbService);
            
            // By default, "true" must be changed to "false" to avoid
            // user from exiting accidentally.
            popup.CanBeDismissedByTappingOutsideOfPopup = false;
            
            // Then, we allow "this" which is the current page to show the popup.
            this.ShowPopup(popup);
        }
        
        // This function is displaying message related to
        // the margin color, that can be selected as solid,
        // linear, radial, or fade.
        
        private void marginColorInfo_clicked(object sender, TappedEventArgs e)
        {
            string popupMessage;
            if (App.AppLanguage == "en")
            {
                popupMessage = "<b>The margin color can be:</b><br><br><b>Normal:</b> A single solid color.<br><br><b>Linear Gradient:</b> A color transition in a straight line from one side to another.<br><br><b>Radial Gradient:</b> A circular transition from the center outward. This option may require a higher margin for better visibility.<br><br><b>Fade:</b> A gradual fade effect that blends with the background.";
            }
            else
            {
                popupMessage = "<b>La couleur de la marge peut être :</b><br><br><b>Normale :</b> Une couleur unie.<br><br><b>Dégradé linéaire :</b> Une transition de couleur en ligne droite d’un côté à l’autre.<br><br><b>Dégradé radial :</b> Une transition circulaire du centre vers l’extérieur. Cette option peut nécessiter une marge plus grande pour une meilleure visibilité.<br><br><b>Fondu :</b> Un effet de transition douce qui se fond avec l’arrière-plan.";
            }
            
            // Create the popup and set its anchor to the info button.
            var popup = new TipsPopup(popupMessage);
            popup.Anchor = marginColorInfoButton;

            // Ensure the popup is properly shown on all platforms.
            
            // First, we have to set the focus.
            marginColorInfoButton.Focus();
            
            // Then, we allow "this" to show the popup.
            this.ShowPopup(popup);
        }

        // This function is used to have a smooth function while
        // sliding the slider related to the margin.
        
        private async void marginSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Approximate width of the label.
            const double labelWidth = 30;
            
            // The usable width of the slider.
            double sliderWidth = marginSlider.Width - labelWidth;

            // The label follows the position of the slider thumb.
            double labelPosition = (e.NewValue / marginSlider.Maximum) * sliderWidth;

            // Update the label text and position
            sliderValueLabel.Text = $"{(Math.Round(e.NewValue))}";
            // Moves the label along the X axis so it sits above the thumb.
            sliderValueLabel.TranslationX = labelPosition;
        }
        
        // This function is designed to return the user selection
        // for the slider which is designed to allow the margin increase or decrease.
        
        private void marginSlider_DragStarted(object sender, EventArgs e)
        {
            // When the Thumb of the slider - which is a circle - is starting
            // to be dragged by the user, the sliderValueLabel shows
            // the value of the margin amount.
            
            sliderValueLabel.IsVisible = true;
        }

        // This function is hiding the slider's label and regenerating the widgets
        // after the margin has been increased or decreased.
        
        private async void marginSlider_DragCompleted(object sender, EventArgs e)
        {
            // When the user stop dragging the slider related to margin, the sliderValueLabel
            // will hide the margin amount. This sliderValueLabel display only the margin amount
            // while dragging.
            
            sliderValueLabel.IsVisible = false;
            // Not awaited, so generation runs after the handler returns and any exception goes to
            // the async void method.
            widgetsGeneration();
        }

        private void speedCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
        }
    }
}
