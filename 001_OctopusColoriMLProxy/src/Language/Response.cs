/*
 * Carries the outcome of a language request: the HTTP status, the generated text, and whether the
 * stream finished with its end marker. The status-only constructor leaves Text null, while the
 * text constructor defaults to OK and complete.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Octopus.Colori.ML;
using Octopus.Colori.ML.Language;

namespace Octopus.Colori.ML.Proxy.Language;

public class Response : IResponse
{
    public bool Complete { get; private set; }
    public string? Text { get; }
    public System.Net.HttpStatusCode StatusCode { get; }

    internal Response(System.Net.HttpStatusCode statusCode)
    {
        Text = null;
        Complete = false;
        StatusCode = statusCode;
    }

    internal Response(string text, bool complete = true, System.Net.HttpStatusCode statusCode = System.Net.HttpStatusCode.OK)
    {
        Text = text;
        Complete = complete;
        StatusCode = statusCode;
    }
}
