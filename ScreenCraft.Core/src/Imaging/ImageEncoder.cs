/*
 * Writes FrameBuffer pixels to disk as PNG or JPEG through System.Drawing. Save creates the target
 * directory and dispatches by format. Both formats go through ToBitmap, which copies rows into a
 * locked GDI+ bitmap. The JPEG path first composites each pixel over an opaque background, because
 * its bitmap format carries no alpha. SaveAlphaMask writes a one-byte-per-pixel mask as a grey
 * PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ScreenCraft.Core.Models;
using ImageFormat = ScreenCraft.Core.Models.ImageFormat;

namespace ScreenCraft.Core.Imaging;

public static class ImageEncoder
{
    /// <summary>
    /// Any format other than Jpeg maps to .png, matching the format that Save falls back to.
    /// </summary>
    public static string Extension(ImageFormat format) =>
        format == ImageFormat.Jpeg ? ".jpg" : ".png";

    /// <summary>
    /// flattenBgra packs the JPEG background with blue in the low byte, then green, then red; the
    /// default gives 0 for all three. It is ignored for PNG.
    /// </summary>
    public static void Save(FrameBuffer frame, string path, ImageFormat format, int jpegQuality = 92, uint flattenBgra = 0xFF000000)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
        if (format == ImageFormat.Jpeg)
            SaveJpeg(frame, path, jpegQuality, flattenBgra);
        else
            SavePng(frame, path);
    }

    private static void SavePng(FrameBuffer frame, string path)
    {
        using var bitmap = ToBitmap(frame, PixelFormat.Format32bppArgb, null);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    private static void SaveJpeg(FrameBuffer frame, string path, int quality, uint flattenBgra)
    {
        using var bitmap = ToBitmap(frame, PixelFormat.Format32bppRgb, flattenBgra);
        var codec = ImageCodecInfo.GetImageEncoders()
            .FirstOrDefault(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        // Without a JPEG encoder, the already-flattened frame is written as PNG next to the
        // requested path with the extension changed, so nothing is written at path itself.
        if (codec == null) { bitmap.Save(Path.ChangeExtension(path, ".png"), System.Drawing.Imaging.ImageFormat.Png); return; }

        using var parameters = new EncoderParameters(1);
        // Quality outside 1..100 is clamped; for example, 150 becomes 100.
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(quality, 1, 100));
        bitmap.Save(path, codec, parameters);
    }

    /// <summary>
    /// The caller owns and must dispose the returned bitmap. Only Width*4 bytes are copied per row,
    /// one row at a time, because the bitmap's stride may differ from frame.Stride.
    /// </summary>
    public static Bitmap ToBitmap(FrameBuffer frame, PixelFormat pixelFormat, uint? flattenBgra)
    {
        var bitmap = new Bitmap(frame.Width, frame.Height, pixelFormat);
        var data = bitmap.LockBits(
            new Rectangle(0, 0, frame.Width, frame.Height),
            ImageLockMode.WriteOnly,
            pixelFormat);
        try
        {
            var rowBytes = frame.Width * 4;
            if (flattenBgra is { } background)
            {
                // Flattening works on a scratch copy of each row, so frame.Data is left untouched.
                var row = new byte[rowBytes];
                for (var y = 0; y < frame.Height; y++)
                {
                    Buffer.BlockCopy(frame.Data, y * frame.Stride, row, 0, rowBytes);
                    FlattenRow(row, background);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, rowBytes);
                }
            }
            else
            {
                for (var y = 0; y < frame.Height; y++)
                    Marshal.Copy(frame.Data, y * frame.Stride, data.Scan0 + y * data.Stride, rowBytes);
            }
        }
        finally
        {
            // Unlocking in finally commits the written pixels and leaves the bitmap unlocked even
            // if a copy throws.
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    /// Composite BGRA over an opaque background color.
    private static void FlattenRow(byte[] row, uint background)
    {
        var backgroundB = (int)(background & 0xFF);
        var backgroundG = (int)((background >> 8) & 0xFF);
        var backgroundR = (int)((background >> 16) & 0xFF);

        // The condition i + 3 < length skips a trailing partial pixel, and fully opaque pixels are
        // left as they are.
        for (var i = 0; i + 3 < row.Length; i += 4)
        {
            var alpha = row[i + 3];
            if (alpha == 255) continue;

            var inverse = 255 - alpha;
            // This is a rounded blend, (c*a + bg*(255-a) + 127) / 255; for example, colour 200 at
            // alpha 128 over 0 gives 25727 / 255 = 100.
            row[i] = (byte)((row[i] * alpha + backgroundB * inverse + 127) / 255);
            row[i + 1] = (byte)((row[i + 1] * alpha + backgroundG * inverse + 127) / 255);
            row[i + 2] = (byte)((row[i + 2] * alpha + backgroundR * inverse + 127) / 255);
            // The output is marked opaque; the background's own alpha byte is never used.
            row[i + 3] = 255;
        }
    }

    /// <summary>
    /// alpha must hold at least width*height bytes in row-major order with no padding.
    /// </summary>
    public static void SaveAlphaMask(byte[] alpha, int width, int height, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            var tmp = new byte[width * 4];
            for (var y = 0; y < height; y++)
            {
                var row = y * width;
                for (var x = 0; x < width; x++)
                {
                    var a = alpha[row + x];
                    var i = x * 4;
                    // The mask value goes into blue, green and red to make grey, and the fourth
                    // byte is set to 0xFF.
                    tmp[i] = a;
                    tmp[i + 1] = a;
                    tmp[i + 2] = a;
                    tmp[i + 3] = 0xFF;
                }
                Marshal.Copy(tmp, 0, data.Scan0 + y * data.Stride, tmp.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        // The file is always saved as PNG, whatever extension path has.
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
}
