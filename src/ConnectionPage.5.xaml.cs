using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using MySql.Data.MySqlClient;

namespace QrXpress
{
    public partial class ConnectionPage : ContentPage
    {
        private async Task<bool> UpdateSubscriptionStatusAsync(DateTime transactionDate)
        {
            Log.Info("UpdateSubscriptionStatusAsync() triggered.");
            const int maxAttempts = 3;
            int attempt = 0;

            while (attempt < maxAttempts)
            {
                try
                {
                    var builder = new MySqlConnectionStringBuilder(_connectionString) { ConnectionTimeout = 7 };
                    await using var connection = new MySqlConnection(builder.ConnectionString);
                    await connection.OpenAsync();
                    await using var transaction = await connection.BeginTransactionAsync();
                    await using var command = new MySqlCommand(@"
            UPDATE users 
            SET paid = 1, 
                sub_date = @transactionDate, 
                sub_end = DATE_ADD(@transactionDate, INTERVAL 1 MONTH) 
            WHERE email = @email", connection, transaction);

                    command.Parameters.AddWithValue("@transactionDate", transactionDate);
                    command.Parameters.AddWithValue("@email", pseudo.Text.Trim());

                    int rowsAffected = await command.ExecuteNonQueryAsync();
                    Log.Info($"'users' table updated: {rowsAffected} row(s) affected.");

                    await transaction.CommitAsync();
                    Log.Info("Transaction committed. Updating local user object.");

                    bool success = rowsAffected > 0;
                    Log.Info("Final update result: " + (success ? "Success" : "Partial/failed"));
                    return success;
                }
                catch (Exception ex)
                {
                    attempt++;
                    Log.Info($"Attempt {attempt} failed: {ex.Message}");

                    if (attempt >= maxAttempts)
                    {
                        Log.Info("Max retry attempts reached. Operation failed.");
                        return false;
                    }

                    await Task.Delay(3000);
                }
            }

            return false;
        }

        private async Task<bool> UpdateTokensAsync()
        {
            Log.Info("UpdateTokensAsync() triggered.");
            const int maxAttempts = 3;
            const int connectionTimeoutSeconds = 7;
            int rowsAffected = -1;
            int tokensRead = -1;
            int attempt = 0;
            int usedGenTokens = user.used_gen_tokens;

            while (attempt < maxAttempts)
            {
                attempt++;
                try
                {
                    string connectionString = $"{_connectionString};Connection Timeout={connectionTimeoutSeconds}";
                    await using var connection = new MySqlConnection(connectionString);
                    await connection.OpenAsync();
                    await using var transaction = await connection.BeginTransactionAsync();

                    await using (var updateCommand = new MySqlCommand("UPDATE users SET used_gen_tokens = @usedGenTokens WHERE email = @Email", connection, transaction))
                    {
                        updateCommand.Parameters.AddWithValue("@usedGenTokens", usedGenTokens);
                        updateCommand.Parameters.AddWithValue("@Email", email);
                        rowsAffected = await updateCommand.ExecuteNonQueryAsync();
                        Log.Info($"'users' table update: {rowsAffected} row(s) affected.");
                    }

                    await using (var selectCommand = new MySqlCommand("SELECT save_tokens FROM users WHERE email = @Email", connection, transaction))
                    {
                        selectCommand.Parameters.AddWithValue("@Email", email);
                        using (var reader = await selectCommand.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                user.save_tokens = reader.GetInt32(0);
                                await _dbService.Update(user);
                                tokensRead = 1;
                            }
                        }
                    }

                    await transaction.CommitAsync();
                    Log.Info("Transaction committed. Update logic completed.");

                    bool success = rowsAffected > 0 && tokensRead > 0;
                    Log.Info("Update result: " + (success ? "Success" : "No rows affected"));
                    return success;
                }
                catch (Exception ex)
                {
                    Log.Info($"Attempt {attempt}/{maxAttempts} failed: {ex.Message}");

                    if (attempt >= maxAttempts)
                    {
                        Log.Info("Max retry attempts reached. Returning false.");
                        return false;
                    }

                    await Task.Delay(3000);
                }
            }

            return false;
        }
    }
}
