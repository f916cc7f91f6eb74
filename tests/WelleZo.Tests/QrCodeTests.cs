/*
 * Round-trips an otpauth URI through QR pixel encoding and decoding. The decoded text then goes to
 * the TOTP editor parser, and its preview code is compared with the code of an item saved from the
 * same URI.
 */
namespace WelleZo.Tests;

public class QrCodeTests
{
    const string Uri = "otpauth://totp/Example:alice@example.com?secret=JBFHX9CSUMMI2IFV&issuer=Example";

    [Fact]
    public void EncodedPixelsDecodeToThePayload()
    {
        var image = QrCodeImageEncoder.EncodeBgraPixels(Uri);
        Assert.Equal(Uri, QrCodeImageDecoder.DecodeBgraPixels(image.Pixels, image.Width, image.Height));
        // The dimensions must agree with the pixel buffer; a height one row too large throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => QrCodeImageDecoder.DecodeBgraPixels(image.Pixels, image.Width, image.Height + 1));
    }

    [Fact]
    public void AScannedCodeIsPreviewedAsTheSavedItemWillGenerateIt()
    {
        var image = QrCodeImageEncoder.EncodeBgraPixels(Uri);
        var pending = PassaryCoreBridge.ParseTotpEditorInput(QrCodeImageDecoder.DecodeBgraPixels(image.Pixels, image.Width, image.Height));
        // The URI names neither digits nor period, so the parser's values of 6 and 30 are its
        // defaults.
        Assert.Equal(("Example", "alice@example.com", 6, 30), (pending.Issuer, pending.AccountName, pending.Digits, pending.Period));

        var session = PassaryCoreBridge.CreateEmptySession("correct horse battery", null).Summary!.SessionId;
        // ItemEditInput is positional: the TOTP URI is the fifteenth argument and the null! slots
        // are left unset here.
        Assert.True(PassaryCoreBridge.AddItem(session, new ItemEditInput(null!, "Example", "login", "alice", "pw", "", "exact-host",
            [], [], [], null!, [], null!, false, Uri, [], false, null!, null!, [])).Ok);
        var itemId = PassaryCoreBridge.ItemSummaries(session).Items!.Single().Id;
        // A 30-second step may turn between the two codes; it cannot turn twice in a row.
        var matches = Enumerable.Range(0, 2).Any(_ =>
            PassaryCoreBridge.GenerateTotpPreview(pending) == PassaryCoreBridge.TotpCode(session, itemId, null).Code);
        Assert.True(matches);
    }
}
