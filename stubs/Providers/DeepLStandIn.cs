// Stand-in: DeepL Voice on loopback, speaking the protocol DeepLTransport speaks.
// Not the provider: it echoes what it hears and describes it; it does not translate.
using System.Net.WebSockets;

namespace Zenralix.Stubs.Providers;

/// <summary>
/// <c>/deepl?token=KEY</c> (an optional <c>target</c> query names the target language). No setup:
/// <c>source_media_chunk</c> frames (16 kHz; the keepalive is a zero chunk) come back as
/// <c>target_media_chunk</c> 24 kHz audio while speech is heard, with a tentative
/// <c>source_transcript_update</c> each second; silence concludes the source and target updates.
/// <c>end_of_source_media</c> concludes what is open, then sends <c>end_of_source_transcript</c>,
/// <c>end_of_target_transcript</c>, <c>end_of_stream</c> and closes 1000. A wrong token gets an
/// <c>error</c> frame and close 1008.
/// </summary>
internal static class DeepLStandIn
{
    private const int InputRate = 16_000;
    private const int OutputRate = 24_000;

    public static async Task RunAsync(WebSocket ws, IQueryCollection query, string key, string? heard, CancellationToken ct)
    {
        if (query["token"] != key)
        {
            await Wire.SendJsonAsync(ws, new { error = new { error_message = "Invalid or expired token" } }, ct);
            await Wire.CloseAsync(ws, 1008, "Invalid or expired token");
            return;
        }

        string? target = query["target"];
        var ear = new Ear(InputRate);
        while (await Wire.ReceiveAsync(ws, ct) is ({ } frame, var text))
        {
            if (!text) continue;
            if (Wire.Find(frame, "end_of_source_media") is not null)
            {
                if (ear.End() is { } last) await ConcludeAsync(ws, last, heard, target, ct);
                await Wire.SendJsonAsync(ws, new { end_of_source_transcript = new { } }, ct);
                await Wire.SendJsonAsync(ws, new { end_of_target_transcript = new { } }, ct);
                await Wire.SendJsonAsync(ws, new { end_of_stream = new { } }, ct);
                await Wire.CloseAsync(ws, 1000, "");
                return;
            }

            if (Wire.Base64Audio(frame, "source_media_chunk", "data") is not { } pcm) continue;
            var (speaking, tick, ended) = ear.Hear(pcm);
            if (ended is not null) await ConcludeAsync(ws, ended, heard, target, ct);
            if (!speaking) continue;
            if (tick)
            {
                var tentative = new[] { new { text = ear.Current!.Source + "…", language = heard } };
                await Wire.SendJsonAsync(ws, new { source_transcript_update = new { concluded = Array.Empty<object>(), tentative, language = heard } }, ct);
            }
            var chunk = new { data = Wire.Bytes(Wire.Resample(pcm, InputRate, OutputRate)), content_type = $"audio/pcm;encoding=s16le;rate={OutputRate}", language = target };
            await Wire.SendJsonAsync(ws, new { target_media_chunk = chunk }, ct);
        }
        await Wire.CloseAsync(ws, 1000, "");
    }

    private static async Task ConcludeAsync(WebSocket ws, Utterance utterance, string? heard, string? target, CancellationToken ct)
    {
        var source = new[] { new { text = utterance.Source, language = heard } };
        await Wire.SendJsonAsync(ws, new { source_transcript_update = new { concluded = source, tentative = Array.Empty<object>(), language = heard } }, ct);
        var translated = new[] { new { text = utterance.Target(target), language = target } };
        await Wire.SendJsonAsync(ws, new { target_transcript_update = new { concluded = translated, tentative = Array.Empty<object>(), language = target } }, ct);
    }
}
