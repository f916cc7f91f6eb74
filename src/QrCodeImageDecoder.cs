/*
 * Decodes a QR code from an image file. The file type and encoded byte size are checked first,
 * then the decoder reports the stored dimensions, and DecodeSize turns them into a scaled size
 * within the decode caps. BGRA pixels are fetched at that size with EXIF orientation applied, and
 * OrientedDecodeSize swaps the scaled width and height when orientation turns the image sideways.
 * The pixels then go to DecodeBgraPixels for ZXing recognition. The pixel buffer is zeroed in a
 * finally block whether decoding succeeds or throws.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using ZXing;
using ZXing.Common;

namespace WelleZo;

internal static class QrCodeImageDecoder
{
    /// <summary>
    /// Limit on the file's stored size, 10 MiB; a zero-byte file is rejected by the same check.
    /// </summary>
    internal const ulong MaximumEncodedBytes = 10UL * 1024UL * 1024UL;
    /// <summary>
    /// Source limits apply to the stored image before any scaling, so oversized images are refused
    /// rather than shrunk.
    /// </summary>
    internal const uint MaximumSourceDimension = 8192;
    internal const ulong MaximumSourcePixels = 20_000_000UL;
    /// <summary>
    /// Decode limits bound the buffer handed to ZXing; DecodeBgraPixels checks them again because
    /// it can be called directly.
    /// </summary>
    internal const uint MaximumDecodeDimension = 2048;
    internal const ulong MaximumDecodePixels = 4_000_000UL;
    internal const int MaximumPayloadCharacters = 16_384;

    internal static async Task<string> DecodeAsync(StorageFile file)
    {
        var extension = file.FileType.ToLowerInvariant();
        if (extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".webp")
            throw new InvalidOperationException("Unsupported QR image; use PNG, JPEG, or WebP.");
        var properties = await file.GetBasicPropertiesAsync();
        if (properties.Size == 0 || properties.Size > MaximumEncodedBytes)
            throw new InvalidOperationException("QR image exceeds the 10 MiB encoded-size limit.");
        using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Throws when the source is empty or exceeds the source caps, before any pixel data is
        // allocated.
        var size = DecodeSize(decoder.PixelWidth, decoder.PixelHeight);
        var transform = new BitmapTransform { ScaledWidth = size.Width, ScaledHeight = size.Height, InterpolationMode = BitmapInterpolationMode.Fant };
        PixelDataProvider provider = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        // The detached array is owned here, which is what lets the finally block wipe it.
        var pixels = provider.DetachPixelData();
        try
        {
            // The transform's scaled size is given in stored orientation, so after EXIF rotation
            // the buffer's real width and height may be transposed.
            var decodeSize = OrientedDecodeSize(
                size.Width, size.Height, decoder.PixelWidth, decoder.PixelHeight,
                decoder.OrientedPixelWidth, decoder.OrientedPixelHeight);
            return DecodeBgraPixels(pixels, (int)decodeSize.Width, (int)decodeSize.Height);
        }
        finally { CryptographicOperations.ZeroMemory(pixels); }
    }

    /// <summary>
    /// Swaps only for a non-square source whose oriented size is its stored size transposed. For
    /// example, stored 4000x3000 and oriented 3000x4000 turn a decode size of 2048x1536 into
    /// 1536x2048. A square image keeps its order because a quarter turn leaves its dimensions
    /// unchanged.
    /// </summary>
    internal static (uint Width, uint Height) OrientedDecodeSize(uint decodeWidth, uint decodeHeight, uint sourceWidth, uint sourceHeight, uint orientedWidth, uint orientedHeight)
        => sourceWidth != sourceHeight && orientedWidth == sourceHeight && orientedHeight == sourceWidth
            ? (decodeHeight, decodeWidth)
            : (decodeWidth, decodeHeight);

    internal static (uint Width, uint Height) DecodeSize(uint width, uint height)
    {
        ulong pixels = (ulong)width * height;
        if (width == 0 || height == 0 || width > MaximumSourceDimension || height > MaximumSourceDimension ||
            pixels > MaximumSourcePixels) throw new InvalidOperationException("QR image dimensions exceed the safe decoding limit.");
        // The scale is the smallest of 1, the two per-axis caps and the square root of the pixel
        // cap, so it never enlarges. For 3000x3000 (9,000,000 pixels), 2048/3000 ≈ 0.683 and
        // √(4,000,000/9,000,000) ≈ 0.667, giving roughly 2000x2000.
        double scale = Math.Min(1.0, Math.Min(MaximumDecodeDimension / (double)width, Math.Min(MaximumDecodeDimension / (double)height, Math.Sqrt(MaximumDecodePixels / (double)pixels))));
        // Max(1) keeps a thin image from flooring to zero, e.g. 1x8192 scales by 0.25 and its
        // width stays 1.
        return (Math.Max(1, (uint)Math.Floor(width * scale)), Math.Max(1, (uint)Math.Floor(height * scale)));
    }

    internal static string DecodeBgraPixels(byte[] pixels, int width, int height)
    {
        // The buffer must hold exactly four bytes per pixel for the stated size.
        if (width <= 0 || height <= 0 || width > MaximumDecodeDimension || height > MaximumDecodeDimension ||
            (ulong)((long)width * height) > MaximumDecodePixels || pixels.Length != checked(width * height * 4))
            throw new InvalidOperationException("Decoded QR image exceeds the safe pixel limit.");

        // Restricted to QR codes, with TryHarder giving ZXing a slower, more thorough search.
        var reader = new BarcodeReaderGeneric { Options = new DecodingOptions { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true } };
        var result = reader.Decode(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32));
        // A result with blank text is treated the same as finding no code.
        if (result is null || string.IsNullOrWhiteSpace(result.Text)) throw new InvalidOperationException("No QR code found in image.");
        // Same text cap as the encoder's MaximumPayloadCharacters.
        if (result.Text.Length > MaximumPayloadCharacters) throw new InvalidOperationException("The QR payload exceeds the safe text limit.");
        return result.Text;
    }
}
