namespace WelleZo.Tests;

public class QrCodeTests
{
    [Fact]
    public void EncodedPixelsDecodeToThePayload()
    {
        const string uri = "otpauth://totp/Example:alice@example.com?secret=JBSWY3DPEHPK3PXP&issuer=Example";
        var image = QrCodeImageEncoder.EncodeBgraPixels(uri);
        Assert.Equal(uri, QrCodeImageDecoder.DecodeBgraPixels(image.Pixels, image.Width, image.Height));
        Assert.Throws<InvalidOperationException>(() => QrCodeImageDecoder.DecodeBgraPixels(image.Pixels, image.Width, image.Height + 1));
    }
}
