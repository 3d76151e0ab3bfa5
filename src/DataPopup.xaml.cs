/*
 * Shows a list of strings in a popup, sized from an optional width string, and hands the tapped
 * string to an optional callback before closing.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Views;

namespace QrXpress;

public partial class DataPopup : Popup {
    private readonly Action<string>? _onSelected;
    public DataPopup(List<string> data, Action<string>? onSelected, bool showTitle, string width) {
        InitializeComponent();

        DataCollectionView.ItemsSource = data;
        _onSelected = onSelected;

        titleLabel.IsVisible = showTitle;
        // A blank width gives 340, while "300" gives 300.
        if (string.IsNullOrWhiteSpace(width)) {
            DataPopupGrid.WidthRequest = 340;
        } else {
            DataPopupGrid.WidthRequest = int.Parse(width);
        }
    }

    private void DataCollectionView_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // Only the first selected item is passed on.
        _onSelected?.Invoke(e.CurrentSelection[0] as string);
        CloseAsync();
    }
}
