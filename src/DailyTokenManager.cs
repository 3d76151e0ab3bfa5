/*
 * Tracks how many QR codes the user may generate per day and resets the used count when the day
 * changes. The constructor resolves the local database and the MySQL connection string, then posts
 * a main-thread load of the offline user's id and linked email. LoadSession takes the server's UTC
 * date as today, creates a last-reset record on first run, and loads the counters from
 * Preferences. CheckAndResetDailyTokens relies on LoadSession having set today. When the stored
 * reset date differs from today, it zeroes used_gen_tokens on the server and always locally, and
 * the local step records today as the new reset date.
 */
using System.Data;
using MySql.Data.MySqlClient;
using Internal.Assets.Loader;


namespace QrXpress;

public sealed class DailyTokenManager
{
    /// <summary>
    /// Lazy builds the single instance on the first Instance access, and only once, even if threads
    /// race.
    /// </summary>
    private static readonly Lazy<DailyTokenManager> _instance =
        new(() => new DailyTokenManager());

    public static DailyTokenManager Instance => _instance.Value;

    private readonly LocalDbService _dbService;
    private readonly string _connectionString;
    /// <summary>
    /// Set asynchronously after construction, so they can still be null when a reset runs; which of
    /// them is present decides the server reset path.
    /// </summary>
    private string? id, email;
    OfflineUser? user;
    /// <summary>
    /// The stored date text of the last reset; it is compared with today by plain string equality.
    /// </summary>
    public string? lastResetDate;

    private DailyTokenManager()
    {
        // Fetch the database service through dependency resolution
        _dbService = IPlatformApplication.Current.Services.GetService<LocalDbService>();
        _connectionString = Git.GetCoString();

        // Posted rather than awaited, so the constructor returns before id, user and email are
        // loaded.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await InitializeOfflineElementsAsync();
        });
    }

    #region Properties
    public bool IsSubscribed { get; private set; }
    public string? today { get; private set; }
    public string? Email { get; private set; }
    public int saveTokens { get; private set; }
    public int usedGenTokens { get; private set; }
    public int maxGenTokens { get; private set; }
    #endregion

    #region Initialization
    private async Task InitializeOfflineElementsAsync()
    {
        id = await _dbService.GetOfflineUserIdAsync();
        user = await _dbService.GetInfoAsync(id);
        email = user.linked_email; // it may be null or a value!
    }

    public async Task<bool> LoadSession()
    {
        lastResetDate = await _dbService.GetLastResetDateAsync();
        
        string serverDate = await GetServerDate();

        // On failure it returns before setting today or loading any counter, so those keep their
        // previous values.
        if (string.IsNullOrWhiteSpace(serverDate))
        {
            Log.Info("Failed to fetch server date. Critical error.");
            return false;
        }

        // On first run the server date is stored as the last reset, so lastResetDate equals today
        // and no reset happens until the server date changes.
        if (string.IsNullOrWhiteSpace(lastResetDate))
        {
            await _dbService.Create(new LastResetDate { date = serverDate });
            lastResetDate = await _dbService.GetLastResetDateAsync();
        }

        today = serverDate;

        Email = Preferences.Get("Email", string.Empty);
        usedGenTokens = Preferences.Get("used_gen_tokens", 0);
        // CalculateGenTokens itself re-reads save_tokens and is_subscribed, so the next two reads
        // repeat values it already set.
        maxGenTokens = CalculateGenTokens();
        saveTokens = Preferences.Get("save_tokens", 0);
        IsSubscribed = Preferences.Get("is_subscribed", false);
        return true;
    }

    /// <summary>
    /// Reloads the same Preferences-backed counters as LoadSession without contacting the server,
    /// leaving today and lastResetDate untouched.
    /// </summary>
    public void LoadSession_withoutDate()
    {
        Email = Preferences.Get("Email", string.Empty);
        usedGenTokens = Preferences.Get("used_gen_tokens", 0);
        maxGenTokens = CalculateGenTokens();
        saveTokens = Preferences.Get("save_tokens", 0);
        IsSubscribed = Preferences.Get("is_subscribed", false);
    }

    public async Task<string?> GetServerDate()
    {
        try
        {
            string query = "SELECT UTC_DATE()";
            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                using (var command = new MySqlCommand(query, connection))
                {
                    var result = await command.ExecuteScalarAsync();
                    await connection.CloseAsync();
                    return result?.ToString(); // Returns the server date (YYYY-MM-DD)
                }
            }
        }
        catch (Exception ex)
        {
            Log.Info("Failed to fetch server date: " + ex.Message);
            // A null result makes LoadSession report failure.
            return null;
        }
    }

    public async Task CheckAndResetDailyTokens()
    {
        Log.Info("CheckAndResetDailyTokens triggered");
        Log.Info("LastResetDate: " + lastResetDate);
        Log.Info("Today: " + today);
        // Both values null also counts as equal, so calling this before LoadSession does nothing.
        if (lastResetDate == today) return; // No reset needed

        bool resetSuccessful = false;
        try
        {
            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                // With an id and an email, both tables are reset by email. With only an id, just
                // users_offline is reset. With no id, there is no server update and
                // resetSuccessful stays false.
                if (!string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(id))
                {
                    resetSuccessful = await ResetTokensByEmail(connection);
                }
                else if (!string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(email))
                {
                    resetSuccessful = await ResetTokensById(connection);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Info("Used Gen tokens update failed: " + ex.Message);
        }
        finally
        {
            // The local reset also records today's date, so it runs whether or not the server's did.
            if (!resetSuccessful)
                Log.Info("Fallback to local database update.");
            // Runs in finally, so once the dates differ the local reset happens even after an
            // exception or a failed server update.
            await ResetTokensLocally();
        }
    }

    public async Task ResetTokensLocally()
    {
        Log.Info("Database update is triggered.");

        // Replaces the previous reset record with one for today, so the next check compares
        // against today.
        var oldDate = await _dbService.GetDateAsync(lastResetDate);
        if (oldDate != null) await _dbService.Delete(oldDate);

        await _dbService.Create(new LastResetDate { date = today });

        // Read again, so that what changed since the start is not written back over.
        user = await _dbService.GetInfoAsync(id);
        if (user != null)
        {
            user.used_gen_tokens = 0;
            await _dbService.Update(user);
        }

        // Zeroing the preference too keeps LoadSession_withoutDate from reloading the old count.
        Preferences.Set("used_gen_tokens", 0);

        lastResetDate = await _dbService.GetLastResetDateAsync();
        usedGenTokens = 0;
        Log.Info("LastResetDate: " + lastResetDate);
        Log.Info("Today: " + today);
        Log.Info($"usedGenTokens: {usedGenTokens}");
    }

    private async Task<bool> ResetTokensByEmail(MySqlConnection connection)
    {
        string updateUsersQuery = "UPDATE users SET used_gen_tokens = 0 WHERE email = @Email;";
        string updateOfflineQuery = "UPDATE users_offline SET used_gen_tokens = 0 WHERE id = @Id;";
        // today is needed below, where it is written to the last_reset_date preference after the
        // commit.
        if (String.IsNullOrWhiteSpace(today)) today = await GetServerDate();
        using (var transaction = await connection.BeginTransactionAsync())
        {
            try
            {
                // Both updates run as one command, and the reported count is summed across them,
                // so one matched row in each table gives 2.
                string combinedQuery = updateUsersQuery + " " + updateOfflineQuery;
                using (var cmd = new MySqlCommand(combinedQuery, connection, transaction))
                {
                    cmd.Parameters.AddWithValue("@Email", email);
                    cmd.Parameters.AddWithValue("@Id", id);

                    int rowsAffected = await cmd.ExecuteNonQueryAsync();
                    if (rowsAffected >= 2)
                    {
                        await transaction.CommitAsync();
                        Preferences.Set("last_reset_date", today);
                        Preferences.Set("used_gen_tokens", 0);
                        Log.Info("Used Gen tokens update succeeded (by email)");
                        return true;
                    }
                    else
                    {
                        // Rolling back leaves both tables unchanged; the false result only changes
                        // the log message, because the caller's local reset always runs.
                        await transaction.RollbackAsync();
                        Log.Info("Partial update detected. Transaction rolled back.");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                Log.Info("ResetTokensByEmail failed: " + ex.Message);
                return false;
            }
        }
    }

    private async Task<bool> ResetTokensById(MySqlConnection connection)
    {
        int rowsAffected = -1;
        try
        {
            // The caller normally passes an already opened connection; it is opened here only if
            // it is not.
            if (connection.State != System.Data.ConnectionState.Open)
                await connection.OpenAsync();
            await using (var transaction = await connection.BeginTransactionAsync())
            {
                // Update users_offline sets used_gen_tokens to 0 where id = @Id.
                Log.Info("Id provided: " + id + ". Updating 'users_offline'.");
                MySqlCommand cmdUpdateOffline = new MySqlCommand(
                    "UPDATE users_offline SET used_gen_tokens = 0 WHERE id = @Id",
                    connection, transaction);
                try
                {
                    cmdUpdateOffline.Parameters.AddWithValue("@Id", id);
                    rowsAffected = await cmdUpdateOffline.ExecuteNonQueryAsync();
                    Log.Info($"'users_offline' table update (no linked email): {rowsAffected} row(s) affected.");
                }
                finally
                {
                    if (cmdUpdateOffline != null)
                        await cmdUpdateOffline.DisposeAsync();
                }

                // Commits whatever the row count was; success is decided only afterwards, by
                // whether any row matched.
                await transaction.CommitAsync();
                Log.Info("Transaction committed. Update logic completed.");

                bool success = rowsAffected > 0;
                Log.Info("Update result: " + (success ? "Success" : "No rows affected"));
                return success;
            }
        }
        catch (Exception ex)
        {
            Log.Info("Error while updating tokens: " + ex.Message);
            return false;
        }
        finally
        {
            // Closes the caller's connection here, before the caller's using block disposes it.
            if (connection?.State == System.Data.ConnectionState.Open)
                await connection.CloseAsync();
        }
    }
#endregion

#region Utility Methods
    /// <summary>
    /// Subscribers get int.MaxValue, so for them the check is always true.
    /// </summary>
    public bool CanGenerateQRCode() => usedGenTokens < maxGenTokens;

    public int CalculateGenTokens()
    {
        saveTokens = Preferences.Get("save_tokens", 0);
        IsSubscribed = Preferences.Get("is_subscribed", false);

        if (IsSubscribed) return int.MaxValue;
        // 0 saves gives 3, 1 gives 5, and any other value, for example 2, gives 10.
        return saveTokens == 0 ? 3 : saveTokens == 1 ? 5 : 10;
    }

    /// <summary>
    /// Same tiers as CalculateGenTokens, but taken from the arguments, without reading Preferences
    /// or changing the properties; it contains no await, so it completes synchronously.
    /// </summary>
    public async Task<int> CalculateOfflineGenTokens(bool IsSubscribed_, int saveTokens_)
    {
        if (IsSubscribed_) return int.MaxValue;

        return saveTokens_ == 0 ? 3 : saveTokens_ == 1 ? 5 : 10;
    }
#endregion
}
