/*
 * Popup that lists language options as strings and passes the one the user taps to a
 * caller-supplied callback, then closes. Its label follows App.AppLanguage, set at construction
 * and again whenever a LanguageChangedMessage arrives.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;

namespace QrXpress
{
    public partial class LanguagePopup : Popup
    {
        private readonly Action<string> _onSelected;
        public LanguagePopup(List<string> images, Action<string> onSelected)
        {
            InitializeComponent();

            LanguageCollectionView.ItemsSource = images;
            _onSelected = onSelected;

            // A weak registration lets the popup be collected without unregistering.
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (r, msg) =>
            {
                SetLanguageUI();
            });

            SetLanguageUI();
        }

        private void SetLanguageUI()
        {
            // Any value other than "en", null included, gets the French text.
            if (App.AppLanguage == "en")
            {
                langLabel.Text = "Choose a language";
            }
            else
            {
                langLabel.Text = "Choisissez une langue";
            }
        }

        private void LanguageCollectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection.Count > 0)
            {
                if (e.CurrentSelection[0] is string selected)
                {
                    if (!string.IsNullOrEmpty(selected))
                    {
                        _onSelected?.Invoke(selected);
                        // The callback runs first, and CloseAsync is not awaited.
                        CloseAsync();
                    }
                }
            }
        }
    }
}
