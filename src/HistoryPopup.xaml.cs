/*
 * Shows the app's saved QR code images from the device gallery in a popup and lets the user open,
 * delete or share each one. On construction the popup binds to itself and asks for storage read
 * permission. It then loads, newest first, the images whose relative path contains DCIM/QrXpress
 * into ImageFiles. Tapping a thumbnail opens it fullscreen. The menu command opens a popup whose
 * callback deletes the image through the content resolver, or copies it to the cache and passes it
 * to the share sheet.
 */
using System;
using System.Windows.Input;
using CommunityToolkit.Maui.Views;
using Android.Provider;
using Android.Database;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System.Collections.Generic;

namespace QrXpress;

public partial class HistoryPopup : Popup
{
    /// <summary>
    /// LoadImages replaces this collection outright, and the auto-property raises no change
    /// notification.
    /// </summary>
    public ObservableCollection<ThumbnailModel> ImageFiles { get; set; } = new ObservableCollection<ThumbnailModel>();
    public ICommand ImageTappedCommand { get; }
    public ICommand ShowPopupCommand { get; }

    public AppTheme? currentTheme = Application.Current?.UserAppTheme;

    public HistoryPopup()
    {
        InitializeComponent();
        // Binding to itself lets the XAML reach ImageFiles and both commands directly.
        BindingContext = this;
        // Being async void, this returns at its first await, so the images appear later when
        // LoadImages sets ItemsSource.
        LoadImages();

        // Initialize the ImageTappedCommand
        ImageTappedCommand = new Command<ThumbnailModel>(OnImageTapped);
        ShowPopupCommand = new Command<ThumbnailModel>(OnShowPopup);

    }

    private async void OnImageTapped(ThumbnailModel image)
    {
        var fullscreenPopup = new FullscreenImagePopup(image.ImageSource);
        Application.Current.MainPage.ShowPopup(fullscreenPopup);
    }

    private void OnShowPopup(ThumbnailModel image)
    {
        // The menu calls back with the chosen item and an action string; any action other than
        // "Delete" or "Export" does nothing.
        var menuPopup = new DotMenuPopup(image, async (item, action) => 
        {
            if (action == "Delete")
            {
                try
                {
                    var context = Android.App.Application.Context;
                    Android.Net.Uri contenturl = Android.Net.Uri.Parse(item.ImageSource is UriImageSource uriSource ? uriSource.Uri.ToString() : item.ImageSource.ToString());
                    context.ContentResolver.Delete(contenturl, null, null);
                    // The item leaves the list only once its image is deleted.
                    ImageFiles.Remove(item);
                }
                catch (Exception ex)
                {
                    // Any exception from parsing or deleting is shown as an alert rather than
                    // escaping the async callback.
                    await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
                }
            }
            else if (action == "Export")
            {
                try
                {
                    // Share takes a file, so the gallery image is copied into the cache first.
                    var context = Android.App.Application.Context;
                    Android.Net.Uri contenturl = Android.Net.Uri.Parse(((UriImageSource)item.ImageSource).Uri.ToString());
                    // The display name becomes the cache file name, so exporting the same image
                    // again overwrites the earlier copy.
                    string filePath = Path.Combine(FileSystem.CacheDirectory, item.FileName);
                    // Both streams are disposed before sharing, so the copy is complete when the
                    // share sheet reads it.
                    using (var input = context.ContentResolver.OpenInputStream(contenturl))
                    using (var output = File.Create(filePath))
                        await input.CopyToAsync(output);

                    await Share.RequestAsync(new ShareFileRequest { Title = "Share QR Code", File = new ShareFile(filePath) });
                }
                catch (Exception ex)
                {
                    await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
                }
            }
        });
        Application.Current.MainPage.ShowPopup(menuPopup);

    }

    private async void LoadImages()
    {
        // Permission is requested only when the check fails; a refusal shows an alert and leaves
        // the list empty.
        if (await Permissions.CheckStatusAsync<Permissions.StorageRead>() != PermissionStatus.Granted)
        {
            if (await Permissions.RequestAsync<Permissions.StorageRead>() != PermissionStatus.Granted)
            {
                await Application.Current.MainPage.DisplayAlert("Permission Denied", "Cannot access gallery images.", "OK");
                return;
            }
        }
    
        var imageFiles = new List<ThumbnailModel>();
        var context = Android.App.Application.Context;
        // Only the name and row id are read; the id rebuilds each image's content URI below.
        var projection = new[] { MediaStore.MediaColumns.DisplayName, "_id" };
        var selection = MediaStore.MediaColumns.RelativePath + " LIKE ?";
        // The surrounding wildcards match the folder anywhere in the relative path, subfolders
        // included.
        var selectionArgs = new[] { "%DCIM/QrXpress%" };
        var externalUri = MediaStore.Images.Media.ExternalContentUri;

        using (ICursor cursor = context.ContentResolver?.Query(externalUri, projection, selection, selectionArgs, $"{MediaStore.MediaColumns.DateAdded} DESC"))
        {
            // A null cursor or an empty result skips the loop and yields an empty list.
            if (cursor != null && cursor.MoveToFirst())
            {
                int idColumn = cursor.GetColumnIndex("_id");
                int nameColumn = cursor.GetColumnIndex(MediaStore.MediaColumns.DisplayName);

                do
                {
                    long id = cursor.GetLong(idColumn);
                    string name = cursor.GetString(nameColumn);
                    // Appending the row id gives the per-image URI used for display, delete and
                    // export.
                    Android.Net.Uri contentUri = Android.Content.ContentUris.WithAppendedId(externalUri, id);

                    imageFiles.Add(new ThumbnailModel()
                    {
                        ImageSource = ImageSource.FromUri(new Uri(contentUri.ToString())),
                        FileName = name
                    });

                } while (cursor.MoveToNext());
            }
        }

        ImageFiles = new ObservableCollection<ThumbnailModel>(imageFiles);
        // The view is pointed at the new collection directly, since replacing the property does
        // not update the binding.
        codesCollectionView.ItemsSource = ImageFiles;
    }
}
