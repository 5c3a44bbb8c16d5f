/*
 * Holds the result of Clone() on a correction state as a clipboard entry labelled "Correction
 * State".
 */
using Octopus.Colori.Core;
using Octopus.Colori.Correction;

namespace Octopus.Colori.UI.Clipboard;

internal class CorrectionState : IClipboard
{
    public string Description => "Correction State";

    public IState Data { get; }

    public CorrectionState(IState data)
    {
        this.Data = data.Clone();
    }
}
