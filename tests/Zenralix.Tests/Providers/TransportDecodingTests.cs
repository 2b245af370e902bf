/*
 * Checks that each provider transport turns raw frames into the shared DecodedMessage vocabulary.
 * That vocabulary is a kind plus, where present, audio, a transcript with its leg, or an error
 * with a code and a terminal flag. The theory table fixes the kind for each provider's frame
 * types, including frames that must decode as Unknown. The per-provider facts then check the
 * decoded fields.
 */
using System.Text;
using Zenralix.Core;
using Zenralix.Providers;

namespace Zenralix.Tests.Providers;

public sealed class TransportDecodingTests
{
    // A frame written "bin:..." arrives as a binary frame of those characters.
    private static DecodedMessage Decode(string provider, string frame) =>
        frame.StartsWith("bin:", StringComparison.Ordinal)
            ? TransportRegistry.For(provider)!.Decode(Encoding.UTF8.GetBytes(frame[4..]), false)
            : TransportRegistry.For(provider)!.Decode(Encoding.UTF8.GetBytes(frame), true);

    /// <summary>
    /// A DeepL frame naming two kinds decodes as Unknown, as does DeepL or OpenAI JSON arriving as
    /// binary. Gemini accepts its JSON in a binary frame, and Tencent treats a binary frame as
    /// audio. Tencent ends its stream only at final 2. A Soniox frame with empty tokens is Unknown
    /// unless it also says finished.
    /// </summary>
    [Theory]
    [InlineData("deepl", """{"target_media_chunk":{"data":"AQA="}}""", MessageKind.Audio)]
    [InlineData("deepl", """{"target_transcript_update":{"concluded":["Hi"]}}""", MessageKind.Transcript)]
    [InlineData("deepl", """{"end_of_source_transcript":{}}""", MessageKind.UtteranceEnd)]
    [InlineData("deepl", """{"end_of_stream":{}}""", MessageKind.StreamEnd)]
    [InlineData("deepl", """{"error":{"error_code":1}}""", MessageKind.Error)]
    [InlineData("deepl", """{"end_of_stream":{},"error":{}}""", MessageKind.Unknown)]
    [InlineData("deepl", """bin:{"end_of_stream":{}}""", MessageKind.Unknown)]
    [InlineData("gemini", """{"serverContent":{"modelTurn":{"parts":[{"inlineData":{"data":"AQA="}}]}}}""", MessageKind.Audio)]
    [InlineData("gemini", """{"serverContent":{"outputTranscription":{"text":"Hi"}}}""", MessageKind.Transcript)]
    [InlineData("gemini", """bin:{"serverContent":{"turnComplete":true}}""", MessageKind.UtteranceEnd)]
    [InlineData("gemini", """{"error":{"code":503}}""", MessageKind.Error)]
    [InlineData("gemini", """{"setupComplete":{}}""", MessageKind.Unknown)]
    [InlineData("soniox", """{"tokens":[{"text":"Hi","is_final":true}]}""", MessageKind.Transcript)]
    [InlineData("soniox", """{"tokens":[],"finished":true}""", MessageKind.StreamEnd)]
    [InlineData("soniox", """{"error_code":503,"error_message":"busy"}""", MessageKind.Error)]
    [InlineData("soniox", """{"tokens":[]}""", MessageKind.Unknown)]
    [InlineData("tencent", "bin:ab", MessageKind.Audio)]
    [InlineData("tencent", """{"result":{"target_text":"Hi"}}""", MessageKind.Transcript)]
    [InlineData("tencent", """{"final":2}""", MessageKind.StreamEnd)]
    [InlineData("tencent", """{"code":4001,"message":"bad"}""", MessageKind.Error)]
    [InlineData("tencent", """{"final":1}""", MessageKind.Unknown)]
    [InlineData("openai", """{"type":"response.output_audio_transcript.delta","delta":"Hi"}""", MessageKind.Transcript)]
    [InlineData("openai", """{"type":"response.done"}""", MessageKind.UtteranceEnd)]
    [InlineData("openai", """{"type":"conversation.item.input_audio_transcription.failed"}""", MessageKind.Error)]
    [InlineData("openai", """{"type":"session.created"}""", MessageKind.Unknown)]
    [InlineData("openai", """bin:{"type":"response.done"}""", MessageKind.Unknown)]
    public void Each_transport_decodes_its_frames_into_the_one_message_vocabulary(string provider, string frame, MessageKind kind) =>
        Assert.Equal(kind, Decode(provider, frame).Kind);

    [Fact]
    public void DeepL_reads_the_rate_the_leg_and_the_source_languages_and_only_9040003_is_terminal()
    {
        // The two base64 chunks decode to 1,0 and 2,0 and are joined in order; the rate comes from
        // the rate= part of content_type.
        var audio = Decode("deepl", """{"target_media_chunk":{"data":["AQA=","AgA="],"content_type":"audio/pcm;encoding=s16le;rate=16000"}}""").Audio!.Value;
        // Concluded entries here are objects with text and language, while tentative entries are
        // bare strings; both forms decode.
        var source = Decode("deepl", """{"source_transcript_update":{"concluded":[{"text":"Hallo","language":"de"}],"tentative":["wie"],"language":"de"}}""").Transcript!;

        Assert.Equal([1, 0, 2, 0], audio.Bytes.ToArray());
        Assert.Equal(16000, audio.SampleRate);
        // With no content_type the rate falls back to 24000.
        Assert.Equal(24000, Decode("deepl", """{"target_media_chunk":{"data":"AQA="}}""").Audio!.Value.SampleRate);
        Assert.Equal(("source", "Hallo", "wie", "de"), (source.Leg, source.Concluded[0].Text, source.Tentative[0].Text, source.SourceLanguage));
        // A target update carries no source languages even when its entries name a language.
        Assert.Empty(Decode("deepl", """{"target_transcript_update":{"concluded":[{"text":"Hi","language":"en"}]}}""").Transcript!.SourceLanguages);
        Assert.Equal("target", Decode("deepl", """{"end_of_target_transcript":{}}""").Leg);
        // A numeric reason_code comes back as its digits in Code and is terminal.
        Assert.Equal(("9040003", true), (Decode("deepl", """{"error":{"reason_code":9040003}}""").Error!.Code, Decode("deepl", """{"error":{"reason_code":9040003}}""").Error!.Terminal));
        // Given as a string with a message, this code is not terminal.
        Assert.False(Decode("deepl", """{"error":{"reason_code":"9042900","message":"slow down"}}""").Error!.Terminal);
    }

    [Fact]
    public void Gemini_tells_source_from_target_concludes_at_turn_complete_and_refuses_bad_keys_for_good()
    {
        // Input transcription is the source leg and stays tentative; output with turnComplete is
        // the target leg, concluded and ending the turn.
        var source = Decode("gemini", """{"serverContent":{"inputTranscription":{"text":"Hallo"}}}""").Transcript!;
        var target = Decode("gemini", """{"serverContent":{"outputTranscription":{"text":"Hello"},"turnComplete":true}}""").Transcript!;
        // The text part is skipped and both inlineData parts are joined; the rate comes from the
        // first part's mimeType, since the second part has none.
        var audio = Decode("gemini", """{"serverContent":{"modelTurn":{"parts":[{"text":"x"},{"inlineData":{"mimeType":"audio/pcm;rate=24000","data":"AQA="}},{"inlineData":{"data":"AgA="}}]}}}""").Audio!.Value;

        Assert.Equal(("source", "Hallo", false), (source.Leg, source.Tentative[0].Text, source.EndsTurn));
        Assert.Equal(("target", "Hello", true), (target.Leg, target.Concluded[0].Text, target.EndsTurn));
        // turnComplete on its own ends the utterance without naming a leg.
        Assert.Null(Decode("gemini", """{"serverContent":{"turnComplete":true}}""").Leg);
        Assert.Equal([1, 0, 2, 0], audio.Bytes.ToArray());
        Assert.Equal(24000, audio.SampleRate);
        // An UNAUTHENTICATED error is terminal; UNAVAILABLE is not.
        Assert.True(Decode("gemini", """{"error":{"status":"UNAUTHENTICATED","code":401}}""").Error!.Terminal);
        Assert.False(Decode("gemini", """{"error":{"status":"UNAVAILABLE"}}""").Error!.Terminal);
    }

    [Fact]
    public void Soniox_lets_translated_tokens_win_and_names_where_they_came_from()
    {
        // Once a token is marked as a translation, only translated tokens make up the transcript.
        // The target leg holds "Hello" alone, and SourceLanguage comes from that token's
        // source_language.
        var translated = Decode("soniox", """{"tokens":[{"text":"Hallo","is_final":true,"language":"de"},{"text":"Hello","is_final":true,"language":"en","translation_status":"translation","source_language":"de"}]}""").Transcript!;
        // Without translations, the source leg puts final tokens in Concluded and the rest in
        // Tentative; the two fr tokens give a single entry in SourceLanguages.
        var spoken = Decode("soniox", """{"tokens":[{"text":"Bon","is_final":true,"language":"fr"},{"text":"jour","language":"fr"}]}""").Transcript!;

        Assert.Equal(("target", "Hello", "de"), (translated.Leg, translated.Concluded.Single().Text, translated.SourceLanguage));
        Assert.Equal(("source", "Bon", "jour"), (spoken.Leg, spoken.Concluded.Single().Text, spoken.Tentative.Single().Text));
        Assert.Equal(["fr"], spoken.SourceLanguages);
        // The code is error_type with a soniox_ prefix; without an error_type, a 503 is not
        // terminal.
        var refused = Decode("soniox", """{"error_type":"unauthenticated","error_code":401}""").Error!;
        Assert.Equal(("soniox_unauthenticated", true), (refused.Code, refused.Terminal));
        Assert.False(Decode("soniox", """{"error_code":503}""").Error!.Terminal);
    }

    [Fact]
    public void Tencent_plays_binary_frames_at_16kHz_concludes_at_sentence_end_and_never_gives_up_on_a_code()
    {
        // Binary frames are taken as raw audio at 16000 Hz with their bytes unchanged.
        var audio = Decode("tencent", "bin:ab").Audio!.Value;
        // sentence_end concludes the text and ends the turn, with Language taken from target;
        // without it the text stays tentative.
        var ended = Decode("tencent", """{"result":{"target_text":"Hello","sentence_end":true,"target":"en"}}""").Transcript!;
        var open = Decode("tencent", """{"result":{"target_text":"Hel"}}""").Transcript!;
        var error = Decode("tencent", """{"code":4001,"message":"bad"}""").Error!;

        Assert.Equal((16000, "ab"), (audio.SampleRate, Encoding.ASCII.GetString(audio.Bytes.Span)));
        Assert.Equal(("target", "Hello", "en", true), (ended.Leg, ended.Concluded[0].Text, ended.Language, ended.EndsTurn));
        Assert.Equal("Hel", open.Tentative.Single().Text);
        // The code is tencent_ plus the numeric code, and this error is not terminal.
        Assert.Equal(("tencent_4001", "bad", false), (error.Code, error.Message, error.Terminal));
    }

    [Fact]
    public void OpenAi_keeps_deltas_tentative_concludes_on_done_and_reports_the_error_text()
    {
        // Deltas stay tentative; the done event carries the full transcript as concluded text.
        var delta = Decode("openai", """{"type":"response.output_audio_transcript.delta","delta":"Hel"}""").Transcript!;
        var done = Decode("openai", """{"type":"response.output_audio_transcript.done","transcript":"Hello"}""").Transcript!;

        Assert.Equal(("target", "Hel"), (delta.Leg, delta.Tentative.Single().Text));
        Assert.Equal("Hello", done.Concluded.Single().Text);
        Assert.Equal("target", Decode("openai", """{"type":"response.done"}""").Leg);
        Assert.Equal("rate limited", Decode("openai", """{"type":"error","error":{"message":"rate limited"}}""").Error!.Message);
        // A delta event with no delta field decodes as Unknown, not as an empty transcript.
        Assert.Equal(MessageKind.Unknown, Decode("openai", """{"type":"response.output_audio_transcript.delta"}""").Kind);
    }
}
