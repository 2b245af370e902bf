// Stand-in: loopback stand-ins for the five voice providers, so calls run on a build machine.
// Not a provider and not part of the product; the README's "Stand-ins" section names it.
using System.Buffers;
using System.Globalization;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenralix.Stubs.Providers;

/// <summary>
/// Hosts the provider stand-ins: Gemini, DeepL, Soniox and Tencent over WebSocket at
/// <c>/gemini</c>, <c>/deepl</c>, <c>/soniox</c>, <c>/tencent</c>, and OpenAI's SDP negotiation at
/// <c>POST /openai</c> with its media over the WebRTC stand-in's TCP framing. Each one hears the
/// audio it is sent and answers with that audio, resampled to the provider's output rate, and with
/// captions that describe what it heard; none of them translates.
/// </summary>
public static class ProviderStandIn
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Starts the stand-in in process. A url such as <c>http://127.0.0.1:0</c> takes a free port,
    /// which the returned app's <c>Urls</c> then names. <paramref name="heardLanguage"/> is the
    /// language the stand-ins report having identified where the provider reports one (DeepL,
    /// Soniox, Tencent); a level meter cannot tell languages apart, so it is a setting.
    /// </summary>
    public static WebApplication Start(string url, string key, string? heardLanguage = null)
    {
        var app = Build(["--urls", url, "--Providers:Key=" + key, "--Providers:HeardLanguage=" + heardLanguage]);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var key = app.Configuration["Providers:Key"] is { Length: > 0 } k
            ? k : throw new InvalidOperationException("Providers:Key is required: the one credential the stand-ins accept");
        var heard = app.Configuration["Providers:HeardLanguage"] is { Length: > 0 } h ? h : null;

        app.UseWebSockets();
        app.Map("/gemini", ctx => Accept(ctx, ws => GeminiStandIn.RunAsync(ws, ctx.Request.Query, key, ctx.RequestAborted)));
        app.Map("/deepl", ctx => Accept(ctx, ws => DeepLStandIn.RunAsync(ws, ctx.Request.Query, key, heard, ctx.RequestAborted)));
        app.Map("/soniox", ctx => Accept(ctx, ws => SonioxStandIn.RunAsync(ws, key, heard, ctx.RequestAborted)));
        app.Map("/tencent", ctx => Accept(ctx, ws => TencentStandIn.RunAsync(ws, ctx.Request.Query, key, heard, ctx.RequestAborted)));
        app.MapPost("/openai", ctx => OpenAiStandIn.NegotiateAsync(ctx, key, app.Lifetime.ApplicationStopping));
        return app;
    }

    private static async Task Accept(HttpContext ctx, Func<WebSocket, Task> run)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        // A client that drops the socket ends the stand-in's side with it.
        try { await run(ws); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }
}

/// <summary>WebSocket and JSON plumbing the WebSocket stand-ins share.</summary>
internal static class Wire
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>One whole message, or null data once the client closes.</summary>
    public static async Task<(byte[]? Data, bool Text)> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var message = new ArrayBufferWriter<byte>(4096);
        while (true)
        {
            var got = await ws.ReceiveAsync(message.GetMemory(16384), ct);
            if (got.MessageType == WebSocketMessageType.Close) return (null, false);
            message.Advance(got.Count);
            if (got.EndOfMessage) return (message.WrittenSpan.ToArray(), got.MessageType == WebSocketMessageType.Text);
        }
    }

    public static Task SendJsonAsync(WebSocket ws, object value, CancellationToken ct)
        => ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value, Json), WebSocketMessageType.Text, true, ct);

    public static Task SendAudioAsync(WebSocket ws, short[] pcm, CancellationToken ct)
        => ws.SendAsync(Bytes(pcm), WebSocketMessageType.Binary, true, ct);

    /// <summary>Sends the close frame with the provider's code, then lets the client answer it.</summary>
    public static async Task CloseAsync(WebSocket ws, int code, string reason)
    {
        if (ws.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, wait.Token);
            while (ws.State == WebSocketState.CloseSent) await ws.ReceiveAsync(new byte[1024], wait.Token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }

    /// <summary>The element at a path in a JSON frame, or null when the frame has none there.</summary>
    public static JsonElement? Find(byte[] frame, params string[] path)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            var at = document.RootElement;
            foreach (var name in path)
                if (at.ValueKind != JsonValueKind.Object || !at.TryGetProperty(name, out at)) return null;
            return at.Clone();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The string at a path in a JSON frame, or null.</summary>
    public static string? Text(byte[] frame, params string[] path)
        => Find(frame, path) is { ValueKind: JsonValueKind.String } text ? text.GetString() : null;

    /// <summary>Base64 s16le audio under a path, as samples.</summary>
    public static short[]? Base64Audio(byte[] frame, params string[] path)
        => Find(frame, path) is { ValueKind: JsonValueKind.String } data && data.TryGetBytesFromBase64(out var bytes) ? Samples(bytes) : null;

    public static short[] Samples(ReadOnlySpan<byte> bytes) => MemoryMarshal.Cast<byte, short>(bytes[..(bytes.Length & ~1)]).ToArray();

    public static byte[] Bytes(ReadOnlySpan<short> pcm) => MemoryMarshal.AsBytes(pcm).ToArray();

    /// <summary>Linear-interpolation resampling: the heard audio at the rate the provider answers in.</summary>
    public static short[] Resample(short[] pcm, int from, int to)
    {
        if (from == to || pcm.Length == 0) return pcm;
        var output = new short[(int)((long)pcm.Length * to / from)];
        for (var i = 0; i < output.Length; i++)
        {
            var at = (double)i * from / to;
            var j = (int)at;
            var next = Math.Min(j + 1, pcm.Length - 1);
            output[i] = (short)(pcm[j] + (pcm[next] - pcm[j]) * (at - j));
        }
        return output;
    }
}

/// <summary>What a stand-in heard in one utterance: how long the speech ran and how loud it was.</summary>
internal sealed record Utterance(double Seconds, double Dbfs)
{
    /// <summary>The caption of the source leg: a description of the heard speech.</summary>
    public string Source => string.Create(CultureInfo.InvariantCulture, $"heard {Seconds:0.00} s of speech at {Dbfs:0} dBFS");

    /// <summary>The caption of the target leg, naming the target language where the provider was told one.</summary>
    public string Target(string? language) => (language is null ? "" : $"({language}) ") + "translation of " + Source[6..];
}

/// <summary>
/// Tells speech from silence by level and measures each utterance: it opens on a chunk louder than
/// about -40 dBFS and ends after 0.6 s of quieter audio.
/// </summary>
internal sealed class Ear(int rate)
{
    private const double SpeechRms = 300;
    private const double HangoverSeconds = 0.6;
    private bool _open;
    private long _heard, _voiced, _silent;
    private double _energy;
    private int _ticks;

    /// <summary>
    /// Hears one chunk: whether it belongs to an utterance (and so is answered), whether a
    /// tentative caption is due (at the start and each further second), and the utterance this
    /// chunk's silence ended.
    /// </summary>
    public (bool Speaking, bool Tick, Utterance? Ended) Hear(ReadOnlySpan<short> pcm)
    {
        double energy = 0;
        foreach (var sample in pcm) energy += (double)sample * sample;
        var loud = pcm.Length > 0 && Math.Sqrt(energy / pcm.Length) >= SpeechRms;
        if (!_open && !loud) return (false, false, null);
        if (!_open) (_open, _heard, _voiced, _silent, _energy, _ticks) = (true, 0, 0, 0, 0, 0);

        _heard += pcm.Length;
        if (loud) (_voiced, _energy, _silent) = (_voiced + pcm.Length, _energy + energy, 0);
        else if ((_silent += pcm.Length) >= rate * HangoverSeconds) return (false, false, End());

        var tick = _heard / rate >= _ticks;
        if (tick) _ticks = (int)(_heard / rate) + 1;
        return (true, tick, null);
    }

    /// <summary>The utterance so far, while one is open.</summary>
    public Utterance? Current => _open ? Measure() : null;

    /// <summary>Ends the open utterance (on silence, or when the client finalises).</summary>
    public Utterance? End()
    {
        if (!_open) return null;
        _open = false;
        return Measure();
    }

    private Utterance Measure()
        => new((double)(_heard - _silent) / rate, 20 * Math.Log10(Math.Max(1, Math.Sqrt(_energy / Math.Max(1, _voiced))) / 32768));
}
