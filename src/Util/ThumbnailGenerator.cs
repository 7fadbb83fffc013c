/*
 * Makes JPEG thumbnails with SkiaSharp. The enum overload maps a named size to a bounding box. The
 * main overload decodes the file, scales it to fit that box with its aspect ratio kept, draws it
 * over a white background and writes the JPEG to the output path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Obtalia.Map2Plan.FileUploader.Util;

public class ThumbnailGenerator
{
    public static readonly int DefaultQuality = 70;

    public static readonly (int width, int height) SizeSmall = (140, 90);
    public static readonly (int width, int height) SizeMedium = (330, 246);
    public static readonly (int width, int height) SizeLarge = (1280, 720);

    public static async Task CreateThumbnail(Models.ThumbnailSize size, string filePath, int quality, string outputPath)
    {
        await CreateThumbnail(GetSize(size), filePath, quality, outputPath);
    }

    public static async Task CreateThumbnail((int width, int height) size, string filePath, int quality,
        string outputPath)
    {
        using var image = SKImage.FromEncodedData(filePath);
        
        var (width, height) = ResizeProportionally(size, image);

        var info = new SKImageInfo
        {
            Width = width,
            Height = height,
            ColorType = image.ColorType,
            AlphaType = image.AlphaType,
            ColorSpace = image.ColorSpace,
        };

        using var surface = SKSurface.Create(info);
        using var paint = new SKPaint();
        
        paint.IsAntialias = true;
        paint.FilterQuality = SKFilterQuality.High;

        // The white fill shows through any transparent pixels, because JPEG stores no alpha.
        paint.Color = SKColors.White;

        surface.Canvas.DrawPaint(paint);
        
        surface.Canvas.DrawImage(image, new SKRectI(0, 0, width, height), paint);
        surface.Canvas.Flush();
        
        using var scaledImage = surface.Snapshot();

        using var data = scaledImage.Encode(SKEncodedImageFormat.Jpeg, quality);
        
        await File.WriteAllBytesAsync(outputPath, data.ToArray());
    }

    /// <summary>
    /// The smaller scale factor makes the result fit both limits: a 4000×3000 image in the 330×246
    /// box gets 0.082 and becomes 328×246. Smaller images are enlarged, and truncation to int can
    /// drop a pixel.
    /// </summary>
    private static (int width, int height) ResizeProportionally((int width, int height) size, SKImage image)
    {
        var widthScale = size.width * 1.0 / image.Width;
        var heightScale = size.height * 1.0 / image.Height;
        var fitScale = Math.Min(widthScale, heightScale);
        var width = (int)(image.Width * fitScale);
        var height = (int)(image.Height * fitScale);
            
        return (width, height);
    }

    /// <summary>
    /// Any value other than the three known sizes throws ArgumentOutOfRangeException.
    /// </summary>
    private static (int width, int height) GetSize(Models.ThumbnailSize size) => size switch
    {
        Models.ThumbnailSize.Small => SizeSmall,
        Models.ThumbnailSize.Medium => SizeMedium,
        Models.ThumbnailSize.Large => SizeLarge,
        _ => throw new ArgumentOutOfRangeException(nameof(size), size, "Unknown size value"),
    };
}
