/*
 * Holds immutable AudioState snapshots and transcript and command messages, plus a mutable
 * Operation that ties an id, locale and method to its own cancellation source, completion signal
 * and worker task.
 */
namespace DorsaVel.WindowsAudio;

internal sealed record AudioState
{
  public bool Supported { get; init; }
  public bool CapabilitiesReady { get; init; }
  public string Phase { get; init; } = "idle";
  public string? PreparationStage { get; init; }
  public string Locale { get; init; } = "de-DE";
  public string[] AvailableLocales { get; init; } = [];
  public string[] InstalledLocales { get; init; } = [];
  public string MicrophonePermission { get; init; } = "notDetermined";
  public string? Transcript { get; init; } = "";
  public string? Error { get; init; }
  public string Mode { get; init; } = "dictation";
  public string? UtteranceId { get; init; }
}

internal sealed record Transcript(string Id, string Text, string Locale, string Source, bool Final);

internal sealed record Command(string Id, string Method, string Locale, string Mode, string? Path);

internal sealed class Operation(string id, string locale, string method)
{
  public string Id { get; } = id;
  public string Locale { get; } = locale;
  public string Method { get; } = method;
  public CancellationTokenSource Cancellation { get; } = new();
  /// <summary>
  /// Continuations awaiting Finish run asynchronously rather than inline on the thread that
  /// completes it.
  /// </summary>
  public TaskCompletionSource Finish { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
  /// <summary>
  /// Starts as an already completed task, so awaiting Worker before a real task is assigned returns
  /// at once.
  /// </summary>
  public Task Worker { get; set; } = Task.CompletedTask;
  public string? FinishRequest { get; set; }
  public bool InitialReplySent { get; set; }
}
