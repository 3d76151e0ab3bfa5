using Microsoft.Maui.Controls;

namespace QrXpress
{
    /// <summary>
    /// Model class representing a thumbnail image and its associated file name.
    /// </summary>
    public class ThumbnailModel
    {
        /// <summary>
        /// Gets or sets the image source for the thumbnail.
        /// </summary>
        public ImageSource ImageSource { get; set; }

        /// <summary>
        /// Gets or sets the file name of the image.
        /// </summary>
        public string FileName { get; set; }
    }
}
