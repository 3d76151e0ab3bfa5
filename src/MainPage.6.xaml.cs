using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using MySql.Data.MySqlClient;
using SkiaSharp;
using SkiaSharp.Extended.UI.Controls;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using ZXing.Common;

namespace QrXpress;

public partial class MainPage : ContentPage
{
    void marginCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (sender == normalCheckBox && e.Value == false && gradientCheckBox.IsChecked == false)
        {
            if (currentTheme == AppTheme.Light)
            {
                gradientCheckBox.Color = Colors.DarkGray;
                gradientLabel.TextColor = Colors.DarkGray;
                normalCheckBox.Color = Colors.Black;
                normalLabel.TextColor = Colors.Black;
            }
            else
            {
                gradientCheckBox.Color = Colors.LightGray;
                gradientLabel.TextColor = Colors.LightGray;
                normalCheckBox.Color = Colors.White;
                normalLabel.TextColor = Colors.White;
            }

            normalCheckBox.IsChecked = true;
            marginColorGrid_2.IsVisible = false;
            marginColorEntry_2.IsEnabled = false;
            marginColorImageButton_2.IsEnabled = false;
        }
        else if (sender == gradientCheckBox && e.Value == false && normalCheckBox.IsChecked == false)
        {
            if (currentTheme == AppTheme.Light)
            {
                normalCheckBox.Color = Colors.DarkGray;
                normalLabel.TextColor = Colors.DarkGray;
                gradientCheckBox.Color = Colors.Black;
                gradientLabel.TextColor = Colors.Black;
            }
            else
            {
                normalCheckBox.Color = Colors.LightGray;
                normalLabel.TextColor = Colors.LightGray;
                gradientCheckBox.Color = Colors.White;
                gradientLabel.TextColor = Colors.White;
            }

            gradientCheckBox.IsChecked = true;
            marginColorGrid_2.IsVisible = true;
            marginColorEntry_2.IsEnabled = true;
            marginColorImageButton_2.IsEnabled = true;
        }
        else if (sender == normalCheckBox && e.Value == true)
        {
            if (currentTheme == AppTheme.Light)
            {
                gradientCheckBox.Color = Colors.DarkGray;
                gradientLabel.TextColor = Colors.DarkGray;
                normalCheckBox.Color = Colors.Black;
                normalLabel.TextColor = Colors.Black;
            }
            else
            {
                gradientCheckBox.Color = Colors.LightGray;
                gradientLabel.TextColor = Colors.LightGray;
                normalCheckBox.Color = Colors.White;
                normalLabel.TextColor = Colors.White;
            }

            gradientCheckBox.IsChecked = false;
            marginColorGrid_2.IsVisible = false;
            marginColorEntry_2.IsEnabled = false;
            marginColorImageButton_2.IsEnabled = false;
        }
        else if (sender == gradientCheckBox && e.Value == true)
        {
            if (currentTheme == AppTheme.Light)
            {
                normalCheckBox.Color = Colors.DarkGray;
                normalLabel.TextColor = Colors.DarkGray;
                gradientCheckBox.Color = Colors.Black;
                gradientLabel.TextColor = Colors.Black;
            }
            else
            {
                normalCheckBox.Color = Colors.LightGray;
                normalLabel.TextColor = Colors.LightGray;
                gradientCheckBox.Color = Colors.White;
                gradientLabel.TextColor = Colors.White;
            }

            normalCheckBox.IsChecked = false;
            marginColorGrid_2.IsVisible = true;
            marginColorEntry_2.IsEnabled = true;
            marginColorImageButton_2.IsEnabled = true;
        }

        if (gradientCheckBox.IsChecked)
        {
            var items = App.AppLanguage == "en"
                ? new List<string>(3)
                {
                    "Linear", 
                    "Radial", 
                    "Fade"
                }
                : new List<string>(3)
                {
                    "Linéaire",
                    "Radiale",
                    "Dégradé"
                };

            // Créer le popup
            var popup = new DataPopup(items, selectedItem =>
            {
                marginOptionLabel.Text = selectedItem;
            }, false, "150")
            {
                CanBeDismissedByTappingOutsideOfPopup = false,
                Anchor = gradientCheckBox
            };

            this.ShowPopup(popup);
        }
    }

    // Method for handling the selection of a logo
    async void OnPickLogoClicked(object sender, EventArgs e)
    {
        try
        {
            FileResult? fileResult = await MediaPicker.Default.PickPhotoAsync(new MediaPickerOptions
            {
                Title = "Choose an image for your QR code"
            });

            if (fileResult != null)
            {
                // Save the file to the app's cache directory for future use
                logoPath = await SaveFileToCacheAsync(fileResult);

                // Display the selected photo
                SelectedLogo.Source = ImageSource.FromFile(logoPath);
                LogoPathLabel.Text = logoPath ?? "";
                LogoAbsoluteLayout.IsVisible = true;
            }
            else
            {
                LogoPathLabel.Text = string.Empty;
            }
        }
        catch (Exception)
        {
            // Error handling for image selection problems
            await DisplayAlert("Error 🚫", "Image selection failed. Please try again.", "OK");
        }
    }

    // Method for saving the selected image to a cache directory
    async Task<string> SaveFileToCacheAsync(FileResult file)
    {
        if (file == null)
            return string.Empty;

        // Use FileSystem.CacheDirectory to store the file
        string cacheFilePath = Path.Combine(FileSystem.CacheDirectory, file.FileName);

        // Copying the file into cache memory
        using var sourceStream = await file.OpenReadAsync();
        using var destinationStream = File.Create(cacheFilePath);
        await sourceStream.CopyToAsync(destinationStream);

        return cacheFilePath;
    }

    // Method to delete the image
    async void OnPickLogo_Tapped(object sender, TappedEventArgs e)
    {
        // If a path to an image exists in the cache memory, it is deleted
        if (!string.IsNullOrWhiteSpace(logoPath))
        {
            File.Delete(logoPath);
            SelectedLogo.Source = "";
            LogoAbsoluteLayout.IsVisible = false;
            logoPath = string.Empty;
        }
    }

    void cornerSlider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        var horizontalOffset1 = 30; // Left label translation

        var maxTranslation = marginSlider.Width - horizontalOffset1;

        var normalized = e.NewValue / marginSlider.Maximum;
        // Calculate translation based on slider value
        var translation = normalized * maxTranslation;
        // Show the slider value in the above label
        cornerValueLabel.Text = $"{Math.Round(e.NewValue)}";
        // Position the label accordingly along slider
        cornerValueLabel.TranslationX = translation;
    }

    void cornerSlider_DragStarted(object sender, EventArgs e)
    {
        cornerValueLabel.IsVisible = true;
    }

    void cornerSlider_DragCompleted(object sender, EventArgs e)
    {
        cornerValueLabel.IsVisible = false;
        widgetsGeneration();
    }

    async void marginImageButton_Clicked(object sender, EventArgs e)
    {
        widgetsGeneration();
    }

    void cornerImageButton_Clicked(object sender, EventArgs e)
    {
        widgetsGeneration();
    }

    public async Task UpdateTokenLabels(CancellationToken cancellationToken)
    {
        Log.Info("UpdateTokenLabels() triggered.");

        var _email = UserSession.Instance.Email?.Trim();

        MainThread.BeginInvokeOnMainThread(() => SetLoadingState(isLoading: true, isStopLoading: false));
        await InitializeOfflineElementsAsync();

        int maxAttempts = 3; // Nombre max de tentatives
        int connectionTimeoutSeconds = 7; // Timeout court = rapide

        bool success = false;

        for (int attempt = 1; attempt <= maxAttempts && !success; attempt++)
        {
            try
            {
                string timeoutConnectionString = $"{_connectionString};Connection Timeout={connectionTimeoutSeconds}";

                string query = !string.IsNullOrWhiteSpace(_email)
                    ? "SELECT paid, used_gen_tokens, save_tokens FROM users WHERE email = @email"
                    : "SELECT used_gen_tokens FROM users_offline WHERE id = @id";

                using var connection = new MySqlConnection(timeoutConnectionString);
                await connection.OpenAsync();
                using var command = new MySqlCommand(query, connection);

                if (!string.IsNullOrWhiteSpace(_email))
                {
                    command.Parameters.AddWithValue("@email", _email);
                    using var reader = await command.ExecuteReaderAsync();
                    if (await reader.ReadAsync())
                    {
                        bool isSubscribed_ = reader.GetInt32(0) > 0;
                        int usedGenTokens_ = reader.GetInt32(1);
                        int saveTokens_ = reader.GetInt32(2);
                        int maxGenTokens_ = await DailyTokenManager.Instance.CalculateOfflineGenTokens(isSubscribed_, saveTokens_);

                        Log.Info("UI Updated by Email.");
                        _ = UpdateUILabels(usedGenTokens_, saveTokens_, maxGenTokens_, isSubscribed_);

                        success = true;
                    }

                }
                else
                {
                    command.Parameters.AddWithValue("@id", id);
                    using var reader = await command.ExecuteReaderAsync();

                    if (await reader.ReadAsync())
                    {
                        int saveTokens_ = reader.GetInt32(0);
                        int usedGenTokens_ = 0;
                        bool isSubscribed_ = false;
                        int maxGenTokens_ = await DailyTokenManager.Instance.CalculateOfflineGenTokens(isSubscribed_, usedGenTokens_);

                        Log.Info("UI Updated by Id.");
                        _ = UpdateUILabels(saveTokens_, usedGenTokens_, maxGenTokens_, isSubscribed_);

                        success = true;
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt} failed. Error: {ex.Message}");

                if (attempt == maxAttempts)
                {
                    Log.Info("Server failed after max attempts. Using local data.");
                }

                await Task.Delay(3000); // Attends 3 secondes entre les tentatives
            }
            finally
            {
                // Si la tentative échoue ou si c'est la dernière => fallback local
                if (!success || attempt == maxAttempts)
                {
                    Log.Info("UI Updated locally");
                    await UpdateUILabels(usedGenTokens, saveTokens, maxGenTokens, isSubscribed);
                }
            }
        }
    }

    void SetLoadingState(bool isLoading, bool isStopLoading)
    {
        processingAnimationGrid.IsVisible = isLoading;
        processingAnimationGrid_.IsVisible = isLoading;
        genTokenLabel_.IsVisible = !isLoading;
        saveTokenLabel_.IsVisible = !isLoading;
        genTokenLabel.IsVisible = isStopLoading;
        saveTokenLabel.IsVisible = isStopLoading;
    }

    async Task UpdateUILabels(int usedGenTokens, int saveTokens, int maxGenTokens, bool isSubscribed)
    {
        var _email = UserSession.Instance.Email?.Trim();

        Log.Info("Email raw: '" + UserSession.Instance.Email + "'");
        Log.Info("Email trimmed: '" + _email + "'");
        Log.Info($"IsNullOrWhiteSpace: {string.IsNullOrWhiteSpace(_email)}");

        Preferences.Set("used_gen_tokens", usedGenTokens);
        Preferences.Set("save_tokens", saveTokens);
        Preferences.Set("is_subscribed", isSubscribed);

        if (string.IsNullOrWhiteSpace(_email))
        {
            Log.Info("If-clause triggered");

            int usedGenTokens_ = Math.Min(usedGenTokens, 3);
            int maxGenTokens_ = Math.Min(maxGenTokens, 3);
            int saveTokens_ = 0;

            genTokenLabel.Text = $"{usedGenTokens_}/{maxGenTokens_}";
            saveTokenLabel.Text = saveTokens_.ToString();
        }
        else
        {
            // Les tokens utilisés
            genTokenLabel.Text = isSubscribed ? "∞" : $"{usedGenTokens}/{maxGenTokens}";
            // Les tokens sauvegardés
            saveTokenLabel.Text = isSubscribed ? "∞" : saveTokens.ToString();

            genTokenLabel.FontSize = isSubscribed ? 20 : 12;
            genTokenLabel.Padding = isSubscribed ? new Thickness(0, -10, 0, -10) : new Thickness(0);
            saveTokenLabel.FontSize = isSubscribed ? 20 : 12;
            saveTokenLabel.Padding = isSubscribed ? new Thickness(0, -10, 0, -10) : new Thickness(0);
        }

        processingAnimationGrid.IsVisible = false;
        processingAnimationGrid_.IsVisible = false;
        genTokenLabel_.IsVisible = false;
        saveTokenLabel_.IsVisible = false;
        genTokenLabel.IsVisible = true;
        saveTokenLabel.IsVisible = true;
    }

    async Task UpdateUsedGenTokensOffline()
    {
        Log.Info("UpdateUsedGenTokensOffline() triggered.");

        Log.Info("Id: " + id);

        if (user != null)
        {
            user.used_gen_tokens += 1;
            await _dbService.Update(user);
            usedGenTokens = user.used_gen_tokens;
        }

    }

    // This updates the database with the new used_gen_tokens value.
    public async Task UpdateUsedGenTokensInDatabase()
    {
        Log.Info("UpdateUsedGenTokensInDatabase() triggered.");

        await UpdateUsedGenTokensOffline();

        _ = UpdateUILabels(usedGenTokens, saveTokens, maxGenTokens, isSubscribed);
    }

    // This method increments used_gen_tokens by 1 if it's below max.
    public async Task<bool> UpdateUsedGenTokensIfNeededAsync()
    {
        if (await OnQRCodeGenerated())
        {
            await UpdateUsedGenTokensInDatabase();                        
        }

        return await Task.FromResult(true);
    }

    public async Task<bool> OnQRCodeGenerated()
    {
        Log.Info("OnQRCodeGenerated() triggered.");

        var split = genTokenLabel.Text.Split('/');
        if (split.Length == 2)
        {
            var num = split[0];
            var denom = split[1];

            if (num == denom)
            {
                return false;
            }
        }

        if (usedGenTokens >= maxGenTokens)
        {
            return false;
        }

        return true;
    }

    async Task OnQRCodeGeneratedGo()
    {
        Preferences.Set("used_gen_tokens", usedGenTokens + 1);

        // Mets à jour dans la base maintenant
        UpdateUsedGenTokensInDatabase();
    }

    async Task<bool> ResolvingPendingTransactions()
    {
        var pending = await _dbService.GetPendingTransactionsAsync(id);

        if (pending is null)
        {
            Log.Info("No pending transactions found.");
            return true;
        }

        var pendingUsedGenTokens = pending.used_gen_tokens;
        var pendingSaveTokens = pending.save_tokens;
        var pendingbeneficiary = pending.beneficiary;
        var pendingTransactionDate = pending.transaction_date;
        var pendingEmail = pending.linked_email;

        bool success = true;

        try
        {
            if (pendingbeneficiary > 0)
            {
                Log.Info("Updating pending beneficiary.");
                success &= await UpdatePendingBeneficiaryAsync();
            }

            if (pendingUsedGenTokens > 0)
            {
                Log.Info($"Updating pending used gen tokens: {pendingUsedGenTokens}");
                success &= await UpdatePendingUsedGenTokensAsync(pendingUsedGenTokens);
            }

            if (pendingSaveTokens > 0)
            {
                Log.Info($"Updating pending save tokens: {pendingSaveTokens}");
                success &= await UpdatePendingSaveTokensAsync(pendingSaveTokens);
            }

            if (pendingTransactionDate != DateTime.MinValue)
            {
                Log.Info($"Updating pending subscription date: {pendingTransactionDate}");
                success &= await UpdatePendingSubscriptionAsync(pendingTransactionDate);
            }

            if (!string.IsNullOrWhiteSpace(pendingEmail))
            {
                Log.Info("Updating pending email: " + pendingEmail);
                success &= await UpdatePendingEmailAsync(pendingEmail);
            }

            if (pendingbeneficiary == 0 && pendingUsedGenTokens == 0 && pendingSaveTokens == 0 && pendingTransactionDate == DateTime.MinValue && string.IsNullOrWhiteSpace(pendingEmail))
            {
                Log.Info("No pending transactions found.");
            }
            return success;
        }

        catch (Exception ex)
        {
            Log.Info($"Error while checking pending transactions: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> UpdatePendingEmailAsync(string pendingEmail)
    {
        try
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                string selectQuery = "SELECT * FROM users WHERE email = @email";

                using (MySqlCommand readCommand = new MySqlCommand(selectQuery, conn))
                {
                    readCommand.Parameters.AddWithValue("@email", pendingEmail);

                    using (var reader = await readCommand.ExecuteReaderAsync())
                    {
                        if (reader.HasRows)
                        {
                            reader.Close();

                            string updateQuery = "UPDATE users SET verif_email = 1 WHERE email = @email";
                            using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                            {
                                updateCommand.Parameters.AddWithValue("@email", pendingEmail);

                                await updateCommand.ExecuteNonQueryAsync();
                            }
                        }
                        else // Si l'email n'existe pas trouvé
                        {
                            reader.Close();

                            string updateQuery = "UPDATE users_offline SET email = @email WHERE id = @id";
                            using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                            {
                                updateCommand.Parameters.AddWithValue("@email", pendingEmail);
                                updateCommand.Parameters.AddWithValue("@id", id);

                                await updateCommand.ExecuteNonQueryAsync();
                            }
                        }
                    }
                }

                Log.Info("Pending email updated.");

                return true;

            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Erreur lors de la mise à jour du statut abonnement : {ex.Message}");
            return false;
        }
    }

    private async Task<bool> UpdatePendingSubscriptionAsync(DateTime pendingTransactionDate)
    {
        try
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                string updateQuery = "UPDATE users SET paid = 1, transaction_date = @transaction_date WHERE email = @email";

                using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                {
                    updateCommand.Parameters.AddWithValue("@transaction_date", pendingTransactionDate);
                    updateCommand.Parameters.AddWithValue("@email", UserSession.Instance.Email);

                    await updateCommand.ExecuteNonQueryAsync();
                }

                Log.Info("Pending subscription updated.");

                return true;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Erreur lors de la mise à jour du statut abonnement : {ex.Message}");
            return false;
        }
    }

    private async Task<bool> UpdatePendingBeneficiaryAsync()
    {
        try
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                await conn.CloseAsync();
                var user_ = await _dbService.GetBeneficiaryAsync(id);
                
                if (user_ is not null && user_.TryGetValue("email", out object? ID_))
                {
                    string email_ = (string)ID_!;                    
                    using (var ConnectionUsersDb = new Classsery())
                    {
                        await ConnectionUsersDb.CreateBeneficiaryRelationshipAsync2(_encryptionKey!, id, UserSession.Instance.Uuid!, email_, Preferences.Default.Get("username", ""));
                        Log.Info("Pending beneficiary updated.");
                    }
                    SecureStorage.Remove("beneficiary_id");
                }
                else
                {
                    Log.Info("beneficiary_ id error.");
                    return false;
                }

                return true;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Erreur lors de la mise à jour du statut bénéficiaire : {ex.Message}");
            return false;
        }
    }

    private async Task<bool> UpdatePendingUsedGenTokensAsync(int pendingUsedGenTokens)
    {
        try
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                string updateQuery = "UPDATE users SET used_gen_tokens = used_gen_tokens + @pengingGenTokens WHERE email = @email";
                using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                {
                    updateCommand.Parameters.AddWithValue("@pengingGenTokens", pendingUsedGenTokens);
                    updateCommand.Parameters.AddWithValue("@email", UserSession.Instance.Email);

                    await updateCommand.ExecuteNonQueryAsync();
                }

                Log.Info("Pending used gen tokens updated.");

                return true;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Erreur lors de la mise à jour des tokens utilisés : {ex.Message}");
            return false;
        }
    }

    private async Task<bool> UpdatePendingSaveTokensAsync(int pendingSaveTokens)
    {
        try
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                string updateQuery = $"UPDATE users SET save_tokens = save_tokens + @pendingSaveTokens, social_share = 1 WHERE email = @email";
                using (MySqlCommand updateCommand = new MySqlCommand(updateQuery, conn))
                {
                    updateCommand.Parameters.AddWithValue("@pendingSaveTokens", pendingSaveTokens);
                    updateCommand.Parameters.AddWithValue("@email", UserSession.Instance.Email);

                     await updateCommand.ExecuteNonQueryAsync();
                }

                Log.Info("Pending save tokens updated.");

                return true;
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Erreur lors de la mise à jour des tokens sauvegardés : {ex.Message}");
            return false;
        }
    }

    // This loop checks regularly if genTokenLabel and saveTokenLabel are Visible. 
    // When they are Visible, run a pending transaction check to sync between local and remote.
    public async Task TryResolveTransactionsAsync()
    {
        WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(true));

        while (true)
        {
            // Check if pending transactions are resolved.
            if ((genTokenLabel?.IsVisible ?? false) && (saveTokenLabel?.IsVisible ?? false))
            {
                connectionLabel.Text = App.AppLanguage == "en" ? "Data syncing..." : "Synchronisation des données...";
                connectionLayout.IsVisible = true;

                var result = await ResolvingPendingTransactions();
                if (result)
                {
                    _IsTransactionResolving = false;
                    await DeletePendingRecord();
                    WeakReferenceMessenger.Default.Send(new IsTransactionResolvingMessage(_IsTransactionResolving));
                    Log.Info("Transactions resolved.");
                    connectionLabel.Text = string.Empty;
                    connectionLayout.IsVisible = false;
                    break;
                }
            }
            else
            {
                Log.Info("Waiting for genTokenLabel and saveTokenLabel to be visible...");
            }
            Log.Info("Still pending... retrying in 10 seconds.");
            await Task.Delay(10000); // attend 10s avant de re-checker
        }
    }

    // On click the video channel is opened.
    async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("https://www.youtube.com/@ExampleTutorials");
    }
    
    // THis deletes the record's row , then replace it by a new EMPTY record
    async Task DeletePendingRecord()
    {
        var user = await _dbService.GetPendingTransactionsAsync(id);

        if (user != null)
            await _dbService.Delete(user);
        
        await _dbService.Create(new PendingTransactions { id = id });
    }
}
