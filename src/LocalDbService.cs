using SQLite;
using System.Threading.Tasks;

namespace QrXpress;

// Stores the offline user, last reset date and pending transactions in the local database
// and provides methods to interact with them.
public class LocalDbService
{
    /// <summary>
    /// The file sits in the app data directory, which is private to the app and kept across
    /// updates.
    /// </summary>
    private const string DB_NAME = "qrxpress_local.db3";
    private readonly SQLiteAsyncConnection _connection;
    public LocalDbService()
    {
        // Initialize the SQLite database connection and create the tables if they don't exist.
        _connection = new SQLiteAsyncConnection(Path.Combine(FileSystem.AppDataDirectory, DB_NAME), true);
        // CreateTableAsync adds missing tables and columns and leaves existing rows in place, so
        // it can run on every start. Each is waited for, so no query runs before its table exists.
        _connection.CreateTableAsync<OfflineUser>().Wait();
        _connection.CreateTableAsync<LastResetDate>().Wait();
        _connection.CreateTableAsync<PendingTransactions>().Wait();
    }

    // Get the current user's offlineuser table.
    public Task<OfflineUser> GetInfoAsync(string id)
    {
        // Gives null when no row has this id.
        return _connection.Table<OfflineUser>().Where(u => u.id == id).FirstOrDefaultAsync();
    }

    // Get the offline user's id.
    public async Task<string> GetOfflineUserIdAsync()
    {
        // Reads the first row with no filter or order, so these getters assume the table holds one
        // offline user; with an empty table each returns null.
        var user = await _connection.Table<OfflineUser>().FirstOrDefaultAsync();
        return user?.id;
    }

    // Get the offline user's paid status.
    public async Task<int?> GetPaidAsync()
    {
        var user = await _connection.Table<OfflineUser>().FirstOrDefaultAsync();
        return user?.paid;
    }

    // Get the offline user's subscription date.
    public async Task<DateTime?> GetSubDateAsync()
    {
        var user = await _connection.Table<OfflineUser>().FirstOrDefaultAsync();
        return user?.sub_date;
    }

    // Get the offline user's subscription end date.
    public async Task<DateTime?> GetSubEndAsync()
    {
        var user = await _connection.Table<OfflineUser>().FirstOrDefaultAsync();
        return user?.sub_end;
    }

    // Get the offline user's used tokens.
    public async Task<int?> GetUsedTokensAsync()
    {
        var user = await _connection.Table<OfflineUser>().FirstOrDefaultAsync();
        return user?.used_gen_tokens;
    }

    // Get the offline user's save tokens.
    public async Task<int?> GetSaveTokensAsync()
    {
        var user = await _connection.Table<OfflineUser>().FirstOrDefaultAsync();
        return user?.save_tokens;
    }

    // Get the offline user's linked email.
    public async Task<string> GetLinkedEmailAsync()
    {
        var user = await _connection.Table<OfflineUser>().FirstOrDefaultAsync();
        return user?.linked_email;
    }

    // Insert a new user information table into the database.
    public async Task Create(OfflineUser offline_user)
    {
        await _connection.InsertAsync(offline_user);
    }

    // Update an existing user information table in the database.
    public async Task Update(OfflineUser offline_user)
    {
        // SQLite-net finds the row to change by the object's primary key, so the key must match a
        // stored row.
        await _connection.UpdateAsync(offline_user);
    }

    // Delete a user information table from the database.
    public async Task Delete(OfflineUser offline_user)
    {
        // The row is found by primary key, so only the key of the passed object matters.
        await _connection.DeleteAsync(offline_user);
    }

    // Get the last reset date's table.
    public Task<LastResetDate> GetDateAsync(string date)
    {
        // Finds the row by its stored date string, so the text must match exactly.
        return _connection.Table<LastResetDate>().Where(u => u.date == date).FirstOrDefaultAsync();
    }

    // Get the last reset date.
    public async Task<string> GetLastResetDateAsync()
    {
        // Assumes a single reset row; returns null when none has been saved yet.
        var lastResetDate = await _connection.Table<LastResetDate>().FirstOrDefaultAsync();
        return lastResetDate?.date;
    }

    // Insert a new last reset information table into the database.
    public async Task Create(LastResetDate lastResetDate)
    {
        await _connection.InsertAsync(lastResetDate);
    }

    // Update an existing last reset information table in the database.
    public async Task Update(LastResetDate lastResetDate)
    {
        await _connection.UpdateAsync(lastResetDate);
    }

    // Delete a last reset information table from the database.
    public async Task Delete(LastResetDate lastResetDate)
    {
        await _connection.DeleteAsync(lastResetDate);
    }

    // Get the pending transaction's table.
    public Task<PendingTransactions> GetPendingTransactionsAsync(string id)
    {
        return _connection.Table<PendingTransactions>().Where(u => u.id == id).FirstOrDefaultAsync();
    }

    // Get the pending transaction's used gen tokens.
    public async Task<int> GetPendingUsedGenTokensAsync()
    {
        var pending = await _connection.Table<PendingTransactions>().FirstOrDefaultAsync();
        // These pending getters read the first row without a null check, so they expect a pending
        // transaction to exist; on an empty table the member access throws.
        return pending.used_gen_tokens;
    }

    // Get the pending transaction's save tokens.
    public async Task<int> GetPendingSaveTokensAsync()
    {
        var pending = await _connection.Table<PendingTransactions>().FirstOrDefaultAsync();
        return pending.save_tokens;
    }

    // Get the pending transaction's subscription date.
    public async Task<DateTime> GetPendingSubscriptionAsync()
    {
        var pending = await _connection.Table<PendingTransactions>().FirstOrDefaultAsync();
        return pending.transaction_date;
    }

    // Get the pending transaction's email.
    public async Task<string> GetPendingEmailAsync()
    {
        var pending = await _connection.Table<PendingTransactions>().FirstOrDefaultAsync();
        return pending.linked_email;
    }

    // Insert a new information table into the database.
    public async Task Create(PendingTransactions pendingTransactions)
    {
        await _connection.InsertAsync(pendingTransactions);
    }

    // Update an existing pending transaction information table in the database.
    public async Task Update(PendingTransactions pendingTransactions)
    {
        await _connection.UpdateAsync(pendingTransactions);
    }

    // Delete a pending information table from the database.
    public async Task Delete(PendingTransactions pendingTransactions)
    {
        await _connection.DeleteAsync(pendingTransactions);
    }

}
