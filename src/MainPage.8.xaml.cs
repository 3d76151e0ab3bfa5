using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using MySql.Data.MySqlClient;
namespace QrXpress
{
    public partial class MainPage : ContentPage
    {
        private async Task<bool> UpdatePendingEmailAsync(string pendingEmail)
        {
            Log.Info("UpdatePendingEmailAsync() triggered.");

            if (string.IsNullOrWhiteSpace(pendingEmail))
            {
                Log.Info("No pending email provided.");
                return false;
            }

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    Log.Info($"Attempt {attempt} of 3");
                    var builder = new MySqlConnectionStringBuilder(_connectionString)
                    {
                        DefaultCommandTimeout = 10,
                        ConnectionTimeout = 5
                    };


                    await using MySqlConnection connection = new(builder.ConnectionString);
                    await connection.OpenAsync();

                    await using MySqlTransaction transaction = await connection.BeginTransactionAsync();

                    await using var command = new MySqlCommand(
                        "UPDATE users_offline SET linked_email = @pendingEmail WHERE id = @Id",
                        connection,
                        transaction
                    );

                    command.Parameters.AddWithValue("@pendingEmail", pendingEmail);
                    command.Parameters.AddWithValue("@Id", id);

                    int rowsAffected = await command.ExecuteNonQueryAsync();
                    Log.Info($"'linked_email' updated: {rowsAffected} row(s) affected.");

                    await transaction.CommitAsync();
                    Log.Info("Transaction committed. Update logic completed.");

                    bool updateResult = rowsAffected > 0;
                    Log.Info($"Update result: {(updateResult ? "Success" : "No rows affected")}");
                    return updateResult;
                }
                catch (Exception ex)
                {
                    Log.Info($"Attempt {attempt} failed: {ex.Message}");
                    if (attempt >= 3)
                    {
                        Log.Info("Max retry attempts reached. Returning false.");
                        return false;
                    }
                    await Task.Delay(2000);
                }
            }

            return false;
        }


        private async Task<bool> UpdatePendingSaveTokensAsync(int pendingSaveTokens)
        {
            Log.Info("UpdatePendingSaveTokensAsync() triggered.");

            if (string.IsNullOrWhiteSpace(email))
            {
                Log.Info("No email provided. No update performed.");
                return false;
            }

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    var connectionString = _connectionString + ";Connection Timeout=7";
                    await using MySqlConnection connection = new(connectionString);
                    await connection.OpenAsync();
                    await using MySqlTransaction transaction = await connection.BeginTransactionAsync();

                    Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                    int userRowsAffected = 0, offlineRowsAffected = 0;

                    await using (var command = new MySqlCommand(
                        "UPDATE users SET save_tokens = @pendingSaveTokens WHERE email = @Email",
                        connection, transaction))
                    {
                        command.Parameters.AddWithValue("@pendingSaveTokens", pendingSaveTokens);
                        command.Parameters.AddWithValue("@Email", email);
                        userRowsAffected = await command.ExecuteNonQueryAsync();
                        Log.Info($"'users' table update: {userRowsAffected} row(s) affected.");
                    }

                    await using (var command = new MySqlCommand(
                        "UPDATE users_offline SET save_tokens = @pendingSaveTokens WHERE id = @Id",
                        connection, transaction))
                    {
                        command.Parameters.AddWithValue("@pendingSaveTokens", pendingSaveTokens);
                        command.Parameters.AddWithValue("@Id", id);
                        offlineRowsAffected = await command.ExecuteNonQueryAsync();
                        Log.Info($"'users_offline' table update (by email method): {offlineRowsAffected} row(s) affected.");
                    }

                    await transaction.CommitAsync();
                    Log.Info("Transaction committed. Update logic completed.");

                    bool updateResult = userRowsAffected > 0 && offlineRowsAffected > 0;
                    Log.Info($"Update result: {(updateResult ? "Success" : "No rows affected")}");
                    return updateResult;
                }
                catch (Exception ex)
                {
                    Log.Info($"Attempt {attempt}/3 failed: {ex.Message}");
                    if (attempt >= 3)
                    {
                        Log.Info("Max retry attempts reached. Returning false.");
                        return false;
                    }
                    await Task.Delay(3000);
                }
            }

            return false;
        }

        private async Task<bool> UpdatePendingTransactionDateAsync(DateTime pendingTransactionDate)
        {
            Log.Info("UpdatePendingTransactionDateAsync() triggered.");

            if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(linkedEmail))
            {
                Log.Info("No email or linked email provided.");
                return false;
            }

            for (int attempt = 1; attempt <= 15; attempt++)
            {
                try
                {
                    Log.Info($"Attempt {attempt} of 15");
                    var builder = new MySqlConnectionStringBuilder(_connectionString)
                    {
                        DefaultCommandTimeout = 10,
                        ConnectionTimeout = 5
                    };


                    await using MySqlConnection connection = new(builder.ConnectionString);
                    await connection.OpenAsync();

                    await using MySqlTransaction transaction = await connection.BeginTransactionAsync();

                    // STEP 1: Try updating users by email
                    int userRowsAffected = 0;
                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        Log.Info($"STEP 1: Updating users.pending_transaction_date where email = {email}");

                        await using var userCommand = new MySqlCommand(
                            "UPDATE users SET pending_transaction_date = @pendingDate WHERE email = @Email",
                            connection, transaction);

                        userCommand
                            .Parameters.AddWithValue("@pendingDate", DateTime.Now);
                        userCommand
                            .Parameters.AddWithValue("@Email", email);

                        userRowsAffected = await userCommand.ExecuteNonQueryAsync();
                        Log.Info($"users table by email result: {userRowsAffected} row(s) affected");
                    }

                    // STEP 2: Try updating users by linked_email if no match by email
                    int offlineRowsAffected = 0;
                    if (userRowsAffected == 0 && !string.IsNullOrWhiteSpace(linkedEmail))
                    {
                        Log.Info($"STEP 1.5: Updating users_offline.pending_transaction_date where linked_email = {linkedEmail}");

                        await using var linkedEmailCommand = new MySqlCommand(
                            "UPDATE users_offline SET pending_transaction_date = @pendingDate WHERE linked_email = @LinkedEmail",
                            connection, transaction);

                        linkedEmailCommand
                            .Parameters.AddWithValue("@pendingDate", DateTime.Now);
                        linkedEmailCommand
                            .Parameters.AddWithValue("@LinkedEmail", linkedEmail);

                        offlineRowsAffected = await linkedEmailCommand.ExecuteNonQueryAsync();
                        Log.Info($"users_offline table by linked email result: {offlineRowsAffected} row(s) affected");
                    }

                    // STEP 2.5: Final fallback using stored ID
                    if (userRowsAffected == 0 && offlineRowsAffected == 0)
                    {
                        Log.Info($"STEP 2: Fallback update using users_offline.pending_transaction_date where id = {id}");

                        await using var ultimateCommand = new MySqlCommand(
                            "UPDATE users_offline SET pending_transaction_date = @pendingDate WHERE id = @UltimateId",
                            connection, transaction);

                        ultimateCommand
                            .Parameters.AddWithValue("@pendingDate", DateTime.Now);
                        ultimateCommand
                            .Parameters.AddWithValue("@UltimateId", this.id); // stored ID at login

                        offlineRowsAffected = await ultimateCommand.ExecuteNonQueryAsync();
                        Log.Info($"users_offline table by ultimate ID result: {offlineRowsAffected} row(s) affected");
                    }

                    // COMMIT
                    await transaction.CommitAsync();
                    Log.Info("Transaction committed. Update logic completed.");

                    return userRowsAffected > 0 || offlineRowsAffected > 0;
                }
                catch (Exception ex)
                {
                    Log.Info($"Attempt {attempt} failed: {ex.Message}");
                    if (attempt >= 3)
                    {
                        Log.Info("Max retry attempts reached. Returning false.");
                        return false;
                    }
                    await Task.Delay(16000); // wait to prevent lock overlaps, reconnect delay between full retries
                }
            }

            return false; // All retries failed
        }
    }

}
