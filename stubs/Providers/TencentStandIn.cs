// Stand-in: Tencent speech translation on loopback, speaking the protocol TencentTransport speaks.
// Not the provider: it echoes what it hears and describes it; it does not translate.
using System.Net.WebSockets;

namespace Zenralix.Stubs.Providers;

/// <summary>
/// <c>/tencent?key=KEY</c> (the minted, signed URL; an optional <c>target</c> query names the
/// target language). Binary 16 kHz s16le chunks (the keepalive is 6400 zero bytes) come back as
/// binary 16 kHz audio while speech is heard, with a tentative <c>result</c> each second; silence
/// sends the result with <c>sentence_end</c> true. <c>{"type":"end"}</c> concludes what is open,
/// then sends <c>{"final":2}</c> and closes 1000. A wrong key gets <c>{"code":4002,...}</c> and
/// close 1000.
/// </summary>
internal static class TencentStandIn
{
    private const int Rate = 16_000;

    public static async Task RunAsync(WebSocket ws, IQueryCollection query, string key, string? heard, CancellationToken ct)
    {
        if (query["key"] != key)
        {
            await Wire.SendJsonAsync(ws, new { code = 4002, message = "authentication failed: the signature does not match" }, ct);
            await Wire.CloseAsync(ws, 1000, "");
            return;
        }

        string? target = query["target"];
        var ear = new Ear(Rate);
        while (await Wire.ReceiveAsync(ws, ct) is ({ } frame, var text))
        {
            if (text)
            {
                if (Wire.Text(frame, "type") != "end") continue;
                if (ear.End() is { } last) await ResultAsync(ws, last.Source, last.Target(target), true, heard, target, ct);
                await Wire.SendJsonAsync(ws, new { code = 0, message = "success", final = 2 }, ct);
                await Wire.CloseAsync(ws, 1000, "");
                return;
            }

            var pcm = Wire.Samples(frame);
            var (speaking, tick, ended) = ear.Hear(pcm);
            if (ended is not null) await ResultAsync(ws, ended.Source, ended.Target(target), true, heard, target, ct);
            if (!speaking) continue;
            if (tick) await ResultAsync(ws, ear.Current!.Source + "…", ear.Current.Target(target) + "…", false, heard, target, ct);
            await Wire.SendAudioAsync(ws, Wire.Resample(pcm, Rate, Rate), ct);
        }
        await Wire.CloseAsync(ws, 1000, "");
    }

    private static Task ResultAsync(WebSocket ws, string source, string translated, bool end, string? heard, string? target, CancellationToken ct)
        => Wire.SendJsonAsync(ws, new
        {
            code = 0,
            message = "success",
            result = new { source_text = source, target_text = translated, sentence_end = end, source = heard, target },
            final = 0,
        }, ct);
}
