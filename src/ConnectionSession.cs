/*
 * Stores a connectivity status in Preferences under its enum name and reads it back, falling back
 * to WaitingForNetwork when the key is missing or does not parse.
 */
namespace QrXpress;

public static class ConnectionSession
{
    private const string ConnectionKey = "ConnectionStatus";
    /// <summary>
    /// Filled only by LoadStatus; SaveStatus writes to Preferences without refreshing it.
    /// </summary>
    private static ConnectivityStatus _status;

    public static void LoadStatus()
    {
        _status = GetStatus();
    }

    public static void SaveStatus(ConnectivityStatus status)
    {
        Preferences.Set(ConnectionKey, status.ToString());
    }

    public static ConnectivityStatus GetStatus()
    {
        return Enum.TryParse(
            Preferences.Get(ConnectionKey, ConnectivityStatus.WaitingForNetwork.ToString()),
            out ConnectivityStatus status)
            ? status
            : ConnectivityStatus.WaitingForNetwork;
    }
}
