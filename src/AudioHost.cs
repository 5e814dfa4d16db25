/*
 * Runs a line-based JSON protocol over standard input and output that drives local Whisper speech
 * recognition, either dictation from the microphone or transcription of an audio file. Main reads
 * newline-terminated commands and awaits ReceiveAsync for each one. ReceiveAsync either replies at
 * once or replaces the single active Operation with a new one whose worker runs RunAsync. The
 * AudioState snapshot, the active operation and the inventory task are guarded by the gate lock,
 * and state changes are pushed to the client as events. A background inventory task finds the
 * supported and installed locales, and each operation waits for it before doing any work.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Whisper.net;

namespace DorsaVel.WindowsAudio;

internal sealed class AudioHost : IAsyncDisposable {
    private readonly ModelStore models;
    /// <summary>
    /// Guards state, active, inventory, inventoryRevision and disposed; output is a separate lock
    /// so that writes made outside gate, such as FailReply from ReceiveAsync, still come out as
    /// whole lines.
    /// </summary>
    private readonly object gate = new();
    private readonly object output = new();
    private static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    /// <summary>
    /// Replaced through `with` copies under gate rather than mutated, so each published snapshot is
    /// a consistent value.
    /// </summary>
    private AudioState state = new();
    private Operation? active;
    private Task inventory = Task.CompletedTask;
    /// <summary>
    /// Bumped by each inventory refresh and by a successful prepare, so an inventory result that
    /// finishes later than either is discarded.
    /// </summary>
    private long inventoryRevision;
    private bool disposed;
    /// <summary>
    /// Only these locales can be selected; a locale is offered when the native runtime reports its
    /// language prefix.
    /// </summary>
    private static readonly string[] Locales = ["de-DE", "en-US", "fr-FR", "it-IT", "es-ES", "pt-PT", "nl-NL", "pl-PL", "sq-AL", "tr-TR", "uk-UA"];

    public AudioHost(string modelDirectory) {
        models = new ModelStore(modelDirectory);
        RefreshInventory();
    }

    private void Write(object value) {
        lock (output) {
            Console.Out.WriteLine(JsonSerializer.Serialize(value, Json));
            Console.Out.Flush();
        }
    }

    private void Publish() {
        Write(new { @event = new { type = "state", state } });
    }

    private void Reply(string id) {
        Write(new { id, state });
    }

    private void FailReply(string id, AudioFailure error) {
        Write(new { id, error = new { code = error.Code, message = error.Message } });
    }

    /// <summary>
    /// True only while the host is not disposed, the operation is still the active one and it has
    /// not been cancelled; a replaced operation must stop touching shared state.
    /// </summary>
    private bool Current(Operation operation) {
        return !disposed && ReferenceEquals(active, operation) && !operation.Cancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Throws OperationCanceledException in both cases so RunAsync's catch reports AUDIO_CANCELLED
    /// rather than a processing failure.
    /// </summary>
    private void RequireCurrent(Operation operation) {
        operation.Cancellation.Token.ThrowIfCancellationRequested();
        if (!Current(operation)) {
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Applies the change and publishes it under gate, only if the operation is still current.
    /// </summary>
    private void Change(Operation operation, Func<AudioState, AudioState> change) {
        lock (gate) {
            RequireCurrent(operation);
            state = change(state);
            Publish();
        }
    }

    private void Preparing(Operation operation, string stage) {
        Change(operation, previous => previous with { Phase = "preparing", PreparationStage = stage });
    }

    /// <summary>
    /// A "Deny" value in any of the three keys wins over an "Allow" in another; for example machine
    /// "Allow" with user "Deny" gives "denied". Missing keys, non-string values and access errors
    /// all fall through to "notDetermined".
    /// </summary>
    private static string MicrophonePermission() {
        try {
            using Microsoft.Win32.RegistryKey? machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
            using Microsoft.Win32.RegistryKey? user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
            using Microsoft.Win32.RegistryKey? packaged = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged");
            object?[] values = [machine?.GetValue("Value"), user?.GetValue("Value"), packaged?.GetValue("Value")];
            if (values.Any(value => value is string text && string.Equals(text, "Deny", StringComparison.OrdinalIgnoreCase))) {
                return "denied";
            }
            if (values.Any(value => value is string text && string.Equals(text, "Allow", StringComparison.OrdinalIgnoreCase))) {
                return "authorized";
            }
        } catch (System.Security.SecurityException) {
        } catch (UnauthorizedAccessException) {
        }
        return "notDetermined";
    }

    private void RefreshInventory() {
        long revision;
        lock (gate) {
            // At most one inventory task runs at a time; a refresh requested while one is running
            // is dropped rather than queued.
            if (!inventory.IsCompleted || disposed) {
                return;
            }
            revision = ++inventoryRevision;
            inventory = Task.Run(async () => {
                var supported = false;
                string? unavailable = null;
                var available = Array.Empty<string>();
                var installed = false;
                try {
                    var languages = NativeRuntime.LoadLanguages().ToHashSet(StringComparer.Ordinal);
                    // For example, if the runtime reports "de" and "fr", then "de-DE" and "fr-FR"
                    // become available.
                    available = Locales.Where(locale => languages.Contains(locale.Split('-')[0])).ToArray();
                    supported = available.Length > 0;
                    if (supported) {
                        // Installation is checked only when at least one locale is usable.
                        installed = await models.IsInstalledAsync(CancellationToken.None);
                    }
                } catch (AudioFailure failure) {
                    unavailable = failure.Message;
                } catch (Exception) {
                    unavailable = Texts.Get("runtimeLoadFailed");
                }
                lock (gate) {
                    // A prepare or a newer refresh has changed the revision, so this result is
                    // stale and must not overwrite InstalledLocales.
                    if (disposed || revision != inventoryRevision) {
                        return;
                    }
                    state = state with {
                        Supported = supported,
                        CapabilitiesReady = true,
                        AvailableLocales = available,
                        InstalledLocales = installed ? available : [],
                        MicrophonePermission = MicrophonePermission(),
                        Error = supported ? state.Error : unavailable
                    };
                    Write(new { @event = new { type = "capabilities", state } });
                }
            });
        }
    }

    /// <summary>
    /// Underscores count as hyphens and case is ignored, so "en_us" resolves to "en-US"; null or an
    /// unknown locale raises LOCALE_UNSUPPORTED.
    /// </summary>
    private static string Locale(string? value) {
        if (value is null
            || !Array.Exists(Locales, locale => locale.Replace('_', '-').Equals(value.Replace('_', '-'), StringComparison.OrdinalIgnoreCase))) {
            throw new AudioFailure("LOCALE_UNSUPPORTED", Texts.Get("chooseAvailableLanguage"));
        }
        return Array.Find(Locales, locale => locale.Equals(value.Replace('_', '-'), StringComparison.OrdinalIgnoreCase))!;
    }

    public async Task ReceiveAsync(string line) {
        Command command;
        try {
            // Oversized, unparsable or id-less lines raise AUDIO_PROTOCOL out of this method
            // instead of a reply, since there is no usable id; Main then ends with exit code 1.
            if (Encoding.UTF8.GetByteCount(line) > 65_536) {
                throw new JsonException();
            }
            command = JsonSerializer.Deserialize<Command>(line, Json)
                ?? throw new JsonException();
            // The id must be non-empty, at most 160 UTF-8 bytes, and free of NUL characters.
            if (string.IsNullOrEmpty(command.Id) || Encoding.UTF8.GetByteCount(command.Id) > 160 || command.Id.Contains('\0', StringComparison.Ordinal)) {
                throw new JsonException();
            }
        } catch (JsonException) {
            throw new AudioFailure("AUDIO_PROTOCOL", Texts.Get("invalidRequest"));
        }
        try {
            switch (command.Method) {
                case "status":
                    RefreshInventory();
                    // Replies with the current snapshot; a refresh started here reports later
                    // through a separate capabilities event.
                    lock (gate) { Reply(command.Id); }
                    break;
                case "prepare" or "startListening" or "transcribeFile": {
                    var locale = Locale(command.Locale);
                    if (command.Method == "startListening" && command.Mode != "dictation") {
                        throw new AudioFailure("INVALID_MODE", Texts.Get("dictationOnly"));
                    }
                    // Any running operation is cancelled and fully awaited before the new one is
                    // installed.
                    await StopAsync();
                    lock (gate) {
                        var operation = new Operation(command.Id, locale, command.Method);
                        active = operation;
                        // The reply for these methods is not sent here; RunAsync or
                        // TranscribeAsync sends it once the operation reaches its first milestone
                        // or fails.
                        state = state with { Locale = locale, Phase = "preparing", PreparationStage = "checking-locale", Transcript = "", Error = null, UtteranceId = operation.Id, Mode = "dictation" };
                        Publish();
                        // Worker is assigned inside the same lock that publishes the operation, so
                        // StopAsync always finds it set.
                        operation.Worker = Task.Run(() => RunAsync(operation, command.Path));
                    }
                    break;
                }
                case "finishListening": {
                    lock (gate) {
                        // Valid only for a dictation session that is actively listening and has
                        // not already been asked to finish.
                        if (active is null || active.Method != "startListening" || state.Phase != "listening" || active.FinishRequest is not null) {
                            throw new AudioFailure("AUDIO_NOT_LISTENING", Texts.Get("notListening"));
                        }
                        // The finish request id is answered later by TranscribeAsync on success,
                        // or by RunAsync's catch on failure.
                        active.FinishRequest = command.Id;
                        active.Finish.TrySetResult();
                    }
                    break;
                }
                case "stop":
                    await StopAsync();
                    lock (gate) {
                        Reply(command.Id);
                    }
                    break;
                // Read-aloud commands are recognised but always rejected.
                case "resumeSpeaking" or "speak" or "pauseSpeaking":
                    throw new AudioFailure("AUDIO_UNSUPPORTED", Texts.Get("noReadAloud"));
                default:
                    throw new AudioFailure("UNKNOWN_METHOD", Texts.Get("unknownMethod"));
            }
        } catch (AudioFailure failure) {
            FailReply(command.Id, failure);
        }
    }

    private async Task RunAsync(Operation operation, string? path) {
        var token = operation.Cancellation.Token;
        try {
            // Waits for the inventory so the Supported check below sees the latest capabilities.
            await inventory.WaitAsync(token);
            lock (gate) {
                RequireCurrent(operation);
                if (!state.Supported) {
                    throw new AudioFailure("AUDIO_UNSUPPORTED", state.Error ?? Texts.Get("speechUnavailable"));
                }
            }
            Preparing(operation, "checking-assets");
            // Prepare only downloads and verifies the model and builds a processor to confirm it
            // loads; both are disposed at once.
            if (operation.Method == "prepare") {
                await models.PrepareAsync(token);
                Preparing(operation, "preparing-analyzer");
                using var factory = WhisperFactory.FromBuffer(await models.ReadVerifiedAsync(token));
                using var prepared = factory.CreateBuilder().WithLanguage(operation.Locale.Split('-')[0]).Build();
                lock (gate) {
                    RequireCurrent(operation);
                    // Invalidates any inventory task still running so it cannot reset
                    // InstalledLocales afterwards.
                    inventoryRevision++;
                    state = state with { InstalledLocales = state.AvailableLocales, Phase = "idle", PreparationStage = null, Error = null };
                    Write(new { @event = new { type = "capabilities", state } });
                    Publish();
                    Reply(operation.Id);
                    operation.InitialReplySent = true;
                }
                return;
            }
            var model = await models.ReadVerifiedAsync(token);
            Preparing(operation, "preparing-analyzer");
            using var recognizer = WhisperFactory.FromBuffer(model);
            using var speech = recognizer.CreateBuilder()
                .WithLanguage(operation.Locale.Split('-')[0])
                .WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 1, 8))
                .WithNoContext()
                .WithTemperature(0)
                .WithNoSpeechThreshold(0.6f)
                .Build();
            token.ThrowIfCancellationRequested();
            if (operation.Method == "transcribeFile") {
                if (path is null) {
                    throw new AudioFailure("INVALID_AUDIO_FILE", Texts.Get("chooseLocalFile"));
                }
                Change(operation, previous => previous with { Phase = "transcribing", PreparationStage = null });
                var samples = AudioInput.ReadFile(path, token);
                try {
                    await TranscribeAsync(operation, speech, samples, "file");
                } finally {
                    // The decoded audio is zeroed after transcription, whether it succeeded or
                    // failed.
                    samples.Span.Clear();
                }
                return;
            }
            Preparing(operation, "awaiting-permission");
            // Only an explicit deny stops here; "notDetermined" goes on and may fail later in
            // Describe.
            if (MicrophonePermission() == "denied") {
                throw new AudioFailure("MICROPHONE_PERMISSION", Texts.Get("microphonePermission"));
            }
            Preparing(operation, "choosing-format");
            using var microphone = new MicrophoneCapture();
            // Cancelling the operation stops the capture, which also ends the waits below.
            using var cancelCapture = token.Register(microphone.Stop);
            Preparing(operation, "starting-engine");
            microphone.Start();
            // If the device has not started within eight seconds, a TimeoutException is raised and
            // Describe maps it to MICROPHONE_UNAVAILABLE.
            await microphone.Started.WaitAsync(TimeSpan.FromSeconds(8), token);
            lock (gate) {
                RequireCurrent(operation);
                state = state with { Phase = "listening", PreparationStage = null, MicrophonePermission = "authorized" };
                Publish();
                // The startListening reply is sent only once capture is running.
                Reply(operation.Id);
                operation.InitialReplySent = true;
            }
            // Listening ends either on finishListening or when the microphone stops by itself.
            await Task.WhenAny(operation.Finish.Task, microphone.Stopped).WaitAsync(token);
            token.ThrowIfCancellationRequested();
            var captured = await microphone.FinishAsync(token);
            Change(operation, previous => previous with { Phase = "transcribing", PreparationStage = null });
            await TranscribeAsync(operation, speech, captured, "microphone");
        } catch (Exception exception) {
            // Any exception after cancellation counts as cancelled, whatever its type.
            var failure = token.IsCancellationRequested || exception is OperationCanceledException
                ? new AudioFailure("AUDIO_CANCELLED", Texts.Get("cancelled"))
                : Describe(exception, operation.Method);
            lock (gate) {
                // A superseded operation leaves state alone but still answers its own pending
                // requests.
                if (Current(operation)) {
                    state = state with { Phase = "error", PreparationStage = null, Error = failure.Message, MicrophonePermission = failure.Code == "MICROPHONE_PERMISSION" ? "denied" : state.MicrophonePermission };
                    Publish();
                }
                // Ensures the command that started the operation gets exactly one reply, success
                // or failure.
                if (!operation.InitialReplySent) {
                    FailReply(operation.Id, failure);
                    operation.InitialReplySent = true;
                }
                if (operation.FinishRequest is not null) {
                    FailReply(operation.FinishRequest, failure);
                    operation.FinishRequest = null;
                }
            }
        }
    }

    private async Task TranscribeAsync(Operation operation, WhisperProcessor processor, Memory<float> samples, string source) {
        var text = new StringBuilder();
        // Audio without signal skips recognition and still completes with an empty final
        // transcript.
        if (AudioInput.HasSignal(samples.Span)) {
            await foreach (var segment in processor.ProcessAsync(samples, operation.Cancellation.Token)) {
                var piece = segment.Text.Trim();
                if (piece.Length == 0) {
                    continue;
                }
                if (text.Length > 0) {
                    text.Append(' ');
                }
                text.Append(piece);
                // The whole transcript is capped at 300,000 UTF-8 bytes; exceeding it fails the
                // operation through RunAsync's catch.
                if (Encoding.UTF8.GetByteCount(text.ToString()) > 300_000) {
                    throw new AudioFailure("TRANSCRIPT_LIMIT", Texts.Get("transcriptLimit"));
                }
                lock (gate) {
                    RequireCurrent(operation);
                    state = state with { Transcript = text.ToString() };
                    // Each non-empty segment is sent as a partial transcript with the full text so
                    // far.
                    Write(new { @event = new { type = "transcript", transcript = new Transcript(operation.Id, state.Transcript, operation.Locale, source, false) } });
                    Publish();
                }
            }
        }
        lock (gate) {
            RequireCurrent(operation);
            var result = new Transcript(operation.Id, text.ToString(), operation.Locale, source, true);
            state = state with { Phase = "idle", PreparationStage = null, Transcript = result.Text, Error = null };
            Publish();
            Write(new { @event = new { type = "transcript", transcript = result } });
            // A file transcription replies with the transcript inline, whereas dictation answers
            // the pending finish request.
            if (source == "file") {
                Write(new { id = operation.Id, state, transcript = result });
                operation.InitialReplySent = true;
            }
            if (operation.FinishRequest is not null) {
                Reply(operation.FinishRequest);
                operation.FinishRequest = null;
            }
        }
    }

    /// <summary>
    /// Order matters: an AudioFailure passes through unchanged, this HResult maps to a permission
    /// failure for any method, and only then are other COM and timeout errors treated as an
    /// unavailable microphone.
    /// </summary>
    private static AudioFailure Describe(Exception exception, string method) {
        if (exception is AudioFailure failure) {
            return failure;
        }
        if (exception is COMException { HResult: unchecked((int)0x80070005) }) {
            return new("MICROPHONE_PERMISSION", Texts.Get("microphoneAccessDenied"));
        }
        if (method == "startListening" && exception is (COMException or TimeoutException)) {
            return new("MICROPHONE_UNAVAILABLE", Texts.Get("microphoneUnavailable"));
        }
        if (exception is IOException or UnauthorizedAccessException) {
            return new("AUDIO_FILE_ACCESS", Texts.Get("fileAccess"));
        }
        return new("TRANSCRIPTION_FAILED", Texts.Get("processingInterrupted"));
    }

    /// <summary>
    /// Active is cleared under gate, but the worker is cancelled and awaited outside it because the
    /// worker itself takes gate; RunAsync catches all exceptions, so awaiting it does not throw.
    /// </summary>
    private async Task StopAsync() {
        Operation? previous;
        lock (gate) {
            previous = active;
            active = null;
            state = state with { Phase = "idle", PreparationStage = null, Transcript = "", Error = null, UtteranceId = null };
        }
        if (previous is not null) {
            previous.Cancellation.Cancel();
            await previous.Worker;
            previous.Cancellation.Dispose();
        }
        lock (gate) {
            Publish();
        }
    }

    /// <summary>
    /// Setting disposed first makes Current false and stops any new inventory refresh before the
    /// running work is stopped and awaited.
    /// </summary>
    public async ValueTask DisposeAsync() {
        lock (gate) {
            disposed = true;
        }
        await StopAsync();
        await inventory;
    }

    public static async Task<int> Main(string[] args) {
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        // The exact flags --version and --runtime-check print their JSON and exit without starting
        // the host.
        if (args.SequenceEqual(["--version"])) {
            Console.WriteLine($$"""{"name":"dorsavel-windows-audio","version":1,"protocolVersion":1,"engine":"whisper.cpp","modelDownloadBytes":{{ModelStore.ModelBytes}}}""");
            return 0;
        }
        if (args.SequenceEqual(["--runtime-check"])) {
            try {
                var modules = NativeRuntime.Inspect();
                Console.WriteLine(JsonSerializer.Serialize(new { helperVersion = "dorsavel-windows-audio", modules }, Json));
                return 0;
            } catch (Exception) {
                return 1;
            }
        }
        if (!Texts.Available) {
            Console.Error.WriteLine("The helper texts named by ARCHX_TEXTE and ARCHX_VARIANTE are missing or incomplete.");
            return 2;
        }
        // Accepts either no arguments or exactly "--model-directory <dir>"; any other form exits
        // with code 2.
        if (args.Length is 0 or 2 && (args.Length != 2 || args[0] == "--model-directory")) {
            try {
                var directory = args.Length == 2
                    ? args[1]
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorsaVel", "speech-models");
                await using var host = new AudioHost(directory);
                var line = new StringBuilder();
                // Reads one character at a time, drops carriage returns and skips empty lines;
                // each command is awaited before the next is read.
                while (Console.In.Read() is var next and not -1) {
                    if (next == '\n') {
                        if (line.Length > 0) {
                            await host.ReceiveAsync(line.ToString());
                        }
                        line.Clear();
                    } else if (next != '\r') {
                        // A line longer than 65,536 characters ends the process with code 2
                        // instead of being buffered.
                        if (line.Length >= 65_536) {
                            return 2;
                        }
                        line.Append((char)next);
                    }
                }
                return 0;
            } catch (Exception) {
                return 1;
            }
        }
        return 2;
    }
}
