/*
 * Sets up the app at launch: it picks and stores the UI language, empties the cache folder, starts
 * the connectivity service, routes .NET, task and Android exceptions to the log, then shows the
 * shell and an update-check popup. The language lives in two places, the static AppLanguage and
 * the "AppLanguage" preference, and SetLanguage updates both, then broadcasts a
 * LanguageChangedMessage through WeakReferenceMessenger. When the app starts and "RememberMe" is
 * not set, every preference is wiped, the language is written back, and a logged-out status
 * message is sent. ColorTranslations is a static lookup from English color names to French labels.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Maui.Views;
using System.Globalization;
using Microsoft.Maui.Storage;

using Microsoft.Maui.ApplicationModel;
using Android.Runtime;


namespace QrXpress
{
    public partial class App : Application
    {
        /// <summary>
        /// Held only so it can be handed to UpdateRequiredPopup when the update check is shown.
        /// </summary>
        private readonly LocalDbService _dbService;
        /// <summary>
        /// Set by the constructor to "fr" or "en", or by SetLanguage to whatever string it is
        /// given, and read back in CheckRememberMe after a preference wipe.
        /// </summary>
        public static string AppLanguage { get; private set; }

        /// <summary>
        /// The order matters: the language must be settled before AppShell is built, and MainPage
        /// must exist before ShowUpdateCheckPopup uses it.
        /// </summary>
        public App(LocalDbService dbService)
        {
            InitializeComponent();

            //Sélection ou mise en mémoire de la langue.
            _dbService = dbService;

            // Runs on every construction of App, so cached files never survive into a new session.
            ClearAppCache();

            ConnectivityService.Instance.Start();


            // Only the first launch, or a launch after the key is lost, derives the language from
            // the device; after that the stored choice wins over the device culture.
            if (!Preferences.ContainsKey("AppLanguage"))
            {
                // Anything other than French falls back to English: a culture of "fr-CA" gives
                // "fr", while "de-DE" gives "en".
                AppLanguage = CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";
                Preferences.Set("AppLanguage", AppLanguage);
            }
            else
            {
                // The key is known to exist on this path, so the stored value is returned and the
                // "en" default is not used.
                AppLanguage = Preferences.Get("AppLanguage", "en");
            }

            // This handler only logs; subscribing to this event cannot stop the process from
            // ending.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Log.Info($"Unhandled exception: {e.ExceptionObject}");
            };

            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                Log.Info($"Unobserved task exception: {e.Exception}");
                // Marks the exception as observed so the runtime's unobserved-task-exception
                // policy takes no further action on it.
                e.SetObserved();
            };

            // Catches managed exceptions that reach the Android runtime boundary; setting Handled
            // to true keeps the runtime from treating them as fatal.
            AndroidEnvironment.UnhandledExceptionRaiser += (sender, args) =>
            {
                LogUnhandledException(args.Exception);
                args.Handled = true;
            };

            // Covers exceptions on Java threads, which the .NET handlers above do not see; each
            // one is passed to LogUnhandledException.
            Java.Lang.Thread.DefaultUncaughtExceptionHandler = new CustomUncaughtExceptionHandler((e) =>
            {
                LogUnhandledException(e);
            });

            // Définir la première page
            MainPage = new AppShell();

            // Must follow the MainPage assignment because the popup is shown on Current.MainPage;
            // the method is async void, so the constructor returns without waiting for the popup.
            ShowUpdateCheckPopup();
        }

        /// <summary>
        /// Logs only the message, with no stack trace, and only when the object is a
        /// System.Exception; any other object is ignored.
        /// </summary>
        private void LogUnhandledException(object exceptionObject)
        {
            if (exceptionObject is Exception ex)
            {
                Log.Info("Unhandled exception: " + ex.Message);
            }
        }

        // changer la langue dans l'application : 
        public static void SetLanguage(string lang)
        {
            // The static value is updated first so code reacting to the message below already
            // reads the new language.
            AppLanguage = lang;
            Preferences.Set("AppLanguage", lang);

            // Recipients registered for LanguageChangedMessage are notified; the messenger holds
            // them weakly, so pages that were collected are not kept alive.
            WeakReferenceMessenger.Default.Send(new LanguageChangedMessage(lang));
        }


        /// <summary>
        /// Removes only the files directly inside the cache directory; subfolders and their
        /// contents are left in place.
        /// </summary>
        private void ClearAppCache()
        {
            string cacheDir = FileSystem.CacheDirectory;

            if (Directory.Exists(cacheDir))
            {
                foreach (var file in Directory.GetFiles(cacheDir))
                {
                    File.Delete(file);
                }
            }
        }


        protected override void OnStart()
        {
            // CheckRememberMe runs after the base start logic, each time the app starts.
            base.OnStart();
            // Vérifier l'état de la case "RememberMe"
            CheckRememberMe();
        }

        protected override void OnSleep()
        {
            // Logique à exécuter lorsque l'application passe en arrière-plan
        }

        protected override void OnResume()
        {
            // Logique à exécuter lorsque l'application revient au premier plan
        }
        /// <summary>
        /// The session is loaded before the RememberMe flag is read, so the load happens even when
        /// the preferences are about to be wiped.
        /// </summary>
        private async void CheckRememberMe()
        {
            UserSession.Instance.LoadSession();

            // Clear wipes every preference, not just login data, so the language choice is written
            // back at once and the next launch keeps it.
            if (!Preferences.Get("RememberMe", false))
            {
                Preferences.Clear();
                Preferences.Set("AppLanguage", AppLanguage);
                // Tells subscribers the user is now logged out; a missing "RememberMe" key counts
                // as false, so this also fires when the flag was never stored.
                WeakReferenceMessenger.Default.Send(new LogStatusChangedMessage(false));
            }
        }

        private async void ShowUpdateCheckPopup()
        {
            // ShowPopupAsync completes when the popup closes; whatever result it returns is
            // discarded.
            await Current.MainPage.ShowPopupAsync(new UpdateRequiredPopup(_dbService));
        }

        /// <summary>
        /// Keys match the English color names and are case-sensitive under the default comparer.
        /// Both the "Gray" and "Grey" spellings are present, and the "Gray" ones carry a "(US)"
        /// tag, so "DarkGray" maps to "Gris foncé (US)" and "DarkGrey" to "Gris foncé".
        /// </summary>
        public static readonly Dictionary<string, string> ColorTranslations = new Dictionary<string, string>
        {
            { "AliceBlue", "Bleu Alice" },
            { "AntiqueWhite", "Blanc Antique" },
            { "Aqua", "Aqua" },
            { "Aquamarine", "Aigue-marine" },
            { "Azure", "Azur" },
            { "Beige", "Beige" },
            { "Bisque", "Bisque" },
            { "Black", "Noir" },
            { "BlanchedAlmond", "Amande blanchie" },
            { "Blue", "Bleu" },
            { "BlueViolet", "Bleu-violet" },
            { "Brown", "Marron" },
            { "BurlyWood", "Bois rustique" },
            { "CadetBlue", "Bleu cadet" },
            { "Chartreuse", "Chartreuse" },
            { "Chocolate", "Chocolat" },
            { "Coral", "Corail" },
            { "CornflowerBlue", "Bleu bleuet" },
            { "Cornsilk", "Soie de maïs" },
            { "Crimson", "Cramoisi" },
            { "Cyan", "Cyan" },
            { "DarkBlue", "Bleu foncé" },
            { "DarkCyan", "Cyan foncé" },
            { "DarkGoldenrod", "Chardon doré foncé" },
            { "DarkGray", "Gris foncé (US)" },
            { "DarkGreen", "Vert foncé" },
            { "DarkGrey", "Gris foncé" },
            { "DarkKhaki", "Kaki foncé" },
            { "DarkMagenta", "Magenta foncé" },
            { "DarkOliveGreen", "Vert olive foncé" },
            { "DarkOrange", "Orange foncé" },
            { "DarkOrchid", "Orchidée foncée" },
            { "DarkRed", "Rouge foncé" },
            { "DarkSalmon", "Saumon foncé" },
            { "DarkSeaGreen", "Vert mer foncé" },
            { "DarkSlateBlue", "Bleu ardoise foncé" },
            { "DarkSlateGray", "Gris ardoise foncé (US)" },
            { "DarkSlateGrey", "Gris ardoise foncé" },
            { "DarkTurquoise", "Turquoise foncé" },
            { "DarkViolet", "Violet foncé" },
            { "DeepPink", "Rose profond" },
            { "DeepSkyBlue", "Bleu ciel profond" },
            { "DimGray", "Gris terne (US)" },
            { "DimGrey", "Gris terne" },
            { "DodgerBlue", "Bleu Dodger" },
            { "Firebrick", "Brique" },
            { "FloralWhite", "Blanc floral" },
            { "ForestGreen", "Vert forêt" },
            { "Fuchsia", "Fuchsia" },
            { "Gainsboro", "Gainsboro" },
            { "GhostWhite", "Blanc fantôme" },
            { "Gold", "Or" },
            { "Goldenrod", "Verge d'or" },
            { "Gray", "Gris (US)" },
            { "Green", "Vert" },
            { "GreenYellow", "Vert jaunâtre" },
            { "Grey", "Gris" },
            { "Honeydew", "Miellat" },
            { "HotPink", "Rose vif" },
            { "IndianRed", "Rouge indien" },
            { "Indigo", "Indigo" },
            { "Ivory", "Ivoire" },
            { "Khaki", "Kaki" },
            { "Lavender", "Lavande" },
            { "LavenderBlush", "Lavande rosée" },
            { "LawnGreen", "Vert pelouse" },
            { "LemonChiffon", "Chiffon citron" },
            { "LightBlue", "Bleu clair" },
            { "LightCoral", "Corail clair" },
            { "LightCyan", "Cyan clair" },
            { "LightGoldenrodYellow", "Jaune paille clair" },
            { "LightGray", "Gris clair (US)" },
            { "LightGreen", "Vert clair" },
            { "LightGrey", "Gris clair" },
            { "LightPink", "Rose clair" },
            { "LightSalmon", "Saumon clair" },
            { "LightSeaGreen", "Vert mer clair" },
            { "LightSkyBlue", "Bleu ciel clair" },
            { "LightSlateGray", "Gris ardoise clair (US)" },
            { "LightSlateGrey", "Gris ardoise clair" },
            { "LightSteelBlue", "Bleu acier clair" },
            { "LightYellow", "Jaune clair" },
            { "Lime", "Citron vert" },
            { "LimeGreen", "Vert citron" },
            { "Linen", "Lin" },
            { "Magenta", "Magenta" },
            { "Maroon", "Bordeaux" },
            { "MediumAquamarine", "Aigue-marine moyenne" },
            { "MediumBlue", "Bleu moyen" },
            { "MediumOrchid", "Orchidée moyenne" },
            { "MediumPurple", "Violet moyen" },
            { "MediumSeaGreen", "Vert mer moyen" },
            { "MediumSlateBlue", "Bleu ardoise moyen" },
            { "MediumSpringGreen", "Vert printemps moyen" },
            { "MediumTurquoise", "Turquoise moyen" },
            { "MediumVioletRed", "Violet rouge moyen" },
            { "MidnightBlue", "Bleu minuit" },
            { "MintCream", "Crème de menthe" },
            { "MistyRose", "Rose poudrée" },
            { "Moccasin", "Mocassin" },
            { "NavajoWhite", "Blanc Navajo" },
            { "Navy", "Bleu marine" },
            { "OldLace", "Vieille dentelle" },
            { "Olive", "Olive" },
            { "OliveDrab", "Olive terne" },
            { "Orange", "Orange" },
            { "OrangeRed", "Rouge orangé" },
            { "Orchid", "Orchidée" },
            { "PaleGoldenrod", "Verge d'or pâle" },
            { "PaleGreen", "Vert pâle" },
            { "PaleTurquoise", "Turquoise pâle" },
            { "PaleVioletRed", "Violet rouge pâle" },
            { "PapayaWhip", "Papaye fouettée" },
            { "PeachPuff", "Pêche pâle" },
            { "Peru", "Pérou" },
            { "Pink", "Rose" },
            { "Plum", "Prune" },
            { "PowderBlue", "Bleu poudre" },
            { "Purple", "Pourpre" },
            { "Red", "Rouge" },
            { "RosyBrown", "Marron rosé" },
            { "RoyalBlue", "Bleu royal" },
            { "SaddleBrown", "Marron selle" },
            { "Salmon", "Saumon" },
            { "SandyBrown", "Marron sable" },
            { "SeaGreen", "Vert mer" },
            { "SeaShell", "Coquille de mer" },
            { "Sienna", "Sienne" },
            { "Silver", "Argent" },
            { "SkyBlue", "Bleu ciel" },
            { "SlateBlue", "Bleu ardoise" },
            { "SlateGray", "Gris ardoise (US)" },
            { "SlateGrey", "Gris ardoise" },
            { "Snow", "Neige" },
            { "SpringGreen", "Vert printemps" },
            { "SteelBlue", "Bleu acier" },
            { "Tan", "Brun clair" },
            { "Teal", "Sarcelle" },
            { "Thistle", "Chardon" },
            { "Tomato", "Tomate" },
            { "Transparent", "Transparent" },
            { "Turquoise", "Turquoise" },
            { "Violet", "Violet" },
            { "Wheat", "Blé" },
            { "White", "Blanc" },
            { "WhiteSmoke", "Fumée blanche" },
            { "Yellow", "Jaune" },
            { "YellowGreen", "Jaune-vert" }
        };
    }
}
