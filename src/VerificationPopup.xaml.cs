using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;

namespace QrXpress
{
    public partial class VerificationPopup : ContentPage
    {
        /// <summary>
        /// The Try* setters mean only the first result or cancellation counts; later ones are
        /// ignored.
        /// </summary>
        public TaskCompletionSource<string> TaskCompletionSource { get; private set; } = new();

        public AppTheme? currentTheme = Application.Current?.UserAppTheme;

        public VerificationPopup()
        {
            InitializeComponent();

            // The weak messenger keeps currentTheme following theme changes without holding the
            // page alive.
            WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, (r, message) =>
            {
                currentTheme = message.Value;
            });

            SetLanguageUI();

            F2AWebView.Source = "verification.html";
        }



        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Hide Navigation Bar
            NavigationPage.SetHasNavigationBar(this, false);

        }

        private void SetLanguageUI()
        {
            if (App.AppLanguage == "en")
            {
                titleLabel.Text = "Two-Factor Authentication";
                instructionLabel.Text = "Enter the verification code sent to your email address.";
            }
            else
            {
                titleLabel.Text = "Authentification à Deux Facteurs";
                instructionLabel.Text = "Entrez le code de vérification envoyé à votre adresse email.";
            }
        }


        protected override bool OnBackButtonPressed()
        {
            var toast = Toast.Make(App.AppLanguage == "en" ?
                "Action not allowed in this context." : "Actions non autorisées dans ce contexte.", ToastDuration.Short);
            toast.Show();
            // Returning true consumes the back press, so the page cannot be dismissed without a
            // result.
            return true;
        }

        public Task<string> GetResultAsync() => TaskCompletionSource.Task;

        public void Cancel() => TaskCompletionSource.TrySetCanceled();


        private void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
        {
            if (e.Url.StartsWith("myapp://code="))
            {
                e.Cancel = true;
                string authCode = e.Url.Substring(e.Url.IndexOf("code=") + 5);
                
                // A code of the wrong length leaves the navigation cancelled and the task pending,
                // so the user can try again.
                if (authCode.Length is not 6)
                {
                    return;
                }

                // Disabling the WebView stops any further submissions after the result is set.
                F2AWebView.IsEnabled = false;
                TaskCompletionSource.TrySetResult(authCode);
            }
        }
    }
}
