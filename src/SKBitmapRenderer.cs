/*
 * Turns a ZXing bit matrix into an SKBitmap at one pixel per module. Render first works out the
 * margin and the bitmap size. It then fills the whole bitmap with the margin paint, which is
 * either a flat MarginColor or a gradient, and paints the code's own square in Background over
 * that fill. Last, it draws each set module as a 1×1 Foreground square offset by the margin.
 */
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace QrXpress
{
    /// <summary>
    /// Draws a ZXing bit matrix into an SKBitmap: set modules in Foreground, the rest in
    /// Background. With customMargin, the code is framed by a margin of MarginFactor of its size
    /// on each side, in MarginColor or, when IsGradient, in a gradient of GradientType.
    /// </summary>
    public class SKBitmapRenderer : IBarcodeRenderer<SKBitmap>
    {
        public SKColor Foreground { get; set; } = SKColors.Black;
        public SKColor Background { get; set; } = SKColors.White;
        public SKColor MarginColor { get; set; } = SKColors.White;
        public double MarginFactor { get; set; }
        public bool customMargin { get; set; }
        public bool IsGradient { get; set; }
        public SKColor GradientStartColor { get; set; }
        public SKColor GradientEndColor { get; set; }
        public GradientType GradientType { get; set; }

        public SKBitmap Render(BitMatrix matrix, BarcodeFormat format, string content) => Render(matrix, format, content, null);

        public SKBitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
        {
            // The margin is taken from the width alone and used on all four sides. For example,
            // Width 25 and MarginFactor 0.1 give Math.Round(2.5) = 2 (round half to even), so the
            // bitmap is 29×29. Without customMargin the margin is 0 and the bitmap is exactly the
            // matrix size.
            int margin = customMargin ? (int)Math.Round(matrix.Width * MarginFactor) : 0;
            var bitmap = new SKBitmap(matrix.Width + 2 * margin, matrix.Height + 2 * margin);
            using var canvas = new SKCanvas(bitmap);
            var bounds = SKRect.Create(bitmap.Width, bitmap.Height);
            using (var marginPaint = new SKPaint { Color = MarginColor })
            {
                // A GradientType outside the three cases leaves the shader null, so the fill falls
                // back to the flat MarginColor.
                if (customMargin && IsGradient)
                    marginPaint.Shader = GradientType switch
                    {
                        GradientType.Linear => SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(bounds.Right, bounds.Bottom), new[] { GradientStartColor, GradientEndColor }, SKShaderTileMode.Clamp),
                        GradientType.Radial => SKShader.CreateRadialGradient(new SKPoint(bounds.MidX, bounds.MidY), bounds.Width / 2, new[] { GradientStartColor, GradientEndColor }, SKShaderTileMode.Clamp),
                        GradientType.Fade => SKShader.CreateSweepGradient(new SKPoint(bounds.MidX, bounds.MidY), new[] { GradientStartColor, GradientEndColor }),
                        _ => null
                    };
                canvas.DrawRect(bounds, marginPaint);
            }
            // This is drawn after the margin fill, so only the ring around the code keeps the
            // margin paint or gradient.
            canvas.DrawRect(SKRect.Create(margin, margin, matrix.Width, matrix.Height), new SKPaint { Color = Background });
            using var modulePaint = new SKPaint { Color = Foreground };
            for (int y = 0; y < matrix.Height; y++)
                for (int x = 0; x < matrix.Width; x++)
                    if (matrix[x, y])
                        canvas.DrawRect(SKRect.Create(margin + x, margin + y, 1, 1), modulePaint);
            // The caller gets the new bitmap and is the one to dispose it.
            return bitmap;
        }
    }
}
