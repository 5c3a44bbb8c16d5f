/*
 * Plays the audio of an opened clip through an output device from the audio context, pulling
 * samples from a decoder the license provides. Open validates the clip and creates the decoder.
 * Prime lazily builds the device and a stream whose callback decodes frames on demand. Play,
 * Pause, Stop and Seek drive that stream and update State. A video clip's playback rate is
 * mirrored onto the stream speed when the stream is built and whenever the clip raises
 * PlaybackRateChanged, and Close disposes the stream, device and decoder and returns State to
 * Empty.
 */
using Octopus.Colori.Audio;
using Octopus.Colori.Core.Project;

using IAudioMetadata = Octopus.Colori.Core.IO.Audio.IMetadata;
using IVideoMetadata = Octopus.Colori.Core.IO.Video.IMetadata;

namespace Octopus.Colori.Core.Playback;

/// <summary>
/// [Situation:] Audio playback needed to be exposed as its own playback.
/// [Change:] AudioPlayback was introduced.
/// </summary>
public class AudioPlayback : IAudioPlayback
{
    public event EventHandler? StateChanged;
    public event IPlayback.PlaybackEventHandler? Opened;
    public event IPlayback.PlaybackEventHandler? Closed;

    public bool IsOpen => Clip != null;
    public IAudioDecoderInstance? DecoderInstance { get; private set; }

    public bool IsPlaying =>
        State == State.Playing ||
        State == State.PlayingFromBuffer ||
        State == State.Buffering;
    public bool IsPaused =>
        State == State.Paused ||
        State == State.PausedEnd;
    public bool Primed => Stream != null;

    private volatile State state = State.Empty;
    public IClip? Clip { get; private set; }
    public State State
    {
        get => state;
        // StateChanged is raised only on an actual change, so Stop after OnPlaybackEnded notifies
        // once.
        protected set
        {
            if (state != value)
            {
                state = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Holds the mute choice while no stream exists, and Prime copies it onto each new stream. The
    /// setter keeps it in step with the stream, so the choice survives Close and a later Prime.
    /// </summary>
    private bool muted = false;
    public bool Muted
    {
        get => Stream != null ? Stream.Muted : muted;
        set
        {
            if (Stream != null)
                Stream.Muted = value;
            muted = value;
        }
    }

    private IStream? Stream { get; set; }
    private IOutputDevice? Device { get; set; }

    private IContext AudioContext { get; set; }
    private ThreadGuard ThreadGuard { get; }

    public AudioPlayback(IContext audioContext)
    {
        AudioContext = audioContext;
        ThreadGuard = new();
    }

    public void Dispose()
    {
        if (IsOpen)
        {
            Close();
        }
    }

    public Error Open(IClip clip, ILicense license)
    {
        // Any previous clip is closed first, so a failed Open leaves the playback closed with
        // State Empty.
        if (IsOpen)
        {
            Close();
        }

        var clipWithAudio = clip as IVideoClip;
        if (!clip.Valid) return Error.ClipNotValidated;
        if (clip.Metadata is not IAudioMetadata metadata) return Error.BadMetadata;

        var decoder = license.FindDecoder(metadata.AudioCodec, clip.Container);
        var decoderInstance = decoder?.CreateInstance(clip);
        // A decoder instance that exists but is not an audio one is disposed here before the error
        // is returned.
        if (decoderInstance == null || decoderInstance is not IAudioDecoderInstance)
        {
            decoderInstance?.Dispose();
            return Error.UnsupportedFormat;
        }

        DecoderInstance = decoderInstance as IAudioDecoderInstance;

        // Keeps the stream speed in step with later retiming; Close removes this handler.
        if (clipWithAudio != null)
            clipWithAudio.PlaybackRateChanged += OnPlaybackRateChanged;
        
        Clip = clip;
        State = State.Stopped;
        Opened?.Invoke(this, EventArgs.Empty);
        return Error.None;
    }
    void OnPlaybackRateChanged(object? sender, IVideoClip clip)
    {
        if (Stream == null) return;

        // Clearing the rate restores normal speed.
        if (!clip.PlaybackRate.HasValue)
        {
            Stream.PlaybackSpeed = 1f;
            return;
        }

        if (clip.Metadata is IVideoMetadata metadata)
        {
            // Speed is playback rate over native frame rate, e.g. 60 fps shown at 24 gives 0.4.
            Stream.PlaybackSpeed = (float)(clip.PlaybackRate.Value.ToDouble() / metadata.Framerate.ToDouble());
        }
    }

    public void Close()
    {
        // The stream is stopped before it and its device are disposed.
        if (State != State.Stopped && State != State.Empty) Stop();

        if (Stream != null)
        {
            Stream.Dispose();
            Stream = null;
        }
        if (Device != null)
        {
            Device.Dispose();
            Device = null;
        }
        if (DecoderInstance != null)
        {
            DecoderInstance.Dispose();
            DecoderInstance = null;
        }

        if (Clip is IVideoClip clipWithAudio)
        {
            clipWithAudio.PlaybackRateChanged -= OnPlaybackRateChanged;
        }

        Clip = null;
        State = State.Empty;
        Closed?.Invoke(this, EventArgs.Empty);

        GC.Collect();
    }

    public bool SupportsClip(IClip clip) => clip is IVideoClip;

    public void Stop()
    {
        State = State.Stopped;
        Stream?.Stop();
    }
    public void Prime()
    {
        if (Stream == null)
        {
            var metadata = Clip!.Metadata as IAudioMetadata;
            if (Device == null)
            {
                Device = AudioContext.CreateOutputDevice(SampleFormat.Float32, metadata!.SampleRate, metadata!.ChannelCount);
            }
            // Only the first decoder track is played. The callback decodes the requested frames
            // from that track's stream index, starting at offset, and returns the count it
            // decoded.
            var audioTrack = DecoderInstance!.Tracks[0];
            AudioProviderDelegate audioDelegate =
                (buffer, requested, offset) =>
                {
                    return (int)DecoderInstance.DecodeFrames(
                        (ulong)offset,
                        (uint)audioTrack.StreamIndex,
                        buffer,
                        (ulong)requested,
                        out _);
                };
            Stream = Device.CreateStream(audioTrack, audioDelegate);
            Stream.PlaybackEnded += OnPlaybackEnded;
            Stream.Muted = muted;

            // Uses the same formula as OnPlaybackRateChanged, which ignores rate changes made
            // while no stream existed.
            if (Clip is IVideoClip clipWithAudio)
                if (clipWithAudio.PlaybackRate.HasValue)
                    if (clipWithAudio.Metadata is IVideoMetadata videoMetadata)
                        Stream.PlaybackSpeed = (float)(clipWithAudio.PlaybackRate.Value.ToDouble() / videoMetadata.Framerate.ToDouble());
        }
    }

    public void Play()
    {
        // Play requires a successful Open, since Prime dereferences Clip and DecoderInstance.
        if (Primed == false)
        {
            Prime();
        }

        Stream!.Play();
        State = State.Playing;
    }

    public void Pause()
    {
        Stream?.Pause();
        State = State.Paused;
    }

    /// <summary>
    /// Seeking leaves State unchanged and does nothing before Prime.
    /// </summary>
    public void Seek(ulong frame)
    {
        Stream?.Seek(frame);
    }

    /// <summary>
    /// Runs when the stream reaches its end. It sets State to Stopped but keeps the stream, so a
    /// later Play reuses it.
    /// </summary>
    private void OnPlaybackEnded(object? sender, EventArgs e)
    {
        State = State.Stopped;
    }
}
