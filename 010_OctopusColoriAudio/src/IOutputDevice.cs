/*
 * Output device that builds a stream from track properties and a provider callback.
 */
namespace Octopus.Colori.Audio;

public interface IOutputDevice : IDevice
{

    IStream CreateStream(ITrackProperties configuration, AudioProviderDelegate audioProvider);

}
