// Stand-in for CommunityToolkit.Maui's Popup (not served here): a popup is shown headless by
// parenting it to the page that opens it; ShowPopupAsync completes with the result passed to
// Close/CloseAsync. What a screen would show is printed.
using CommunityToolkit.Maui.Core;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Core
{
    public class PopupOpenedEventArgs : EventArgs { }

    public class PopupClosedEventArgs(object result, bool wasDismissedByTappingOutsideOfPopup) : EventArgs
    {
        public object Result { get; } = result;
        public bool WasDismissedByTappingOutsideOfPopup { get; } = wasDismissedByTappingOutsideOfPopup;
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(Popup), Colors.White);

        /// <summary>The popups open now, oldest first (what a screen would show).</summary>
        public static readonly List<Popup> OpenPopups = new();

        TaskCompletionSource<object> result = new();

        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public View Anchor { get; set; }
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;
        public Task<object> Result => result.Task;

        public event EventHandler<PopupOpenedEventArgs> Opened;
        public event EventHandler<PopupClosedEventArgs> Closed;

        internal void Open(Page page)
        {
            result = new();
            Parent = page;
            OpenPopups.Add(this);
            Stubs.Phone.Show("popup", $"{GetType().Name} opened");
            Stubs.Phone.Appear(this);
            Opened?.Invoke(this, new PopupOpenedEventArgs());
        }

        public void Close(object result = null) => _ = CloseAsync(result);

        public Task CloseAsync(object result = null, CancellationToken token = default)
        {
            if (OpenPopups.Remove(this))
            {
                Stubs.Phone.Show("popup", $"{GetType().Name} closed");
                Parent = null;
                // Always reports no tap outside, since nothing here taps outside;
                // CanBeDismissedByTappingOutsideOfPopup is never read.
                Closed?.Invoke(this, new PopupClosedEventArgs(result, false));
                this.result.TrySetResult(result);
            }
            return Task.CompletedTask;
        }
    }

    public static class PopupExtensions
    {
        public static void ShowPopup(this Page page, Popup popup) => popup.Open(page);

        public static Task<object> ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default)
        {
            popup.Open(page);
            return popup.Result;
        }
    }
}
