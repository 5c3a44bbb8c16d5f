/*
 * A temperature effect that exposes its saturation, temperature and tint sliders as properties,
 * each read by id through the base class. The parameterless constructor builds the controls and
 * gives the temperature and tint sliders color gradients. The serializable constructor runs it
 * first, then copies the three stored values into the matching range controls. The white balance
 * control is not restored from the serialized form.
 */
using OpenTK.Mathematics;

using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction.Effects.Controls;

namespace Octopus.Colori.Correction.Effects;

public class Temperature : InternalEffect
{
    public static float SaturationSensitivity
    {
        get => 0.01f;
    }

    public static float TemperatureSensitivity
    {
        get => 50;
    }

    public static float TintSensitivity
    {
        get => 1.5f;
    }

    public float Saturation
    {
        // If the control is missing this gives 0, not the slider's initial value of 100.
        get => RangeControlValue("saturation") ?? 0f;
    }

    public float TemperatureOffset
    {
        get => RangeControlValue("temperature") ?? 0f;
    }

    public float TintOffset
    {
        get => RangeControlValue("tint") ?? 0f;
    }

    public Temperature() : base("Temperature")
    {
        // Saturation starts at 100 on a 0 to 200 range, so 100 is its neutral value, while
        // temperature and tint are centred on 0 within -100 to 100.
        Controls =
        [
            new WhiteBalance(),
            new Slider("temperature", "Temperature", -100, 100, 0)
            {
                MinValueColor = new Color4(64, 128, 192, 255),
                CenterValueColor = new Color4(128, 128, 128, 255),
                MaxValueColor = new Color4(192, 128, 64, 255)
            },
            new Slider("tint", "Tint", -100, 100, 0)
            {
                MinValueColor = new Color4(64, 160, 64, 255),
                CenterValueColor = new Color4(128, 128, 128, 255),
                MaxValueColor = new Color4(192, 64, 128, 255)
            },
            new Slider("saturation", "Saturation", 0, 200, 100)
        ];
    }

    public Temperature(SerializableTemperature serializable) : this()
    {
        if (ControlById("saturation") is IRangeControl saturation)
        {
            saturation.Value = serializable.Saturation;
        }
        if (ControlById("temperature") is IRangeControl temperature)
        {
            temperature.Value = serializable.TemperatureOffset;
        }
        if (ControlById("tint") is IRangeControl tint)
        {
            tint.Value = serializable.TintOffset;
        }
    }
}
