namespace Octopus.Colori.ML.Language;

/// <summary>
/// The reply text, and whether the model finished it.
/// </summary>
public interface IResponse
{
	string? Text { get; }

	bool Complete { get; }
}
