/*
 * Shows a single still image. Open decodes the clip once into DisplayFrame and subscribes to the
 * clip's correction state. Each correction change then renders the decoded frame into a separate
 * RGBA16 frame, which becomes DisplayFrame, while the decoded original moves to UncorrectedFrame.
 * Close undoes all of this, and Open calls Close first when a clip is already open.
 */
using System;
using Octopus.Colori.Core.Project;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Core.Playback
{
    public class ImagePlayback : IImagePlayback
    {
        //
        // IPlayback implementation
        //
        public bool IsOpen { get; private set; }
        public IImageDecoderInstance? DecoderInstance { get; private set; }
        public IFrame? DisplayFrame { get; private set; }
        /// <summary>
        /// Before any correction the two frames are the same object; after the first correction it
        /// gives the decoded original.
        /// </summary>
        public IFrame? DisplayFrameUncorrected => UncorrectedFrame ?? DisplayFrame;
        public IClip? Clip { get; private set; }
        
        public event IPlayback.PlaybackEventHandler? Opened;
        public event IPlayback.PlaybackEventHandler? Closed;
        public event IPlayback.PlaybackEventHandler? DisplayFrameUpdated;
        
        //
        // Private Properties
        //
        private IContext ComputeContext { get; set; }
        private Octopus.Colori.Correction.ICorrection? Correction { get; set; }
        private IFrame? UncorrectedFrame { get; set; }
        
        //
        // Constructor
        //
        public ImagePlayback(IContext computeContext)
        {
            ComputeContext = computeContext;
            IsOpen = false;
        }

        //
        // IPlayback implementation
        //
        public void Close()
        {
            // Removes the handlers that Open added, so a closed player no longer reacts to
            // correction changes.
            if (Clip is ImageClip ic)
            {
                ic.CorrectionState.StateChanged -= OnCorrectionStateChanged;
                ic.CorrectionState.TemporaryStateChanged -= OnCorrectionStateChanged;
            }
            Clip = null;
            Correction = null;
            if (DecoderInstance != null)
            {
                DecoderInstance.Dispose();
                DecoderInstance = null;
            }
            if (DisplayFrame != null)
            {
                DisplayFrame.Dispose();
                DisplayFrame = null;
            }
            if (UncorrectedFrame != null)
            {
                UncorrectedFrame.Dispose();
                UncorrectedFrame = null;
            }

            IsOpen = false;
            Closed?.Invoke(this, new EventArgs());
            
            // Trigger the GC, we've just cleaned up memory
            GC.Collect();
        }
        
        public void Dispose()
        {
            if (IsOpen)
                Close();
        }
        
        /// <summary>
        /// The steps run in this order: check that the clip is valid, check the metadata type, find
        /// the decoder, create the instance, decode. Each failing step returns its error with
        /// IsOpen still false. Only after a successful decode are Clip, Correction and IsOpen set
        /// and Opened raised.
        /// </summary>
        public Error Open(IClip clip, ILicense license)
        {
            if (IsOpen)
                Close();

            var ic = clip as IImageClip;
            
            if (!clip.Valid)
                return Error.ClipNotValidated;

            if (clip.Metadata is not IO.Image.Metadata metadata) 
                return Error.BadMetadata;
            
            var decoder = license.FindDecoder(metadata.Codec, clip.Container);
            
            var decoderInstance = decoder.CreateInstance(clip);
            // An instance that is not an image decoder instance is disposed and the call reports
            // UnsupportedFormat.
            if (decoderInstance == null || decoderInstance is not IImageDecoderInstance)
            {
                decoderInstance?.Dispose();
                return Error.UnsupportedFormat;
            }
            
            DecoderInstance = decoderInstance as IImageDecoderInstance;

            if (DisplayFrame != null)
                DisplayFrame.Dispose();
            
            // The decode target uses the codec's own pixel format and dimensions from the image
            // metadata.
            DisplayFrame = new Frame(metadata, ComputeContext, MemoryDeviceAccess.Default, MemoryHostAccess.Default);
            
            var decodeResult = DecoderInstance.Decode(DisplayFrame, ComputeContext.DefaultQueue);
            if (decodeResult != Error.None)
            {
                DecoderInstance.Dispose();
                DecoderInstance = null;
                return decodeResult;
            }

            Correction = license.Correction;
            Clip = clip;
            IsOpen = true;
            Opened?.Invoke(this, new EventArgs());
            // If the clip already has correction changes, they are applied at once, and that path
            // raises DisplayFrameUpdated itself.
            if (ic.CorrectionState.HasChanges)
                OnCorrectionStateChanged(this, EventArgs.Empty);
            else
                DisplayFrameUpdated?.Invoke(this, EventArgs.Empty);
            // Subscribing after the first update means a single correction pass runs during Open.
            ic.CorrectionState.StateChanged += OnCorrectionStateChanged;
            ic.CorrectionState.TemporaryStateChanged += OnCorrectionStateChanged;
            return Error.None;
        }

        private void OnCorrectionStateChanged(object? sender, Octopus.Colori.Correction.IStateChange change)
        {
            OnCorrectionStateChanged(sender, EventArgs.Empty);
        }
        
        /// <summary>
        /// Both the state-change and the temporary-change events end here and trigger a full
        /// correction pass.
        /// </summary>
        private void OnCorrectionStateChanged(object? sender, EventArgs e)
        {
            // Immediate page flip
            if (UncorrectedFrame == null)
            {
                // Done only once per open clip: the decoded frame becomes the source, and a new
                // RGBA16 frame that compute shaders can write and the host can read becomes the
                // target.
                UncorrectedFrame = DisplayFrame;
                DisplayFrame = new Frame(PixelFormat.RGBA16, Clip!.Metadata as IO.Image.Metadata, ComputeContext,
                    MemoryDeviceAccess.ComputeShader, MemoryHostAccess.Read);
            }
            
            // Correct it
            var ic = Clip as IImageClip;
            // Always renders from the untouched decoded frame, so repeated changes never build on
            // an earlier corrected result.
            Correction!.Apply(ic!, UncorrectedFrame!, DisplayFrame!, ComputeContext.DefaultQueue, Octopus.Colori.Correction.Intent.Playback);
            DisplayFrameUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only the concrete ImageClip type is accepted, not every IImageClip.
        /// </summary>
        public bool SupportsClip(IClip clip)
        {
            return clip is ImageClip;
        }
    }
}
