using Android.OS;
using CommunityToolkit.Maui.Core.Extensions;
using Java.Util;
using Microsoft.Maui.Storage;
using MySql.Data.MySqlClient;
using MySqlX.XDevAPI;
using MySqlX.XDevAPI.Relational;
using SkiaSharp;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using ZXing.Common;
using static QrXpress.MainPage;
using AndroidX.Lifecycle;
using ZXing.QrCode;
using static Plugin.InAppBilling.InAppBillingImplementation;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Utils;
using CommunityToolkit.Maui.Core.Platform;
using System.Runtime.InteropServices;
using QrXpress.Platforms.Android;
#if WINDOWS
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Windows.Graphics.Imaging;
#endif

namespace QrXpress
{
    public partial class MainPage : ContentPage
    {
        private void MaintenanceDisplay()
        {
            exportButton.IsEnabled = false;
            saveButton.IsEnabled = false;
            genButton.IsEnabled = false;
            loadingAnimationGrid.IsVisible = true;
        }
        private async void TestDisplay()
        {
            exportButton.IsEnabled = false;
            saveButton.IsEnabled = false;
            genButton.IsEnabled = false;
            loadingAnimationGrid.IsVisible = true;
            await bodyScrollView.ScrollToAsync(0, bodyScrollView.ScrollY + bodyScrollView.Height * 2, true);
        }
        public async Task<string> GenerateQRCodeWithHighResolutionAsync(string text, ZXing.QrCode.Internal.ErrorCorrectionLevel errorCorrectionLevel, double marginFactor, int upscaleFactor, float cornerRadius, bool isGradient, GradientType gradientType, SKColor gradientStartColor, SKColor gradientEndColor, SKColor marginColor, SKColor foregroundColor, SKColor backgroundColor, string logoPath)
        {
            int qrCodeWidth = 300;
            int qrCodeHeight = 300;

            var options = new QrCodeEncodingOptions
            {
                Width = qrCodeWidth,
                Height = qrCodeHeight,
                Margin = 0 // No additional margin yet
            };
            options.Hints[ZXing.EncodeHintType.ERROR_CORRECTION] = errorCorrectionLevel;

            var writer = new ZXing.BarcodeWriterPixelData
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = options
            };

            // Encode the QR Code
            var pixelData = writer.Write(text);

            // Extract the QR code's rendered dimensions
            int qrImageWidth = pixelData.Width;
            int qrImageHeight = pixelData.Height;

            // Determine the upscaling factor
            int UPSCALE_FACTOR = 4;

            // Upscale the matrix dimensions
            int upscaledWidth = qrImageWidth * UPSCALE_FACTOR;
            int upscaledHeight = qrImageHeight * UPSCALE_FACTOR;

            // Calculate the margin width and height as a percentage of the upscaled QR code
            int marginWidth = (int)(upscaledWidth * marginFactor);
            int marginHeight = (int)(upscaledHeight * marginFactor);

            // Total bitmap dimensions with margins
            int totalBitmapWidth = upscaledWidth + 2 * marginWidth;
            int totalBitmapHeight = upscaledHeight + 2 * marginHeight;

            // Create a high-resolution bitmap
            using var qrBitmap = new SKBitmap(totalBitmapWidth, totalBitmapHeight);
            using var canvas = new SKCanvas(qrBitmap);

            // Generate rounded rectangle path (if cornerRadius > 0)
            if (cornerRadius > 0)
            {
                var roundedRectPath = new SKPath();
                roundedRectPath.AddRoundRect(new SKRect(0, 0, totalBitmapWidth, totalBitmapHeight), cornerRadius, cornerRadius);

                // Clip canvas to the rounded rectangle
                canvas.ClipPath(roundedRectPath, SKClipOperation.Intersect, false);
            }

            // Set background for the entire canvas
            if (isGradient)
            {
                SKShader gradientShader = null;

                // Dynamically create the appropriate gradient shader
                gradientShader = gradientType switch
                {
                    GradientType.Radial => SKShader.CreateRadialGradient(
                        new SKPoint(totalBitmapWidth / 2, totalBitmapHeight / 2),
                        Math.Max(totalBitmapWidth, totalBitmapHeight) / 2,
                        new[] { gradientStartColor, gradientEndColor },
                        null,
                        SKShaderTileMode.Clamp),
                    GradientType.Linear => SKShader.CreateLinearGradient(
                        new SKPoint(0, 0),
                        new SKPoint(totalBitmapWidth, totalBitmapHeight),
                        new[] { gradientStartColor, gradientEndColor },
                        null,
                        SKShaderTileMode.Clamp),
                    GradientType.Fade => SKShader.CreateLinearGradient(
                        new SKPoint(totalBitmapWidth / 2, 0),
                        new SKPoint(totalBitmapWidth / 2, totalBitmapHeight),
                        new[] { gradientStartColor, gradientEndColor },
                        new float[] { 0.0f, 1.0f }, // Gradient stops
                        SKShaderTileMode.Clamp),
                    _ => null
                };

                using var gradientPaint = new SKPaint { Shader = gradientShader };
                canvas.DrawRect(new SKRect(0, 0, totalBitmapWidth, totalBitmapHeight), gradientPaint);

            }
            else
            {
                // Clear with solid background color
                canvas.Clear(marginColor);
            }

            // Draw QR code modules
            var pixels = pixelData.Pixels;

            using var paint = new SKPaint { IsAntialias = true };
            for (int row = 0; row < qrImageHeight; row++)
            {
                for (int col = 0; col < qrImageWidth; col++)
                {
                    // Determine foreground or background color
                    var pixelIndex = (row * qrImageWidth + col) * 4; // BGRA format
                    bool isForeground = pixels[pixelIndex] == 0; // Black in QR Code represents foreground in ZXing
                    var color = isForeground ? foregroundColor : backgroundColor;

                    // Calculate module position
                    float left = marginWidth + col * UPSCALE_FACTOR;
                    float top = marginHeight + row * UPSCALE_FACTOR;
                    float right = left + UPSCALE_FACTOR;
                    float bottom = top + UPSCALE_FACTOR;

                    // Set paint color for the module
                    paint.Color = color;

                    // Draw the filled rectangle (no corner rounding for modules)
                    canvas.DrawRect(new SKRect(left, top, right, bottom), paint);
                }
            }

            // Overlay the image (logo) in the center of the QR code
            if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
            {
                using var overlayBitmap = SKBitmap.Decode(logoPath);
                if (overlayBitmap != null)
                {
                    // Read the logo's EXIF orientation
                    using var correctedLogoBitmap = ApplyExifOrientation(logoPath, overlayBitmap);

                    // Calculate proportional overlay size
                    float MAX_OVERLAY_SIZE = Math.Min(totalBitmapWidth, totalBitmapHeight) * 0.25f; // e.g., 25% of QR width/height

                    // Determine shape based on aspect ratio
                    bool isSquare = correctedLogoBitmap.Width == correctedLogoBitmap.Height;
                    float aspectRatio = (float)correctedLogoBitmap.Width / correctedLogoBitmap.Height;
                    bool isHorizontalRectangle = aspectRatio < 1;

                    // Determine overlay dimensions
                    var (overlayWidth, overlayHeight) = isSquare
                        ? ((int)(MAX_OVERLAY_SIZE * 0.8f), (int)(MAX_OVERLAY_SIZE * 0.8f)) // Round square
                        : isHorizontalRectangle
                            ? ((int)(MAX_OVERLAY_SIZE * aspectRatio), (int)MAX_OVERLAY_SIZE) // Vertically scaled
                            : ((int)MAX_OVERLAY_SIZE, (int)(MAX_OVERLAY_SIZE / aspectRatio)); // Horizontally scaled

                    // Resize overlay bitmap
                    var resizeInfo = new SKImageInfo(overlayWidth, overlayHeight);
                    var resizeSampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
                    using var resizedOverlay = correctedLogoBitmap.Resize(resizeInfo, resizeSampling);

                    // Calculate centered position
                    var overlayCenterX = (totalBitmapWidth - overlayWidth) / 2;
                    var overlayCenterY = (totalBitmapHeight - overlayHeight) / 2;

                    // Draw white background shape

                    using var whitePaint = new SKPaint
                    {
                        Color = SKColors.White,
                        IsAntialias = true
                    };

                    if (isSquare)
                    {
                        // Draw circle for square images
                        float circleRadius = MAX_OVERLAY_SIZE / 2 + 20f;
                        float centerX = totalBitmapWidth / 2f;
                        float centerY = totalBitmapHeight / 2f;
                        canvas.DrawCircle(centerX, centerY, circleRadius, whitePaint);
                    }
                    else if (isHorizontalRectangle)
                    {
                        // Round vertical rectangle
                        float rectCornerRadius = 20f;
                        var roundedRect = new SKRect(
                            overlayCenterX - 10, overlayCenterY - 10,
                            overlayCenterX + overlayWidth + 10, overlayCenterY + overlayHeight + 10
                        );
                        canvas.DrawRoundRect(roundedRect, rectCornerRadius, rectCornerRadius, whitePaint);
                    }
                    else
                    {
                        // Image is a horizontal rectangle
                        float rectCornerRadius = 20f;
                        var square = new SKRect(
                            overlayCenterX - 10, overlayCenterY - 10,
                            overlayCenterX + overlayWidth + 10, overlayCenterY + overlayHeight + 10
                        );
                        canvas.DrawRoundRect(square, rectCornerRadius, rectCornerRadius, whitePaint);
                    }

                    // Draw the resized overlay bitmap

                    if (resizedOverlay != null)
                    {
                        canvas.DrawBitmap(resizedOverlay, overlayCenterX, overlayCenterY);
                    }
                }
            }

            // Save the high-resolution QR Code
            var cacheDir = FileSystem.CacheDirectory;
            var filePath = Path.Combine(cacheDir, $"qrcode_{DateTime.UtcNow.Ticks}.png");
            using var image = SKImage.FromBitmap(qrBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = File.OpenWrite(filePath);
            data.SaveTo(stream);
            loadingAnimationGrid.IsVisible = false;
            return filePath;
        }

        [SupportedOSPlatform("android30.0")]
        private async Task<bool> UpdatePendingBeneficiaryAsync()
        {
            Log.Info("UpdatePendingBeneficiaryAsync() triggered.");
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    string timeoutConnectionString = $"{_connectionString};Connection Timeout=7";

                    await using var connection = new MySqlConnection(timeoutConnectionString);
                    await connection.OpenAsync();

                    await using var transaction = await connection.BeginTransactionAsync();

                    Log.Info($"Email provided: {email}. Updating 'users' and 'users_offline'.");

                    int rowsAffected_users;
                    int rowsAffected_users_offline;

                    await using (var cmd1 = new MySqlCommand("UPDATE users SET save_tokens = save_tokens + 1 WHERE email = @Email", connection, transaction))
                    {
                        cmd1.Parameters.AddWithValue("@Email", email);
                        rowsAffected_users = await cmd1.ExecuteNonQueryAsync();
                        Log.Info($"'users' table update: {rowsAffected_users} row(s) affected.");
                    }

                    await using (var cmd2 = new MySqlCommand("UPDATE users_offline SET save_tokens = save_tokens + 1 WHERE id = @Id", connection, transaction))
                    {
                        cmd2.Parameters.AddWithValue("@Id", id);
                        rowsAffected_users_offline = await cmd2.ExecuteNonQueryAsync();
                        Log.Info($"'users_offline' table update: {rowsAffected_users_offline} row(s) affected.");
                    }

                    await transaction.CommitAsync();
                    Log.Info("Transaction committed. Update logic completed.");

                    bool isSuccessful = rowsAffected_users > 0 && rowsAffected_users_offline > 0;
                    Log.Info($"Update result: {(isSuccessful ? "Success" : "No rows affected")}");

                    if (isSuccessful)
                    {
                        await DisplayAlert(App.AppLanguage == "fr" ? "Profitez !" : "Enjoy !", App.AppLanguage == "fr" ? "Comme promis, vous avez obtenu un jeton de sauvegarde gratuitement \U0001f60e" : "As promised, You have obtained a backup token for free \U0001f60e", "OK");
                    }

                    return isSuccessful;
                }
                catch (Exception ex)
                {
                    Log.Info($"Attempt {attempt}/3 failed: {ex.Message}");

                    if (attempt >= 3)
                    {
                        Log.Info("Max retry attempts reached. Returning false.");
                        break;
                    }

                    await Task.Delay(3000);
                }
            }

            return false;
        }
    }
}
