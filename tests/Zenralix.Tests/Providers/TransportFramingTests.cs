/*
 * Checks what each transport puts on the wire: the URL it dials, any setup message, how PCM audio
 * is wrapped, the silence frame and the closing frame. Every encoded payload is compared against
 * the shared Pcm samples and their little-endian bytes. Setup is built with Soniox's 16 kHz input
 * format.
 */
using System.Text;
using System.Text.Json;
using Zenralix.Core;
using Zenralix.Providers;

namespace Zenralix.Tests.Providers;

public sealed class TransportFramingTests
{
    private static readonly short[] Pcm = [1, -2, 300];
    /// <summary>
    /// 1 gives 01 00, -2 gives FE FF and 300 (0x012C) gives 2C 01.
    /// </summary>
    private static readonly byte[] PcmBytes = [1, 0, 0xFE, 0xFF, 0x2C, 0x01];
    private static readonly Uri Endpoint = new("wss://provider.test/v1?a=1");

    private static readonly SessionSetup Setup = new()
    {
        TargetLanguage = "de",
        Credential = "key",
        InputFormat = new SonioxTransport().InputFormat(16000),
    };

    private static string Text(ReadOnlyMemory<byte> payload) => Encoding.UTF8.GetString(payload.Span);

    private static JsonElement Json(ReadOnlyMemory<byte> payload) => JsonDocument.Parse(payload).RootElement;

    [Fact]
    public void DeepL_sends_base64_chunks_as_text_with_the_token_in_the_url_and_ends_the_source_media()
    {
        var deepl = new DeepLTransport();
        var (payload, isText) = deepl.EncodeAudio(Pcm);

        Assert.True(isText);
        Assert.Equal(PcmBytes, Json(payload).GetProperty("source_media_chunk").GetProperty("data").GetBytesFromBase64());
        Assert.Null(deepl.SetupMessage(Setup));
        // The token is appended to the existing query, keeping a=1, with its space escaped as %20.
        Assert.Equal("wss://provider.test/v1?a=1&token=k%20y", deepl.StreamUrl(Endpoint, "k y").AbsoluteUri);
        var silence = deepl.SilenceFrame(16000)!.Value.Payload;
        // 320 zero bytes are 160 16-bit samples, which is 10 ms at 16 kHz.
        Assert.Equal(new byte[320], Json(silence).GetProperty("source_media_chunk").GetProperty("data").GetBytesFromBase64());
        Assert.Equal("{\"end_of_source_media\":{}}", Text(deepl.Finalise()!.Value.Payload));
        // 22050 Hz is refused as an input rate.
        Assert.Throws<ArgumentOutOfRangeException>(() => deepl.InputFormat(22050));
    }

    [Fact]
    public void Gemini_opens_with_a_setup_naming_the_target_and_sends_16kHz_realtime_input()
    {
        var gemini = new GeminiTransport();
        // The setup asks for transcription of both input and output audio as well as naming the
        // target language.
        var setup = JsonDocument.Parse(gemini.SetupMessage(Setup)!).RootElement.GetProperty("setup");
        var (payload, isText) = gemini.EncodeAudio(Pcm);
        var audio = Json(payload).GetProperty("realtimeInput").GetProperty("audio");

        Assert.Equal("de", setup.GetProperty("generationConfig").GetProperty("translationConfig").GetProperty("targetLanguageCode").GetString());
        Assert.True(setup.TryGetProperty("inputAudioTranscription", out _) && setup.TryGetProperty("outputAudioTranscription", out _));
        Assert.True(isText);
        Assert.Equal("audio/pcm;rate=16000", audio.GetProperty("mimeType").GetString());
        Assert.Equal(PcmBytes, audio.GetProperty("data").GetBytesFromBase64());
        Assert.EndsWith("&access_token=key", gemini.StreamUrl(Endpoint, "key").AbsoluteUri);
        // Gemini sends neither silence nor a closing frame.
        Assert.Null(gemini.SilenceFrame(16000));
        Assert.Null(gemini.Finalise());
    }

    [Fact]
    public void Soniox_puts_the_key_in_its_first_frame_and_sends_raw_binary_pcm()
    {
        var soniox = new SonioxTransport();
        // The key travels in the first frame, and the URL is dialled unchanged.
        var config = JsonDocument.Parse(soniox.SetupMessage(Setup)).RootElement;

        Assert.Equal("key", config.GetProperty("api_key").GetString());
        Assert.Equal(16000, config.GetProperty("sample_rate").GetInt32());
        Assert.Equal("de", config.GetProperty("translation").GetProperty("target_language").GetString());
        Assert.Equal(Endpoint, soniox.StreamUrl(Endpoint, "key"));
        var (payload, isText) = soniox.EncodeAudio(Pcm);
        Assert.False(isText);
        Assert.Equal(PcmBytes, payload.ToArray());
        // Silence is sent as a keepalive text message, not as audio.
        Assert.Equal(("{\"type\":\"keepalive\"}", true), (Text(soniox.SilenceFrame(16000)!.Value.Payload), soniox.SilenceFrame(16000)!.Value.IsText));
        // Finalise sends an empty text frame.
        Assert.Equal((0, true), (soniox.Finalise()!.Value.Payload.Length, soniox.Finalise()!.Value.IsText));
    }

    [Fact]
    public void Tencent_dials_the_signed_url_as_is_and_sends_binary_pcm_and_binary_silence()
    {
        var tencent = new TencentTransport();
        var (payload, isText) = tencent.EncodeAudio(Pcm);
        var silence = tencent.SilenceFrame(16000)!.Value;

        Assert.Equal(Endpoint, tencent.StreamUrl(Endpoint, "key"));
        Assert.Null(tencent.SetupMessage(Setup));
        Assert.False(isText || silence.IsText);
        Assert.Equal(PcmBytes, payload.ToArray());
        // 6400 zero bytes are 3200 16-bit samples, which is 200 ms at 16 kHz, sent as binary.
        Assert.Equal(new byte[6400], silence.Payload.ToArray());
        Assert.Equal("{\"type\":\"end\"}", Text(tencent.Finalise()!.Value.Payload));
    }

    [Fact]
    public void OpenAi_negotiates_at_the_minted_endpoint_with_the_client_secret()
    {
        var openAi = new OpenAiTransport();

        // Negotiation returns the endpoint and secret as given; an empty secret throws
        // ArgumentException or a subclass of it.
        Assert.Equal((Endpoint, "secret"), openAi.Negotiation(Endpoint, "secret"));
        Assert.ThrowsAny<ArgumentException>(() => openAi.Negotiation(Endpoint, ""));
    }
}
