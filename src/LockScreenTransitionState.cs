namespace WelleZo;

/// <summary>
/// The stage the lock screen shows. Locked is the resting state: the vault card with the master
/// password form, as set when no device unlock is enrolled.
/// </summary>
internal enum LockScreenTransitionState
{
    Locked
}
