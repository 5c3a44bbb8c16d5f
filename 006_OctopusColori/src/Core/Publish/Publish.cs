using Octopus.Colori.GPU.Compute;
using System.Linq.Expressions;

namespace Octopus.Colori.Core.Publish
{
    public interface IConfiguration
    {
        string Filename { get; }
        Container VideoContainer { get; }
        Uri VideoOutputFolder { get; }
        Uri ImageOutputFolder { get; }
        Codec VideoCodec { get; }
        Codec ImageCodec { get; }
        Codec AudioCodec { get; }
        string VideoQualityPreset { get; }
        Dictionary<string, string> CustomQuality { get; }

        Resize Resize { get; }

        /// <summary>
        /// Both sizes are nullable, so either one can be absent.
        /// </summary>
        int? ResizeWidth { get; }

        int? ResizeHeight { get; }

        IConfiguration Clone();
    }

    public interface IItemPublisher
    {
        IPublishable Item { get; }

        double WorkSize { get; }

        event EventHandler Started;

        event EventHandler<Progress> Progressed;

        event EventHandler<Uri> Completed;

        event EventHandler<Tuple<Error, string>> Failed;

        Uri OutputPath(ILicense license, IConfiguration configuration);

        /// <summary>
        /// Returns nothing. The result arrives through Completed with the output Uri, or through
        /// Failed with an Error and a message.
        /// </summary>
        void Publish(ILicense license, IUser user, IConfiguration configuration, IContext computeContext);

        void Abort();
    }

    public interface IPublishable
    {
        bool Publish { get; set; }

        State PublishState { get; set; }

        Progress PublishProgress { get; set; }

        event EventHandler<State> PublishStateChanged;

        event EventHandler<Progress> PublishProgressChanged;

        /// <summary>
        /// Creates a formal publisher instance
        /// </summary>
        /// <returns>A new publisher instance</returns>
        IItemPublisher CreatePublisher();
    }
}
