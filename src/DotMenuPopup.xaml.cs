/*
 * Shows a small action menu for one thumbnail and hands the chosen action back to its opener as
 * the string "Export" or "Delete", through the callback given at construction.
 */
using CommunityToolkit.Maui.Views;

namespace QrXpress
{
    public partial class DotMenuPopup : Popup
    {
        private readonly ThumbnailModel _model;
        private readonly Action<ThumbnailModel, string> _actionCallback;

        public DotMenuPopup(ThumbnailModel model, Action<ThumbnailModel, string> callback)
        {
            InitializeComponent();
            _model = model;
            _actionCallback = callback;
        }

        private void OnExportClicked(object sender, EventArgs e)
        {
            // Closes the popup first, then passes on the stored model; the ?. skips the call when
            // the callback is null.
            Close();
            _actionCallback?.Invoke(_model, "Export");
        }

        private void OnDeleteClicked(object sender, EventArgs e)
        {
            Close();
            _actionCallback?.Invoke(_model, "Delete");
        }
    }
}
