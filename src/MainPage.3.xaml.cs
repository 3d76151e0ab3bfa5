using CommunityToolkit.Maui.Views;
using System.ComponentModel.Design;
using System.Dynamic;
using System.Reflection;
using SkiaSharp;
using SkiaSharp.Extended.UI.Controls;
using ZXing.Net.Maui;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;

namespace QrXpress
{
    public partial class MainPage : ContentPage
    {

        #region Growth

        /// <summary>
        /// Opens the colour picker for the code (foreground) colour, then re-renders the QR code
        /// with the chosen colour and the page's current gradient, margin, corner and
        /// error-correction settings. It returns without rendering whenever a required setting
        /// cannot be read.
        /// </summary>
        private async void ImageButton_Clicked_2(object sender, EventArgs e)
        {
            // Reads the names of the public static fields on Colors, for example "White". The same
            // names are used as keys into colorMap below. A name that is not in colorMap falls
            // back to black for the code or white for the background.
            List<string> colorNames = typeof(Colors).GetFields(BindingFlags.Static | BindingFlags.Public).Select(f => f.Name).ToList();

            Dictionary<string, string> translationMap = new Dictionary<string, string>();


            foreach (var name in colorNames)
            {
                if (App.AppLanguage == "fr")
                {
                    // A colour with no French entry keeps its English name, so the list always
                    // holds one item per field.
                    translationMap[name] = App.ColorTranslations.ContainsKey(name) ? App.ColorTranslations[name] : name;
                }
                else
                {
                    translationMap[name] = name;
                }
            }

            // The list is sorted by the French name in French and by the English key otherwise.
            // Only the values are shown. In English each value equals its key, so the user always
            // sees the names of the Colors fields.
            var popup = new SuggestionPopup(App.AppLanguage == "fr"
             ? translationMap.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase).ToList().Select(pair => pair.Value).ToList()
             : translationMap.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase).ToList().Select(pair => pair.Value).ToList(),


             async (selectedItem) =>
             {
                 // "White" is only an initial value. Every path that goes on to render overwrites
                 // it, and an unmatched French name returns before it is used.
                 var selectedItem1 = "White";
                 if (App.AppLanguage == "fr")
                 {
                     // FirstOrDefault on a dictionary yields a default pair with a null Key when
                     // no translation matches. The IsNullOrEmpty check below relies on this. Both
                     // sides are trimmed and compared case-insensitively, so "Rouge " matches
                     // "rouge".
                     var selectedKeyValuePair = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), selectedItem.Trim(), StringComparison.CurrentCultureIgnoreCase));
                     if (!string.IsNullOrEmpty(selectedKeyValuePair.Key))
                     {
                         selectedItem1 = selectedKeyValuePair.Key;
                     }
                     else
                     {
                         // Handle case when no match is found
                         return;
                     }
                 }
                 else
                 {
                     // The English colour key is stored trimmed. The entry below still shows the
                     // text exactly as picked.
                     selectedItem1 = selectedItem.Trim();
                 }
                 // Update UI and variables
                 ((Entry)FindByName("foregroundEntry")).Text = selectedItem;
                 // The field must be set before the colour lookups below, because they read
                 // foregroundColorName rather than the local value.
                 foregroundColorName = selectedItem1;

                 // Calculate colors
                 SKColor code, back, fadeStart, fadeColorDatas, fadeMargin;
                 bool gradient;
                 GradientType type;

                 gradient = gradientCheckBox.IsChecked;

                 // With a gradient, the two margin colours become the gradient's end and start and
                 // the data fill is transparent. Without one, the margin colour fills the data
                 // area and both fade colours are transparent.
                 if (gradient)
                 {
                     // Code colors for the gradient
                     code = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                     back = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                     fadeColorDatas = SKColors.Transparent;
                     fadeMargin = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                     fadeStart = colorMap.ContainsKey(marginColorName_2) ? colorMap[marginColorName_2] : SKColors.White;

                     // Determine gradient type
                     if (!string.IsNullOrEmpty(marginOptionLabel.Text))
                     {
                         // Labels are matched in both languages. Any other text, or an empty
                         // label, stops the method before anything is drawn.
                         switch (marginOptionLabel.Text)
                         {
                             case "Linear":
                             case "Linéaire":
                                 type = GradientType.Linear;
                                 break;
                             case "Radial":
                             case "Radiale":
                                 type = GradientType.Radial;
                                 break;
                             case "Fade":
                             case "Dégradé":
                                 type = GradientType.Fade;
                                 break;
                             default:
                                 return; // Unexpected gradient type
                         }
                     }
                     else
                     {
                         return; // No gradient option selected
                     }
                 }
                 else
                 {
                     // Solid colors when gradient is disabled
                     code = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                     back = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                     fadeColorDatas = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                     fadeStart = SKColors.Transparent;
                     fadeMargin = SKColors.Transparent;
                     type = GradientType.None;
                 }

                 // Prepare data
                 var dataEntryText = ((Editor)FindByName("dataTypeEntry")).Text;
                 if (string.IsNullOrWhiteSpace(dataEntryText)) { return; }

                 // The data type is matched against its English or French label. An unknown label,
                 // or a missing required field, yields null. The Website case prepends the scheme
                 // prefix shown on httpButton to the typed address.
                 string data = dataEntryText switch
                 {
                     "Contact Number" => string.IsNullOrWhiteSpace(((Entry)FindByName("contactNumberEntry")).Text) ? null :
                         $"BEGIN:VCARD\nVERSION:3.0\nN:{((Entry)FindByName("contactNameEntry")).Text}\nTEL:{((Entry)FindByName("contactNumberEntry")).Text}\nEMAIL:{((Entry)FindByName("contactEmailEntry")).Text}\nEND:VCARD",

                     "Custom Data" => string.IsNullOrWhiteSpace(((Editor)FindByName("customDataEntry")).Text) ? null :
                         ((Editor)FindByName("customDataEntry")).Text,

                     "Email" => string.IsNullOrWhiteSpace(((Editor)FindByName("email_smsEditor")).Text) ? null :
                         $"mailto:{((Editor)FindByName("email_recipientEditor")).Text}?subject={Uri.EscapeDataString(((Editor)FindByName("email_subjectEditor")).Text)}&body={Uri.EscapeDataString(((Editor)FindByName("email_smsEditor")).Text)}",

                     "SMS" => string.IsNullOrWhiteSpace(((Editor)FindByName("email_smsEditor")).Text) ? null :
                         "sms:" + (((Entry)FindByName("smsNumberEntry")).Text) + "?body=" + Uri.EscapeDataString(((Editor)FindByName("email_smsEditor")).Text),

                     "Simple Text" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                         ((Entry)FindByName("simpleTextEntry")).Text,

                     "Website URL" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                         (httpButton.Text) + ((Entry)FindByName("simpleTextEntry")).Text,

                     "Wifi Credentials" => string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_ssidEntry")).Text) || string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_passwordEntry")).Text) ? null :
                         $"WIFI:T:{((Entry)FindByName("wifiSecurityEntry")).Text};S:{((Entry)FindByName("wifi_ssidEntry")).Text};P:{((Entry)FindByName("wifi_passwordEntry")).Text};;",

                     // French translations
                     "Téléphone" => string.IsNullOrWhiteSpace(((Entry)FindByName("contactNumberEntry")).Text) ? null :
                         $"BEGIN:VCARD\nVERSION:3.0\nN:{((Entry)FindByName("contactNameEntry")).Text}\nTEL:{((Entry)FindByName("contactNumberEntry")).Text}\nEMAIL:{((Entry)FindByName("contactEmailEntry")).Text}\nEND:VCARD",

                     "Donnée Particulière" => string.IsNullOrWhiteSpace(((Editor)FindByName("customDataEntry")).Text) ? null :
                         ((Editor)FindByName("customDataEntry")).Text,

                     "Texte Simple" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                         ((Entry)FindByName("simpleTextEntry")).Text,

                     "URL Site Internet" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                         (httpButton.Text) + ((Entry)FindByName("simpleTextEntry")).Text,

                     "Connexion Wifi" => string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_ssidEntry")).Text) || string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_passwordEntry")).Text) ? null :
                         $"WIFI:T:{((Entry)FindByName("wifiSecurityEntry")).Text};S:{((Entry)FindByName("wifi_ssidEntry")).Text};P:{((Entry)FindByName("wifi_passwordEntry")).Text};;",

                     _ => null
                 };

                 // Calculate margin proportion
                 double.TryParse(sliderValueLabel.Text, out double marginProportions);
                 // Maps the slider value to a fraction. For example, 20 gives 0.1. Text that does
                 // not parse leaves 0, which gives no margin.
                 double marginProportion = marginProportions / 200;

                 // Calculate corner radius
                 float.TryParse(cornerValueLabel.Text, out float cornerRadiuss);
                 // Text that does not parse leaves a radius of 0.
                 float cornerRadius = cornerRadiuss;

                 // Process error correction level
                 ZXing.QrCode.Internal.ErrorCorrectionLevel error;
                 // Each level is accepted under its English or its French label. Any other text
                 // returns without rendering.
                 if (((Entry)FindByName("errorCorrectionEntry")).Text == "L (Low)" ||
                     ((Entry)FindByName("errorCorrectionEntry")).Text == "F (Faible)")
                 {
                     error = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                 }
                 else if (((Entry)FindByName("errorCorrectionEntry")).Text == "M (Medium)" ||
                          ((Entry)FindByName("errorCorrectionEntry")).Text == "M (Moyen)")
                 {
                     error = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
                 }
                 else if (((Entry)FindByName("errorCorrectionEntry")).Text == "Q (Quality)" ||
                          ((Entry)FindByName("errorCorrectionEntry")).Text == "Q (Qualité)")
                 {
                     error = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
                 }
                 else if (((Entry)FindByName("errorCorrectionEntry")).Text == "H (High)" ||
                          ((Entry)FindByName("errorCorrectionEntry")).Text == "E (Elevé)")
                 {
                     error = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
                 }
                 else { return; }

                 if (data == null && error == null) { return; }

                 // Rendering happens only when content, error-correction level and margin factor
                 // all equal the values held from the last render. A change to any of these skips
                 // rendering here, so only a colour change passes through.
                 if (current_content == data && current_correctionLevel == error && current_marginFactor == marginProportion)
                 {
                     // Delete last cached QR code when necessary
                     if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && File.Exists(lastCachedQrCode))
                     {
                         // The old cached image is removed before rendering so the earlier colours
                         // cannot be picked up again. Clearing the path and the saved flag marks
                         // the new image as not yet saved.
                         File.Delete(lastCachedQrCode);
                         lastCachedQrCode = null;
                         _isSaved = false;
                     }

                     await IsGenerateAsync(data, code, back, fadeColorDatas, gradient, fadeMargin, fadeStart, type, marginProportion, error, cornerRadius, logoPath);
                 }
             });

            // The picker can only be closed by choosing an item, so the callback is the only way
            // out of it.
            popup.CanBeDismissedByTappingOutsideOfPopup = false;
            this.ShowPopup(popup);
        }
        /// <summary>
        /// Same flow as the foreground picker, but the chosen colour becomes the background colour.
        /// </summary>
        private async void ImageButton_Clicked_3(object sender, EventArgs e)
        {
            // The Colors field names are the keys used for the colorMap lookups below. A missing
            // name falls back to black for the code or white for the background.
            List<string> colorNames = typeof(Colors).GetFields(BindingFlags.Static | BindingFlags.Public).Select(f => f.Name).ToList();

            Dictionary<string, string> translationMap = new Dictionary<string, string>();


            foreach (var name in colorNames)
            {
                if (App.AppLanguage == "fr")
                {
                    // An untranslated colour keeps its English name.
                    translationMap[name] = App.ColorTranslations.ContainsKey(name) ? App.ColorTranslations[name] : name;
                }
                else
                {
                    translationMap[name] = name;
                }
            }

            // Sorted by the French name in French and by the English key otherwise. Only the
            // values are shown.
            var popup = new SuggestionPopup(App.AppLanguage == "fr"
             ? translationMap.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase).ToList().Select(pair => pair.Value).ToList()
             : translationMap.OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase).ToList().Select(pair => pair.Value).ToList(),

             async (selectedItem) =>
             {

                 // Initial value only. It is always replaced or the method returns before use.
                 var selectedItem1 = "White";
                 if (App.AppLanguage == "fr")
                 {
                     // A default pair with a null Key means no translation matched. Matching is
                     // trimmed and case-insensitive.
                     var selectedKeyValuePair = App.ColorTranslations.FirstOrDefault(x => string.Equals(x.Value.Trim(), selectedItem.Trim(), StringComparison.CurrentCultureIgnoreCase));
                     if (!string.IsNullOrEmpty(selectedKeyValuePair.Key))
                     {
                         selectedItem1 = selectedKeyValuePair.Key;
                     }
                     else
                     {
                         // Handle case when no match is found
                         return;
                     }
                 }
                 else
                 {
                     selectedItem1 = selectedItem.Trim();
                 }
                 // Update UI and variables
                 ((Entry)FindByName("backgroundEntry")).Text = selectedItem;
                 // Set before the lookups below, which read backgroundColorName rather than the
                 // local value.
                 backgroundColorName = selectedItem1;

                 // Calculate colors
                 SKColor code, back, fadeStart, fadeColorDatas, fadeMargin;
                 bool gradient;
                 GradientType type;

                 gradient = gradientCheckBox.IsChecked;

                 // Gradient mode sends the margin colours to the fade ends and leaves the data
                 // fill transparent. Solid mode puts the margin colour in the data fill.
                 if (gradient)
                 {
                     // Code colors for the gradient
                     code = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                     back = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                     fadeColorDatas = SKColors.Transparent;
                     fadeMargin = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                     fadeStart = colorMap.ContainsKey(marginColorName_2) ? colorMap[marginColorName_2] : SKColors.White;

                     // Determine gradient type
                     if (!string.IsNullOrEmpty(marginOptionLabel.Text))
                     {
                         // Accepts English or French labels only. Anything else, or an empty
                         // label, stops before rendering.
                         switch (marginOptionLabel.Text)
                         {
                             case "Linear":
                             case "Linéaire":
                                 type = GradientType.Linear;
                                 break;
                             case "Radial":
                             case "Radiale":
                                 type = GradientType.Radial;
                                 break;
                             case "Fade":
                             case "Dégradé":
                                 type = GradientType.Fade;
                                 break;
                             default:
                                 return; // Unexpected gradient type
                         }
                     }
                     else
                     {
                         return; // No gradient option selected
                     }
                 }
                 else
                 {
                     // Solid colors when gradient is disabled
                     code = colorMap.ContainsKey(foregroundColorName) ? colorMap[foregroundColorName] : SKColors.Black;
                     back = colorMap.ContainsKey(backgroundColorName) ? colorMap[backgroundColorName] : SKColors.White;
                     fadeColorDatas = colorMap.ContainsKey(marginColorName) ? colorMap[marginColorName] : SKColors.White;
                     fadeStart = SKColors.Transparent;
                     fadeMargin = SKColors.Transparent;
                     type = GradientType.None;
                 }

                 // Prepare data
                 var dataEntryText = ((Editor)FindByName("dataTypeEntry")).Text;
                 if (string.IsNullOrWhiteSpace(dataEntryText)) { return; }

                 // Both English and French type labels are matched here. Unknown labels and empty
                 // required fields give null.
                 string data = dataEntryText switch
                 {
                     "Contact Number" => string.IsNullOrWhiteSpace(((Entry)FindByName("contactNumberEntry")).Text) ? null :
                         $"BEGIN:VCARD\nVERSION:3.0\nN:{((Entry)FindByName("contactNameEntry")).Text}\nTEL:{((Entry)FindByName("contactNumberEntry")).Text}\nEMAIL:{((Entry)FindByName("contactEmailEntry")).Text}\nEND:VCARD",

                     "Custom Data" => string.IsNullOrWhiteSpace(((Editor)FindByName("customDataEntry")).Text) ? null :
                         ((Editor)FindByName("customDataEntry")).Text,

                     "Email" => string.IsNullOrWhiteSpace(((Editor)FindByName("email_smsEditor")).Text) ? null :
                         $"mailto:{((Editor)FindByName("email_recipientEditor")).Text}?subject={Uri.EscapeDataString(((Editor)FindByName("email_subjectEditor")).Text)}&body={Uri.EscapeDataString(((Editor)FindByName("email_smsEditor")).Text)}",

                     "SMS" => string.IsNullOrWhiteSpace(((Editor)FindByName("email_smsEditor")).Text) ? null :
                         "sms:" + (((Entry)FindByName("smsNumberEntry")).Text) + "?body=" + Uri.EscapeDataString(((Editor)FindByName("email_smsEditor")).Text),

                     "Simple Text" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                         ((Entry)FindByName("simpleTextEntry")).Text,

                     "Website URL" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                         (httpButton.Text) + ((Entry)FindByName("simpleTextEntry")).Text,

                     "Wifi Credentials" => string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_ssidEntry")).Text) || string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_passwordEntry")).Text) ? null :
                         $"WIFI:T:{((Entry)FindByName("wifiSecurityEntry")).Text};S:{((Entry)FindByName("wifi_ssidEntry")).Text};P:{((Entry)FindByName("wifi_passwordEntry")).Text};;",

                     // French translations
                     "Téléphone" => string.IsNullOrWhiteSpace(((Entry)FindByName("contactNumberEntry")).Text) ? null :
                         $"BEGIN:VCARD\nVERSION:3.0\nN:{((Entry)FindByName("contactNameEntry")).Text}\nTEL:{((Entry)FindByName("contactNumberEntry")).Text}\nEMAIL:{((Entry)FindByName("contactEmailEntry")).Text}\nEND:VCARD",

                     "Donnée Particulière" => string.IsNullOrWhiteSpace(((Editor)FindByName("customDataEntry")).Text) ? null :
                         ((Editor)FindByName("customDataEntry")).Text,

                     "Texte Simple" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                         ((Entry)FindByName("simpleTextEntry")).Text,

                     "URL Site Internet" => string.IsNullOrWhiteSpace(((Entry)FindByName("simpleTextEntry")).Text) ? null :
                         (httpButton.Text) + ((Entry)FindByName("simpleTextEntry")).Text,

                     "Connexion Wifi" => string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_ssidEntry")).Text) || string.IsNullOrWhiteSpace(((Entry)FindByName("wifi_passwordEntry")).Text) ? null :
                         $"WIFI:T:{((Entry)FindByName("wifiSecurityEntry")).Text};S:{((Entry)FindByName("wifi_ssidEntry")).Text};P:{((Entry)FindByName("wifi_passwordEntry")).Text};;",

                     _ => null
                 };

                 // Calculate margin proportion
                 double.TryParse(sliderValueLabel.Text, out double marginProportions);
                 // A slider value of 50 gives 0.25. Unparsable text gives 0.
                 double marginProportion = marginProportions / 200;

                 // Calculate corner radius
                 float.TryParse(cornerValueLabel.Text, out float cornerRadiuss);
                 float cornerRadius = cornerRadiuss;

                 // Process error correction level
                 ZXing.QrCode.Internal.ErrorCorrectionLevel error;
                 // English or French label per level. Unrecognised text ends the method.
                 if (((Entry)FindByName("errorCorrectionEntry")).Text == "L (Low)" ||
                     ((Entry)FindByName("errorCorrectionEntry")).Text == "F (Faible)")
                 {
                     error = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                 }
                 else if (((Entry)FindByName("errorCorrectionEntry")).Text == "M (Medium)" ||
                          ((Entry)FindByName("errorCorrectionEntry")).Text == "M (Moyen)")
                 {
                     error = ZXing.QrCode.Internal.ErrorCorrectionLevel.M;
                 }
                 else if (((Entry)FindByName("errorCorrectionEntry")).Text == "Q (Quality)" ||
                          ((Entry)FindByName("errorCorrectionEntry")).Text == "Q (Qualité)")
                 {
                     error = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q;
                 }
                 else if (((Entry)FindByName("errorCorrectionEntry")).Text == "H (High)" ||
                          ((Entry)FindByName("errorCorrectionEntry")).Text == "E (Elevé)")
                 {
                     error = ZXing.QrCode.Internal.ErrorCorrectionLevel.H;
                 }
                 else { return; }

                 if (data == null && error == null) { return; }

                 // Renders only when content, correction level and margin factor match the last
                 // render's values.
                 if (current_content == data && current_correctionLevel == error && current_marginFactor == marginProportion)
                 {
                     // Delete last cached QR code when necessary
                     if (!string.IsNullOrWhiteSpace(lastCachedQrCode) && File.Exists(lastCachedQrCode))
                     {
                         // Drops the previous cached image and marks the result unsaved before
                         // re-rendering.
                         File.Delete(lastCachedQrCode);
                         lastCachedQrCode = null;
                         _isSaved = false;
                     }

                     await IsGenerateAsync(data, code, back, fadeColorDatas, gradient, fadeMargin, fadeStart, type, marginProportion, error, cornerRadius, logoPath);
                 }
             });

            // The picker closes only through a selection.
            popup.CanBeDismissedByTappingOutsideOfPopup = false;
            this.ShowPopup(popup);
        }


        #endregion
    }
}
