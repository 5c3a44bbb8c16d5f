/*
 * Holds the zoom mode, scale fraction and view origin. Each Change call stores only the values
 * that differ and raises Changed once, listing every field it updated. Only mode and percent are
 * serialized.
 */
using System.Text.Json.Serialization;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI;

public class ZoomState
{
    [JsonInclude]
    public ZoomMode Mode { get; private set; }

    [JsonInclude]
    public float Percent { get; private set; }

    /// <summary>
    /// This is not serialized, so after loading it is the zero vector until a Change call sets it.
    /// </summary>
    [JsonIgnore]
    public Vector2 Origin { get; private set; }

    public event EventHandler<ZoomStateChange[]>? Changed;

    [JsonConstructor]
    public ZoomState()
    {
        Mode = ZoomMode.FitWindow;
        Percent = 1.0f;
    }

    public void Change(ZoomMode mode)
    {
        if (mode != Mode)
        {
            Mode = mode;
            Changed?.Invoke(this, new[] { ZoomStateChange.Mode });
        }
    }

    /// <summary>
    /// A null argument leaves that field alone. If nothing differs, Changed is not raised.
    /// </summary>
    public void Change(Vector2? origin, float? percent = null, ZoomMode? mode = null)
    {
        IList<ZoomStateChange> changed = new List<ZoomStateChange>();
        if (origin.HasValue == true && origin != Origin)
        {
            Origin = origin.Value;
            changed.Add(ZoomStateChange.Origin);
        }

        if (percent.HasValue == true && percent != Percent)
        {
            Percent = percent.Value;
            changed.Add(ZoomStateChange.Percent);
        }

        if (mode.HasValue == true && mode != Mode)
        {
            Mode = mode.Value;
            changed.Add(ZoomStateChange.Mode);
        }

        if (changed.Count > 0)
        {
            Changed?.Invoke(this, changed.ToArray());
        }
    }

    public string Label(bool shortLabel = false)
    {
        // Percent is a fraction. For example, 1.5 gives "150%" and 0.333 gives "33%". The other
        // modes use their own label.
        return Mode == ZoomMode.Free ? $"{(int)Math.Round(Percent * 100)}%" : Mode.Label(shortLabel);
    }
}
