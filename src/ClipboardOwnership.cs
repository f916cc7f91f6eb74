using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;

namespace WelleZo;

/// <summary>
/// Remembers which clipboard content this window put there, so a timed clear wipes only that copy
/// and never something copied since. Windows raises the clipboard sequence number on every
/// change; the number read right after a copy identifies it.
/// </summary>
internal sealed class ClipboardOwnership
{
    uint ownedSequence;

    /// <summary>False when Windows reports no sequence number (0), so the copy cannot be tracked.</summary>
    public bool RecordSystemClipboard()
    {
        ownedSequence = GetClipboardSequenceNumber();
        return ownedSequence != 0;
    }

    /// <summary>
    /// Clears the clipboard only while it still holds the recorded copy. The record is dropped
    /// either way, so a later call never clears newer content.
    /// </summary>
    public bool TryClearSystemClipboard()
    {
        var owned = ownedSequence != 0 && GetClipboardSequenceNumber() == ownedSequence;
        ownedSequence = 0;
        if (!owned) return false;
        Clipboard.Clear();
        return true;
    }

    [DllImport("user32.dll")]
    static extern uint GetClipboardSequenceNumber();
}
