// Stand-in: Soniox real-time translation on loopback, speaking the protocol SonioxTransport speaks.
// Not the provider: it describes what it hears; it does not transcribe or translate.
using System.Net.WebSockets;
using System.Text.Json;

namespace Zenralix.Stubs.Providers;

/// <summary>
/// <c>/soniox</c>, the key in the first text frame's <c>api_key</c> (with <c>sample_rate</c> and
/// <c>translation.target_language</c>). Binary s16le chunks are heard; captions only, no audio:
/// tentative source <c>tokens</c> each second of speech, and on silence a frame of final source
/// tokens followed by a frame of final <c>translation</c> tokens. <c>{"type":"keepalive"}</c> is
/// ignored; the empty text frame finalises: what is open is concluded, then
/// <c>{"tokens":[],"finished":true}</c> and close 1000. A wrong key or a config that is not JSON
/// gets an <c>error_type</c> frame (unauthenticated / invalid_request) and close 1000.
/// </summary>
internal static class SonioxStandIn
{
    public static async Task RunAsync(WebSocket ws, string key, string? heard, CancellationToken ct)
    {
        var (config, _) = await Wire.ReceiveAsync(ws, ct);
        if (config is null) { await Wire.CloseAsync(ws, 1000, ""); return; }
        if (Wire.Text(config, "api_key") is not { } apiKey)
        {
            await RefuseAsync(ws, "invalid_request", 400, "The first message must be the JSON configuration.", ct);
            return;
        }
        if (apiKey != key)
        {
            await RefuseAsync(ws, "unauthenticated", 401, "Invalid API key.", ct);
            return;
        }

        var rate = Wire.Find(config, "sample_rate") is { ValueKind: JsonValueKind.Number } r ? r.GetInt32() : 16_000;
        var target = Wire.Text(config, "translation", "target_language");
        var ear = new Ear(rate);
        while (await Wire.ReceiveAsync(ws, ct) is ({ } frame, var text))
        {
            if (text && frame.Length == 0)
            {
                if (ear.End() is { } last) await ConcludeAsync(ws, last, heard, target, ct);
                await Wire.SendJsonAsync(ws, new { tokens = Array.Empty<object>(), finished = true }, ct);
                await Wire.CloseAsync(ws, 1000, "");
                return;
            }
            if (text) continue;

            var (speaking, tick, ended) = ear.Hear(Wire.Samples(frame));
            if (ended is not null) await ConcludeAsync(ws, ended, heard, target, ct);
            if (speaking && tick)
                await Wire.SendJsonAsync(ws, new { tokens = new[] { new { text = ear.Current!.Source + "…", is_final = false, language = heard } } }, ct);
        }
        await Wire.CloseAsync(ws, 1000, "");
    }

    private static async Task ConcludeAsync(WebSocket ws, Utterance utterance, string? heard, string? target, CancellationToken ct)
    {
        await Wire.SendJsonAsync(ws, new { tokens = new[] { new { text = utterance.Source, is_final = true, language = heard, translation_status = "original" } } }, ct);
        var translated = new { text = utterance.Target(target), is_final = true, language = target, translation_status = "translation", source_language = heard };
        await Wire.SendJsonAsync(ws, new { tokens = new[] { translated } }, ct);
    }

    private static async Task RefuseAsync(WebSocket ws, string type, int code, string message, CancellationToken ct)
    {
        await Wire.SendJsonAsync(ws, new { error_type = type, error_code = code, error_message = message }, ct);
        await Wire.CloseAsync(ws, 1000, "");
    }
}
