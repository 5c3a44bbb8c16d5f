/*
 * Posts a prompt to the generate endpoint and reads the reply as a server-sent event stream. Post
 * runs on a background task. It authenticates through the session's connection, posts JSON holding
 * the session model, context, prompt and temperature, then reads the body line by line, appending
 * each data chunk's text field. The result is marked complete only when a [DONE] marker arrives.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Octopus.Colori.ML;
using Octopus.Colori.ML.Language;
using Octopus.Colori.Server.Api;

namespace Octopus.Colori.ML.Proxy.Language;

class Request : IRequest
{
    public string[] PromptContext { get; set; }
    public string Prompt { get; set; }
    public float Temperature { get; set; }
    
    public Request()
    {
        PromptContext = [];
        Prompt = string.Empty;
        Temperature = 0.0f;
    }

    public Task<IResponse> Post(ISession session, Action<string>? streamingTextOutput = null, CancellationToken cancellationToken = default)
    {
        var proxySession = (session as Session)!;
        return Task.Run<IResponse>(async () =>
        {
            // A failed authentication returns a 401 Response with null Text, and nothing is
            // posted.
            if (!proxySession.Connection.Authenticate())
            {
                return new Response(System.Net.HttpStatusCode.Unauthorized);
            }

            var request = new GenerativeLanguageRequest(proxySession.Model, PromptContext, Prompt, Temperature);
            var requestPayload = JsonSerializer.Serialize(request);
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, Endpoints.Generate.Path())
            {
                Content = new StringContent(requestPayload, Encoding.UTF8, "application/json"),
            };
            // ResponseHeadersRead returns once the headers arrive, so the body can be read as it
            // streams instead of being buffered whole.
            using var response = proxySession.Connection.Send(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new Response(response.StatusCode);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var reader = new StreamReader(stream);
            var accumulated = new StringBuilder();
            string? currentEvent = null;

            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                // A blank line ends an event, so the event name does not carry into the next one.
                if (line.Length == 0)
                {
                    currentEvent = null;
                    continue;
                }

                if (line.StartsWith("event: "))
                {
                    currentEvent = line.Substring("event: ".Length);
                    continue;
                }

                if (!line.StartsWith("data: "))
                {
                    continue;
                }

                var data = line.Substring("data: ".Length);
                // Any data line under an error event stops reading and returns the text gathered
                // so far as incomplete, still with status OK.
                if (currentEvent == "error")
                {
                    return new Response(accumulated.ToString(), complete: false);
                }
                if (data == "[DONE]")
                {
                    return new Response(accumulated.ToString(), complete: true);
                }

                try
                {
                    using var doc = JsonDocument.Parse(data);
                    if (doc.RootElement.TryGetProperty("text", out var textElement))
                    {
                        var text = textElement.GetString() ?? string.Empty;
                        accumulated.Append(text);
                        // The callback receives the full text so far, not just the new chunk:
                        // chunks "Hel" then "lo" produce calls with "Hel" then "Hello".
                        streamingTextOutput?.Invoke(accumulated.ToString());
                    }
                }
                catch (JsonException)
                {
                    // Skip malformed JSON chunks
                }
            }

            // The stream ended without [DONE], so the text is returned but marked incomplete.
            return new Response(accumulated.ToString(), complete: false);
        }, cancellationToken);
    }
}
