/*
 * Gives access to licensed capabilities: gamma spaces, supported formats, decoder and encoder
 * lookup, reader and image-writer factories, the correction engine and language sessions. IsReady
 * and the Ready event tell callers when it can be used.
 */
using Octopus.Colori.Correction;
using Octopus.Colori.Core.IO;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using PX = Octopus.Colori.ML.Language;

namespace Octopus.Colori.Core
{
    public interface ILicense
    {
        IReadOnlyCollection<GammaSpace> SupportedGammaSpaces { get; }

        IReadOnlyCollection<ISupportedFormat> SupportedFormats { get; }

        IMediaDecoder FindDecoder(Codec codec, Container container);

        IMediaEncoder FindEncoder(Codec codec, Container container, IUser user);

        /// <summary>
        /// Codec is passed by ref, so the implementation can replace it with the codec it actually
        /// chose.
        /// </summary>
        IMediaEncoder FindBestEncoder(ref Codec codec, Container container, IUser user);

        Func<string, Result<IMediaReader>> ReaderFactory(Container container, MediaStream? stream = null);

        IImageWriter ImageWriterFactory(Codec codec, Vector2i dimensions, IDictionary<string, string>? options = null);

        ICorrection Correction { get; }

        PX.ISession CreateGenerativeLanguageSession(string model);

        bool IsReady { get; }

        event EventHandler Ready;
    }
}
