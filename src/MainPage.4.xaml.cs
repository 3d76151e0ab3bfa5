using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using QrXpress.Views;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Input;
using ZXing;
using ZXing.Common;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using ZXing.QrCode.Internal;

namespace QrXpress
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Opens the margin color picker for the first margin color, then redraws the QR code with
        /// the chosen color. Both margin pickers share this flow; only the entry and field they
        /// write differ.
        /// </summary>
        private async void ImageButton_Clicked_4(object sender, EventArgs e)
        {
            // The choices are the names of the public static fields on Colors, so the list follows
            // whatever the MAUI Colors class exposes rather than the keys of colorMap.
            var optionsList = typeof(Colors).GetFields(BindingFlags.Public | BindingFlags.Static)
                         .Select(f => f.Name).ToList();
            var translatedItems = new Dictionary<string, string>();

            foreach (var item in optionsList)
            {
                if (App.AppLanguage == "fr")
                {
                    // Names with no French translation keep their English field name, so the
                    // French list can mix both languages.
                    translatedItems[item] = App.ColorTranslations.ContainsKey(item) ? App.ColorTranslations[item] : item;
                }
                else
                {
                    translatedItems[item] = item;
                }
            }

            // In French the list is sorted by the shown translation, otherwise by the English
            // name; either way only the shown text reaches the popup.
            var popup = new SuggestionPopup(
                (App.AppLanguage == "fr"
                    ? translatedItems.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase).ToList()
                    : translatedItems.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase).ToList())
                    .Select(pair => pair.Value).ToList(),
                async (selectedItem) =>
                {
                    // Starts as "White", but every path either overwrites it or returns before it
                    // is used.
                    string selectedKey = "White";
                    if (App.AppLanguage == "fr")
                    {
                        // The French label is mapped back to its English key by a
                        // case-insensitive, trimmed match on the translation. With duplicate
                        // translations the first match wins, and a name shown untranslated has no
                        // match, so the handler returns without changing anything.
                        var reversedTranslations = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), selectedItem.Trim(), StringComparison.CurrentCultureIgnoreCase));
                        // FirstOrDefault on a dictionary yields a default pair with a null key
                        // when nothing matches, which is what this test detects.
                        if (!string.IsNullOrEmpty(reversedTranslations.Key))
                        {
                            selectedKey = reversedTranslations.Key;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else selectedKey = selectedItem.Trim();
                    // The entry keeps the shown (possibly French) text, while marginColorName
                    // keeps the English key used to look up colorMap.
                    marginColorEntry.Text = selectedItem;
                    marginColorName = selectedKey;
                    var isGradient = gradientCheckBox.IsChecked;
                    SKColor foreground, background, finalMarginStartColor, finalMarginEndColor, gradientColorCircleMarginOutside;
                    GradientType finalGradientMarginType;

                    // In gradient mode the solid margin color is transparent and the two picked
                    // colors become the gradient ends. In solid mode the first color is the margin
                    // fill and the gradient colors are transparent.
                    if (isGradient)
                    {
                        foreground = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                        background = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                        finalMarginStartColor = SKColors.Transparent;
                        // Any name missing from colorMap falls back to white for margins, black
                        // for the foreground and white for the background.
                        gradientColorCircleMarginOutside = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                        finalMarginEndColor = colorMap.ContainsKey(marginColorName_2) ? colorMap[marginColorName_2] : SKColors.White;
                        // A gradient needs a recognized English or French type label; an empty or
                        // unknown label stops the redraw.
                        if (!String.IsNullOrEmpty(marginOptionLabel.Text))
                        {
                            if (marginOptionLabel.Text == "Linear" || marginOptionLabel.Text == "Linéaire")
                                finalGradientMarginType = GradientType.Linear;
                            else if (marginOptionLabel.Text == "Radial" || marginOptionLabel.Text == "Radiale")
                                finalGradientMarginType = GradientType.Radial;
                            else if (marginOptionLabel.Text == "Fade" || marginOptionLabel.Text == "Dégradé")
                                finalGradientMarginType = GradientType.Fade;
                            else return;
                        }
                        else return;
                    }
                    else
                    {
                        foreground = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                        background = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                        finalMarginStartColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                        gradientColorCircleMarginOutside = SKColors.Transparent;
                        finalMarginEndColor = SKColors.Transparent;
                        finalGradientMarginType = GradientType.None;
                    }

                    // No data type chosen means nothing to encode, so the handler stops here.
                    var dataTypesEntryText = dataTypeEntry.Text;
                    if (string.IsNullOrWhiteSpace(dataTypesEntryText))
                    {
                        return;
                    }
                    // English and French labels map to the same payloads. Email and SMS have no
                    // French labels here, so in French they fall to the default and give null.
                    // Each payload is null when its main field is blank; Wi-Fi needs both the SSID
                    // and the password.
                    var dataTypeEspanol = dataTypesEntryText switch
                    {
                        "Contact Number" => (string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null : $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD"),
                        "Custom Data" => (string.IsNullOrWhiteSpace(customDataEntry.Text) ? null : customDataEntry.Text),
                        "Email" => (string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null : $"mailto:{email_recipientEditor.Text}?subject={Uri.EscapeDataString(email_subjectEditor.Text)}&body={Uri.EscapeDataString(email_smsEditor.Text)}"),
                        "SMS" => (string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null : "sms:" + smsNumberEntry.Text + "?body=" + Uri.EscapeDataString(email_smsEditor.Text)),
                        "Simple Text" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : simpleTextEntry.Text),
                        "Website URL" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : httpButton.Text + simpleTextEntry.Text),
                        "Wifi Credentials" => (string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) || string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null : $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;"),
                        "Téléphone" => (string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null : $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD"),
                        "Donnée Particulière" => (string.IsNullOrWhiteSpace(customDataEntry.Text) ? null : customDataEntry.Text),
                        "Texte Simple" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : simpleTextEntry.Text),
                        "URL Site Internet" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : httpButton.Text + simpleTextEntry.Text),
                        "Connexion Wifi" => (string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) || string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null : $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;"),
                        _ => null
                    };
                    // The payload may still be null here; that is handed on to the redraw.
                    var content = dataTypeEspanol;

                    // A label that fails to parse leaves the value at 0, so the margin factor
                    // becomes 0. The slider value is halved and scaled to a fraction: 20 gives
                    // 0.1.
                    _ = double.TryParse(sliderValueLabel.Text, out double marginLevel);
                    double finalMarginFactor = marginLevel / 200;
                    // The corner radius is passed through as read, with no scaling; unparsable
                    // text gives 0.
                    _ = float.TryParse(cornerValueLabel.Text, out float circleCornerLevel);
                    float finalCircleCornerRadiusFactor = circleCornerLevel;

                    // Each level accepts its English or French label; L matches "F (Faible)" and H
                    // matches "E (Elevé)". Any other text stops the redraw.
                    ZXing.QrCode.Internal.ErrorCorrectionLevel level;
                    if (errorCorrectionEntry.Text == "L (Low)" || errorCorrectionEntry.Text == "F (Faible)")
                        level = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                    else if (errorCorrectionEntry.Text == "M (Medium)" || errorCorrectionEntry.Text == "M (Moyen)")
                        level = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
                    else if (errorCorrectionEntry.Text == "Q (Quality)" || errorCorrectionEntry.Text == "Q (Qualité)")
                        level = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
                    else if (errorCorrectionEntry.Text == "H (High)" || errorCorrectionEntry.Text == "E (Elevé)")
                        level = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
                    else return;

                    if (content == null && level == null) return;

                    // The redraw runs only when the content, correction level and margin factor
                    // match the ones last drawn, so a color change restyles the current code
                    // rather than building a new one.
                    if (current_content == content && current_correctionLevel == level && current_marginFactor == finalMarginFactor)
                    {
                        // The old cached image is deleted and the saved flag cleared first, so the
                        // restyled code is not taken as already saved.
                        if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && System.IO.File.Exists(lastCachedQrCode))
                        {
                            System.IO.File.Delete(lastCachedQrCode);
                            lastCachedQrCode = null;
                            _isSaved = false;
                        }
                        await IsGenerateAsync(content, foreground, background, finalMarginStartColor,
                            isGradient, gradientColorCircleMarginOutside, finalMarginEndColor, finalGradientMarginType, finalMarginFactor, level, finalCircleCornerRadiusFactor, logoPath);
                    }
                });
            // The popup must be closed through its own choice, not by tapping outside it.
            popup.CanBeDismissedByTappingOutsideOfPopup = false;
            this.ShowPopup(popup);
        }

        /// <summary>
        /// Same flow as the first margin picker, but for the second margin color, which is used
        /// only as the gradient end color.
        /// </summary>
        private async void ImageButton_Clicked_5(object sender, EventArgs e)
        {
            // The choices come from the public static fields of Colors, not from colorMap, so a
            // name may have no entry there.
            var optionsList = typeof(Colors).GetFields(BindingFlags.Public | BindingFlags.Static)
                         .Select(f => f.Name).ToList();
            var translatedItems = new Dictionary<string, string>();

            foreach (var item in optionsList)
            {
                if (App.AppLanguage == "fr")
                {
                    translatedItems[item] = App.ColorTranslations.ContainsKey(item) ? App.ColorTranslations[item] : item;
                }
                else
                {
                    translatedItems[item] = item;
                }
            }

            var popup = new SuggestionPopup(
                (App.AppLanguage == "fr"
                    ? translatedItems.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase).ToList()
                    : translatedItems.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase).ToList())
                    .Select(pair => pair.Value).ToList(),
                async (selectedItem) =>
                {
                    // Always overwritten or left by an early return before use.
                    string selectedKey = "White";
                    if (App.AppLanguage == "fr")
                    {
                        // Maps the French label back to its English key. Untranslated names find
                        // no match, and the handler returns.
                        var reversedTranslations = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), selectedItem.Trim(), StringComparison.CurrentCultureIgnoreCase));
                        if (!string.IsNullOrEmpty(reversedTranslations.Key))
                        {
                            selectedKey = reversedTranslations.Key;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else selectedKey = selectedItem.Trim();
                    // Shown text and lookup key are stored apart, as in the first picker.
                    marginColorEntry_2.Text = selectedItem;
                    marginColorName_2 = selectedKey;
                    var isGradient = gradientCheckBox.IsChecked;
                    SKColor foreground, background, finalMarginStartColor, finalMarginEndColor, gradientColorCircleMarginOutside;
                    GradientType finalGradientMarginType;

                    // Both margin names are read here, so changing the second color redraws with
                    // the current first color as well.
                    if (isGradient)
                    {
                        foreground = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                        background = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                        finalMarginStartColor = SKColors.Transparent;
                        gradientColorCircleMarginOutside = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                        finalMarginEndColor = colorMap.ContainsKey(marginColorName_2) ? colorMap[marginColorName_2] : SKColors.White;
                        if (!String.IsNullOrEmpty(marginOptionLabel.Text))
                        {
                            if (marginOptionLabel.Text == "Linear" || marginOptionLabel.Text == "Linéaire")
                                finalGradientMarginType = GradientType.Linear;
                            else if (marginOptionLabel.Text == "Radial" || marginOptionLabel.Text == "Radiale")
                                finalGradientMarginType = GradientType.Radial;
                            else if (marginOptionLabel.Text == "Fade" || marginOptionLabel.Text == "Dégradé")
                                finalGradientMarginType = GradientType.Fade;
                            else return;
                        }
                        else return;
                    }
                    else
                    {
                        foreground = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                        background = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                        finalMarginStartColor = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                        gradientColorCircleMarginOutside = SKColors.Transparent;
                        finalMarginEndColor = SKColors.Transparent;
                        finalGradientMarginType = GradientType.None;
                    }

                    var dataTypesEntryText = dataTypeEntry.Text;
                    if (string.IsNullOrWhiteSpace(dataTypesEntryText))
                    {
                        return;
                    }
                    // Email and SMS have no French labels, so in French they yield null. Blank
                    // main fields also give null.
                    var dataTypeEspanol = dataTypesEntryText switch
                    {
                        "Contact Number" => (string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null : $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD"),
                        "Custom Data" => (string.IsNullOrWhiteSpace(customDataEntry.Text) ? null : customDataEntry.Text),
                        "Email" => (string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null : $"mailto:{email_recipientEditor.Text}?subject={Uri.EscapeDataString(email_subjectEditor.Text)}&body={Uri.EscapeDataString(email_smsEditor.Text)}"),
                        "SMS" => (string.IsNullOrWhiteSpace(email_smsEditor.Text) ? null : "sms:" + smsNumberEntry.Text + "?body=" + Uri.EscapeDataString(email_smsEditor.Text)),
                        "Simple Text" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : simpleTextEntry.Text),
                        "Website URL" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : httpButton.Text + simpleTextEntry.Text),
                        "Wifi Credentials" => (string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) || string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null : $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;"),
                        "Téléphone" => (string.IsNullOrWhiteSpace(contactNumberEntry.Text) ? null : $"BEGIN:VCARD\nVERSION:3.0\nN:{contactNameEntry.Text}\nTEL:{contactNumberEntry.Text}\nEMAIL:{contactEmailEntry.Text}\nEND:VCARD"),
                        "Donnée Particulière" => (string.IsNullOrWhiteSpace(customDataEntry.Text) ? null : customDataEntry.Text),
                        "Texte Simple" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : simpleTextEntry.Text),
                        "URL Site Internet" => (string.IsNullOrWhiteSpace(simpleTextEntry.Text) ? null : httpButton.Text + simpleTextEntry.Text),
                        "Connexion Wifi" => (string.IsNullOrWhiteSpace(wifi_ssidEntry.Text) || string.IsNullOrWhiteSpace(wifi_passwordEntry.Text) ? null : $"WIFI:T:{wifiSecurityEntry.Text};S:{wifi_ssidEntry.Text};P:{wifi_passwordEntry.Text};;"),
                        _ => null
                    };
                    var content = dataTypeEspanol;

                    // Failed parses give 0; the slider value divided by 200 gives the margin
                    // fraction, 50 gives 0.25.
                    _ = double.TryParse(sliderValueLabel.Text, out double marginLevel);
                    double finalMarginFactor = marginLevel / 200;
                    _ = float.TryParse(cornerValueLabel.Text, out float circleCornerLevel);
                    float finalCircleCornerRadiusFactor = circleCornerLevel;

                    ZXing.QrCode.Internal.ErrorCorrectionLevel level;
                    // English and French labels share each level; unknown text stops the redraw.
                    if (errorCorrectionEntry.Text == "L (Low)" || errorCorrectionEntry.Text == "F (Faible)")
                        level = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                    else if (errorCorrectionEntry.Text == "M (Medium)" || errorCorrectionEntry.Text == "M (Moyen)")
                        level = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
                    else if (errorCorrectionEntry.Text == "Q (Quality)" || errorCorrectionEntry.Text == "Q (Qualité)")
                        level = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
                    else if (errorCorrectionEntry.Text == "H (High)" || errorCorrectionEntry.Text == "E (Elevé)")
                        level = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
                    else return;

                    if (content == null && level == null) return;

                    // Redraws only when the content, level and margin match the last drawn code.
                    if (current_content == content && current_correctionLevel == level && current_marginFactor == finalMarginFactor)
                    {
                        // Removes the stale cached image so the new style is saved afresh.
                        if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && System.IO.File.Exists(lastCachedQrCode))
                        {
                            System.IO.File.Delete(lastCachedQrCode);
                            lastCachedQrCode = null;
                            _isSaved = false;
                        }
                        await IsGenerateAsync(content, foreground, background, finalMarginStartColor,
                            isGradient, gradientColorCircleMarginOutside, finalMarginEndColor, finalGradientMarginType, finalMarginFactor, level, finalCircleCornerRadiusFactor, logoPath);
                    }
                });
            popup.CanBeDismissedByTappingOutsideOfPopup = false;
            this.ShowPopup(popup);
        }
    }
}
