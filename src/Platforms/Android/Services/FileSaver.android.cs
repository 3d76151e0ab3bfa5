/*
 * Copies an image file into the Android media store so it appears in the gallery. A new entry
 * named from the current UTC ticks is inserted first, then the source file is streamed into it,
 * and the entry's content URI is returned as text.
 */
using Android.Content;
using Android.Provider;
namespace QrXpress.Platforms.Android.Services
{
    public class FileSaver
    {
        public static async Task<string> SaveImageToGalleryAsync(string sourceFilePath, string subfolder = "QrXpress")
        {
            var context = global::Android.App.Application.Context;
            var fileName = $"IMG_{DateTime.UtcNow.Ticks}.png";

            var contentValues = new ContentValues();
            contentValues.Put(MediaStore.IImagesMedia.InterfaceConsts.DisplayName, fileName);
            contentValues.Put(MediaStore.IImagesMedia.InterfaceConsts.MimeType, "image/png");
            // With the default subfolder, the image is placed under DCIM/QrXpress.
            contentValues.Put(MediaStore.IImagesMedia.InterfaceConsts.RelativePath, "DCIM/" + subfolder);

            var imageUri = context.ContentResolver?.Insert(MediaStore.Images.Media.ExternalContentUri, contentValues);

            using (var inputStream = File.OpenRead(sourceFilePath))
            using (var outputStream = context.ContentResolver?.OpenOutputStream(imageUri))
            {
                await inputStream.CopyToAsync(outputStream!);
            }

            return imageUri.ToString();
        }
    }
}
