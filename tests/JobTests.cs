/*
 * Drives the helper as a separate process, sending newline-separated JSON requests and checking
 * replies by id, emitted event lines, exit codes and stderr.
 */
namespace DorsaVel.WindowsAudio.Tests;

public class JobTests
{
	[Fact]
	public void VersionReportsTheModelDownloadSize()
	{
		var (code, lines, _) = Helper.Run("", "en-GB", "--version");
		Assert.Equal(0, code);
		Assert.Equal(ModelStore.ModelBytes, (long)lines.Single()["modelDownloadBytes"]!);
	}

	[Fact]
	public void StatusAnswersWithTheState()
	{
		// No prepare was sent, so the reported locale is the default de-DE, even though the texts
		// use en-GB.
		var state = Helper.Ask("{\"id\":\"1\",\"method\":\"status\"}\n").Lines.Reply("1")["state"]!;
		Assert.Equal("idle", (string?)state["phase"]);
		Assert.Equal("de-DE", (string?)state["locale"]);
	}

	[Fact]
	public void StopEndsWhatRunsAndAnswersIdle()
	{
		// The prepare's id shows up as the utteranceId of an emitted state event, and the
		// lower-case underscore locale en_us is accepted; stop then clears both the utterance and
		// the transcript.
		var lines = Helper.Ask("{\"id\":\"p\",\"method\":\"prepare\",\"locale\":\"en_us\"}\n{\"id\":\"s\",\"method\":\"stop\"}\n").Lines;
		Assert.Contains(lines, line => (string?)line["event"]?["state"]?["utteranceId"] == "p");
		var state = lines.Reply("s")["state"]!;
		Assert.Equal("idle", (string?)state["phase"]);
		Assert.Null(state["utteranceId"]);
		Assert.Equal("", (string?)state["transcript"]);
	}

	[Fact]
	public void RefusesWhatItCannotDoAndEndsOnALineThatIsNoRequest()
	{
		// Each refused request still gets an error reply, but the non-JSON line stops the helper
		// with exit code 1, so f is never answered.
		var (code, lines, _) = Helper.Ask("""
			{"id":"a","method":"prepare","locale":"xx-XX"}
			{"id":"b","method":"startListening","locale":"en-US","mode":"command"}
			{"id":"c","method":"finishListening"}
			{"id":"d","method":"speak"}
			{"id":"e","method":"sing"}
			no request
			{"id":"f","method":"status"}

			""");
		// Codes are listed in the same order as the ids a to e; b fails only on its mode command.
		Assert.Equal(
			["LOCALE_UNSUPPORTED", "INVALID_MODE", "AUDIO_NOT_LISTENING", "AUDIO_UNSUPPORTED", "UNKNOWN_METHOD"],
			new[] { "a", "b", "c", "d", "e" }.Select(id => (string?)lines.Reply(id)["error"]!["code"]));
		Assert.DoesNotContain(lines, line => (string?)line["id"] == "f");
		Assert.Equal(1, code);
	}

	[Fact]
	public void StartWithoutTextsNamesTheirVariables()
	{
		// With no variant, both text variables are removed, and the helper exits with code 2,
		// naming them on stderr.
		var (code, _, error) = Helper.Run("", null);
		Assert.Equal(2, code);
		Assert.Contains("ARCHX_TEXTE and ARCHX_VARIANTE", error);
	}

	[Theory]
	[InlineData("de-CH")]
	[InlineData("de-DE")]
	[InlineData("en-GB")]
	public void VariantPicksItsCatalogueOverSwissGerman(string variant)
	{
		var lines = Helper.Ask("{\"id\":\"1\",\"method\":\"speak\"}\n{\"id\":\"2\",\"method\":\"sing\"}\n", variant).Lines;
		Assert.Equal("AUDIO_UNSUPPORTED", (string?)lines.Reply("1")["error"]!["code"]);
		Assert.Equal(Helper.Text(variant, "noReadAloud"), (string?)lines.Reply("1")["error"]!["message"]);
		// If the variant's catalogue has no unknownMethod text, the de-CH one is expected instead.
		Assert.Equal(Helper.Text(variant, "unknownMethod") ?? Helper.Text("de-CH", "unknownMethod"),
			(string?)lines.Reply("2")["error"]!["message"]);
	}
}
