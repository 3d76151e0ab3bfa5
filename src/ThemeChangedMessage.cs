/*
 * Message carrying the newly selected app theme as its value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace QrXpress;

public class ThemeChangedMessage(AppTheme value)
    : ValueChangedMessage<AppTheme>(value);
