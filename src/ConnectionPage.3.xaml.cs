using MySql.Data.MySqlClient;

namespace QrXpress;

public partial class ConnectionPage : ContentPage
{
    private async Task<bool> DeleteGeneratedId()
    {
        Log.Info("DeleteGeneratedId() triggered.");

        const int maxRetries = 3;
        const int commandTimeoutSeconds = 7;

        int rowsAffected = -1;

        var computedTimeoutString = $"{_connectionString};Connection Timeout={commandTimeoutSeconds}";

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                // A new connection is opened on each attempt so a failed one is not reused; the
                // appended timeout limits how long opening can take, about 7 seconds here.
                await using var connection = new MySqlConnection(computedTimeoutString);
                await connection.OpenAsync();

                await using var transaction = await connection.BeginTransactionAsync();

                Log.Info($"Id provided: {id}. Deleting 'users_offline'.");

                await using (var cmd = new MySqlCommand("DELETE FROM users_offline WHERE id = @Id", connection, transaction))
                {
                    cmd.Parameters.AddWithValue("@Id", id);

                    rowsAffected = await cmd.ExecuteNonQueryAsync();
                    Log.Info($"'users' table delete: {rowsAffected} row(s) affected.");
                }

                await transaction.CommitAsync();
                Log.Info("Transaction committed. Delete logic completed.");

                // Zero deleted rows counts as failure even though the commit succeeded, for
                // example when the id was already removed.
                bool success = rowsAffected > 0;
                Log.Info($"Update result: {(success ? "Success" : "No rows affected")}");

                return success;
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {attempt}/{maxRetries} failed: {ex.Message}");

                if (attempt >= maxRetries)
                {
                    Log.Info("Max retry attempts reached. Returning false.");
                    return false;
                }

                // The fixed 3-second wait plus up to 7 seconds per open means a fully failing call
                // can take roughly 3 × 7 + 2 × 3 = 27 seconds.
                await Task.Delay(3000);
            }
        }

        // Reached only if the loop ends without returning, which the returns inside it never
        // allow.
        return false;
    }
    
    private async Task<bool> IsEmailsTheSame(string email)
    {
        const int maxRetries = 3;
        const int commandTimeoutSeconds = 7;    

        var connectionBuilder = new MySqlConnectionStringBuilder(_connectionString)
            {
                ConnectionTimeout = (uint)commandTimeoutSeconds
            };

        // The counter advances only in the catch, so a successful open and query ends the loop by
        // returning; only thrown exceptions use up the three attempts.
        for (int attempt = 0; attempt < maxRetries;)
        {
            try
            {
                await using var connection = new MySqlConnection(connectionBuilder.ConnectionString);
                await connection.OpenAsync();

                const string query = "SELECT linked_email FROM users_offline WHERE id = @id";

                await using var command = new MySqlCommand(query, connection);
                command.Parameters.AddWithValue("@id", id);

                await using var reader = await command.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                {
                    string emailToCheck = reader.IsDBNull(0) ? null : reader.GetString(0);

                    // Compare against the original email being passed in.
                    if (emailToCheck == email)
                    {
                        // Emails match.
                        return true;
                    }
                    else
                    {
                        // A row whose linked email differs, including a null one, returns false
                        // without retrying, since only exceptions are retried.
                        await IsEmailsMatchedAsync();
                        return false;
                    }
                }
                else
                {
                    // No row for this id is treated as a failure at once and is not retried.
                    await ShowFailureMessageAsync();
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Attempt {++attempt} failed: {ex.Message}");

                if (attempt >= maxRetries)
                {
                    Log.Info("Max retry attempts reached. Comparison failed.");
                    await ShowFailureMessageAsync();
                    return false;
                }

                await Task.Delay(3000);
            }
        }

        await ShowFailureMessageAsync();
        return false;
    }
}
