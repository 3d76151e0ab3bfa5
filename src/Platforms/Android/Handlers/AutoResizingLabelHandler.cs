/*
 * Extends the MAUI label handler on Android so that the text in each label it connects is
 * auto-sized uniformly to fit its view.
 */
using Microsoft.Maui.Handlers;
using AndroidX.AppCompat.Widget;
using AWidget =  Android.Widget;
namespace QrXpress.Platforms.Android.Handlers
{
    public class AutoResizingLabelHandler : LabelHandler
    {
        protected override void ConnectHandler(AppCompatTextView platformView)
        {
            base.ConnectHandler(platformView);
            // Enables auto-sizing like TextFit
            platformView.SetAutoSizeTextTypeWithDefaults(AWidget.AutoSizeTextType.Uniform);
        }
    }
}
