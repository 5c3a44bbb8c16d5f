/*
 * Selects the audio backend; Default is the same value as SoundFlow.
 */
namespace Octopus.Colori.Audio;

public enum Api
{
    SoundFlow,
    Default = SoundFlow
}
