/*
 * Calls the audio and model rules in-process, reading messages through the en-GB texts that the
 * helper's module initializer selects. Raw builds one second of constant float audio in memory for
 * the conversion test, and the file and model tests use fresh temporary folders.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace DorsaVel.WindowsAudio.Tests;

public class RuleTests
{
	/// <summary>
	/// Builds sampleRate times channels samples, one second, repeating the per-channel frame
	/// values, or silence when none are given; for example, Raw(2, 48000, 0.5f, 0.1f) gives 96000
	/// samples alternating 0.5 and 0.1.
	/// </summary>
	private static RawSourceWaveStream Raw(int channels, int sampleRate, params float[] frame)
	{
		float[] samples = new float[sampleRate * channels];
		for (int index = 0; index < samples.Length; index++)
			samples[index] = frame.Length == 0 ? 0 : frame[index % channels];
		// Reinterprets the floats as bytes unchanged so the stream matches the declared IEEE float
		// format.
		byte[] bytes = MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
		return new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
	}

	[Fact]
	public void ForRecognitionGivesMonoAt16KilohertzWithinItsRange()
	{
		// Stereo 0.5 and 0.1 mix to 0.3, checked at the middle sample away from resampling edges;
		// one second in should give about SampleRate samples out, and the buffer holds two
		// seconds.
		var mono = AudioInput.ForRecognition(Raw(2, 48_000, 0.5f, 0.1f));
		Assert.Equal((1, AudioInput.SampleRate), (mono.WaveFormat.Channels, mono.WaveFormat.SampleRate));
		float[] samples = new float[2 * AudioInput.SampleRate];
		int count = 0;
		// Reads until Read returns 0, appending each chunk after the previous one.
		for (int read; (read = mono.Read(samples.AsSpan(count))) > 0;)
			count += read;
		Assert.InRange(count, AudioInput.SampleRate * 0.95, AudioInput.SampleRate * 1.05);
		Assert.InRange(samples[count / 2], 0.29f, 0.31f);

		Assert.Equal("AUDIO_FORMAT", Helper.Code(() => AudioInput.ForRecognition(Raw(9, 16_000))));
		Assert.Equal("AUDIO_FORMAT", Helper.Code(() => AudioInput.ForRecognition(Raw(1, 4_000))));
	}

	[Fact]
	public void HasSignalNeedsOneAudibleFiniteSample()
	{
		// Only finite samples count, and 0.00005 is too quiet while -0.01 is heard, so magnitude
		// decides rather than sign.
		Assert.False(AudioInput.HasSignal(new float[100]));
		Assert.False(AudioInput.HasSignal([float.NaN, float.PositiveInfinity, float.NegativeInfinity, 0.00005f]));
		Assert.True(AudioInput.HasSignal([0, 0, -0.01f, 0]));
	}

	[Fact]
	public void ReadFileRefusesWhatIsNoLocalAudioFile()
	{
		string folder = Directory.CreateTempSubdirectory().FullName;
		File.WriteAllBytes(Path.Combine(folder, "empty.wav"), []);
		File.WriteAllText(Path.Combine(folder, "notes.txt"), "speech");
		// A relative name fails as a path before any file check, while absolute paths that are
		// missing, empty or not audio fail as files.
		Assert.Equal("INVALID_AUDIO_PATH", Helper.Code(() => AudioInput.ReadFile("speech.wav", default)));
		foreach (string name in new[] { "missing.wav", "empty.wav", "notes.txt" })
			Assert.Equal("INVALID_AUDIO_FILE", Helper.Code(() => AudioInput.ReadFile(Path.Combine(folder, name), default)));
	}

	[Fact]
	public void LocalPathRefusesRelativeAndLinkedPaths()
	{
		string folder = Directory.CreateTempSubdirectory().FullName;
		Directory.CreateDirectory(Path.Combine(folder, "real"));
		Directory.CreateSymbolicLink(Path.Combine(folder, "link"), Path.Combine(folder, "real"));
		// A path through the real folder comes back unchanged, while the same file reached through
		// the symbolic link is refused.
		Assert.Equal(Path.Combine(folder, "real", "model.bin"), ModelStore.LocalPath(Path.Combine(folder, "real", "model.bin")));
		Assert.Equal(Texts.Get("localPathRequired"), Assert.Throws<AudioFailure>(() => ModelStore.LocalPath("models")).Message);
		var linked = Assert.Throws<AudioFailure>(() => ModelStore.LocalPath(Path.Combine(folder, "link", "model.bin")));
		Assert.Equal(("INVALID_AUDIO_PATH", Texts.Get("linkedPathUnsupported")), (linked.Code, linked.Message));
	}

	[Fact]
	public async Task ModelStoreTellsAMissingModelFromADamagedOne()
	{
		string folder = Directory.CreateTempSubdirectory().FullName;
		var store = new ModelStore(folder);
		string model = Path.Combine(folder, ModelStore.FileName);
		async Task Refused(string key)
		{
			Assert.False(await store.IsInstalledAsync(default));
			var failure = await Assert.ThrowsAsync<AudioFailure>(() => store.ReadVerifiedAsync(default));
			Assert.Equal(("SPEECH_ASSETS_REQUIRED", Texts.Get(key)), (failure.Code, failure.Message));
		}
		await Refused("assetsRequired");
		// A three-byte file is still reported as missing, not damaged.
		File.WriteAllBytes(model, [1, 2, 3]);
		await Refused("assetsRequired");
		// At exactly ModelBytes long but with the wrong contents, the message switches to damaged
		// while IsInstalledAsync stays false.
		using (var file = File.OpenWrite(model))
			file.SetLength(ModelStore.ModelBytes);
		await Refused("assetsDamaged");
		Directory.Delete(folder, true);
	}
}
