/*
 * Authenticates and sends HTTP requests for language sessions; Request calls Authenticate before
 * each Send.
 */
namespace Octopus.Colori.ML.Proxy;

public interface IConnection
{
    bool Authenticate();
    HttpResponseMessage Send(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken);
    HttpResponseMessage Send(HttpRequestMessage request, HttpCompletionOption completionOption);
}
