/*
 * Builds an OpenAI Responses request from system context strings followed by the user prompt, runs
 * it on a thread-pool task, and wraps the result in a ChatGptResponse. With a streaming callback
 * it reads updates as they arrive; without one it blocks on the async call. Any exception is
 * traced and turns into a null result.
 */
using OpenAI.Responses;
using System.Diagnostics;
using System.Collections.Generic;

namespace Octopus.Colori.ML.OpenAI.Language;

public class ChatGptRequest : Octopus.Colori.ML.Language.IRequest
{
	public string[] PromptContext { get; set; }

	public string Prompt { get; set; }
	public float Temperature { get; set; }

	public ChatGptRequest()
    {
        PromptContext = [];
        Prompt = string.Empty;
        Temperature = 0.0f;
	}

	public System.Threading.Tasks.Task<Octopus.Colori.ML.Language.IResponse> Post(Octopus.Colori.ML.Language.ISession session, System.Action<string> streamingTextOutput = null, System.Threading.CancellationToken cancellationToken = default)
	{
		return System.Threading.Tasks.Task.Run<Octopus.Colori.ML.Language.IResponse>(() =>
		{
			IList<ResponseItem> responseItems = [];
			foreach (string context in PromptContext)
			    responseItems.Add(ResponseItem.CreateSystemMessageItem(context));
			responseItems.Add(ResponseItem.CreateUserMessageItem(Prompt));

            CreateResponseOptions options = new(session.Model, responseItems);
			try
			{
				if (streamingTextOutput != null)
				{
					// The session cast sits inside the try, so a session that is not a
					// ChatGptSession yields null rather than throwing.
					var result = ((ChatGptSession)session).Client.CreateResponseStreaming(options, cancellationToken);
					string text = string.Empty;
					foreach (var update in result)
					{
						if(update is StreamingResponseOutputTextDeltaUpdate delta)
						{
							// The callback always receives the whole text so far, not the new
							// piece: deltas "He" then "llo" report "He" then "Hello".
							text += delta.Delta;

							streamingTextOutput?.Invoke(text);
						}
						else if(update is StreamingResponseOutputTextDoneUpdate done) {
						    text = done.Text;

							streamingTextOutput?.Invoke(text);
						}
						else if(update is StreamingResponseCompletedUpdate completed)
							return new ChatGptResponse(completed.Response, (ChatGptSession)session);
					}

					// Reached only if the stream ends without a completed update, so the partial
					// text comes back with Complete false.
					return new ChatGptResponse(text, (ChatGptSession)session);
				}
				else
					return new ChatGptResponse(((ChatGptSession)session).Client.CreateResponseAsync(options, cancellationToken).Result, (ChatGptSession)session);
			}
			catch(System.Exception exception) {
				Trace.WriteLine("create response failed: " + exception.Message);
				return null;
			}
		}, cancellationToken);
	}
}
