/*
 * Shows a popup whose web view renders the given tips text inside a small HTML page, then resizes
 * the web view to the page's content height once navigation finishes. The popup's container is
 * faded and scaled into view from the constructor, and the tips layout is revealed only after that
 * animation ends.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;

namespace QrXpress;

public partial class TipsPopup : Popup
{
    public TipsPopup(string tips)
    {
        InitializeComponent();

        // CSS braces are doubled because this is an interpolated string; the text color is black,
        // or white when the system prefers a dark color scheme.
        var htmlContent = $@"
            <html>
            <head>
                <meta name='viewport' content='width=device-width, initial-scale=1.0'>
                <style>
                    body {{
                        text-align: justify;
                        font-size: 14px;
                        line-height: 1.4;
                        color: var(--text-color);
                        margin: 0;
                        padding: 10px;
                        overflow-x: hidden;
                    }}

                    :root {{
                        --text-color: black;
                    }}

                    @media (prefers-color-scheme: dark) {{
                        :root {{
                            --text-color: white;
                        }}
                    }}
                </style>
            </head>
            <body>
                <p>{tips}</p>
                <script>
                    function sendHeightToApp() {{
                        try {{
                            let height = document.documentElement.scrollHeight;
                            window.setTimeout(() => window.flutter_inappwebview.callHandler('setHeight', height), 100);
                        }} catch (e) {{
                            console.error('Error sending height:', e);
                        }}
                    }}

                    window.onload = sendHeightToApp;
                    window.onresize = sendHeightToApp;
                </script>
            </body>
            </html>";

        tipsWebView.Source = new HtmlWebViewSource { Html = htmlContent };
        // Height is read after navigation completes; the script returns scrollHeight as a string,
        // so it must be parsed.
        tipsWebView.Navigated += async (sender, e) =>
        {
            try
            {
                // Fetch the new height from JavaScript
                var heightString = await tipsWebView.EvaluateJavaScriptAsync("document.documentElement.scrollHeight.toString()");
                // A null or non-numeric result leaves the current height unchanged.
                if (int.TryParse(heightString, out var newHeight))
                {
                    // The height is set through the main thread because it changes a UI element
                    // from an async continuation.
                    MainThread.BeginInvokeOnMainThread(() => tipsWebView.HeightRequest = newHeight);
                }
            }
            catch (Exception)
            {
            }
        };

        // Not awaited; the async void method runs on its own while construction returns.
        AnimateIn();
    }

    private async void AnimateIn()
    {
        // Waits 50 ms, fades to full opacity over 150 ms, then scales to full size over 150 ms,
        // one step after another.
        await Task.Delay(50);
        await AnimatedContainer.FadeTo(1, 150);
        await AnimatedContainer.ScaleTo(1, 150, Easing.CubicOut);
        // Shown only after both animations finish, roughly 350 ms after the call.
        tipsLayout.IsVisible = true;
    }
}
