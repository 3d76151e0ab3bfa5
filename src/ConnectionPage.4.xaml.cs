using System;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using MySql.Data.MySqlClient;
using SQLite;
using MetadataExtractor.Formats.Jpeg;
using static Microsoft.Maui.ApplicationModel.Permissions;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace QrXpress
{
    public partial class ConnectionPage : ContentPage
    {
        private async Task<bool> IsGivingGiftAsync()
        {
            Log.Info("IsGivingGiftAsync() triggered.");
            email = pseudo.Text.Trim();

            for (int retryCount = 0; retryCount < 3; retryCount++)
            {
                try
                {
                    string connectionString = $"{_connectionString};Connection Timeout={7}";
                    await using (var connection = new MySqlConnection(connectionString))
                    {
                        await connection.OpenAsync();
                        await using (var transaction = await connection.BeginTransactionAsync())
                        {
                            int updateUsersRowsAffected = 0;
                            int updateUsersOfflineRowsAffected = 0;

                            Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                            // 1.  Update users to "save_tokens = save_tokens + 1, beneficiary = 1" where email 
                            await using (var updateUsersCommand = new MySqlCommand(
                                "UPDATE users SET save_tokens = save_tokens + 1, beneficiary = 1 WHERE email = @Email",
                                connection, transaction))
                            {
                                updateUsersCommand.Parameters.AddWithValue("@Email", email);
                                updateUsersRowsAffected = await updateUsersCommand.ExecuteNonQueryAsync();
                                Log.Info($"'users' table update: {updateUsersRowsAffected} row(s) affected.");
                            }

                            // 2. Update users_offline to "beneficiary = 1" where id
                            await using (var updateUsersOfflineCommand = new MySqlCommand(
                                "UPDATE users_offline SET beneficiary = 1 WHERE id = @Id",
                                connection, transaction))
                            {
                                updateUsersOfflineCommand.Parameters.AddWithValue("@Id", id);
                                updateUsersOfflineRowsAffected = await updateUsersOfflineCommand.ExecuteNonQueryAsync();
                                Log.Info($"'users' table update: {updateUsersRowsAffected} row(s) affected.");
                            }

                            // Commit the transaction if all updates succeeded.
                            await transaction.CommitAsync();
                            Log.Info("Transaction committed. Update logic completed.");

                            bool isSuccess = updateUsersRowsAffected > 0 && updateUsersOfflineRowsAffected > 0;
                            Log.Info("Update result: " + (isSuccess ? "Success" : "No rows affected"));

                            return isSuccess;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Info($"Attempt {retryCount + 1}/3 failed: {ex.Message}");
                    if (retryCount + 1 >= 3)
                    {
                        Log.Info("Max retry attempts reached. Returning false.");
                        return false;
                    }
                    await Task.Delay(3000); // Wait before retrying
                }
            }
            return false; // If all retries fail
        }

        private async Task<bool> UpdateSaveTokensIfNeededAsync()
        {
            Log.Info("UpdateSaveTokensIfNeededAsync() triggered.");

            int retryCount = 0;
            while (retryCount < 3)
            {
                try
                {
                    string email = pseudo.Text.Trim();

                    if (string.IsNullOrWhiteSpace(email))
                    {
                        Log.Info("No email provided. No update performed.");
                        return false;
                    }

                    var connectionBuilder = new MySqlConnectionStringBuilder(_connectionString)
                    {
                        ConnectionTimeout = 7
                    };

                    await using (var connection = new MySqlConnection(connectionBuilder.ConnectionString))

                    {
                        await connection.OpenAsync();
                        await using (var transaction = await connection.BeginTransactionAsync())
                        {
                            Log.Info($"Email provided: {email}. Updating 'users'.");
                            await using (var updateCommand = new MySqlCommand("UPDATE users SET save_tokens = save_tokens + 1 WHERE email = @Email", connection, transaction))
                            {
                                updateCommand.Parameters.AddWithValue("@Email", email);
                                int usersTableRowsAffected = await updateCommand.ExecuteNonQueryAsync();
                                Log.Info($"'users' table update: {usersTableRowsAffected} row(s) affected.");

                                // Commit the transaction if all updates succeeded.
                                await transaction.CommitAsync();
                                Log.Info("Transaction committed. Update logic completed.");

                                bool rowsAffected = usersTableRowsAffected > 0;
                                Log.Info("Update result: " + (rowsAffected ? "Success" : "No rows affected"));
                                return rowsAffected;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    retryCount++;
                    Log.Info($"Attempt {retryCount} failed: {ex.Message}");
                    if (retryCount >= 3)
                    {
                        Log.Info("Max retry attempts reached. Operation failed.");
                        return false;
                    }
                    await Task.Delay(3000);
                }
            }
            return false;
        }
    }
}
