using Microsoft.Maui.Platform;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using QrXpress.Platforms.Android.Handlers;
using ZXing.Net.Maui;
using static Microsoft.Maui.ApplicationModel.Permissions;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using BarcodeFormat = ZXing.Net.Maui.BarcodeFormat;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using MySql.Data.MySqlClient;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Storage;
using System.Runtime.ExceptionServices;
using Colors = Microsoft.Maui.Graphics.Colors;


namespace QrXpress;

public partial class MainPage : ContentPage
{
	#region Update UsedGenTokensIfNeededAsync

	private async Task<bool> UpdateUsedGenTokensIfNeededAsync()
    {
		Log.Info("UpdateUsedGenTokensIfNeededAsync() triggered.");

		int updateResult = -1;
		int update2Result = -1;
		int update3Result = -1;

		// Disable buttons on the UI thread
		MainThread.BeginInvokeOnMainThread(async () =>
		{
			exportButton.IsEnabled = false;
			saveButton.IsEnabled = false;
			genButton.IsEnabled = false;
			loadingAnimationGrid.IsVisible = true;

			await bodyScrollView.ScrollToAsync(0, bodyScrollView.ScrollY + bodyScrollView.Height * 2, true);
		});

		// Increment used_gen_tokens by 1 in MySQL
		const int maxRetries = 3;
		const int timeoutSeconds = 7; // Adjust timeout as needed

		for (int attempt = 0; attempt < maxRetries; attempt++)
		{
			try
			{
				var connectionString =
					$"{_connectionString};Connection Timeout={timeoutSeconds}";

				await using var connection = new MySqlConnection(connectionString);
				await connection.OpenAsync();
				await using var transaction = await connection.BeginTransactionAsync();


				if (!string.IsNullOrWhiteSpace(email))
				{
					Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");


					await using var updateCommand = new MySqlCommand(
						"UPDATE users SET used_gen_tokens = used_gen_tokens + 1 WHERE email = @Email",
						connection, transaction);

					updateCommand.Parameters.AddWithValue("@Email", email);

					updateResult = await updateCommand.ExecuteNonQueryAsync();
					Log.Info($"'users' table update: {updateResult} row(s) affected.");



					await using var updateCommand2 = new MySqlCommand(
						"UPDATE users_offline SET used_gen_tokens = used_gen_tokens + 1 WHERE id = @Id",
						connection, transaction);

					updateCommand2.Parameters.AddWithValue("@Id", id);

					update2Result = await updateCommand2.ExecuteNonQueryAsync();
					Log.Info($"'users_offline' table update (by email method): {update2Result} row(s) affected.");

				}
				else if (!string.IsNullOrWhiteSpace(id))
				{
					Log.Info($"Id provided: {id}. Updating 'users_offline'.");

					await using var updateCommand = new MySqlCommand(
						"UPDATE users_offline SET used_gen_tokens = used_gen_tokens + 1 WHERE id = @Id",
						connection, transaction);

					updateCommand.Parameters.AddWithValue("@Id", id);

					update3Result = await updateCommand.ExecuteNonQueryAsync();
					Log.Info($"'users_offline' table update (no linked email): {update3Result} row(s) affected.");

				}
				else
				{
					Log.Info("Neither email nor ID provided. No update performed.");
					return false;
				}

				await transaction.CommitAsync();
				Log.Info("Transaction committed. Update logic completed.");



				var success = updateResult > 0 && update2Result > 0 || update3Result > 0;
				Log.Info("Update result: " + (success ? "Success" : "No rows affected"));
				return success;
			}
			catch (Exception ex)
			{
				Log.Info($"Attempt {attempt + 1}/{maxRetries} failed: {ex.Message}");

				if (attempt >= maxRetries - 1)
				{
					Log.Info("Max retry attempts reached. Returning false.");
					return false; // Give up after max retries
				}

				await Task.Delay(3000); // Wait a bit before retrying
			}
		}

		return false;
	}

	#endregion
}

public class LogStatusChangedMessage : ValueChangedMessage<bool>
{
    public LogStatusChangedMessage(bool remember) : base(remember)
    {
    }
}

public class ConnectivityMessage : ValueChangedMessage<ConnectivityStatus>
{
    public ConnectivityMessage(ConnectivityStatus value) : base(value)
    { }
}
