/*
 * Playback states; Idle aliases Stopped, which is 0 and so the default.
 */
namespace Octopus.Colori.Audio;

public enum State
{
    Stopped,
    Playing,
    Paused,
    Idle = Stopped,
}
