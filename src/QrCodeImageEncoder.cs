/*
 * Renders a text payload as a QR code bitmap through ZXing's pixel-data writer. The payload must
 * be non-blank and within 16,384 characters, and the requested square size must be between 128 and
 * 2048. It returns the rendered pixels together with the width and height the writer reports.
 */
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using ZXing.Rendering;

namespace WelleZo;

/// <summary>
/// Pixel buffer paired with the dimensions reported by the ZXing renderer.
/// </summary>
internal sealed record QrCodePixels(byte[] Pixels, int Width, int Height);

internal static class QrCodeImageEncoder
{
    internal const int DefaultSize = 320;
    /// <summary>
    /// Matches the decoder's text cap, so a payload accepted here passes the decoder's length
    /// check.
    /// </summary>
    internal const int MaximumPayloadCharacters = 16_384;

    internal static QrCodePixels EncodeBgraPixels(string payload, int size = DefaultSize)
    {
        if (string.IsNullOrWhiteSpace(payload)) throw new InvalidOperationException("A QR payload is required.");
        if (payload.Length > MaximumPayloadCharacters) throw new InvalidOperationException("The QR payload exceeds the safe text limit.");
        if (size is < 128 or > 2048) throw new InvalidOperationException("The QR image size is outside the safe display range.");

        // Two-module quiet zone, UTF-8 text and error-correction level M.
        var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new QrCodeEncodingOptions { Width = size, Height = size, Margin = 2, CharacterSet = "UTF-8", ErrorCorrection = ErrorCorrectionLevel.M } };
        PixelData rendered = writer.Write(payload);
        return new QrCodePixels(rendered.Pixels, rendered.Width, rendered.Height);
    }
}
