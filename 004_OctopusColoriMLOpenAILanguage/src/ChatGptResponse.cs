/*
 * Holds a response's text and whether it finished; building from a ResponseResult also asks the
 * service to delete the stored response and ignores any failure.
 */
using OpenAI.Responses;

namespace Octopus.Colori.ML.OpenAI.Language;

public class ChatGptResponse : Octopus.Colori.ML.Language.IResponse
{
	public string Text { get; private set; }
	public bool Complete { get; private set; }

    public ChatGptResponse(ResponseResult response, ChatGptSession session) {
		Text = response.GetOutputText();

		try
		{
			session.Client.DeleteResponse(response.Id);
		}
		catch { }

		Complete = true;
    }

	public ChatGptResponse(string text, ChatGptSession session, bool complete = false)
	{
		Text = text;
		Complete = complete;
	}
}
