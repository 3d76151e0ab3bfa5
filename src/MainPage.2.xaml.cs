using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;
using QrXpress;
using SkiaSharp;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ZXing;
using ZXing.QrCode.Internal;

namespace QrXpress
{
    public partial class MainPage : ContentPage
    {
        private async Task IsGenerateAsync(
        string content,
        SKColor foregroundColor,
        SKColor backgroundColor,
        SKColor marginColor,
        bool isGradient,
        SKColor gradientStartColor,
        SKColor gradientEndColor,
        GradientType gradientType,
        double marginFactor,
        ErrorCorrectionLevel errorCorrectionLevel,
        float cornerFactor,
        string logoPath = null) // Paramètre facultatif par défaut
        {
            if (genTokenLabel.IsVisible && saveTokenLabel.IsVisible)
            {
                var token = OnQRCodeGenerated().Result;

                if (token == true)
                {
                    if (_isConnected)
                    {
                        if (!_IsTransactionResolving)
                        {

                            genButton.IsEnabled = false;
                            exportButton.IsEnabled = false;
                            saveButton.IsEnabled = false;
                            QrCodeImage.IsVisible = false;

                            bool updateSuccess = await UpdateUsedGenTokensIfNeededAsync();

                            if (updateSuccess)
                            {

                                #region OfflineFeature
                                // Call OnQRCodeGeneratedGo to reload all components
                                await OnQRCodeGeneratedGo();

                                #endregion  //      → Region OfflineFeature for QrCodeGeneration on Android device only

                                lastCachedQrCode = await SaveQrCodeToCacheAsync(content, foregroundColor, backgroundColor, marginColor, isGradient, gradientStartColor, gradientEndColor, gradientType, marginFactor, errorCorrectionLevel, cornerFactor, logoPath);
                                QrCodeImage.Source = ImageSource.FromFile(lastCachedQrCode);

                                QrCodeImage.IsVisible = true;
                                await bodyScrollView.ScrollToAsync(position: 0, (bodyScrollView.ScrollY + 100), animated: true);
                                genButton.IsEnabled = true;
                                exportButton.IsEnabled = true;
                                saveButton.IsEnabled = true;
                            }
                            else
                            {
                                loadingAnimationGrid.IsVisible = false;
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
                    await ShowDailyLimitReachedMessageAsync();

                    lastCachedQrCode = null;
                    QrCodeImage.Source = ImageSource.FromFile(lastCachedQrCode);
                    exportButton.IsVisible = false;
                    saveButton.IsVisible = false;
                    genButton.Text = "Generate QR Code"; // reset in case
                }

            }
            else
            {
                await IsDataSyncingMessageAsync();
            }

        }

        private async void ExportQrCode_Clicked(object sender, EventArgs e)
        {
            if (!_isSaved)
            {
                message = App.AppLanguage == "en" ?
                        "Please save the QR code before sharing." :
                        "Veuillez enregistrer le code QR avant de le partager.";
                await ShowToastMessageAsync(message);
                return;
            }

            if (string.IsNullOrWhiteSpace(lastCachedQrCode) || !File.Exists(lastCachedQrCode))
            {
                await DisplayAlert("Error 🚫", "No QR code to export !", "OK");
                return;
            }

            var share = new ShareFileRequest
            {
                Title = "Share QR Code",
                File = new ShareFile(lastCachedQrCode) //filePath
            };

            await Share.RequestAsync(share);
        }

        public async Task<bool> UpdateSaveTokensIfNeededAsync()
        {
            const int maxRetries = 3;
            const int delayMs = 500;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                if (_client == null)
                {
                    await SupabaseInitializer();
                }

                if (_client == null)
                {
                    await InitializeOfflineElementsAsync();
                    return false;
                }

                try
                {
                    var dbSaveTokens = await _client
                        .From<UserModel>()
                        .Where(u => u.email == UserSession.Instance.Email)
                        .Select(u => u.save_tokens)
                        .Single();

                    if (dbSaveTokens < 1)
                    {
                        message = App.AppLanguage == "en" ?
                                "You have no save token." :
                                "Vous n'avez pas de jeton de sauvegarde.";
                        genButton.IsEnabled = true;
                        exportButton.IsEnabled = true;
                        saveButton.IsEnabled = true;
                        genButton.Text = GenButtonTitle;
                        saveTokenLabel.Text = dbSaveTokens.ToString() ?? "0";
                        await InitializeOfflineElementsAsync();
                        await ShowToastMessageAsync(message);
                        return false;
                    }
            
                    var response = await _client
                        .From<UserModel>()
                        .Where(u => u.email == UserSession.Instance.Email)
                        .Set(u => u.save_tokens, dbSaveTokens - 1)
                        .Update();

                    var updatedUser = response.Models?.FirstOrDefault();

                    if (updatedUser != null)
                    {
                        // 🧠 Store updated session
                        UserSession.Instance.SaveTokens = updatedUser.save_tokens;

                        // ✅ Save to local DB
                        if (user != null)
                        {
                            user.save_tokens = updatedUser.save_tokens;
                            await _dbService.Update(user); // returns Task
                        }

                        // ✅ Update UI Label
                        saveTokenLabel.Text = updatedUser.save_tokens.ToString();
                        QrCodeImage.IsVisible = true;

                        return true;
                    }
                    else
                    {
                        Console.WriteLine("⚠️ Supabase returned no user.");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    var innerMessage = ex.InnerException?.Message ?? ex.Message;

                    if (innerMessage.Contains("502"))
                    {
                        if (attempt == maxRetries)
                        {
                            message = App.AppLanguage == "en" ?
                                      "Hmm! It seems you have a connection problem or the server is down. Please try again later." :
                                      "Hmm! Il semble que vous ayez un probleme de connection ou bien le server est hors-ligne. Veuillez réessayer ultérieurement.";
                            await ShowFailureMessageAsync();
                            loadingAnimationGrid.IsVisible = false;
                            break;
                        }

                        await Task.Delay(delayMs * attempt); // increasing delay
                        continue;
                    }

                    // ❌ Other DB error
                    Console.WriteLine($"❌ save_Tokens update failed: {innerMessage}");
                    break;
                }
            }

            // 🧯 Final fallback if all attempts fail
            message = App.AppLanguage == "en" ?
                        "Hmm! It seems you have a connection problem or the server is down. Please try again later." :
                        "Hmm! Il semble que vous ayez un probleme de connection ou bien le server est hors-ligne. Veuillez réessayer ultérieurement.";
            await ShowFailureMessageAsync();
            loadingAnimationGrid.IsVisible = false;

            return false;
        }

        void SaveOperationFinish()
        {
            loadingAnimationGrid.IsVisible = false;
            QrCodeImage.IsVisible = true;
            genButton.IsEnabled = true;
            exportButton.IsEnabled = true;
            saveButton.IsEnabled = true;
        }

        private async void SaveQrCode_Clicked(object sender, EventArgs e)
        {
            genButton.IsEnabled = false;
            exportButton.IsEnabled = false;
            saveButton.IsEnabled = false;
            QrCodeImage.IsVisible = false;
            loadingAnimationGrid.IsVisible = true;

            bool tokenLabelsAreEqual = saveTokenLabel.Text.Trim() == "0";

            if (string.IsNullOrWhiteSpace(UserSession.Instance.Email))
            {
                message = App.AppLanguage == "en" ?
                            "Sorry, you must be signed in to perform this action." :
                            "Désolé, vous devez être connecté pour effectuer cette action.";

                saveButton.IsEnabled = false;
                exportButton.IsEnabled = false;

                await ShowToastMessageAsync(message);
                MainThread.BeginInvokeOnMainThread(SaveOperationFinish);
                return;
            }
            else if (tokenLabelsAreEqual)
            {
                message = App.AppLanguage == "en" ?
                        "You have no save token." :
                        "Vous n'avez pas de jeton de sauvegarde.";

                saveButton.IsEnabled = false;
                exportButton.IsEnabled = false;

                await ShowToastMessageAsync(message);
                MainThread.BeginInvokeOnMainThread(SaveOperationFinish);
                return;
            }
            else if (string.IsNullOrWhiteSpace(lastCachedQrCode) || !File.Exists(lastCachedQrCode))
            {
                await DisplayAlert("Error 🚫", "No QR code to save!", "OK");
                MainThread.BeginInvokeOnMainThread(SaveOperationFinish);
                return;
            }
            else
            {
                lastSavedQrCode = null; // vider le cache

                //remove 1 to tokenSaveTokenLabel
                // Call the method to update saveToken if needed
                if (!isSubscribed)
                {
                    bool updateSuccess = await UpdateSaveTokensIfNeededAsync();
                    if (!updateSuccess)
                    {
                        await ShowFailureMessageAsync();
                        MainThread.BeginInvokeOnMainThread(SaveOperationFinish);
                        return;
                    }
                    // ✅ Save to Sqlite local DB
                    if (user != null)
                    {
                        user.save_tokens -= 1;
                        await _dbService.Update(user); // returns Task
                    }

                    await InitializeOfflineElementsAsync();
                }

                string newFilePath = await QrXpress.Platforms.Android.Services.FileSaver.SaveImageToGalleryAsync(lastCachedQrCode, "QrXpress");

                MainThread.BeginInvokeOnMainThread(SaveOperationFinish);

                if (App.AppLanguage == "en")
                {
                    // Success message
                    await DisplayAlert("Success 😎", "QR Code saved in your phone gallery, you can access it also in the History tab!", "OK");
                }
                else
                {
                    // Success message
                    await DisplayAlert("Succès 😎", "QR Code enregistré dans la galerie de votre téléphone, vous pouvez y accéder aussi dans l'onglet Récent!", "OK");
                }


                lastSavedQrCode = newFilePath;
                _isSaved = true;
                // Update displayed token count
                if (!isSubscribed)
                {
                    await UpdateUILabels(usedGenTokens, saveTokens, maxGenTokens, isSubscribed);
                }
            }
        }

        private void ImageButton_Clicked(object sender, EventArgs e)
        {
            List<string> popupDataList = new List<string>();

            if(App.AppLanguage == "en")
            {
                popupDataList = new List<string>()
            {
                "Contact Number",
                "Custom Data",
                "Email",
                "SMS",
                "Simple Text",
                "Website URL",
                "Wifi Credentials"
            };
            }
            else
            {
                popupDataList = new List<string>()
            {
                "Téléphone",
                "Donnée Inédite",
                "Email",
                "SMS",
                "Texte Simple",
                "URL Site Internet",
                "Connexion Wifi"
            };
            }
            

            var popup = new DataPopup(popupDataList, selectedItem =>
            {
                // Handle selected item here
                dataTypeEntry.Text = selectedItem;

                if (dataTypeEntry.Text == "Contact Number" || dataTypeEntry.Text == "Téléphone")
                {
                    contactNameFrame.IsVisible = true;
                    contactNameEntry.IsEnabled = true;
                    contactNumberFrame.IsVisible = true;
                    contactNumberEntry.IsEnabled = true;
                    contactEmailFrame.IsVisible = true;
                    contactEmailEntry.IsEnabled = true;

                    customDataFrame.IsVisible = false;
                    email_smsFrame.IsVisible = false;
                    email_recipientFrame.IsVisible = false;
                    email_subjectFrame.IsVisible = false;
                    smsNumberFrame.IsVisible = false;
                    text_urlGrid.IsVisible = false;
                    httpBorder.IsVisible = false;
                    simpleTextFrame.IsVisible = false;
                    wifi_ssidFrame.IsVisible = false;
                    wifi_passwordFrame.IsVisible = false;
                    wifiSecurityGrid.IsVisible = false;
                }

                if (dataTypeEntry.Text == "Custom Data" || dataTypeEntry.Text == "Donnée Inédite")
                {
                    contactNameFrame.IsVisible = false;
                    contactNumberFrame.IsVisible = false;
                    contactEmailFrame.IsVisible = false;
                    customDataFrame.IsVisible = true;
                    customDataEntry.IsEnabled = true;

                    email_smsFrame.IsVisible = false;
                    email_recipientFrame.IsVisible = false;
                    email_subjectFrame.IsVisible = false;
                    smsNumberFrame.IsVisible = false;
                    text_urlGrid.IsVisible = false;
                    httpBorder.IsVisible = false;
                    simpleTextFrame.IsVisible = false;
                    wifi_ssidFrame.IsVisible = false;
                    wifi_passwordFrame.IsVisible = false;
                    wifiSecurityGrid.IsVisible = false;
                }

                if (dataTypeEntry.Text == "Email")
                {
                    contactNameFrame.IsVisible = false;
                    contactNumberFrame.IsVisible = false;
                    contactEmailFrame.IsVisible = false;
                    customDataFrame.IsVisible = false;
                    email_smsFrame.IsVisible = true;
                    email_smsEditor.IsEnabled = true;
                    email_recipientFrame.IsVisible = true;
                    email_recipientEditor.IsEnabled = true;
                    email_subjectFrame.IsVisible = true;
                    email_subjectEditor.IsEnabled = true;

                    smsNumberFrame.IsVisible = false;
                    text_urlGrid.IsVisible = false;
                    httpBorder.IsVisible = false;
                    simpleTextFrame.IsVisible = false;
                    wifi_ssidFrame.IsVisible = false;
                    wifi_passwordFrame.IsVisible = false;
                    wifiSecurityGrid.IsVisible = false;
                }

                if (dataTypeEntry.Text == "SMS")
                {
                    contactNameFrame.IsVisible = false;
                    contactNumberFrame.IsVisible = false;
                    contactEmailFrame.IsVisible = false;
                    customDataFrame.IsVisible = false;
                    email_smsFrame.IsVisible = true;
                    email_smsEditor.IsEnabled = true;
                    email_recipientFrame.IsVisible = false;
                    email_recipientEditor.IsEnabled = false;
                    email_subjectFrame.IsVisible = false;
                    email_subjectEditor.IsEnabled = false;
                    smsNumberFrame.IsVisible = true;
                    smsNumberEntry.IsEnabled = true;

                    text_urlGrid.IsVisible = false;
                    httpBorder.IsVisible = false;
                    simpleTextFrame.IsVisible = false;
                    wifi_ssidFrame.IsVisible = false;
                    wifi_passwordFrame.IsVisible = false;
                    wifiSecurityGrid.IsVisible = false;
                }

                if (dataTypeEntry.Text == "Simple Text" || dataTypeEntry.Text == "Texte Simple")
                {
                    contactNameFrame.IsVisible = false;
                    contactNumberFrame.IsVisible = false;
                    contactEmailFrame.IsVisible = false;
                    customDataFrame.IsVisible = false;

                     email_smsFrame.IsVisible = false;
                    email_recipientFrame.IsVisible = false;
                    email_subjectFrame.IsVisible = false;
                    smsNumberFrame.IsVisible = false;
                    text_urlGrid.IsVisible = true;
                    httpBorder.IsVisible = false;
                    simpleTextFrame.IsVisible = true;
                    if(App.AppLanguage == "en")
                    {
                        if (httpBorder.IsVisible)
                        {
                            simpleTextEntry.Placeholder = "URL";
                        }
                        else
                        {
                            simpleTextEntry.Placeholder = "Text";
                        }
                    }
                    else
                    {
                        if (httpBorder.IsVisible)
                        {
                            simpleTextEntry.Placeholder = "URL";
                        }
                        else
                        {
                            simpleTextEntry.Placeholder = "Texte";
                        }
                    }
                    simpleTextEntry.IsEnabled = true;
                    wifi_ssidFrame.IsVisible = false;
                    wifi_passwordFrame.IsVisible = false;
                    wifiSecurityGrid.IsVisible = false;
                }

                if (dataTypeEntry.Text == "Website URL" || dataTypeEntry.Text == "URL Site Internet")
                {
                    contactNameFrame.IsVisible = false;
                    contactNumberFrame.IsVisible = false;
                    contactEmailFrame.IsVisible = false;
                    customDataFrame.IsVisible = false;

                    email_smsFrame.IsVisible = false;
                    email_recipientFrame.IsVisible = false;
                    email_subjectFrame.IsVisible = false;
                    smsNumberFrame.IsVisible = false;
                    text_urlGrid.IsVisible = true;
                    httpBorder.IsVisible = true;
                    httpButton.IsEnabled = true;
                    if (App.AppLanguage == "en")
                    {
                        if (httpBorder.IsVisible)
                        {
                            simpleTextEntry.Placeholder = "URL";
                        }
                        else
                        {
                            simpleTextEntry.Placeholder = "Text";
                        }
                    }
                    else
                    {
                        if (httpBorder.IsVisible)
                        {
                            simpleTextEntry.Placeholder = "URL";
                        }
                        else
                        {
                            simpleTextEntry.Placeholder = "Texte";
                        }
                    }
                    simpleTextFrame.IsVisible = true;
                    simpleTextEntry.IsEnabled = true;
                    wifi_ssidFrame.IsVisible = false;
                    wifi_passwordFrame.IsVisible = false;
                    wifiSecurityGrid.IsVisible = false;
                }

                if (dataTypeEntry.Text == "Wifi Credentials" || dataTypeEntry.Text == "Connexion Wifi")
                {
                    contactNameFrame.IsVisible = false;
                    contactNumberFrame.IsVisible = false;
                    contactEmailFrame.IsVisible = false;
                    customDataFrame.IsVisible = false;

                    email_smsFrame.IsVisible = false;
                    email_recipientFrame.IsVisible = false;
                    email_subjectFrame.IsVisible = false;
                    smsNumberFrame.IsVisible = false;
                    text_urlGrid.IsVisible = false;
                    httpBorder.IsVisible = false;
                    simpleTextFrame.IsVisible = false;
                    wifi_ssidFrame.IsVisible = true;
                    wifi_ssidEntry.IsEnabled = true;
                    wifi_passwordFrame.IsVisible = true;
                    wifi_passwordEntry.IsEnabled = true;
                    wifiSecurityGrid.IsVisible = true;
                    wifiSecurityButton.IsEnabled = true;
                }


            }, autoClose: true);
            popup.CanBeDismissedByTappingOutsideOfPopup = false;
            this.ShowPopup(popup);
        }

        private void ImageButton_Clicked_1(object sender, EventArgs e)
        {
            List<string> popupDataList = new List<string>();

            if (App.AppLanguage == "en")
            {
                popupDataList = new List<string>()
            {
                "L (Low)",
                "M (Medium)",
                "Q (Quality)",
                "H (High)"

            };
            }
            else
            {
                popupDataList = new List<string>()
            {
                "F (Faible)",
                "M (Moyen)",
                "Q (Qualité)",
                "E (Elevé)"
            };
            }


            var popup = new DataPopup(popupDataList, selectedItem =>
            {
                // Handle selected item here
                errorCorrectionEntry.Text = selectedItem;
            }, autoClose: true);
            popup.CanBeDismissedByTappingOutsideOfPopup = false;
            this.ShowPopup(popup);
        }
    }
}
