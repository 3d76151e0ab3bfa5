using CommunityToolkit.Mvvm.Messaging;
using Internal.Assets.Loader;
using System.Net.Sockets;

namespace QrXpress;

public class ConnectivityService
{
    private static ConnectivityService _instance;
    private readonly System.Threading.Timer _timer;
    private ConnectivityStatus _currentStatus;
    private bool _isMonitoring = false;
    private bool _isChecking = false; // Indicates if the backend check is active.

    // Method to get the current connectivity status
    public ConnectivityStatus GetCurrentStatus() => _currentStatus;

    // Singleton instance
    public static ConnectivityService Instance => _instance ??= new ConnectivityService();

    /// <summary>
    /// The timer starts disarmed. It only fires after UpdateNetworkState arms it on Internet
    /// access.
    /// </summary>
    private ConnectivityService()
    {
        // Initialize the timer with an initially infinite interval (-1)
        _timer = new System.Threading.Timer(CheckBackendStatus, null, Timeout.Infinite, Timeout.Infinite);
    }

    // Start monitoring the backend connection
    public void Start()
    {
        // Without this guard, a second Start would subscribe the handler twice.
        if (_isMonitoring)
            return; // Prevent multiple starts

        _isMonitoring = true;
        Log.Info("ConnectivityService started");

        // Subscribe to connectivity changes using MAUI's built-in event; Stop unsubscribes.
        Connectivity.ConnectivityChanged += OnConnectivityChanged;

        // Verify the initial network state
        UpdateNetworkState(Connectivity.NetworkAccess);
    }

    // Stop monitoring the backend connection
    public void Stop()
    {
        if (!_isMonitoring)
            return;

        _isMonitoring = false;

        // Stop the timer
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        // Cleared so that the next Start can arm the timer again.
        _isChecking = false;

        // Unsubscribe from connectivity change events
        Connectivity.ConnectivityChanged -= OnConnectivityChanged;

        Log.Info("ConnectivityService stopped");
    }

    // Handle changes in network connectivity
    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        // Update the network state when connectivity changes
        UpdateNetworkState(e.NetworkAccess);
    }

    private void UpdateNetworkState(NetworkAccess access)
    {
        // Ignores a connectivity event that arrives after Stop has run.
        if (!_isMonitoring) return;

        // If there is an active internet connection
        if (access == NetworkAccess.Internet)
        {
            // If the backend check is not already active, start it
            if (!_isChecking)
            {
                // This guard stops repeated Internet events from restarting the timer with a due
                // time of 0.
                _isChecking = true;
                // The first check fires at once (due time 0), then every 3000 ms until the timer
                // is disarmed.
                _timer.Change(0, 3000); // Check backend connection every 3 seconds
            }
            // If already checking, do nothing to avoid unnecessary requests
        }
        else
        {
            // If there is no internet, stop checking and set the status to WaitingForNetwork
            _isChecking = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            SetStatus(ConnectivityStatus.WaitingForNetwork);
        }
    }

    // Check the backend connection status
    private async void CheckBackendStatus(object state)
    {
        // Confirm there is an active internet connection before checking the backend
        if (Connectivity.NetworkAccess != NetworkAccess.Internet)
        {
            SetStatus(ConnectivityStatus.WaitingForNetwork);
            return;
        }

        // Skip checks if the current status is already Connected
        if (_currentStatus == ConnectivityStatus.Connected) return;

        // Set status to Connecting
        SetStatus(ConnectivityStatus.Connecting);

        // Perform the backend connection check
        bool isBackendReachable = await PingBackendAsync();

        // Update the status based on the check result
        SetStatus(isBackendReachable
            ? ConnectivityStatus.Connected
            : ConnectivityStatus.Disconnected);
    }

    // Set and broadcast the current status
    private void SetStatus(ConnectivityStatus newStatus)
    {
        // Only update status if it has changed
        if (_currentStatus != newStatus)
        {
            // The field is set before saving and broadcasting, so a recipient that calls
            // GetCurrentStatus sees the new value.
            _currentStatus = newStatus;
            // Persisted so that ConnectionSession.GetStatus returns the last broadcast state.
            ConnectionSession.SaveStatus(newStatus);
            Log.Info($"[Connectivity] Status changed: {newStatus}");

            // Broadcast the new status using WeakReferenceMessenger
            WeakReferenceMessenger.Default.Send(new ConnectivityMessage(newStatus));
        }
    }

    // Check backend connection using TcpClient
    private async Task<bool> PingBackendAsync()
    {
        // The host is read again on every ping.
        string server = Git.GetMString();
        try
        {
            using var client = new TcpClient();
            // A bare TCP connect to port 443 with no request sent; an accepted handshake counts as
            // reachable.
            var connectTask = client.ConnectAsync(server, 443);
            var timeoutTask = Task.Delay(3000);

            // WhenAny does not throw when the connect faults. A fault or a 3000 ms timeout both
            // give false here, and the using block then disposes the client.
            var completedTask = await Task.WhenAny(connectTask, timeoutTask);
            return completedTask == connectTask && client.Connected;
        }
        catch
        {
            // Any exception counts as unreachable.
            return false;
        }
    }
}
