using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DorsaVel.WindowsAudio;

internal static class AudioInput
{
	internal static readonly string[] FileExtensions = [".wav", ".mp3", ".m4a", ".aac", ".flac", ".wma"];
	internal const int SampleRate = 16_000;
	internal const int MaximumFileSeconds = 2 * 60 * 60;
	internal const int MaximumMicrophoneSeconds = 5 * 60;

	internal static ISampleProvider ForRecognition(IWaveProvider input)
	{
		var source = input.ToSampleProvider();
		int channels = source.WaveFormat.Channels;
		int sampleRate = source.WaveFormat.SampleRate;
		if (channels is < 1 or > 8 || sampleRate is < 8_000 or > 192_000)
			throw new AudioFailure("AUDIO_FORMAT", Texts.Get("formatUnsupported"));
		if (source.WaveFormat.Channels != 1)
			source = new Downmix(source);
		if (source.WaveFormat.SampleRate != SampleRate)
			source = new WdlResamplingSampleProvider(source, SampleRate);
		return source;
	}

	public static Memory<float> ReadFile(string path, CancellationToken cancellationToken)
	{
		path = ModelStore.LocalPath(path);
		var file = new FileInfo(path);
		if (!file.Exists || file.Length is <= 0 or > 512L * 1024 * 1024
			|| !FileExtensions.Contains(file.Extension.ToLowerInvariant()))
		{
			throw new AudioFailure("INVALID_AUDIO_FILE", Texts.Get("chooseRegularFile"));
		}

		try
		{
			using var reader = new MediaFoundationReader(path);
			double seconds = reader.TotalTime.TotalSeconds;
			if (!double.IsFinite(seconds) || seconds <= 0 || seconds > MaximumFileSeconds)
				throw new AudioFailure("AUDIO_DURATION", Texts.Get("audioDuration"));

			var provider = ForRecognition(reader);
			// The extra slot detects encoder padding beyond the duration declared
			// by the container without decoding an unbounded stream.
			var buffer = new float[Math.Min(MaximumFileSeconds * SampleRate, checked((int)Math.Ceiling(seconds + 1) * SampleRate))];
			int count = 0;
			while (count < buffer.Length)
			{
				cancellationToken.ThrowIfCancellationRequested();
				int read = provider.Read(buffer.AsSpan(count, Math.Min(SampleRate, buffer.Length - count)));
				if (read == 0)
					break;
				count += read;
			}

			if (provider.Read([0f]) != 0)
				throw new AudioFailure("AUDIO_DURATION", Texts.Get("durationUnreadable"));
			if (count == 0)
				throw new AudioFailure("AUDIO_EMPTY", Texts.Get("fileEmpty"));
			return buffer.AsMemory(0, count);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (AudioFailure)
		{
			throw;
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			// Size, duration and sample-rate limits are checked before use. Native
			// codec failures stay as a typed recognition error rather than a crash.
			throw new AudioFailure("AUDIO_DECODE_FAILED", Texts.Get("decodeFailed"));
		}
	}

	private sealed class Downmix : ISampleProvider
	{
		private ISampleProvider source;
		private float[] buffer;

		public Downmix(ISampleProvider source)
		{
			this.source = source;
			buffer = [];
			WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
		}

		public WaveFormat WaveFormat { get; }

		public int Read(Span<float> output)
		{
			int channels = source.WaveFormat.Channels;
			int samples = checked(output.Length * channels);
			if (buffer.Length < samples)
				buffer = new float[samples];
			// A mid-stream source read failure is the decoder's to report; only
			// this class's own short-on-success output below needs a distinct code.
			int read = source.Read(buffer.AsSpan(0, samples));
			if (read % channels != 0)
				throw new AudioFailure("AUDIO_FORMAT", Texts.Get("incompleteChannels"));

			for (int frame = 0; frame < read / channels; frame++)
			{
				double sum = 0;
				for (int channel = 0; channel < channels; channel++)
					sum += buffer[frame * channels + channel];
				output[frame] = (float)(sum / channels);
			}

			return read / channels;
		}
	}

	internal static bool HasSignal(ReadOnlySpan<float> samples)
	{
		foreach (float sample in samples)
		{
			if (float.IsFinite(sample) && Math.Abs(sample) > 0.0001f)
				return true;
		}
		return false;
	}
}

internal sealed class MicrophoneCapture : IDisposable
{
	private readonly WasapiCapture capture;
	private readonly BufferedWaveProvider buffered;
	private readonly ISampleProvider converted;
	private readonly float[] samples = new float[AudioInput.MaximumMicrophoneSeconds * AudioInput.SampleRate];
	private readonly float[] frame = new float[AudioInput.SampleRate];
	// WASAPI raises these completion points on capture callback threads. They are
	// bridged to Started and FinishAsync awaiters without polling.
	private readonly TaskCompletionSource firstData = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
	public Task Started => firstData.Task;
	public Task Stopped => stopped.Task;
	private Timer? limit;
	private int count;
	private int disposed;
	// WASAPI delivers events on its own capture thread; this boundary field is
	// published there before recording is stopped and then read after Stopped.
	private Exception? inputError;

	public MicrophoneCapture()
	{
		using var enumerator = new MMDeviceEnumerator();
		using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
		capture = new WasapiCapture(device);
		buffered = new BufferedWaveProvider(capture.WaveFormat, TimeSpan.FromSeconds(2))
		{
			ReadFully = false,
		};
		try
		{
			converted = AudioInput.ForRecognition(buffered);
		}
		catch
		{
			// The constructor owns the immediately acquired endpoint until success;
			// Dispose is not reachable when the caller never receives an instance.
			capture.Dispose();
			throw;
		}
		capture.DataAvailable += (_, input) =>
		{
			// Native can raise one callback after StopRecording returns.
			if (disposed != 0)
				return;
			try
			{
				buffered.AddSamples(input.Buffer, 0, input.BytesRecorded);
				while (true)
				{
					int produced = converted.Read(frame);
					if (produced <= 0)
						break;
					int copied = Math.Min(produced, samples.Length - count);
					Array.Copy(frame, 0, samples, count, copied);
					count += copied;
					// The buffer holds at most 300 seconds. Hitting the end stops
					// capture instead of accepting unbounded input.
					if (count == samples.Length)
					{
						Stop();
						break;
					}
				}
				if (input.BytesRecorded > 0)
					firstData.TrySetResult();
			}
			catch (Exception exception)
			{
				inputError = exception;
				Stop();
			}
		};
		capture.RecordingStopped += (_, result) =>
		{
			Exception? failure = inputError ?? result.Exception;
			if (failure is null)
			{
				firstData.TrySetCanceled();
				stopped.TrySetResult();
			}
			else
			{
				firstData.TrySetException(failure);
				stopped.TrySetException(failure);
			}
		};
	}

	public void Start()
	{
		capture.StartRecording();
		limit = new Timer(_ => Stop(), null,
			TimeSpan.FromSeconds(AudioInput.MaximumMicrophoneSeconds), Timeout.InfiniteTimeSpan);
	}

	public void Stop() => capture.StopRecording();

	public async Task<Memory<float>> FinishAsync(CancellationToken cancellationToken)
	{
		Stop();
		await Stopped.WaitAsync(cancellationToken);
		cancellationToken.ThrowIfCancellationRequested();
		if (count == 0)
			throw new AudioFailure("AUDIO_EMPTY", Texts.Get("microphoneEmpty"));
		return samples.AsMemory(0, count);
	}

	public void Dispose()
	{
		if (Interlocked.Exchange(ref disposed, 1) != 0)
			return;
		limit?.Dispose();
		capture.Dispose();
		Array.Clear(samples);
	}
}
