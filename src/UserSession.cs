/*
 * Keeps one shared login and offline-user state for the app. Login fields are written to
 * Preferences and read back from them. InitializeOfflineUserAsync settles which offline user id
 * this device uses. It first asks the local database service for a stored id and, if one exists,
 * sends it to the MySQL users_offline table again. Otherwise it works out the next "#QR{n}" id
 * from the server, stores local user and pending-transaction records, and then inserts the id on
 * the server. Both server methods retry a few times before giving up, and neither one throws for a
 * failed database call.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;

using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;


namespace QrXpress
{
    public sealed class UserSession
    {
        private bool isRegistered;
        private string userId;

        private string _connectionString;
        private readonly LocalDbService _dbService;

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance only once, even when threads race
        /// for it on first access.
        /// </summary>
        private static readonly Lazy<UserSession> _instance = new(
            () => new UserSession()
        );

        public static UserSession Instance => _instance.Value;

        private UserSession()
        {
            // GetService returns null when LocalDbService is not registered, and the
            // null-conditional gives null when no application is current. The constructor accepts
            // either case; InitializeOfflineUserAsync checks for it.
            _dbService = IPlatformApplication.Current?.Services.GetService<LocalDbService>();
            _connectionString = Internal.Assets.Loader.Git.GetCoString();
        }


        public bool IsLoggedIn { get; private set; }
        public string? Username { get; private set; }
        public string? Email { get; private set; }
        public bool RememberMe { get; private set; }

        /// <summary>
        /// Missing keys fall back to false or an empty string, so a fresh install loads as logged
        /// out.
        /// </summary>
        public void LoadSession()
        {
            IsLoggedIn = Preferences.Get("IsLoggedIn", false);
            Username = Preferences.Get("Username", string.Empty);
            Email = Preferences.Get("Email", string.Empty);
            RememberMe = Preferences.Get("RememberMe", false);
        }

        public void LogIn(string username, string email, bool rememberMe)
        {
            IsLoggedIn = true;
            Username = username;
            Email = email;
            RememberMe = rememberMe;

            //Store user details in Preferences
            Preferences.Set("IsLoggedIn", true);
            Preferences.Set("Username", username);
            Preferences.Set("Email", email);
            Preferences.Set("RememberMe", rememberMe);
        }

        public void LogOut()
        {
            // RememberMe is not reset here, so its in-memory value stays until the next
            // LoadSession or LogIn.
            IsLoggedIn = false;
            Username = string.Empty;
            Email = string.Empty;

            //Remove all stored preferences
            Preferences.Clear();
        }

        public async Task InitializeOfflineUserAsync()
{
    if (_dbService == null)
    {
        throw new InvalidOperationException("Database service is not initialized.");
    }

    Log.Info("Database service is successfully initialized.");


    // A null result means this device has no offline user stored locally yet.
    userId = await _dbService.GetOfflineUserIdAsync();
     isRegistered = userId != null;

    if (isRegistered)
    {
        // An id that already exists is sent again because INSERT IGNORE skips a row that is
        // already on the server instead of failing.
        await SaveOfflineUserToDatabase(userId);
        return;
    }

    userId = await GenerateNextOfflineUserIdAsync();

    if (userId == null)
    {
        await MainPage.Instance.NextOfflineUserIdGenerationFailedAsync();
        return;
    }


    // Both local records are written before the server insert, so the id stays on the device even
    // if the upload fails.
    await _dbService.Create(new OfflineUser { id = userId });
    await _dbService.Create(new PendingTransactions { id = userId });



    await SaveOfflineUserToDatabase(userId); // Await so that there's no concurrency issues

}

        private async Task<string?> GenerateNextOfflineUserIdAsync()
        {
            int maxAttempts = 3;
            int delayBetweenAttemptsMs = 1000;
            int connectionTimeoutMs = 5000;

            // Up to three attempts are made, one second apart. Each attempt gets a five-second
            // token that covers both opening the connection and running the query.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    using var cts = new CancellationTokenSource(connectionTimeoutMs);
                    using var connection = new MySqlConnection(_connectionString);
                    await connection.OpenAsync(cts.Token);

                    // Sorting by length first gives numeric order: "#QR10" ranks above "#QR9",
                    // which a plain string sort would put first.
                    string query = @"
                    SELECT id FROM users_offline 
                    WHERE id LIKE '#QR%' 
                    ORDER BY LENGTH(id) DESC, id DESC 
                    LIMIT 1";

                    using var command = new MySqlCommand(query, connection);
                    var result = await command.ExecuteScalarAsync(cts.Token);

                    int nextIndex = 1; // Default to #QR1 if no entries exist

                    if (result != null)
                    {
                        // Extract numeric part from ID (#QR{number})
                        if (int.TryParse(result.ToString()?.Replace("#QR", ""), out int lastIndex))
                        {
                            // For example, "#QR41" parses to 41 and gives "#QR42". A suffix that
                            // isn't numeric leaves nextIndex at 1.
                            nextIndex = lastIndex + 1;
                        }
                    }

                    return $"#QR{nextIndex}";
                }
                catch
                {
                    // Any exception counts as a failed attempt. On the third failure, null is
                    // returned to the caller, which then notifies MainPage.
                    if (attempt == maxAttempts)
                    {
                        return null;
                    }
                    await Task.Delay(delayBetweenAttemptsMs);
                }
            }


        return null;
        }

        public async Task SaveOfflineUserToDatabase(
            string OfflineId
        )
        {
            int retryCount = 0;
            bool success = false;

            // Only a MySqlException is caught and retried, with three seconds between tries. After
            // the third failure the method returns without reporting it, and other exceptions
            // propagate.
            while (!success && retryCount < 3)
            {
                try
                {
                    // The builder replaces whatever timeout the stored connection string has with
                    // seven seconds.
                    var builder = new MySqlConnectionStringBuilder(_connectionString)
                    {
                        ConnectionTimeout = 7
                    };

                    using var connection = new MySqlConnection(builder.ConnectionString);
                    await connection.OpenAsync();

                    string insertQuery = "INSERT IGNORE users_offline (id, device_name) VALUES (@OfflineId, @device_name)";
                    using var insertCommand = new MySqlCommand(insertQuery, connection);
                    insertCommand.Parameters.AddWithValue("@OfflineId", OfflineId);
                    insertCommand.Parameters.AddWithValue("@device_name", DeviceInfo.Name);
                    await insertCommand.ExecuteNonQueryAsync();



                    success = true;
                }
                catch (MySqlException)
                {
                    retryCount++;
                    if (retryCount >= 3)
                    {
                        break;
                    }
                    await Task.Delay(3000); // Wait before retrying
                }
            }
        }


    }
}
