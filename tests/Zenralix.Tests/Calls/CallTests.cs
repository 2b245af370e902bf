using System.Text.Json;
using Zenralix.Core;
using Zenralix.Providers;
using Zenralix.Session;
using Zenralix.Stubs.Audio;
using Zenralix.Stubs.Providers;
using Zenralix.Tests.Middleware;

namespace Zenralix.Tests.Calls;

/// <summary>Whole calls on each provider: captions, played translation, the sessions ended, the transcript saved.</summary>
public sealed class CallTests
{
    [Theory]
    [InlineData("deepl")]
    [InlineData("gemini")]
    [InlineData("openai")]
    [InlineData("soniox")]
    [InlineData("tencent")]
    public async Task A_call_translates_both_ways_then_ends_its_sessions_and_saves_its_transcript(string provider)
    {
        await using var rig = await CallRig.StartAsync(provider);
        // The legs time their sessions on this clock, so a session never reads longer than the call.
        var started = Environment.TickCount64;

        // StartAsync must report Started before anything else is checked; the later waits assume
        // both legs are coming up.
        Assert.Equal(StartOutcome.Started, await rig.Session.StartAsync());
        // Soniox answers with captions alone.
        var speaks = provider != "soniox";
        await rig.UntilTranslatingAsync(speaks);
        // The session ids are read before StopAsync, because stopping returns the legs to Idle and
        // the ids are no longer exposed afterwards.
        string[] sessions = [rig.SessionOf(Direction.Incoming)!, rig.SessionOf(Direction.Outgoing)!];
        await rig.Session.StopAsync();
        var elapsed = (Environment.TickCount64 - started) / 1000.0;

        Assert.Equal((TranslateState.Idle, TranslateState.Idle), (rig.Leg(Direction.Incoming), rig.Leg(Direction.Outgoing)));
        Assert.True(rig.Audio.PassThrough);
        foreach (var session in sessions)
        {
            var end = Assert.Single(rig.Ends, e => e.Session == session);
            // The lower bound double.Epsilon rejects a zero or negative duration, and the upper
            // bound is the wall time from before start to after stop. A call that took 3.2 s fails
            // if a leg reports 3.4 s.
            Assert.InRange(end.Seconds, double.Epsilon, elapsed);
            Assert.Equal("client_end", end.Reason);
            // Asked directly, the middleware must no longer treat the ended session as live.
            Assert.False(await rig.LiveAsync(session));
        }
        var saved = Assert.Single(rig.Saved);
        // The sink receives exactly what the store holds at the end, item for item.
        Assert.Equal(rig.Transcripts.Items, saved.Items);
        Assert.Contains(saved.Items, i => i.Direction == Direction.Outgoing);
        if (speaks)
        {
            // The played files hold the provider's answer: the heard tone, not silence.
            await rig.Audio.CloseAsync();
            foreach (var direction in new[] { Direction.Incoming, Direction.Outgoing })
            {
                var (pcm, rate) = WavFile.Read(rig.Audio.PlayedPath(direction));
                Assert.Equal(48_000, rate);
                // The rig's tone peaks at 8000, so a peak above 4000 can only come from the
                // relayed tone and not from near-silence.
                Assert.True(pcm.Max(s => Math.Abs((int)s)) > 4000, $"{direction} played only silence");
            }
        }
    }

    [Fact]
    public async Task An_openai_event_longer_than_the_read_buffer_arrives_whole_over_several_reads()
    {
        await using var providers = ProviderStandIn.Start("http://127.0.0.1:0", StandIn.ProviderKey);
        await using var link = await WebRtcLink.ConnectAsync(
            new OpenAiTransport(), new Uri(providers.Urls.First() + "/openai"), StandIn.ProviderKey, default);
        var message = new List<byte>();
        // An eight-byte buffer is far smaller than any event, so the read loop must run several
        // times. Only the first part.Count bytes of each read are new data.
        var buffer = new byte[8];
        LinkReceive part;
        do
        {
            part = await link.ReceiveAsync(buffer, default);
            message.AddRange(buffer.Take(part.Count));
        }
        while (!part.EndOfMessage);

        Assert.Equal("session.created", JsonDocument.Parse(message.ToArray()).RootElement.GetProperty("type").GetString());
    }

    [Fact]
    public async Task A_tenant_that_forbids_saving_gets_no_transcript_written_and_none_kept()
    {
        await using var rig = await CallRig.StartAsync(seed: s => s.Tenant.TranscriptSaving = "forbid");
        await rig.Session.StartAsync();
        await rig.UntilTranslatingAsync();

        await rig.Session.StopAsync();

        Assert.Empty(rig.Saved);
        // UntilTranslatingAsync waited for captions to appear in the store, so an empty store here
        // means they were cleared when the call stopped, not that none arrived.
        Assert.Empty(rig.Transcripts.Items);
    }
}
