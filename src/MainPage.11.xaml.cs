using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core.Views;
using Microsoft.Maui.Networking;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Maui.Dispatching;
using Plugin.InAppBilling;
using CommunityToolkit.Maui.Storage;
using System.Net.Mail;
using CommunityToolkit.Maui.ApplicationModel;
using System.Threading.Channels;
using Microsoft.Maui.Controls;
using SkiaSharp;
using ZXing.Net.Maui;
using System.Net.Sockets;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MySql.Data.MySqlClient;
using ZXing;

namespace QrXpress
{
    public partial class MainPage : ContentPage
    {
        private async Task<bool> UpdateSaveTokensIfNeededAsync()
        {
            Log.Info("[UpdateSaveTokensIfNeededAsync] Triggered.");

            if (string.IsNullOrWhiteSpace(email))
            {
                Log.Info("[UpdateSaveTokensIfNeededAsync] Email is null or empty. Aborting.");
                return false;
            }

            // Disable UI buttons
            MainThread.BeginInvokeOnMainThread(() =>
            {
                exportButton.IsEnabled = false;
                saveButton.IsEnabled = false;
                genButton.IsEnabled = false;
                loadingAnimationGrid.IsVisible = true;
            });

            // Scroll to bottom
            await bodyScrollView.ScrollToAsync(
                0,
                bodyScrollView.ScrollY + bodyScrollView.Height * 2,
                true
            );

            const int maxRetries = 3;
            const int timeoutSeconds = 7;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                Log.Info($"[UpdateSaveTokensIfNeededAsync] Attempt {attempt}/{maxRetries}");

                try
                {
                    string connStr = $"{_connectionString};Connection Timeout={timeoutSeconds}";
                    Log.Info($"[DB] Connecting with timeout={timeoutSeconds}s...");
                    await using var conn = new MySqlConnection(connStr);
                    await conn.OpenAsync();
                    Log.Info("[DB] Connection opened.");

                    await using var transaction = await conn.BeginTransactionAsync();

                    string updateTablesQuery = "UPDATE users SET save_tokens = save_tokens - 1 WHERE email = @Email";
                    Log.Info($"[SQL] Executing: {updateTablesQuery} | Email: {email}");

                    await using var cmd = new MySqlCommand(updateTablesQuery, conn, transaction);
                    cmd.Parameters.AddWithValue("@Email", email);

                    int affectedTables = await cmd.ExecuteNonQueryAsync();
                    Log.Info($"[SQL] 'users' table updated. Rows affected: {affectedTables}");

                    // Commit
                    await transaction.CommitAsync();
                    Log.Info("[DB] Transaction committed.");

                    bool success = affectedTables > 0;
                    Log.Info($"[Result] Update {(success ? "succeeded" : "failed")} (users: {affectedTables})");
                    return success;
                }
                catch (Exception ex)
                {
                    Log.Info($"[Attempt {attempt}] Exception occurred: {ex.GetType().Name} - {ex.Message}");

                    if (attempt >= maxRetries)
                    {
                        Log.Info("[UpdateSaveTokensIfNeededAsync] Max attempts reached. Returning false.");
                        return false;
                    }

                    await Task.Delay(3000); // Wait before retry
                }
            }

            return false;
        }

    }
}
