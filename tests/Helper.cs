/*
 * Runs the built helper under dotnet with the given arguments and stdin text, and returns its exit
 * code, each stdout line parsed as JSON, and its stderr text. A module initializer points this
 * test process at the shipped catalogues before any test runs. The child inherits those settings
 * unless a run overrides or removes them. Ask adds a fresh temporary model folder on each call,
 * and Reply picks one answer by its id.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace DorsaVel.WindowsAudio.Tests;

/// <summary>
/// Starts the built helper as the parent app does and reads its lines; the
/// tests' own process reads the shipped texts in en-GB.
/// </summary>
internal static class Helper
{
	internal static readonly string Catalogues = Path.Combine(AppContext.BaseDirectory, "texts");

	/// <summary>
	/// Runs once when the test assembly loads, so in-process code already reads these values before
	/// any test touches them.
	/// </summary>
	[ModuleInitializer]
	internal static void UseShippedTexts()
	{
		Environment.SetEnvironmentVariable("ARCHX_TEXTE", Catalogues);
		Environment.SetEnvironmentVariable("ARCHX_VARIANTE", "en-GB");
	}

	/// <summary>
	/// Yields null when the variant's catalogue lacks the key, which lets callers fall back to
	/// another catalogue.
	/// </summary>
	internal static string? Text(string variant, string key) =>
		JsonNode.Parse(File.ReadAllText(Path.Combine(Catalogues, variant + ".json")))![key]?.GetValue<string>();

	internal static string Code(Action action) => Assert.Throws<AudioFailure>(action).Code;

	internal static (int Code, JsonNode[] Lines, string Error) Run(string input, string? variant, params string[] args)
	{
		var start = new ProcessStartInfo("dotnet")
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WindowsAudio.dll"));
		foreach (string argument in args)
			start.ArgumentList.Add(argument);
		// The child environment starts as a copy of this process's, so null removes both
		// variables, and a variant replaces only the variant name while the catalogue folder is
		// inherited.
		if (variant is null)
		{
			start.Environment.Remove("ARCHX_TEXTE");
			start.Environment.Remove("ARCHX_VARIANTE");
		}
		else
		{
			start.Environment["ARCHX_VARIANTE"] = variant;
		}
		using var process = Process.Start(start)!;
		process.StandardInput.Write(input);
		// Closing stdin marks the end of input so the helper can finish reading.
		process.StandardInput.Close();
		// Stderr is drained concurrently with stdout so neither pipe fills and stalls the child.
		var error = process.StandardError.ReadToEndAsync();
		string output = process.StandardOutput.ReadToEnd();
		Assert.True(process.WaitForExit(60_000));
		return (process.ExitCode, [.. output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!)], error.Result);
	}

	/// <summary>Sends request lines to a helper with a temporary model folder.</summary>
	internal static (int Code, JsonNode[] Lines, string Error) Ask(string requests, string variant = "en-GB") =>
		Run(requests, variant, "--model-directory", Directory.CreateTempSubdirectory().FullName);

	/// <summary>
	/// Fails the test unless exactly one line carries that id.
	/// </summary>
	internal static JsonNode Reply(this JsonNode[] lines, string id) =>
		lines.Single(line => (string?)line["id"] == id);
}
