using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Builder;
using Zenralix.Api;
using Zenralix.Audio;
using Zenralix.Core;
using Zenralix.Session;
using Zenralix.Stubs.Audio;
using Zenralix.Stubs.Middleware;
using Zenralix.Stubs.Providers;
using Zenralix.Tests.Middleware;

namespace Zenralix.Tests.Calls;

/// <summary>
/// One call's world, joined as AppHost.TryInitialiseAudio joins it: the provider stand-ins, the
/// middleware stand-in signed in through its portal, the WAV audio device (opened, as power-on
/// opens it) and a SessionOrchestrator over the real MiddlewareClient, the transcript store and a
/// transcript sink. The agent speaks English; the customer's language is pinned to German unless
/// the test says otherwise. Both sides say a 0.5 s tone every 1.5 s unless told to stay silent.
/// </summary>
internal sealed class CallRig : IAsyncDisposable
{
    private readonly string folder;
    private readonly string? heard;

    private CallRig(string folder, string? heard, StandIn middleware, WebApplication providers, WavAudioHost audio,
        StateStore state, TranscriptStore transcripts, EndRecorder ends)
    {
        (this.folder, this.heard, Middleware, Providers, Audio, State, Transcripts, this.ends) =
            (folder, heard, middleware, providers, audio, state, transcripts, ends);
    }

    private readonly EndRecorder ends;
    private readonly SystemInterruptionWatcher interruptions = new();
    public StandIn Middleware { get; }
    public WebApplication Providers { get; private set; }
    public WavAudioHost Audio { get; }
    public StateStore State { get; }
    public TranscriptStore Transcripts { get; }
    public SessionOrchestrator Session { get; private set; } = null!;
    public ConcurrentQueue<CallTranscript> Saved { get; } = new();
    /// <summary>Every session end the client sent: session id, duration and reason.</summary>
    public ConcurrentQueue<(string Session, double Seconds, string Reason)> Ends => ends.Ends;

    public static async Task<CallRig> StartAsync(
        string provider = "deepl", Action<MiddlewareSeed>? seed = null, string? heard = null, string customer = "de",
        bool silent = false, Func<long>? clock = null, TimeSpan? idleCheck = null)
    {
        var folder = Directory.CreateTempSubdirectory("zenralix-call-").FullName;
        string? speech = null;
        if (!silent)
        {
            // 0.5 s of a 440 Hz tone at about -12 dBFS, then 1 s of silence.
            var pcm = new short[24_000];
            for (var i = 0; i < 8_000; i++) pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16_000));
            WavFile.Write(speech = Path.Combine(folder, "speech.wav"), pcm, 16_000);
        }

        var providers = ProviderStandIn.Start("http://127.0.0.1:0", StandIn.ProviderKey, heard);
        var middleware = await StandIn.StartAsync(s => { s.Tenant.Provider = provider; seed?.Invoke(s); },
            "--Providers:BaseUrl=" + providers.Urls.First());
        var audio = new WavAudioHost(speech, speech, Path.Combine(folder, "played"));
        await audio.OpenAsync(new DeviceRoles(), default);
        var state = new StateStore(new AppState
        {
            Power = PowerState.On,
            Auth = new AuthState { Kind = AuthKind.SignedIn, UserId = "agent-1", Email = "agent@northwind.example" },
            Settings = Settings.Defaults.WithTranscriptConsent(true, "agent-1") with
            {
                MiddlewareBaseUrl = middleware.BaseUrl,
                AgentLanguage = "en",
                CustomerLanguage = customer,
            },
        });
        var ends = DispatchProxy.Create<IMiddlewareClient, EndRecorder>() as EndRecorder;
        ends!.Inner = middleware.Client;
        var rig = new CallRig(folder, heard, middleware, providers, audio, state, new TranscriptStore(), ends);
        rig.Session = new SessionOrchestrator(
            state, rig.Transcripts, audio, (IMiddlewareClient)ends,
            sink: new Sink(rig.Saved.Enqueue), clock: clock, idleCheck: idleCheck, interruptions: rig.interruptions);
        return rig;
    }

    /// <summary>Polls until the condition holds, failing after the timeout.</summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out waiting for " + what);
            await Task.Delay(20);
        }
    }

    public TranslateState Leg(Direction direction) =>
        direction == Direction.Incoming ? State.Current.Incoming.State : State.Current.Outgoing.State;

    public string? SessionOf(Direction direction) =>
        direction == Direction.Incoming ? State.Current.Incoming.SessionId : State.Current.Outgoing.SessionId;

    /// <summary>Everything the transcript store holds for one direction.</summary>
    public string Said(Direction direction) =>
        string.Join('\n', Transcripts.Items.Where(i => i.Direction == direction).Select(i => i.Text));

    /// <summary>Waits for both legs to be live with captions and, where given, played audio in both directions.</summary>
    public async Task UntilTranslatingAsync(bool audio = true)
    {
        await Until(() => Leg(Direction.Incoming) == TranslateState.Live && Leg(Direction.Outgoing) == TranslateState.Live, "both legs live");
        var played = (Audio.PlayedSamples(Direction.Incoming), Audio.PlayedSamples(Direction.Outgoing));
        var said = (Said(Direction.Incoming), Said(Direction.Outgoing));
        await Until(() => Said(Direction.Incoming) != said.Item1 && Said(Direction.Outgoing) != said.Item2, "captions in both directions");
        if (audio)
        {
            await Until(() => Audio.PlayedSamples(Direction.Incoming) > played.Item1
                && Audio.PlayedSamples(Direction.Outgoing) > played.Item2, "played audio in both directions");
        }
    }

    /// <summary>Whether the middleware still holds a session live.</summary>
    public async Task<bool> LiveAsync(string sessionId) =>
        await Middleware.Client.HeartbeatAsync(sessionId, null, null) == HeartbeatAnswer.Live;

    /// <summary>The provider stand-ins go away, dropping every connection, and come back on the same address.</summary>
    public async Task RestartProvidersAsync()
    {
        var url = Providers.Urls.First();
        await Providers.StopAsync(new CancellationToken(true));
        await Providers.DisposeAsync();
        Providers = ProviderStandIn.Start(url, StandIn.ProviderKey, heard);
    }

    public async ValueTask DisposeAsync()
    {
        await Session.DisposeAsync();
        interruptions.Dispose();
        await Audio.DisposeAsync();
        await Providers.DisposeAsync();
        await Middleware.DisposeAsync();
        Directory.Delete(folder, recursive: true);
    }

    private sealed class Sink(Action<CallTranscript> write) : ITranscriptSink
    {
        public void Write(CallTranscript call) => write(call);
    }
}

/// <summary>The real middleware client, passed through, noting each session end it sends.</summary>
public class EndRecorder : DispatchProxy
{
    internal IMiddlewareClient Inner { get; set; } = null!;
    internal ConcurrentQueue<(string Session, double Seconds, string Reason)> Ends { get; } = new();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method!.Name == nameof(IMiddlewareClient.EndAsync))
        {
            Ends.Enqueue(((string)args![0]!, (double)args[1]!, (string)args[2]!));
        }
        try
        {
            return method.Invoke(Inner, args);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Throw(e.InnerException!);
            throw;
        }
    }
}
