/*
 * Tests LatencyMonitor's pairing of captured speech with the provider audio that answers it, per
 * direction: only carried speech arms a turn, one answer closes it, a too-quick answer or an
 * expired window counts as unpaired, and a direction with no activity summarises to null.
 */
using Zenralix.Audio;
using Zenralix.Core;

namespace Zenralix.Tests.Audio;

public sealed class LatencyMonitorTests
{
    [Fact]
    public void Carried_speech_pairs_with_the_first_provider_audio_after_it()
    {
        // The lower bound of 190 ms in the assertion matches the 120 ms sleep plus the 30 ms
        // playback tail and the 40 ms that the second argument returns.
        var monitor = new LatencyMonitor(playbackTailMs: 30, _ => 40);
        monitor.MarkCarried(Direction.Incoming);
        monitor.MarkCaptured(Direction.Incoming, rms: 0.1);
        Thread.Sleep(120);
        monitor.MarkProviderAudio(Direction.Incoming);
        // The second provider mark finds no open turn, so only one pair is recorded.
        monitor.MarkProviderAudio(Direction.Incoming);

        var summary = monitor.Summarise(Direction.Incoming)!;
        Assert.Equal(1, summary.Count);
        Assert.InRange(summary.MaxMs, 190, 1_000);
        Assert.Null(monitor.Summarise(Direction.Outgoing));
    }

    [Fact]
    public void Speech_that_was_not_carried_arms_nothing_and_a_too_quick_answer_is_unpaired()
    {
        var monitor = new LatencyMonitor(0);
        // Speech captured before MarkCarried arms nothing, so the later answer is measured from
        // the capture that follows the carried mark.
        monitor.MarkCaptured(Direction.Outgoing, rms: 0.1);
        monitor.MarkCaptured(Direction.Outgoing, rms: 0.0);
        Thread.Sleep(320);
        monitor.MarkCarried(Direction.Outgoing);
        monitor.MarkCaptured(Direction.Outgoing, rms: 0.1);
        monitor.MarkProviderAudio(Direction.Outgoing);

        // Had the uncarried speech armed the onset, this answer would have been 320 ms and recorded.
        var summary = monitor.Summarise(Direction.Outgoing)!;
        Assert.Equal(0, summary.Count);
        Assert.Equal(1, summary.Unpaired);
    }

    [Fact]
    public void A_turn_never_answered_is_counted_unpaired_once_its_window_passes()
    {
        // A 150 ms pairing window; the 200 ms sleep lets it lapse before any answer arrives.
        var monitor = new LatencyMonitor(0, null, maxPairingMs: 150);
        monitor.MarkCarried(Direction.Incoming);
        monitor.MarkCaptured(Direction.Incoming, rms: 0.1);
        Thread.Sleep(200);
        // The chunk that finds the window passed was not sent, as on hold.
        monitor.MarkCaptured(Direction.Incoming, rms: 0.0);

        Assert.Equal((0, 1L), (monitor.Summarise(Direction.Incoming)?.Count, monitor.Summarise(Direction.Incoming)?.Unpaired));
    }
}
