/*
 * Tests how each transport classifies a closed connection, and the registry that finds transports
 * by provider id. Each close row gives the expected redial decision and the expected name.
 * Unexpected is checked simply as any code other than 1000. The registry test also expects the
 * client declaration to list every transport as provider:transport, in provider-id order.
 */
using Zenralix.Providers;
using Zenralix.Session;

namespace Zenralix.Tests.Providers;

public sealed class CloseAndRegistryTests
{
    [Theory]
    [InlineData("deepl", 1000, "", null, false, "ws_1000")]
    [InlineData("deepl", 1008, "policy", null, false, "ws_1008_policy")]
    [InlineData("deepl", 1008, "9040002 missing content", null, true, "ws_1008_missing_content")]
    [InlineData("deepl", 1008, "", "9042900", true, "ws_1008_rate_limited")]
    [InlineData("deepl", 1006, "", null, true, "ws_1006")]
    [InlineData("gemini", 1000, "", null, false, "ws_1000")]
    [InlineData("gemini", 1008, "", null, false, "ws_1008_policy")]
    [InlineData("gemini", 1011, "", null, true, "ws_1011")]
    [InlineData("soniox", 1000, "", null, true, "ws_1000")]
    [InlineData("soniox", 1008, "", null, true, "ws_1008")]
    [InlineData("tencent", 1000, "", null, false, "ws_1000")]
    [InlineData("tencent", 1001, "", null, true, "ws_1001")]
    [InlineData("openai", 1000, "", null, false, "rtc_1000")]
    [InlineData("openai", 1006, "failed", null, true, "rtc_1006")]
    [InlineData("openai", 403, "", null, false, "credential_403")]
    public void Each_transport_decides_which_closes_are_redialled(
        string provider, int code, string reason, string? lastError, bool reconnect, string named)
    {
        // For a DeepL 1008, digits in the reason or in lastError select a more specific name.
        // Soniox redials even after 1000. OpenAI names carry an rtc_ prefix, or credential_ for
        // 403.
        var verdict = TransportRegistry.For(provider)!.ClassifyClose(code, reason, lastError);

        Assert.Equal((reconnect, code != 1000, named), (verdict.Reconnect, verdict.Unexpected, verdict.Code));
    }

    [Fact]
    public void The_registry_finds_the_five_transports_by_exact_id_and_the_declaration_lists_them_with_wire_names()
    {
        var declared = ClientDeclaration.Of(DefaultTransportRegistry.Instance)!;

        Assert.Equal(
            ["deepl:websocket", "gemini:websocket", "openai:webrtc", "soniox:websocket", "tencent:websocket"],
            declared.Select(p => $"{p.Provider}:{p.Transport}"));
        Assert.IsType<OpenAiTransport>(DefaultTransportRegistry.Instance.Find("openai"));
        // Lookup is case-sensitive, and an empty id finds nothing.
        Assert.Null(TransportRegistry.For("DeepL"));
        Assert.Null(TransportRegistry.For(""));
        // A registry with no transports yields no declaration at all rather than an empty list.
        Assert.Null(ClientDeclaration.Of(new EmptyRegistry()));
    }

    private sealed class EmptyRegistry : ITransportRegistry
    {
        public IReadOnlyList<IVoiceTransport> Known => [];

        public IVoiceTransport? Find(string providerId) => null;
    }
}
