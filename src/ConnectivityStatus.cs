/*
 * Names the states a connection moves through, from waiting to disconnected.
 */
namespace QrXpress
{
    public enum ConnectivityStatus
    {
        WaitingForNetwork,
        Connecting,
        Connected,
        Disconnected
    }
}
