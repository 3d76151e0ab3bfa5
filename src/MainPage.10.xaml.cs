using CommunityToolkit.Maui.Media;
using CommunityToolkit.Maui.Views;
using Google.Protobuf.Collections;
using MySql.Data.MySqlClient;
using MySqlX.XDevAPI;
using System;
using System.Collections.Concurrent;
using ZXing.QrCode;
using ZXing;
using MetadataExtractor;
using MetadataExtractor.Formats.Png;
using SkiaSharp.Extended.UI.Controls;
using static QrXpress.MainPage;
using Plugin.InAppBilling;

namespace QrXpress;

public partial class MainPage : ContentPage
{
    public async Task<bool> UpdatePendingUsedGenTokensAsync(int pendingUsedGenTokens)
    {
        // pendingUsedGenTokens is the number of generation tokens that have not been
        // synced to the database yet (e.g., due to offline mode or a failed sync attempt).

        Log.Info("UpdatePendingUsedGenTokensAsync() triggered.");

        // --- 1. CONFIGURATION ---
        const int MAX_RETRIES = 3;
        const int TIMEOUT_SECONDS = 7;

        // Input validation: At least one identifier must be present.
        if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(id))
        {
            Log.Info("Neither email nor ID provided. No update performed.");
            return false;
        }

        // --- 2. RETRY LOOP ---
        for (int i = 1; i <= MAX_RETRIES; i++)
        {
            // Variables required for transaction management
            MySqlConnection connection = null;
            MySqlTransaction transaction = null;

            try
            {
                // Build connection string with timeout
                string cs = $"{_connectionString};Connection Timeout={TIMEOUT_SECONDS}";
                connection = new MySqlConnection(cs);
                await connection.OpenAsync();

                // Begin Transaction: All SQL operations must be atomic.
                transaction = await connection.BeginTransactionAsync();

                int rowsAffectedLatest = 0;
                int rowsAffectedLegacy = 0;

                // --- 3. DETERMINE UPDATE PATH ---

                if (!string.IsNullOrWhiteSpace(email))
                {
                    // Path A: "users" and "users_offline" (Contains an email)
                    Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                    string sqlLatest = @"
                    UPDATE users 
                    SET used_gen_tokens = @pendingUsedGenTokens 
                    WHERE email = @Email";

                    await using (var cmdLatest = new MySqlCommand(sqlLatest, connection, transaction))
                    {
                        cmdLatest.Parameters.AddWithValue("@pendingUsedGenTokens", pendingUsedGenTokens);
                        cmdLatest.Parameters.AddWithValue("@Email", email);
                        rowsAffectedLatest = await cmdLatest.ExecuteNonQueryAsync();
                        Log.Info($"'users' table update: {rowsAffectedLatest} row(s) affected.");
                    }

                    // Update "users_offline" (always updated, by user id)
                    string sqlLegacy = @"
                    UPDATE users_offline 
                    SET used_gen_tokens = @pendingUsedGenTokens 
                    WHERE id = @Id";

                    await using (var cmdLegacy = new MySqlCommand(sqlLegacy, connection, transaction))
                    {
                        cmdLegacy.Parameters.AddWithValue("@pendingUsedGenTokens", pendingUsedGenTokens);
                        cmdLegacy.Parameters.AddWithValue("@Id", id);
                        rowsAffectedLegacy = await cmdLegacy.ExecuteNonQueryAsync();
                        Log.Info($"'users_offline' table update (linked to email): {rowsAffectedLegacy} row(s) affected.");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(id))
                {
                    // Path B: Only "users_offline" (Contains *ONLY* an ID - OFFLINE MODE)
                    Log.Info($"Only ID provided: {id}. Updating 'users_offline' only.");

                    string sqlLegacyOnly = @"
                    UPDATE users_offline 
                    SET used_gen_tokens = @pendingUsedGenTokens 
                    WHERE id = @Id";

                    await using (var cmdLegacy = new MySqlCommand(sqlLegacyOnly, connection, transaction))
                    {
                        cmdLegacy.Parameters.AddWithValue("@pendingUsedGenTokens", pendingUsedGenTokens);
                        cmdLegacy.Parameters.AddWithValue("@Id", id);
                        rowsAffectedLegacy = await cmdLegacy.ExecuteNonQueryAsync();
                        Log.Info($"'users_offline' table update (standalone): {rowsAffectedLegacy} row(s) affected.");
                    }
                }

                // --- 4. COMMIT ---
                await transaction.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                // Success requires at least one 'users_offline' row to be affected
                bool finalResult = (rowsAffectedLatest > 0 && rowsAffectedLegacy > 0) ||
                                   (rowsAffectedLatest == 0 && rowsAffectedLegacy > 0); // Covers Path B (OFFLINE MODE)

                Log.Info($"Update result: {(finalResult ? "Success" : "No rows affected")}");
                return finalResult;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {i} failed: {ex.Message}");

                // If this is the last attempt, fail gracefully.
                if (i == MAX_RETRIES)
                {
                    Log.Info("Max retry attempts reached. Update failed.");
                    return false;
                }

                // Wait before retrying (async)
                await Task.Delay(3000);
            }
            finally
            {
                // ALWAYS dispose the transaction and connection objects.
                if (transaction != null)
                    await transaction.DisposeAsync();

                if (connection != null)
                    await connection.DisposeAsync();
            }
        }

        return false; // Function failed after all retries.
    }

public async void CheckPlatform(string platform)
{
#if WatchAds
            ShowAds();
#endif
#if store_apple
            buypremiumshowad.Text = "Remove Ads";
#endif


    // Just set the text
    if (platform == "Android")
    {
            // Android Logic: Hide Price, hide Restore, text is "Remove Ads"
            buyPremiumPriceContainer.IsVisible = false;
            restorePurchaseContainer.IsVisible = false;

            buypremiumshowad.Text = "Remove Ads";
        
        restoreNoAdsBtn.Text = "Restore Purchase";
        restoreNoAdsBtn.TextColor = (Color)Color.FromArgb("#03A9F4");

        // 3. TRIGGER BUNDLED RESTORE CHECK 
        // Runs merged check (Subscription + Lifetime) based on the unified 'restore_purchase' flag.
        // The method handles the UI update internally using MainThread.InvokeOnMainThreadAsync.
        await CheckAndProcessRestoreAsync();

        return; // No further UI updates needed here
    }
    else if (platform == "iOS")
    {
            backupSetText.Text = "Backup";
            buypremiumshowad.Text = "Go Ad-Free";

            // Force price scaling
            buypremiiumad.FontSize = 13;
            buypremiiumad.LineBreakMode = LineBreakMode.NoWrap;
            buypremiiumad_offline.FontSize = 13;
            buypremiiumad_offline.LineBreakMode = LineBreakMode.NoWrap;

            buyPremiumPriceContainer.IsVisible = true;
            restorePurchaseContainer.IsVisible = true;

            restoreNoAdsBtn.Text = "Restore Purchase";
            restoreNoAdsBtn.TextColor = (Color)Color.FromArgb("#03A9F4");

        homePageStackLayout.IsVisible = true;
    }
    else
    {
        backupSetText.Text = "Backup";
        homePageStackLayout.IsVisible = true;

            // Hide Price and Restore for others
            buyPremiumPriceContainer.IsVisible = false;
            restorePurchaseContainer.IsVisible = false;
    }

    SocialMediasPanel.IsVisible = false;
    }

public MainPage()
    {
        InitializeComponent();

        BackgroundImageSource = "background_gradient.png";

        VersionTracking.Track();

        HelperFunction.SetDevicePanel();

        ApplyTransform();
    }

#if WatchAds
        private void ShowAds()
        {
        _ = AdControl.LoadAd(true);
        _ = AdControl2.LoadAd(true);
        _ = SmsAds.LoadAd(true);
        }
#endif


    private async void OnToolbarLoadAppearing(object sender, EventArgs e)
    {
        string loginResponse = Preferences.Get("login_response_temp_cache", string.Empty);

        if (loginResponse == "wrongpassword")
        {

            await Navigation.PushModalAsync(new signin(Preferences.Get("email", "null")));

        }
    }

    private async void browsePicturesforLogo_Tapped(object? sender, EventArgs e)
    {

        await MainFunc.BrowserPicturesWithoutSaving(browseforpicBtn, PickedLogoImage);
    }


}
