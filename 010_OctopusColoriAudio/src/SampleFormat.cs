/*
 * Sample encodings, with BE members for big-endian layouts.
 */
namespace Octopus.Colori.Audio;

public enum SampleFormat
{
    Unset = -2,
    /// <summary>
    /// This member implicitly takes -1, so U16 starts at 0.
    /// </summary>
    Unknown,
    U16,
    S16,
    U24,
    S24,
    U24Packed,
    S24Packed,
    U32,
    S32,
    U16BE,
    S16BE,
    U24BE,
    S24BE,
    U24PackedBE,
    S24PackedBE,
    U32BE,
    S32BE,
    F32,
    UnsignedInteger8,
    /// <summary>
    /// SignedFloat32 and Float32 are aliases that share the F32 value.
    /// </summary>
    SignedFloat32 = F32,
    Float32 = F32,
}
