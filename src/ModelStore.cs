/*
 * Keeps one pinned speech model in a local directory and reports every expected failure as an
 * AudioFailure with a stable code. LocalPath is the shared gate that rejects relative, UNC and
 * linked paths; the constructor, each model access and the audio and runtime loaders pass paths
 * through it. PrepareAsync returns early when IsInstalledAsync finds a file with the pinned size
 * and SHA-256. Otherwise it downloads to a unique temporary file, checks length and hash while
 * streaming, and only then moves the file into place.
 */
using System.Security.Cryptography;

namespace DorsaVel.WindowsAudio;

/// <summary>
/// Code carries a fixed identifier such as SPEECH_DOWNLOAD_FAILED for callers to branch on, while
/// the text from Texts.Get becomes the exception message.
/// </summary>
internal sealed class AudioFailure(string code, string message) : Exception(message)
{
	public string Code { get; } = code;
}
/// <summary>
/// Only this fixed, hash-verified Whisper model can enter the private cache;
/// there is no remote-code, network-device, or cross-user trust-policy input.
/// </summary>
internal sealed class ModelStore
{
	internal const string FileName = "ggml-base-q5_1.bin";
	// SHA256 of the model file and the immutable Hugging Face revision.
	internal const string ModelSha256 = "422f1ae452ade6f30a004d7e5c6a43195e4433bc370bf23fac9cc591f01a8898";
	internal const long ModelBytes = 59707625;
	internal const string ModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/5359861c739e955e79d9a303bcbc70fb988958b1/ggml-base-q5_1.bin";
	private readonly string root;
	private string ModelPath => Path.Combine(root, FileName);

	/// <summary>
	/// Returns the normalized full path or throws INVALID_AUDIO_PATH. The walk checks the path and
	/// each existing ancestor up to the drive root, so C:\a\b.wav checks C:\a\b.wav, C:\a and C:\.
	/// A part that does not exist yet is skipped.
	/// </summary>
	internal static string LocalPath(string path)
	{
		if (string.IsNullOrWhiteSpace(path) || path.Length > 32_767 || path.Contains('\0')
			|| !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
		{
			throw new AudioFailure("INVALID_AUDIO_PATH", Texts.Get("localPathRequired"));
		}
		string full = Path.GetFullPath(path);
		// Any existing prefix may be a mapped remote share or directory junction.
		for (string? walk = full; !string.IsNullOrEmpty(walk); walk = Path.GetDirectoryName(walk))
		{
			if ((File.Exists(walk) || Directory.Exists(walk))
				&& ((File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0))
			{
				throw new AudioFailure("INVALID_AUDIO_PATH", Texts.Get("linkedPathUnsupported"));
			}
		}
		return full;
	}

	public ModelStore(string directory)
	{
		root = LocalPath(directory);
	}

	public async Task<bool> IsInstalledAsync(CancellationToken cancellationToken)
	{
		try
		{
			string local = LocalPath(ModelPath);
			var model = new FileInfo(local);
			if (!model.Exists || model.Length != ModelBytes)
				return false;
			await using FileStream stream = new(local, FileMode.Open, FileAccess.Read, FileShare.Read,
				bufferSize: 64 * 1024, useAsync: true);
			byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
			return Convert.ToHexStringLower(hash) == ModelSha256;
		}
		catch (IOException)
		{
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			return false;
		}
	}
	public async Task<byte[]> ReadVerifiedAsync(CancellationToken cancellationToken)
	{
		// Revalidate the path immediately before it is opened.
		string model = LocalPath(ModelPath);
		var metadata = new FileInfo(model);
		// Size is checked before the whole file is read, so a wrong-sized file never enters
		// memory. The hash is then taken over the bytes actually read, so the returned array is
		// exactly what was verified.
		if (!metadata.Exists || metadata.Length != ModelBytes)
			throw new AudioFailure("SPEECH_ASSETS_REQUIRED", Texts.Get("assetsRequired"));
		byte[] bytes = await File.ReadAllBytesAsync(model, cancellationToken);
		cancellationToken.ThrowIfCancellationRequested();
		if (bytes.Length != ModelBytes || Convert.ToHexStringLower(SHA256.HashData(bytes)) != ModelSha256)
			throw new AudioFailure("SPEECH_ASSETS_REQUIRED", Texts.Get("assetsDamaged"));
		return bytes;
	}

	public async Task PrepareAsync(CancellationToken cancellationToken)
	{
		if (await IsInstalledAsync(cancellationToken))
			return;
		// Cancels after nine minutes or with the caller. The catch below separates the two by the
		// caller's token: a timeout becomes SPEECH_DOWNLOAD_TIMEOUT, while a caller cancellation
		// propagates unchanged.
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		deadline.CancelAfter(TimeSpan.FromMinutes(9));
		var downloadToken = deadline.Token;
		// Root is checked again after creation because CreateDirectory can create a directory that
		// the first check skipped as nonexistent.
		LocalPath(root);
		Directory.CreateDirectory(root);
		LocalPath(root);
		// A random name opened with CreateNew gives each call its own file and never opens an
		// existing one; the outer finally deletes it on every exit.
		string temporary = Path.Combine(root, $".{FileName}.{Guid.NewGuid():N}.partial");
		try
		{
			using var handler = new HttpClientHandler
			{
				AllowAutoRedirect = false,
				UseCookies = false,
				UseDefaultCredentials = false,
				UseProxy = false,
			};
			using var client = new HttpClient(handler)
			{
				Timeout = TimeSpan.FromMinutes(9),
			};
			Uri uri = new(ModelUrl);
			HttpResponseMessage? response = null;
			try
			{
				// The immutable Hugging Face revision may redirect to its storage hosts.
				// Every target still needs TLS and is verified by size and SHA256.
				for (int redirects = 0; redirects <= 5; redirects++)
				{
					// Redirects are followed by hand: passes 0 to 4 may each follow one, so at
					// most five are followed. A redirect at pass 5, or one without Location,
					// throws, and each target must be HTTPS with no user info.
					response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, downloadToken);
					int status = (int)response.StatusCode;
					if (status is not (301 or 302 or 303 or 307 or 308))
						break;
					Uri? location = response.Headers.Location;
					response.Dispose();
					response = null;
					if (location is null || redirects == 5)
						throw new HttpRequestException();
					uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
					if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
						throw new HttpRequestException();
				}
				if (response is null)
					throw new HttpRequestException();
				response.EnsureSuccessStatusCode();
				if (response.Content.Headers.ContentLength is long expected && expected != ModelBytes)
					throw new AudioFailure("SPEECH_MODEL_INTEGRITY", Texts.Get("downloadSizeUnexpected"));
				await using Stream input = await response.Content.ReadAsStreamAsync(downloadToken);
				await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write,
					FileShare.None, bufferSize: 64 * 1024, useAsync: true))
				{
					using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
					byte[] buffer = new byte[64 * 1024];
					long observed = 0;
					while (true)
					{
						int read = await input.ReadAsync(buffer, downloadToken);
						if (read == 0)
							break;
						observed += read;
						// Stopping once the count passes ModelBytes bounds disk use even when
						// Content-Length was absent or understated.
						if (observed > ModelBytes)
							throw new AudioFailure("SPEECH_MODEL_INTEGRITY", Texts.Get("downloadTooLarge"));
						digest.AppendData(buffer, 0, read);
						await output.WriteAsync(buffer.AsMemory(0, read), downloadToken);
					}
					if (observed != ModelBytes || Convert.ToHexStringLower(digest.GetHashAndReset()) != ModelSha256)
						throw new AudioFailure("SPEECH_MODEL_INTEGRITY", Texts.Get("downloadDamaged"));
					await output.FlushAsync(downloadToken);
				}
				// A caller cancellation after a complete download still skips the move, and any
				// existing model is replaced.
				cancellationToken.ThrowIfCancellationRequested();
				LocalPath(ModelPath);
				File.Move(temporary, ModelPath, overwrite: true);
			}
			finally
			{
				response?.Dispose();
			}
		}
		catch (HttpRequestException)
		{
			// Status, redirect and transport failures arrive here; integrity AudioFailures and
			// disk errors are not caught.
			throw new AudioFailure("SPEECH_DOWNLOAD_FAILED", Texts.Get("downloadFailed"));
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			throw new AudioFailure("SPEECH_DOWNLOAD_TIMEOUT", Texts.Get("downloadTimeout"));
		}
		finally
		{
			try
			{
				// After a successful move nothing is left to delete; a deletion I/O error is
				// ignored so it cannot replace the original exception.
				if (File.Exists(temporary))
					File.Delete(temporary);
			}
			catch (IOException)
			{
			}
		}
	}
}
