namespace Octopus.Colori.ML.Language;

/// <summary>
/// One prompt with its context lines; Post sends it and hands the text so far to the callback as
/// it streams.
/// </summary>
public interface IRequest
{
	string[] PromptContext { get; set; }

	string Prompt { get; set; }

	float Temperature { get; set; }

	Task<IResponse> Post(ISession session, Action<string>? streamingTextOutput = null, CancellationToken cancellationToken = default);
}
