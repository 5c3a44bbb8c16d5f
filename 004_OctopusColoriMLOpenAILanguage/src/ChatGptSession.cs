/*
 * Holds the model name and a Responses client built from the OPENAI_API_KEY environment variable;
 * ChatGptRequest reads both when posted.
 */
using OpenAI.Responses;

namespace Octopus.Colori.ML.OpenAI.Language;

public class ChatGptSession : Octopus.Colori.ML.Language.ISession
{
    public string Model { get; }
    internal ResponsesClient Client { get; private set; }

    public ChatGptSession(string model) {
        Model = model;
        Client = new ResponsesClient(System.Environment.GetEnvironmentVariable("OPENAI_API_KEY"));
    }

	public Octopus.Colori.ML.Language.IRequest CreateRequest()
    {
        return new ChatGptRequest();
    }
}
