/*
 * Messenger payload carrying the new language code, which LanguagePopup listens for.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace QrXpress
{
    public class LanguageChangedMessage : ValueChangedMessage<string>
    {
        public LanguageChangedMessage(string newLanguage) : base(newLanguage)
        {
        }

    }
}
