namespace Octopus.Colori.Correction;

// A command that can be applied (applied forwards or in reverse)
// to mutate the correction state.
//
public interface IStateChange {
    // Short description of the change, suitable for undo/redo labels.
    //
    string Description { get; }
        
    // Apply the change forwards.
    //
    void Apply(IState state);

    // Apply the change in reverse, restoring the state back to what it was
    // before the change was applied the first time.
    //
    IStateChange Reverse(in IState state);
}
