using MySql.Data.MySqlClient;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace QrXpress
{
    public partial class MainPage : ContentPage
    {
        private async Task<bool> UpdatePendingSubscriptionAsync(DateTime pendingTransactionDate)
        {
            Log.Info("UpdatePendingSubscriptionAsync() triggered.");
            if (string.IsNullOrWhiteSpace(email))
            {
                Log.Info("No email provided. No update performed.");
                return false;
            }

            int maxAttempts = 3;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                Log.Info($"Attempt {attempt} of {maxAttempts}");
                try
                {
                    var connStrBuilder = new MySqlConnectionStringBuilder(_connectionString)
                    {
                        DefaultCommandTimeout = 10,
                        ConnectionTimeout = 5
                    };

                    await using var conn = new MySqlConnection(connStrBuilder.ConnectionString);
                    await conn.OpenAsync();

                    await using var tx = await conn.BeginTransactionAsync();

                    Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                    await using var pendingCmd = new MySqlCommand(@"
                UPDATE users 
                SET paid = 1, 
                    sub_date = @pendingTransactionDate, 
                    sub_end = DATE_ADD(@pendingTransactionDate, INTERVAL 1 MONTH) 
                WHERE email = @Email", conn, tx);
                    pendingCmd.Parameters.AddWithValue("@pendingTransactionDate", pendingTransactionDate);
                    pendingCmd.Parameters.AddWithValue("@Email", email);
                    int pendingRows = await pendingCmd.ExecuteNonQueryAsync();
                    Log.Info($"'users' table update: {pendingRows} row(s) affected.");

                    await using var offlineCmd = new MySqlCommand(@"
                UPDATE users_offline 
                SET paid = 1, 
                    sub_date = @pendingTransactionDate, 
                    sub_end = DATE_ADD(@pendingTransactionDate, INTERVAL 1 MONTH) 
                WHERE id = @Id", conn, tx);
                    offlineCmd.Parameters.AddWithValue("@pendingTransactionDate", pendingTransactionDate);
                    offlineCmd.Parameters.AddWithValue("@Id", id);
                    int offlineRows = await offlineCmd.ExecuteNonQueryAsync();
                    Log.Info($"'users_offline' table update: {offlineRows} row(s) affected.");

                    await tx.CommitAsync();
                    Log.Info("Transaction committed. Update logic completed.");

                    bool updateSuccessful = (pendingRows > 0 && offlineRows > 0);
                    Log.Info($"Update result: {(updateSuccessful ? "Success" : "Partial/No rows affected")}");

                    return updateSuccessful;
                }
                catch (Exception ex)
                {
                    Log.Info($"Attempt {attempt} failed: {ex.Message}");
                    if (attempt >= maxAttempts)
                    {
                        Log.Info("Max retry attempts reached. Returning false.");
                        return false;
                    }
                    await Task.Delay(2000);
                }
            }
            return false;
        }
    }
}
