/*
 * Displays the given image in a popup, assigning it to the FullImage control once at construction.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace QrXpress
{
    public partial class FullscreenImagePopup : Popup
    {
        public FullscreenImagePopup(ImageSource imageSource)
        {
            InitializeComponent();
            FullImage.Source = imageSource;
        }
    }
}
