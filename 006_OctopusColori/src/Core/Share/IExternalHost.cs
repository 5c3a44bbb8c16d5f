/*
 * Names a share destination by labels and id, and shares a prompt effect there.
 */
using Octopus.Colori.Correction;

namespace Octopus.Colori.Core.Share;

public interface IExternalHost {
    string Label { get; }
    string ShortLabel { get; }
    string Id { get; }
    string PostShareInstructions { get; }

    void Share(IApplication application, PromptEffect effect);
}
