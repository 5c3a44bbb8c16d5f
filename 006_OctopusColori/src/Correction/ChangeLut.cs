/*
 * Undoable change that sets the state's LUT, its custom LUT path, or both; a null argument leaves
 * that setting untouched.
 */
using System;
using Octopus.Colori.Core;
using Octopus.Colori.GPU;

namespace Octopus.Colori.Correction;

public class ChangeLut(Lut? lut = null, Uri? customLutPath = null) : IStateChange
{
    private Lut? Lut { get; set; } = lut;
    private Uri? CustomLutPath { get; set; } = customLutPath;

    public string Description => "Change LUT";

    public void Apply(IState state)
    {
        if (Lut != null) state.Lut = (Lut)Lut;
        if (CustomLutPath != null) state.CustomLutPath = CustomLutPath;
    }

    public IStateChange Reverse(in IState state)
    {
        // The reverse records only the settings this change touches, read from the state passed
        // in, so undo leaves the other setting alone.
        var change = new ChangeLut();

        if (Lut != null)
        {
            change.Lut = state.Lut;
        }

        if (CustomLutPath != null)
        {
            change.CustomLutPath = state.CustomLutPath;
        }

        return change;
    }
}
