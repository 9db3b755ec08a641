/*
 * Runs a fixed sequence of device checks: a web view feature probe, a hub protocol round trip, a
 * short microphone recording, playback, a loopback call between two peers on the same connection,
 * and a storage speed measurement. RunAsync drives them in order and logs each result. The
 * recording made by RecordAsync feeds PlayAsync; when no recording came back, a generated tone is
 * played instead. LoopAsync subscribes to the connection's events only for the length of the call.
 * Every wait goes through the injected TimeProvider.
 */
using Pelratix.Client.Media;
using Pelratix.Protocol;
using Pelratix.Transport;
using Pelratix.UI.Platform.Media;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Checks;

/// <summary>
/// Answers "is this specific phone OK?": the checks run on the device itself, and each one is
/// logged by name with its detail as passed, failed or skipped.
/// </summary>
public sealed partial class SelfCheck(
    IVoiceRecorder recorder,
    IVoicePlayer player,
    IGroupConnection mesh,
    IJSRuntime script,
    TimeProvider clock,
    ILogger<SelfCheck> log)
{
    /// <summary>
    /// Length of the test recording; RecordAsync also fails any recording shorter than half of
    /// this, so under 1 s.
    /// </summary>
    public static readonly TimeSpan Recording = TimeSpan.FromSeconds(2);
    /// <summary>
    /// How long PlayAsync waits on the player before it reports that playback never started.
    /// </summary>
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

    /// <summary>Long enough for two peers on the same machine and for a phone off LTE.</summary>
    public static readonly TimeSpan Connecting = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Once both peers are connected, LoopAsync listens this long for audio levels before judging
    /// the call silent.
    /// </summary>
    public static readonly TimeSpan Listening = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Participant ids for the two ends of the loopback; the event handlers key their dictionaries
    /// by these, and each candidate is handed to the opposite id.
    /// </summary>
    private const string Caller = "loop-caller";
    private const string Callee = "loop-callee";

    /// <summary>
    /// Evaluated in the web view, it yields three typeof strings in the order ProbeWebViewAsync
    /// indexes them: 0, 1 and 2.
    /// </summary>
    private const string WebViewProbe =
        "[typeof navigator.mediaDevices?.getUserMedia, typeof RTCPeerConnection, typeof MediaRecorder]";

    public async Task<IReadOnlyList<DeviceCheck>> RunAsync(CancellationToken cancellationToken)
    {
        // The recording check must come before playback, because its result is what gets played.
        var checks = (await ProbeWebViewAsync(cancellationToken)).ToList();
        // A non-null result from Try is the failure detail; null means the round trip succeeded.
        checks.Add(HubProtocolCheck.Try() is { } broken
            ? new DeviceCheck("relay.protocol", false, broken)
            : new DeviceCheck("relay.protocol", true, "an invocation went out and came back whole"));

        var (recorderCheck, recording) = await RecordAsync(cancellationToken);
        checks.Add(recorderCheck);

        // A failed recording returns null here, so playback is still tested on a synthetic tone.
        checks.Add(await PlayAsync(recording ?? Tone(), cancellationToken));
        checks.Add(await LoopAsync(cancellationToken));
        checks.Add(await VaultSpeed.MeasureAsync(clock, cancellationToken));

        foreach (var check in checks)
        {
            if (check.IsSkipped)
            {
                LogSkipped(check.Name, check.Detail);
            }
            else if (check.IsPassed)
            {
                LogPassed(check.Name, check.Detail);
            }
            else
            {
                LogFailed(check.Name, check.Detail);
            }
        }

        // Skipped checks count toward neither passed nor total. For example, six checks with one
        // skipped and four passed log "4 of 5 passed, 1 skipped".
        LogFinished(checks.Count(check => check.IsPassed), checks.Count(check => !check.IsSkipped), checks.Count(check => check.IsSkipped));
        return checks;
    }

    async Task<IReadOnlyList<DeviceCheck>> ProbeWebViewAsync(CancellationToken cancellationToken)
    {
        // The code assumes the returned array has the three entries that the probe expression
        // builds.
        var found = await script.InvokeAsync<string[]>("eval", cancellationToken, WebViewProbe);

        // A browser API only has to exist when the connection or the recorder is the browser
        // implementation; otherwise the probe passes and notes the native path.
        var assembled = mesh is BrowserGroupConnection;
        return
        [
            Present("web.getUserMedia", found[0], needed: assembled || recorder is BrowserVoiceRecorder),
            Present("web.RTCPeerConnection", found[1], needed: assembled),
            Present("web.MediaRecorder", found[2], needed: recorder is BrowserVoiceRecorder),
        ];
    }

    /// <summary>
    /// A needed API passes only when typeof gave "function"; "undefined" fails with "undefined" as
    /// its detail.
    /// </summary>
    static DeviceCheck Present(string name, string kind, bool needed)
    {
        return needed
            ? new DeviceCheck(name, kind == "function", kind)
            : new DeviceCheck(name, true, kind + ", done natively");
    }

    async Task<(DeviceCheck Check, VoiceRecording? Recording)> RecordAsync(CancellationToken cancellationToken)
    {
        // Returning a null recording makes RunAsync fall back to the tone.
        if (!await recorder.StartAsync(cancellationToken))
        {
            return (new DeviceCheck("voice.record", false, "the recorder did not start"), null);
        }

        await Task.Delay(Recording, clock, cancellationToken);
        var recording = await recorder.StopAsync(cancellationToken);
        // Rejects a missing recording, empty content, or one under half of Recording; a 0.8 s take
        // fails and reports its byte count and duration.
        if (recording is null || recording.Content is not { Length: > 0 } || recording.Duration < Recording / 2)
        {
            return (new DeviceCheck("voice.record",
                false,
                $"{recording?.Content.Length ?? 0} bytes, {(recording?.Duration.TotalSeconds ?? 0):0.0} s"), null);
        }

        var detail = $"{recording.Content.Length} bytes of {recording.MediaType}, {recording.Duration.TotalSeconds:0.0} s";
        // A recording whose type contains opus or webm is still returned for playback, even though
        // this check fails.
        return IsPlayedEverywhere(recording.MediaType)
            ? (new DeviceCheck("voice.record", true, detail), recording)
            : (new DeviceCheck("voice.record", false, detail + ": an iPhone and a Mac cut Opus and WebM short"), recording);
    }

    static bool IsPlayedEverywhere(string mediaType)
    {
        // Case-insensitive substring tests, so "audio/webm;codecs=opus" matches both words, while
        // "audio/mp4" or "audio/wav" passes.
        return !mediaType.Contains("opus", StringComparison.OrdinalIgnoreCase)
               && !mediaType.Contains("webm", StringComparison.OrdinalIgnoreCase);
    }

    async Task<DeviceCheck> PlayAsync(VoiceRecording recording, CancellationToken cancellationToken)
    {
        // A separate timer lets the catch filter tell this timeout apart from the caller's
        // cancellation, which still propagates.
        using var patience = new CancellationTokenSource(Patience, clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, patience.Token);

        var played = $"{recording.MediaType}, {recording.Content.Length} bytes";
        try
        {
            return await player.PlayAsync(recording.Content, recording.MediaType, linked.Token)
                ? new DeviceCheck("voice.play", true, played)
                : new DeviceCheck("voice.play", false, played + ": playback refused to start");
        }
        catch (OperationCanceledException) when (patience.IsCancellationRequested)
        {
            return new DeviceCheck("voice.play", false, $"{played}: playback did not start within {Patience.TotalSeconds:0} s");
        }
    }

    /// <summary>
    /// OperatingSystem.IsIOS is also true on Mac Catalyst, hence the second test.
    /// </summary>
    internal static bool IsLocalNetworkWalled => OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst();

    internal static DeviceCheck HostOnlyLoop(bool isWalled)
    {
        return isWalled
            ? new DeviceCheck("call.loop", false, "with host candidates only it cannot connect on an iPhone without the local network permission, which the app does not ask for; its calls go through the relay's TURN server", true)
            : new DeviceCheck("call.loop", false, $"not connected within {Connecting.TotalSeconds:0} s with host candidates only");
    }

    async Task<DeviceCheck> LoopAsync(CancellationToken cancellationToken)
    {
        // Same two peers either way: the phone's microphone into its own speaker.
        if (!await mesh.OpenAsync([], isRelayOnly: false, hasVideo: false, cancellationToken))
        {
            // This return comes before any handler is subscribed, so the try and finally below are
            // not entered.
            return new DeviceCheck("call.loop", false, "the microphone could not be opened for a call");
        }

        // Both states start as "new"; the connected task completes only when both entries read
        // "connected".
        var states = new Dictionary<string, string> { [Caller] = "new", [Callee] = "new" };
        var found = new Dictionary<string, int> { [Caller] = 0, [Callee] = 0 };

        // Stays true only while every candidate seen contains "typ host"; a single other candidate
        // clears it for the rest of the run.
        var isHostOnly = true;

        var loudest = new Dictionary<string, double> { [Caller] = 0, [Callee] = 0 };
        // Asynchronous continuations keep LoopAsync from resuming inline inside the StateChanged
        // handler.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        Task OnCandidateAsync(string participant, string candidate)
        {
            found[participant]++;
            isHostOnly &= candidate.Contains("typ host", StringComparison.Ordinal);
            // Counts the candidate for the peer that found it, then forwards it to the opposite
            // peer.
            return mesh.AddCandidateAsync(participant == Caller ? Callee : Caller, candidate, cancellationToken);
        }

        Task OnStateChangedAsync(string participant, string state)
        {
            states[participant] = state;
            // TrySetResult tolerates repeated calls, so later state changes after both peers
            // connected are harmless.
            if (states.Values.All(reached => reached == "connected"))
            {
                connected.TrySetResult();
            }

            return Task.CompletedTask;
        }

        void OnLevelChanged(string participant, double level)
        {
            // Keeps the peak level seen per participant; any reading above zero counts as heard.
            loudest[participant] = Math.Max(loudest.GetValueOrDefault(participant), level);
        }

        mesh.Candidate += OnCandidateAsync;
        mesh.StateChanged += OnStateChangedAsync;
        mesh.LevelChanged += OnLevelChanged;

        try
        {
            // A null offer becomes an empty string before it is passed to the callee.
            var offer = await mesh.LinkAsync(Caller, initiates: true, cancellationToken) ?? string.Empty;
            var answer = await mesh.AnswerAsync(Callee, offer, cancellationToken);
            await mesh.AcceptAsync(Caller, answer, cancellationToken);
            // Throws TimeoutException if both peers are not connected within Connecting, measured
            // on the injected clock.
            await connected.Task.WaitAsync(Connecting, clock, cancellationToken);

            await Task.Delay(Listening, clock, cancellationToken);

            // Passes only when both peaks are above zero; otherwise it reports the candidate
            // counts and both peaks.
            return loudest.Values.All(level => level > 0)
                ? new DeviceCheck("call.loop", true, $"both peers connected and heard: loudest {loudest[Caller]:0.000} and {loudest[Callee]:0.000}")
                : new DeviceCheck("call.loop", false, $"connected with {found[Caller]} and {found[Callee]} candidates, but silent: loudest {loudest[Caller]:0.000} and {loudest[Callee]:0.000}");
        }
        catch (TimeoutException) when (isHostOnly && found.Values.All(count => count > 0))
        {
            // Reached when the connection timed out, only host candidates were seen and each side
            // gathered at least one. For example, two host candidates each on an iPhone yields the
            // local network message.
            return HostOnlyLoop(IsLocalNetworkWalled);
        }
        catch (TimeoutException)
        {
            // Any other timeout reports each peer's last state and how many candidates it found.
            return new DeviceCheck("call.loop", false, $"not connected within {Connecting.TotalSeconds:0} s: caller {states[Caller]} with {found[Caller]} candidates, callee {states[Callee]} with {found[Callee]}");
        }
        catch (JSException failed)
        {
            // A script failure from the browser connection ends the check with its message.
            return new DeviceCheck("call.loop", false, failed.Message);
        }
        finally
        {
            // The handlers are detached before closing, so later events no longer touch this run's
            // dictionaries.
            mesh.Candidate -= OnCandidateAsync;
            mesh.StateChanged -= OnStateChangedAsync;
            mesh.LevelChanged -= OnLevelChanged;
            await mesh.CloseAsync(cancellationToken);
        }
    }

    static VoiceRecording Tone()
    {
        // 4000 samples at 8000 per second make 0.5 s, matching the duration below; an amplitude of
        // 8000 stays well inside the short range.
        var samples = Enumerable.Range(0, 4000).Select(sample => (short)(Math.Sin(2764.601535159018 * sample / 8000.0) * 8000)).ToArray();
        return new VoiceRecording(Tones.Wave(samples, 8000), "audio/wav", TimeSpan.FromSeconds(0.5));
    }

    [LoggerMessage(LogLevel.Information, "Check {Name} passed: {Detail}")]
    private partial void LogPassed(string name, string detail);

    [LoggerMessage(LogLevel.Warning, "Check {Name} failed: {Detail}")]
    private partial void LogFailed(string name, string detail);

    [LoggerMessage(LogLevel.Information, "Check {Name} skipped: {Detail}")]
    private partial void LogSkipped(string name, string detail);

    /// <summary>
    /// Logged at Warning, so the summary still appears when Information entries are filtered out.
    /// </summary>
    [LoggerMessage(LogLevel.Warning, "Self-check finished: {Passed} of {Total} passed, {Skipped} skipped")]
    private partial void LogFinished(int passed, int total, int skipped);
}
