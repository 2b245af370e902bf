// Stand-in: Gemini Live Translate on loopback, speaking the protocol GeminiTransport speaks.
// Not the provider: it echoes what it hears and describes it; it does not translate.
using System.Net.WebSockets;

namespace Zenralix.Stubs.Providers;

/// <summary>
/// <c>/gemini?access_token=KEY</c>. The first frame must be <c>setup</c>, answered with
/// <c>setupComplete</c>; <c>realtimeInput.audio</c> chunks (16 kHz) come back as
/// <c>serverContent.modelTurn</c> inline 24 kHz audio while speech is heard, with a tentative
/// <c>inputTranscription</c> each second; silence ends the turn with concluded input and output
/// transcriptions and a bare <c>turnComplete</c>. A wrong key or a missing setup gets an
/// <c>error</c> frame and close 1008. There is no keepalive or finalise on this protocol.
/// </summary>
internal static class GeminiStandIn
{
    private const int InputRate = 16_000;
    private const int OutputRate = 24_000;

    public static async Task RunAsync(WebSocket ws, IQueryCollection query, string key, CancellationToken ct)
    {
        if (query["access_token"] != key)
        {
            await RefuseAsync(ws, "UNAUTHENTICATED", 401, "API key not valid. Please pass a valid API key.", ct);
            return;
        }

        var (setup, _) = await Wire.ReceiveAsync(ws, ct);
        if (setup is null) { await Wire.CloseAsync(ws, 1000, ""); return; }
        if (Wire.Text(setup, "setup", "generationConfig", "translationConfig", "targetLanguageCode") is not { } target)
        {
            await RefuseAsync(ws, "INVALID_ARGUMENT", 400, "The first message must be a setup naming translationConfig.targetLanguageCode.", ct);
            return;
        }

        await Wire.SendJsonAsync(ws, new { setupComplete = new { } }, ct);
        var ear = new Ear(InputRate);
        while (await Wire.ReceiveAsync(ws, ct) is ({ } frame, _))
        {
            if (Wire.Base64Audio(frame, "realtimeInput", "audio", "data") is not { } pcm) continue;
            var (speaking, tick, ended) = ear.Hear(pcm);
            if (ended is not null)
            {
                await Wire.SendJsonAsync(ws, new { serverContent = new { inputTranscription = new { text = ended.Source }, turnComplete = true } }, ct);
                await Wire.SendJsonAsync(ws, new { serverContent = new { outputTranscription = new { text = ended.Target(target) }, turnComplete = true } }, ct);
                await Wire.SendJsonAsync(ws, new { serverContent = new { turnComplete = true } }, ct);
            }
            if (!speaking) continue;
            if (tick) await Wire.SendJsonAsync(ws, new { serverContent = new { inputTranscription = new { text = ear.Current!.Source + "…" } } }, ct);
            var audio = Wire.Bytes(Wire.Resample(pcm, InputRate, OutputRate));
            var part = new { inlineData = new { mimeType = $"audio/pcm;rate={OutputRate}", data = audio } };
            await Wire.SendJsonAsync(ws, new { serverContent = new { modelTurn = new { parts = new[] { part } } } }, ct);
        }
        await Wire.CloseAsync(ws, 1000, "");
    }

    private static async Task RefuseAsync(WebSocket ws, string status, int code, string message, CancellationToken ct)
    {
        await Wire.SendJsonAsync(ws, new { error = new { code, message, status } }, ct);
        await Wire.CloseAsync(ws, 1008, message);
    }
}
