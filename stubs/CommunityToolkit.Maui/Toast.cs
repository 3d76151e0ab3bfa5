// Stand-in for CommunityToolkit.Maui's Toast (not served here): showing a toast prints its text.
namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast : IToast
    {
        public string Text { get; private init; }
        public ToastDuration Duration { get; private init; }
        public double TextSize { get; private init; }

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
            new Toast { Text = message, Duration = duration, TextSize = textSize };

        /// <summary>
        /// Prints Text instead of showing a toast; Duration, TextSize and the token go unused.
        /// </summary>
        public Task Show(CancellationToken token = default)
        {
            Stubs.Phone.Show("toast", Text);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}
