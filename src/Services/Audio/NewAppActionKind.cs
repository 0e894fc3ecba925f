/*
 * Action applied to a new app's audio: none, a volume setting, or mute.
 */
namespace SydaFen.Services.Audio;

internal enum NewAppActionKind
{
    None,
    SetVolume,
    Mute
}
