/*
 * Undoable change that sets or clears the state's explicit gamma space; Reverse records the value
 * the state holds when Reverse is called.
 */
using Octopus.Colori.GPU;

namespace Octopus.Colori.Correction;

public class ChangeGamma(GammaSpace? gammaSpace) : IStateChange
{
    private GammaSpace? GammaSpace { get; set; } = gammaSpace;

    public string Description => "Change Gamma";

    public void Apply(IState state)
    {
        state.ExplicitGammaSpace = GammaSpace;
    }

    public IStateChange Reverse(in IState state)
    {
        return new ChangeGamma(state.ExplicitGammaSpace);
    }
}
