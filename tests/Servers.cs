/*
 * Gives the tests control over the local servers: the version file under www, stopping and
 * restarting them through shell commands, and SQL against the server whose connection string is in
 * QRXPRESS_DB. Each SQL call opens and disposes its own connection, so no connection is kept
 * between calls.
 */
using System.Diagnostics;
using MySql.Data.MySqlClient;

namespace QrXpress.Tests;

/// <summary>The servers that stubs/servers.sh started, as the tests reach them.</summary>
public static class Servers
{
    /// <summary>
    /// If QRXPRESS_SERVERS is unset this is null, and the Path.Combine calls that use it throw.
    /// </summary>
    public static string Folder => Environment.GetEnvironmentVariable("QRXPRESS_SERVERS");

    public static void ServeVersion(string version) => File.WriteAllText(Path.Combine(Folder, "www", "version.txt"), version);

    /// <summary>Stops the database server, so that the app cannot reach it.</summary>
    public static void StopDatabase() => Run("mariadb-admin", $"--socket={Path.Combine(Folder, "mysql.sock")} shutdown");

    /// <summary>Starts again what stubs/servers.sh starts and is not running.</summary>
    public static void Start() => Run("bash", "-c \". ../../../../stubs/servers.sh\"");

    static void Run(string file, string arguments)
    {
        // The working directory is the test output folder, which the relative path to servers.sh
        // in Start depends on; WaitForExit blocks until the command ends, and its exit code is not
        // read.
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = AppContext.BaseDirectory });
        process.WaitForExit();
    }

    public static void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new MySqlConnection(Environment.GetEnvironmentVariable("QRXPRESS_DB"));
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        // Parameters are bound by name, so each name must match an @ placeholder in sql.
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>A new, empty server database with the app's tables; returns its connection string.</summary>
    public static string NewDatabase(string name)
    {
        // The name goes into the SQL text itself; dropping first means each call starts from an
        // empty database even if an earlier run left one behind.
        Execute($"DROP DATABASE IF EXISTS {name}; CREATE DATABASE {name}");
        // Keeps every QRXPRESS_DB setting and changes only the database name.
        var database = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("QRXPRESS_DB")) { Database = name }.ConnectionString;
        using var connection = new MySqlConnection(database);
        connection.Open();
        // schema.sql is sent as one command, so it may hold several statements.
        new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), connection).ExecuteNonQuery();
        return database;
    }

    /// <summary>
    /// Queries the database named by QRXPRESS_DB.
    /// </summary>
    public static List<object[]> Query(string sql, params (string Name, object Value)[] parameters) => Query(sql, Environment.GetEnvironmentVariable("QRXPRESS_DB"), parameters);

    public static List<object[]> Query(string sql, string database, params (string Name, object Value)[] parameters)
    {
        using var connection = new MySqlConnection(database);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            // Each row becomes an object array with one entry per column in select order; no match
            // gives an empty list.
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }
}
