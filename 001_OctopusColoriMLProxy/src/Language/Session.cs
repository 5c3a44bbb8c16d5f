/*
 * Binds a model name to a connection, and Request.Post reads both back from this session when it
 * sends.
 */
using Octopus.Colori.ML;
using Octopus.Colori.ML.Language;

namespace Octopus.Colori.ML.Proxy.Language;

public class Session : ISession
{
    public string Model { get; }
    internal IConnection Connection { get; }

    public Session(IConnection connection, string model)
    {
        Connection = connection;
        Model = model;
    }
    
    public IRequest CreateRequest()
    {
        return new Request();
    }
}
