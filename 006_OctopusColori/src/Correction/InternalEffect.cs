/*
 * Base for built-in effects whose controls a subclass supplies. It reports whether every control
 * sits at its default, copies range and color values from another instance by control id, looks up
 * controls by id, and clones with its own copies of the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Controls;

namespace Octopus.Colori.Correction;

public abstract class InternalEffect(string name) : IEffect
{
    public string Name { get; private set; } = name;
    public bool Bypass { get; set; } = false;
    public IReadOnlyList<IControl> Controls { get; protected set; } = [];
    public string? Icon => null;
    
    public bool IsDefaults
    {
        get
        {
            // Gamma, Lut and WhiteBalance controls never count as changed; any other control type
            // throws NotImplementedException.
            foreach (var control in Controls)
            {
                switch (control)
                {
                    case IRangeControl c:
                    {
                        if (c.Value != c.DefaultValue) return false;
                        break;
                    }
                    
                    case ColorPicker c:
                    {
                        if (c.Value != c.DefaultValue) return false;
                        break;
                    }
                    
                    case Effects.Controls.Gamma:
                    case Effects.Controls.Lut:
                    case Effects.Controls.WhiteBalance:
                        break;
                    
                    default:
                        throw new NotImplementedException();
                }
            }

            return true;
        }
    }

    public void CopyValuesFrom(InternalEffect from)
    {
        foreach (var control in Controls)
        {
            switch (control)
            {
                case IRangeControl c:
                {
                    // Values are matched by id, not position. A control that the source lacks, or
                    // holds under another type, keeps its value.
                    var value = from.RangeControlValue(control.Id);
                    if (value == null) continue;
                    
                    c.Value = value.Value;
                    break;
                }
                
                case ColorPicker c:
                {
                    var value = from.ColorControlValue(control.Id);
                    if (value != null) c.Value = value.Value;
                    break;
                }
                
                // Gamma, Lut, WhiteBalance and any other controls are not copied.
                default: continue;
            }
        }
    }
    
    public float? RangeControlValue(string controlId)
    {
        foreach (var control in Controls)
        {
            if (control is IRangeControl c && c.Id == controlId) return c.Value;
        }
        
        return null;
    }
    
    public Color4? ColorControlValue(string controlId)
    {
        foreach (var control in Controls)
        {
            if (control is ColorPicker c && c.Id == controlId) return c.Value;
        }
        
        return null;
    }
    
    public IControl? ControlById(string id)
    {
        foreach (var control in Controls)
        {
            if (control.Id == id) return control;
        }
        
        return null;
    }
 
    public IEffect Clone()
    {
        // MemberwiseClone shares the controls list, so the list is rebuilt from cloned controls
        // and edits to the clone do not reach the original.
        var clone = (InternalEffect)MemberwiseClone();
        clone.Controls = Controls
            .Select(c => c.Clone())
            .ToList();

        return clone;
    }
}
