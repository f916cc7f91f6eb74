using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Security.Credentials.UI;
using Windows.System;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Windows Hello device unlock for the open vault: its enrollment on this device, whether
    /// Windows Hello can verify the user now, and the signed-in Windows user's picture and name for
    /// the lock screen. Nothing stores a step-up requirement, so each reads as off.
    /// </summary>
    private sealed class DeviceUnlockService(MainWindow owner) : IDeviceUnlockService
    {
        public bool IsEnrolled() =>
            owner.currentVaultId is { } vaultId && WindowsHelloDeviceUnlockStore.HasEnrollment(vaultId);

        public bool GetRequireWindowsHelloAfterInactivity() => false;

        public bool GetRequireWindowsHelloForClipboard() => false;

        public bool GetRequireWindowsHelloForSensitiveReveal() => false;

        public bool GetRequireWindowsHelloForRecoveryOperations() => false;

        /// <summary>
        /// Asks the verifier the store's prompts use. Waits without awaiting, as the store does, so
        /// the UI thread does not post a continuation back to itself.
        /// </summary>
        public DeviceUnlockAvailability GetAvailability() =>
            UserConsentVerifier.CheckAvailabilityAsync().AsTask().GetAwaiter().GetResult() == UserConsentVerifierAvailability.Available
                ? DeviceUnlockAvailability.Available
                : DeviceUnlockAvailability.Unavailable;

        /// <summary>
        /// Null when Windows names no signed-in user or no picture for it. The awaits come back to
        /// the UI thread, where the bitmap is made.
        /// </summary>
        public async Task<LockDisplayImage?> ResolveLockDisplayImageAsync()
        {
            if ((await User.FindAllAsync()).FirstOrDefault() is not { } user) return null;
            var picture = await user.GetPictureAsync(UserPictureSize.Size208x208);
            if (picture is null) return null;
            using var stream = await picture.OpenReadAsync();
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            return new LockDisplayImage(bitmap, await user.GetPropertyAsync(KnownUserProperties.DisplayName) as string);
        }
    }
}
