/*
 * Verifies and loads the native pieces speech recognition needs, once per process. Load checks the
 * OS build, x64 and CPU features, and hashes each pinned C runtime DLL in the application
 * directory before loading it. It then restricts Whisper.net to its CPU library and asks it for
 * the supported languages, which loads the engine. InspectLoadedModules requires each expected DLL
 * to be loaded exactly once from its bundled path and reports each file's hash.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace DorsaVel.WindowsAudio;

internal sealed record RuntimeModule(string File, string Sha256, bool LoadedFromBundle);
/// <summary>
/// Loads the hash-pinned C runtime and the CPU Whisper engine, and reports
/// the native modules that are loaded from the application directory.
/// </summary>
internal static class NativeRuntime
{
	private static readonly (string File, string Sha256)[] Crt =
	[
		("vcruntime140.dll", "d5e4d9a3e835fa679450145d6a7d94e36573a509317111904d9b3712c30d9066"),
		("vcruntime140_1.dll", "1f2d41c4aa5db0bc33ebf7b66d72943a817d7ce6cbe880502a9403823633093f"),
		("msvcp140.dll", "0f885b509a685d2bbfa652fed26b5fb31d88fbdab0a978c641d1c7b8aa460aa9"),
		("vcomp140.dll", "55aba23cdcd6484fbb06f4155b8ca75adfce7a881f10afd0c49457165e677164"),
	];
	private static readonly string[] Engine =
	[
		"ggml-base-whisper.dll",
		"ggml-cpu-whisper.dll",
		"ggml-whisper.dll",
		"whisper.dll",
	];
	/// <summary>
	/// With its default thread-safe mode, Lazy runs Load once and caches the result or the
	/// exception, so a failed load is rethrown on later calls without retrying.
	/// </summary>
	private static readonly Lazy<string[]> Languages = new(Load);
	public static string[] LoadLanguages() => Languages.Value;
	private static string[] Load()
	{
		if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22_000) || RuntimeInformation.ProcessArchitecture != Architecture.X64)
			throw new AudioFailure("AUDIO_UNSUPPORTED", Texts.Get("windowsRequired"));
		// AVX, AVX2, FMA and the F16C bit of CPUID leaf 1 are the target CPU contract.
		if (!System.Runtime.Intrinsics.X86.Avx.IsSupported
			|| !System.Runtime.Intrinsics.X86.Avx2.IsSupported
			|| !System.Runtime.Intrinsics.X86.Fma.IsSupported
			|| !System.Runtime.Intrinsics.X86.X86Base.IsSupported
			|| (System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0).Ecx & (1 << 29)) == 0)
		{
			throw new AudioFailure("AUDIO_UNSUPPORTED", Texts.Get("processorUnsupported"));
		}
		try
		{
			foreach (var library in Crt)
			{
				string path = ModelStore.LocalPath(Path.Combine(AppContext.BaseDirectory, library.File));
				using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				// The catch below turns this and any other failure in the try, including path
				// rejections, into AUDIO_RUNTIME_INCOMPLETE.
				if (Convert.ToHexStringLower(SHA256.HashData(stream)) != library.Sha256)
					throw new InvalidDataException();
				NativeLibrary.Load(path);
			}
			RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cpu];
			// Restricting the loader to the CPU variant prevents fallback to
			// other native builds such as CUDA or Vulkan.
			string[] languages = [.. WhisperFactory.GetSupportedLanguages()];
			InspectLoadedModules();
			return languages;
		}
		catch (Exception)
		{
			throw new AudioFailure("AUDIO_RUNTIME_INCOMPLETE", Texts.Get("runtimeIncomplete"));
		}
	}

	public static RuntimeModule[] Inspect()
	{
		LoadLanguages();
		// Failures from this second inspection are not wrapped and escape as InvalidDataException.
		return InspectLoadedModules();
	}

	private static RuntimeModule[] InspectLoadedModules()
	{
		using Process process = Process.GetCurrentProcess();
		var modules = process.Modules.Cast<ProcessModule>().ToArray();
		var expected = new List<RuntimeModule>();
		foreach (string name in Crt.Select(library => library.File).Concat(Engine))
		{
			// Engine DLLs are expected under runtimes/win-x64, C runtime DLLs in the base
			// directory; a duplicate module name or another path fails.
			string associated = Engine.Contains(name)
				? Path.Combine("runtimes", "win-x64", name)
				: name;
			string path = ModelStore.LocalPath(Path.Combine(AppContext.BaseDirectory, associated));
			ProcessModule[] loaded = [.. modules.Where(module =>
				name.Equals(module.ModuleName, StringComparison.OrdinalIgnoreCase))];
			if (loaded.Length != 1 || !Path.GetFullPath(loaded[0].FileName).Equals(path,
				StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException();
			}
			using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			// Engine hashes are reported rather than compared with pinned values.
			expected.Add(new RuntimeModule(associated.Replace('\\', '/'), Convert.ToHexStringLower(SHA256.HashData(stream)),
				LoadedFromBundle: true));
		}
		return [.. expected];
	}
}
