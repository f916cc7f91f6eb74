namespace WelleZo;

/// <summary>
/// Whether Windows Hello can be used for device unlock right now. Anything other than Available
/// hides the device-unlock actions on the lock screen.
/// </summary>
internal enum DeviceUnlockAvailability
{
    Available,
    Unavailable
}
