/*
 * Shows a short or long toast with the given message and font size through the toolkit's toast
 * API.
 */
using CommunityToolkit.Maui.Alerts;

namespace QrXpress;

public static class ToastHelper
{
    public static async Task ShowToastAsync(string message, int fontSize = 14, bool isLong = false,
        CancellationToken? cancellationToken = null)
    {
        var duration = isLong ? CommunityToolkit.Maui.Core.ToastDuration.Long : CommunityToolkit.Maui.Core.ToastDuration.Short;
        var toast = CommunityToolkit.Maui.Alerts.Toast.Make(message, duration, fontSize);

        // A missing token becomes CancellationToken.None, so the toast cannot then be cancelled.
        await toast.Show(cancellationToken ?? CancellationToken.None);
    }
}
