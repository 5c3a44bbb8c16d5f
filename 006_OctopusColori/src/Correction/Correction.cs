/*
 * Colour-corrects frames on a GPU compute context, converts corrected RGB frames into output pixel
 * formats, bakes a correction state into a 3D LUT, and renders effect previews from image files.
 * The constructor starts background tasks that compile three programs (Default, LUT and Transfer),
 * and PrepareProgram blocks on the matching task before any kernel argument is bound. Apply picks
 * a correction kernel from the input pixel format and binds its arguments in a fixed positional
 * order. It runs the kernel into either the output or a pooled ping buffer, and then chains any
 * active effects between ping and pong images kept per intent. Apply and Transfer share one lock,
 * and Dispose waits for the compile tasks before it releases programs, the LUT library and the
 * pooled images.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using OpenTK.Mathematics;
using DotNext.Collections.Generic;
using Octopus.Colori.Core;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Core.IO.Lut;
using Octopus.Colori.Core.IO.Video;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Maths.Color;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Project;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Correction
{
    /// <summary>
    /// Holds the compiled programs, their compile tasks, per-intent image pools and a lock object,
    /// all shared by the correction, transfer, LUT and preview paths below.
    /// </summary>
    public class Correction : ICorrection, IDisposable
    {
        public IEffectCache EffectCache { get; }
        public ILutLibrary LutLibrary { get; set; }
        public IEffectLibrary EffectLibrary { get; }
        public EffectFavorites EffectFavorites { get; }

        private IContext ComputeContext { get; set; }
        /// <summary>
        /// Written from thread-pool compile tasks, so it is created as a concurrent dictionary; an
        /// entry exists only after its task has finished, which is why readers go through
        /// PrepareProgram.
        /// </summary>
        private IDictionary<Program, IProgram> Programs { get; set; }
        /// <summary>
        /// Filled only in the constructor and emptied in Dispose; each value is the task that
        /// writes the matching Programs entry.
        /// </summary>
        private IDictionary<Program, Task?> CreateProgramTasks { get; set; }

        /// <summary>
        /// One pool per intent, so eviction in one intent's queue never disposes images handed out
        /// for another intent.
        /// </summary>
        private IDictionary<Intent, Queue<IImage2D>> PingBuffers { get; }
        private IDictionary<Intent, Queue<IImage2D>> PongBuffers { get; }

        /// <summary>
        /// Cap on images per pool queue; PingPongBuffer disposes the oldest entries until the count
        /// is below this value before it adds another.
        /// </summary>
        private static int MaxPingPongBuffers => 4;

        /// <summary>
        /// Lock taken by Apply and Transfer, serializing argument binding, kernel runs and use of
        /// the ping/pong pools.
        /// </summary>
        private object Access { get; set; }

        public Correction(IApplication application, IContext computeContext)
        {
            Programs = new ConcurrentDictionary<Program, IProgram>();
            CreateProgramTasks = new Dictionary<Program, Task?>();

            ComputeContext = computeContext;

            EffectCache = new EffectCache(computeContext);
            LutLibrary = new LutLibrary(ComputeContext);
            Access = new object();

            PingBuffers = new Dictionary<Intent, Queue<IImage2D>>
            {
                { Intent.Publish, new Queue<IImage2D>() },
                { Intent.Playback, new Queue<IImage2D>() },
                { Intent.Lut, new Queue<IImage2D>()}
            };
            PongBuffers = new Dictionary<Intent, Queue<IImage2D>>
            {
                { Intent.Publish, new Queue<IImage2D>() },
                { Intent.Playback, new Queue<IImage2D>() },
                { Intent.Lut, new Queue<IImage2D>() }
            };
            
            // Setting up the EffectLibrary
            var effectsFolder = Path.Combine(Resources.BaseDirectory, "Effects");
            EffectLibrary = new EffectLibrary(new Uri(effectsFolder));
            EffectFavorites = new EffectFavorites(application, "Favorites");

            // Compile and cache compute kernels.
            var correctionKernels = new[]
            {
                Kernel.CorrectRgb,
                Kernel.CorrectLumaChroma,
                Kernel.CorrectYuv,
                Kernel.CorrectYuyv,
                Kernel.CorrectUyvy,
                Kernel.CorrectUyva
            };
            var programDefines = new Dictionary<Program, string[]?>
            {
                { Program.Default, null },
                { Program.LUT, new[]{ "LUT" } }
            };
            // Both programs compile the same "Correction" source with the same six kernels;
            // Program.LUT passes "LUT" as a define and Default passes none. Each iteration
            // captures its own program value, so the two tasks write distinct keys.
            foreach (var program in programDefines.Keys)
            {
                CreateProgramTasks[program] = Task.Run(() =>
                {
                    Programs[program] = computeContext.CreateProgram(Assembly.GetExecutingAssembly(), "Correction", correctionKernels.Select(k => k.ToString()).ToArray(), programDefines[program], "correction");
                });
            }

            var transferKernels = new[]
            {
                Kernel.TransferRgbToYuv420,
                Kernel.TransferRgbToLumaChroma420,
                Kernel.TransferRgbToYuv422,
                Kernel.TransferRgbToLumaChroma422,
                Kernel.TransferRgbToUyvy,
                Kernel.TransferRgbToUyva,
                Kernel.TransferRgbToLumaChroma444,
                Kernel.TransferRgbToRgb
            };
            // Compiled from the "Transfer" source without defines; the task is stored under
            // Program.Transfer so PrepareProgram can wait on it like the correction programs.
            CreateProgramTasks[Program.Transfer] = Task.Run(() =>
            { 
                Programs[Program.Transfer] = computeContext.CreateProgram(Assembly.GetExecutingAssembly(), "Transfer", transferKernels.Select(k => k.ToString()).ToArray(), null, "transfer");
            });
        }

        /// <summary>
        /// Uses the clip's own correction state and leaves the flip flag to the input frame's
        /// metadata.
        /// </summary>
        public Error Apply(IImageClip clip, IFrame input, IFrame output, IQueue queue, Intent intent)
        {
            return Apply(clip, clip.CorrectionState, input, output, queue, intent);
        }
        
        /// <summary>
        /// Runs the correction kernel and then any active effects. It returns UnsupportedFormat
        /// before binding anything when no kernel matches the input format. On success the output
        /// is marked as not upside down, because the flip choice has already been passed to the
        /// kernel.
        /// </summary>
        public Error Apply(IImageClip? clip, IState correctionState, IFrame input, IFrame output, IQueue queue, Intent intent, bool? upsideDown = null)
        {
            // HAXX: Performing under a lock allows the caller not to worry about GL context affinity,
            // which isn't great, since it costs us some overlapping on the effect side.
            lock (Access)
            {
                // Prepare background and foreground buffers for effect ping-ponging.
                var pingBuffer = output.Buffers[0];
                // With effects the kernel writes into a pooled image instead of the output. That
                // image uses the input dimensions and the output's GPU format, so effects run at
                // input size and ApplyEffects writes the final result into output.Buffers[0].
                if (correctionState.HasActiveEffects)
                {
                    pingBuffer = PingBuffer(input.Dimensions, output.PixelFormat.ToGpuFormat()!.Value, intent);
                }

                // Prepare program for evaluation.
                var program = ProgramForCorrection(correctionState);
                var lut = (ILut3D?)null;
                if (correctionState.Lut != Lut.None)
                {
                    // Fetch 3D LUT for application, if requested.
                    lut = correctionState.Lut == Lut.Custom
                        ? LutLibrary.CustomLut(correctionState.CustomLutPath)
                        : LutLibrary.BuiltinLut(correctionState.Lut);
                    // If the requested LUT cannot be loaded, the Default program is used, so the
                    // LUT program only runs when a LUT image is bound as its final argument below.
                    if (lut == null)
                        program = ProgramForCorrectionWithoutLut(correctionState);
                }

                var kernel = CorrectionKernelForFormat(input.PixelFormat);
                if (kernel == null)
                    return Error.UnsupportedFormat;
                var kernelName = kernel.ToString()!;
                var gammaSpace = correctionState.ExplicitGammaSpace ?? input.Metadata.GammaSpace;
                // The container bit depth sets the full-scale code value: for 10 bits, (1 << 10) -
                // 1 = 1023. If LumaMinMax returned (64, 940), the fractions passed to the kernel
                // would be about (0.063, 0.919).
                var signalRangeLimit = (1 << input.PixelFormat.ContainerBitDepth()) - 1;
                var lumaMinMax = input.PixelFormat.LumaMinMax(gammaSpace);
                var lumaMinFraction = lumaMinMax.ToVector2() / signalRangeLimit;
                var chromaMinMax = input.PixelFormat.ChromaMinMax(gammaSpace);
                var chromaMinFraction = chromaMinMax.ToVector2() / signalRangeLimit;

                // Arguments are positional and must follow the kernel's parameter order. The
                // number of input buffers (one to three planes) shifts every later index, so a
                // running counter is used instead of fixed indices.
                uint programArgIndex = 0;
                var preparedProgram = PrepareProgram(program);
                preparedProgram.SetArgument(kernelName, programArgIndex++, pingBuffer);
                var dimensions = input.Dimensions;
                preparedProgram.SetArgument(kernelName, programArgIndex++, ref dimensions);
                preparedProgram.SetArgument(kernelName, programArgIndex++, ref lumaMinFraction);
                preparedProgram.SetArgument(kernelName, programArgIndex++, ref chromaMinFraction);
                // ?? binds tighter than ?:, so an explicit upsideDown argument overrides the frame
                // metadata, and the result is passed as 1 or 0.
                preparedProgram.SetArgument(kernelName, programArgIndex++, upsideDown ?? input.Metadata.UpsideDown ? 1 : 0);
                foreach (var image in input.Buffers)
                {
                    preparedProgram.SetArgument(kernelName, programArgIndex++, image);
                }
                preparedProgram.SetArgument(kernelName, programArgIndex++, (int)gammaSpace);
                // from709 maps Rec.709 into the colour space that belongs to the gamma space in
                // use, and the Rec.709 luma weights are carried through it.
                var from709 = gammaSpace.ColorSpaceForGamma().FromRec709(WhitePoint.D65);
                var rec709LumaWeights = from709 * Matrix.Rec709LuminanceWeights();
                preparedProgram.SetArgument(kernelName, programArgIndex++, ref rec709LumaWeights);
                // Mapping white (1,1,1) gives per-channel weights, which are scaled so the largest
                // equals 1: a mapped (0.9, 1.0, 1.2) becomes (0.75, 0.833, 1.0).
                var chromaWeights = from709 * Vector3.One;
                chromaWeights /= chromaWeights.MaxEntry();
                preparedProgram.SetArgument(kernelName, programArgIndex++, ref chromaWeights);

                // Prepare correction arguments.
                var exposure = correctionState.Exposure;
                // A bypassed exposure sends neutral values: gain 1 and zero for the other five
                // terms. Otherwise the gain is 2^Ev, so Ev 1 gives 2 and Ev -1 gives 0.5, and each
                // slider is scaled by its sensitivity constant.
                preparedProgram.SetArgument(kernelName, programArgIndex++, exposure.Bypass ? 1 : MathF.Pow(2, exposure.Ev));
                preparedProgram.SetArgument(kernelName, programArgIndex++, exposure.Bypass ? 0 : exposure.Contrast * Effects.Exposure.ContrastSensitivity);
                preparedProgram.SetArgument(kernelName, programArgIndex++, exposure.Bypass ? 0 : exposure.Whites * Effects.Exposure.WhitesSensitivity);
                preparedProgram.SetArgument(kernelName, programArgIndex++, exposure.Bypass ? 0 : exposure.Highlights * Effects.Exposure.HighlightsSensitivity);
                preparedProgram.SetArgument(kernelName, programArgIndex++, exposure.Bypass ? 0 : exposure.Shadows * Effects.Exposure.ShadowsSensitivity);
                preparedProgram.SetArgument(kernelName, programArgIndex++, exposure.Bypass ? 0 : exposure.Blacks * Effects.Exposure.BlacksSensitivity);
                var temperature = correctionState.Temperature;
                var temperatureConversion = Matrix3.Identity;
                // The saturation matrix is built around the transformed luma weights and
                // multiplied with the temperature/tint matrix. A bypassed temperature leaves the
                // identity.
                if (!temperature.Bypass)
                {
                    temperatureConversion = Matrix.Saturation(temperature.Saturation * Effects.Temperature.SaturationSensitivity, rec709LumaWeights) *
                                            Matrix.ApplyTemperatureTint(temperature.TemperatureOffset * Effects.Temperature.TemperatureSensitivity, temperature.TintOffset * Effects.Temperature.TintSensitivity, WhitePoint.D65);
                }
                preparedProgram.SetArgument(kernelName, programArgIndex++, ref temperatureConversion);
                // The flag is 0 whenever the combined matrix is exactly identity, including
                // non-bypassed settings that cancel out.
                preparedProgram.SetArgument(kernelName, programArgIndex++, temperatureConversion != Matrix3.Identity ? 1 : 0);
                if (lut != null)
                {
                    preparedProgram.SetArgument(kernelName, programArgIndex++, lut.ComputeImage);
                }

                // One work item per input pixel; a null local size leaves the work-group size to
                // Run2D. The input's update event is passed so the run is ordered after the input
                // contents are written.
                var globalSize = input.Dimensions;
                Vector2i? localSize = null;
                preparedProgram.Run2D(queue, kernelName, ref globalSize, ref localSize, input.ContentsUpdatedEvent);

                if (correctionState.HasActiveEffects)
                {
                    // Effects get a timeline only when the clip has video metadata and the frame
                    // has video frame metadata; calls without a clip, such as those from
                    // CreateLut, pass null time.
                    EffectTime? time = (clip?.Metadata as Octopus.Colori.Core.IO.Video.Metadata, input.Metadata as IVideoFrameMetadata) switch
                    {
                        (Octopus.Colori.Core.IO.Video.Metadata cm, IVideoFrameMetadata vm) => new EffectTime(vm.FrameNumber, cm.DurationFrames, cm.Framerate),
                        _ => null
                    };
                    ApplyEffects(correctionState, pingBuffer, output.Buffers[0], queue, input.Dimensions, time, intent);
                }
                output.Metadata.UpsideDown = false;
                return Error.None;
            }
        }

        /// <summary>
        /// Pixels covered by one transfer work item: 4:2:0 kernels cover 2x2, the 4:2:2 and UYVY
        /// kernels cover 2x1, and the rest cover one pixel. A 1920x1080 4:2:0 output therefore
        /// launches 960x540 items.
        /// </summary>
        private Vector2i TransferKernelBlockSize(Kernel kernel) => kernel switch
        {
            Kernel.TransferRgbToYuv420 or Kernel.TransferRgbToLumaChroma420 => new Vector2i(2, 2),
            Kernel.TransferRgbToYuv422 or Kernel.TransferRgbToLumaChroma422 or Kernel.TransferRgbToUyvy => new Vector2i(2, 1),
            _ => Vector2i.One
        };

        /// <summary>
        /// Reads only the first input buffer and writes every output plane. The kernel, gamma space
        /// and signal range all come from the output side. Kernel and block size are chosen before
        /// the lock because they touch no shared state.
        /// </summary>
        public Error Transfer(IFrame input, IFrame output, IQueue queue)
        {
            var kernel = TransferKernelForFormat(input.PixelFormat, output.PixelFormat);
            if (kernel == null)
            {
                return Error.UnsupportedFormat;
            }
            var blockSize = TransferKernelBlockSize(kernel.Value);
            var kernelName = kernel.ToString()!;

            lock (Access)
            {
                var gammaSpace = output.Metadata.GammaSpace;
                var signalRangeLimit = (1 << output.PixelFormat.ContainerBitDepth()) - 1;
                var lumaMinMax = output.PixelFormat.LumaMinMax(gammaSpace);
                var lumaMinFraction = lumaMinMax.ToVector2() / signalRangeLimit;
                var chromaMinMax = output.PixelFormat.ChromaMinMax(gammaSpace);
                var chromaMinFraction = chromaMinMax.ToVector2() / signalRangeLimit;

                uint programArgIndex = 0;
                var preparedProgram = PrepareProgram(Program.Transfer);
                preparedProgram.SetArgument(kernelName, programArgIndex++, input.Buffers[0]);
                preparedProgram.SetArgument(kernelName, programArgIndex++, ref lumaMinFraction);
                preparedProgram.SetArgument(kernelName, programArgIndex++, ref chromaMinFraction);
                var outputDimensions = output.Dimensions;
                preparedProgram.SetArgument(kernelName, programArgIndex++, ref outputDimensions);
                foreach (var image in output.Buffers)
                {
                    preparedProgram.SetArgument(kernelName, programArgIndex++, image);
                }

                var count = output.Dimensions / blockSize;
                Vector2i? localSize = null;
                preparedProgram.Run2D(queue, kernelName, ref count, ref localSize);
                return Error.None;
            }
        }

        /// <summary>
        /// Uses the same kernel selection as Transfer, so a true result means Transfer will not
        /// return UnsupportedFormat for these formats.
        /// </summary>
        public bool CanTransfer(PixelFormat inputFormat, PixelFormat outputFormat)
        {
            return TransferKernelForFormat(inputFormat, outputFormat) != null;
        }

        /// <summary>
        /// Builds size slices, each size x size in RGBA16. Red rises along X, green along Y and
        /// blue from slice to slice. Each slice is run through Apply with Intent.Lut, and the
        /// corrected images become the Lut3D. The gamma space defaults to Rec.709 when the state
        /// has none.
        /// </summary>
        public Result<ILut3D> CreateLut(string title, IState correctionState, IQueue? queue = null, int size = 33)
        {
            queue ??= this.ComputeContext.DefaultQueue;
            var lutDimensions = new Vector2i(size, size);
            var baseGammaSpace = correctionState.ExplicitGammaSpace ?? GammaSpace.Rec709;
            var colorSpace = baseGammaSpace.ColorSpaceForGamma();
            
            var output = new List<IImage2D>();
            // Create a 3d cube as series of images in RGBA16 format. This method could possibly be optimised by using a 3d compute image, but we are limited to 32-bit pixel formats on a 3D image.
            for (int i = 0; i < size; i++)
            {
                var inputFrameMetadata = new FrameMetadata(baseGammaSpace, colorSpace, Orientation.None);
                using (var inputFrame = new Frame(inputFrameMetadata, PixelFormat.RGBA16, lutDimensions, ComputeContext, MemoryDeviceAccess.ReadOnly, MemoryHostAccess.None))
                {
                    // Filling the frame with the values is, I think, only possible on the CPU, so we'll fill it in with a buffer then copy it over.
                    var lutBuffer = new ushort[size * size * 4];
                    for (int j = 0; j < size; j++)
                    {
                        for (int k = 0; k < size; k++)
                        {
                            // Normalize the RGB values for our LUT image. In this case we'll keep them in the range [0, 1] via dividing by size - 1.
                            var rgb = new Vector3(k, j, i) / (size-1);
                            // Row-major layout with four ushorts per pixel; alpha is written as 0.
                            int index = (j * size + k) * 4;
                            lutBuffer[index] = (ushort)(rgb.X * 65535);
                            lutBuffer[index+1] = (ushort)(rgb.Y * 65535);
                            lutBuffer[index+2] = (ushort)(rgb.Z * 65535);
                            lutBuffer[index+3] = 0;
                        }
                    }
                    // Each ushort takes two bytes, and BlockCopy copies them in machine byte order
                    // into the upload buffer.
                    var bytes = new byte[lutBuffer.Length * 2];
                    Buffer.BlockCopy(lutBuffer, 0, bytes, 0, bytes.Length);
                    
                    queue.ModifyImage(inputFrame.Buffers[0], Vector2i.Zero, lutDimensions, bytes);

                    // The output frame is not disposed here because its first image is kept for
                    // the LUT. If Apply fails, the images collected so far are disposed and only
                    // the error is returned.
                    var outputFrame = new Frame(inputFrameMetadata, PixelFormat.RGBA16, lutDimensions, ComputeContext, MemoryDeviceAccess.WriteOnly, MemoryHostAccess.ReadOnly);
                    var error = Apply(null, correctionState, inputFrame, outputFrame, queue, Intent.Lut);
                    if (error != Error.None)
                    {
                        output.ForEach(i => i.Dispose());
                        return new Result<ILut3D>(null, error);
                    }
                    output.Add(outputFrame.Buffers[0]);
                }
            }
            
            return new Result<ILut3D>(new Lut3D(title, output));
        }

        /// <summary>
        /// The compile tasks are awaited before Programs is cleared, so no task can add a program
        /// after the loop below has disposed the others. Pooled images are disposed queue by queue,
        /// then the pools are emptied.
        /// </summary>
        public void Dispose()
        {
            LutLibrary.Dispose();
            LutLibrary = null!;
            // Wait on any incomplete tasks to produce their products before we dispose.
            foreach (var task in CreateProgramTasks.Values)
            {
                if (task == null) continue;
                task.Wait();
                task.Dispose();
            }
            CreateProgramTasks.Clear();
            foreach (var program in Programs.Values)
            {
                program?.Dispose();
            }
            Programs.Clear();
            PingBuffers.Values.ForEach(q => q.ForEach(buffer => buffer.Dispose()));
            PingBuffers.Clear();
            PongBuffers.Values.ForEach(q => q.ForEach(buffer => buffer.Dispose()));
            PongBuffers.Clear();
        }
        
        /// <summary>
        /// Processes the images one at a time, each on the thread pool, and reuses one output image
        /// across them through the ref argument. Images that fail are left out, and results are
        /// keyed by each tuple's second item. On cancellation the streams gathered so far are
        /// disposed before rethrowing. The shared image is always disposed at the end.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, Stream>> GenerateEffectPreviews(
            ILicense license, ICustomEffect effect,
            IAsyncEnumerable<Tuple<Uri, string>> inputImages,
            CancellationToken cancellationToken = default)
        {
            IImage2D? output = null;
            var previews = new Dictionary<string, Stream>();
            try
            {
                using var queue = this.ComputeContext.CreateQueue("EffectPreviewGeneration");
                await foreach (var image in inputImages)
                {
                    var preview = await Task.Run(() => GenerateEffectPreview(license, effect, image.Item1, ref output, queue));
                    if (preview != null)
                        previews[image.Item2] = preview;
                    // Cancellation is only checked after an image finishes, so a preview in
                    // progress always completes first.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                return previews;
            }
            catch (OperationCanceledException)
            {
                previews.Values.ForEach(s => s.Dispose());
                throw;
            }
            finally
            {
                output?.Dispose();
            }
        }
        
        /// <summary>
        /// Returns null as soon as any step fails: an unknown extension, no reader, a reader error,
        /// a non-image reader, a decoder error, a codec format with no GPU equivalent, a decode or
        /// effect failure, or an encode failure. On success the stream is rewound so the caller
        /// reads from the start.
        /// </summary>
        private MemoryStream? GenerateEffectPreview(ILicense license, ICustomEffect effect, Uri image, ref IImage2D? buffer, IQueue queue)
        {
            var container = Containers.ForExtension(Path.GetExtension(image.LocalPath));
            if (!container.HasValue)
            {
                return null;
            }

            var maybeReader = license.ReaderFactory(container.Value)?.Invoke(image.LocalPath);
            if (maybeReader == null || maybeReader.Value.Error.IsError()) return null;
            using var reader = maybeReader.Value.Value;
            if (reader is not IImageReader imageReader) return null;
            if (imageReader.PrepareDecoder().IsError()) return null;
            if (imageReader.CodecFormat.ToGpuFormat() is not { } format) return null;
            
            // Set up buffers.
            if (buffer == null || buffer.Dimensions.X < imageReader.Dimensions.X || buffer.Dimensions.Y < imageReader.Dimensions.Y)
            {
                buffer?.Dispose();
                var bufferDimensions = imageReader.Dimensions;
                // 8-bit, as the image writer encodes the mapped bytes as RGBA8.
                buffer = ComputeContext.CreateImage(ref bufferDimensions, Format.RGBA8_UNorm);
            }
            
            using var sourceFrame = new Frame(new Octopus.Colori.Core.IO.Image.Metadata(imageReader), ComputeContext);
            if (imageReader.Decode(sourceFrame, queue).IsError() ||
                !effect.Apply(this.EffectCache, sourceFrame.Buffers[0], buffer, queue,
                    imageReader.Dimensions))
                return null;
   
            var output = new MemoryStream(); // Not using buffer here to allow for multiple images being returned in parallel
            if (license.ImageWriterFactory(imageReader.Codec, imageReader.Dimensions).Encode(output, buffer, PixelFormat.RGBA8, imageReader.Dimensions, queue, true).IsError())
            {
                output.Dispose();
                return null;
            }

            output.Position = 0;
            return output;
        }

        /// <summary>
        /// With one effect it writes straight into output; otherwise a pooled pong image is used.
        /// Roles swap after each non-final effect, and the final effect always targets output. For
        /// three effects the flow is ping→pong, pong→ping, then ping→output.
        /// </summary>
        private void ApplyEffects(IState correctionState, IImage2D pingBuffer, IImage2D output, IQueue queue, in Vector2i dimensions, EffectTime? time, Intent intent)
        {
            var ping = pingBuffer;
            var pong = correctionState.ActiveEffects.Count == 1 ? output : PongBuffer(dimensions, output.Format, intent);
            foreach (var effect in correctionState.ActiveEffects)
            {
                if (effect == correctionState.ActiveEffects.Last())
                {
                    pong = output;
                }
                effect.Apply(EffectCache, ping, pong, queue, dimensions, time);
                if (effect != correctionState.ActiveEffects.Last())
                    (ping, pong) = (pong, ping);
            }
        }

        private IImage2D PingBuffer(in Vector2i dimensions, Format format, Intent intent)
        {
            return PingPongBuffer(PingBuffers[intent], dimensions, format);
        }
        
        private IImage2D PongBuffer(in Vector2i dimensions, Format format, Intent intent)
        {
            return PingPongBuffer(PongBuffers[intent], dimensions, format);
        }
        
        /// <summary>
        /// Returns the first pooled image with matching dimensions and format, leaving it in the
        /// queue for later calls. On a miss it evicts the oldest images down to the cap before
        /// creating and enqueuing a new one. Ping and pong draw from separate queues, so one Apply
        /// never gets the same image for both.
        /// </summary>
        private IImage2D PingPongBuffer(Queue<IImage2D> buffers, Vector2i dimensions, Format format)
        {
            var image = buffers.FirstOrDefault(b => b.Dimensions == dimensions && b.Format == format);
            if (image == null)
            {
                while (buffers.Count >= MaxPingPongBuffers)
                {
                    buffers.Dequeue().Dispose();
                }
                image = ComputeContext.CreateImage(ref dimensions, format);
                buffers.Enqueue(image);
            }

            return image;
        }

        /// <summary>
        /// Any requested LUT selects the LUT program; Apply switches back to Default if the lookup
        /// returns null.
        /// </summary>
        private Program ProgramForCorrection(IState correctionState)
        {
            if (correctionState.Lut == Lut.None)
            {
                return Program.Default;
            }
            return Program.LUT;
        }

        private Program ProgramForCorrectionWithoutLut(IState correctionState)
        {
            return Program.Default;
        }
        
        /// <summary>
        /// Blocks until the program's compile task has finished, so the Programs entry exists when
        /// it is read; Task.Wait rethrows a compile failure wrapped in an AggregateException.
        /// </summary>
        private IProgram PrepareProgram(Program program)
        {
            CreateProgramTasks[program]!.Wait();
            return Programs[program];
        }
        
        /// <summary>
        /// Once the source has a GPU format, the kernel depends only on the destination format;
        /// destinations not listed give null, which Transfer reports as UnsupportedFormat.
        /// </summary>
        private Kernel? TransferKernelForFormat(PixelFormat source, PixelFormat destination)
        {
            if (source.ToGpuFormat() == null)
            {
                return null;
            }
            switch (destination)
            {
                // Interleaved RGB transfers
                case PixelFormat.BGRA8:
                case PixelFormat.RGBA8:
                case PixelFormat.RGBA16:
                    return Kernel.TransferRgbToRgb;
                // Planar YUV/YCbCr
                case PixelFormat.YUV420P:
                case PixelFormat.YUV420P10:
                    return Kernel.TransferRgbToYuv420;
                // Semi-planar YCbCr
                case PixelFormat.P010:
                case PixelFormat.NV12:
                    return Kernel.TransferRgbToLumaChroma420;
                case PixelFormat.YUV422P:
                case PixelFormat.YUV422P10:
                    return Kernel.TransferRgbToYuv422;
                case PixelFormat.P210:
                    return Kernel.TransferRgbToLumaChroma422;
                // Interleaved YCbCr
                case PixelFormat.V216:
                    return Kernel.TransferRgbToUyvy;
                case PixelFormat.Y416:
                    return Kernel.TransferRgbToUyva;
                case PixelFormat.P416:
                    return Kernel.TransferRgbToLumaChroma444;
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// The three interleaved formats are matched by name. Every other format is chosen by plane
        /// count: one plane is RGB, two are luma plus interleaved chroma, three are separate Y, U
        /// and V. Any other count gives null.
        /// </summary>
        private Kernel? CorrectionKernelForFormat(PixelFormat sourceFormat)
        {
            return sourceFormat switch
            {
                // Interleaved YCbCr.
                PixelFormat.Y210 => Kernel.CorrectYuyv,
                PixelFormat.V216 => Kernel.CorrectUyvy,
                PixelFormat.Y416 => Kernel.CorrectUyva,
                // Otherwise planar or semi-planar.
                _ => sourceFormat.ImagePlaneCount() switch
                {
                    1 => Kernel.CorrectRgb,
                    2 => Kernel.CorrectLumaChroma,
                    3 => Kernel.CorrectYuv,
                    _ => null
                }
            };
        }
    }
}
