/*
 * Immutable result pairing a guidance pass flag with guidance messages.
 */
namespace WelleZo
{
    internal sealed record MasterPasswordAssessment(bool MeetsGuidance, string[] Guidance);
}
