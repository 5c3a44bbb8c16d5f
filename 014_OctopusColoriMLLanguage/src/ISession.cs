namespace Octopus.Colori.ML.Language;

/// <summary>
/// A conversation with one language model; each request it creates goes to that model.
/// </summary>
public interface ISession
{
	string Model { get; }

	IRequest CreateRequest();
}
