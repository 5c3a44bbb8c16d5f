/*
 * Converts sample formats between the Colori and SoundFlow enums, in both directions. Only two
 * formats are mapped, and any other value throws NotSupportedException.
 */
namespace Octopus.Colori.Audio.SoundFlow
{
    internal static class Extensions
    {
        internal static global::SoundFlow.Enums.SampleFormat ToSoundFlow(this SampleFormat format)
        {
            switch (format)
            {
                case SampleFormat.UnsignedInteger8: return global::SoundFlow.Enums.SampleFormat.S16;
                case SampleFormat.SignedFloat32: return global::SoundFlow.Enums.SampleFormat.F32;
                default: throw new NotSupportedException($"Sample format {format} is not supported.");
            }
        }

        /// <summary>
        /// Inverse of ToSoundFlow, so OutputDevice.SampleFormat reports the format that was passed
        /// when the device was created.
        /// </summary>
        internal static SampleFormat ToColori(this global::SoundFlow.Enums.SampleFormat format)
        {
            switch (format)
            {
                case global::SoundFlow.Enums.SampleFormat.S16: return SampleFormat.UnsignedInteger8;
                case global::SoundFlow.Enums.SampleFormat.F32: return SampleFormat.SignedFloat32;
                default: throw new NotSupportedException($"Sample format {format} is not supported.");
            }
        }
    }
}
