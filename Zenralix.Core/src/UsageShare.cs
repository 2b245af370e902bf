using System.Threading;

namespace Zenralix.Core;

/// <summary>
/// One event ready for the wire: the event as the client recorded it, and the
/// call it belongs to (null when the event kind is not tied to a call).
/// </summary>
public sealed record SharedUsageEvent(ZenralixEvent Event, string? CallId);

/// <summary>
/// One POST of the share outbox. The user is read when the batch is built,
/// not cached from when the events were queued.
/// </summary>
public sealed record UsageShareBatch(
	string UserId,
	IReadOnlyList<SharedUsageEvent> Events);

/// <summary>
/// Queues events for the user who currently shares and sends them in batches
/// once no new event has arrived for the settle window.
///
/// Concurrency: one lock around the queue. The send runs on a thread-pool
/// thread and the timer on its own thread. Nothing awaits the network while
/// holding the lock.
/// </summary>
public sealed class UsageShare : IUsageShare, IDisposable
{
	/// <summary>How long the stream must stay quiet before a batch is sent.</summary>
	public static readonly TimeSpan Settle = TimeSpan.FromSeconds(5);

	/// <summary>Beyond this many queued events the oldest one is dropped.</summary>
	public const int MaxQueued = 200;

	/// <summary>At most this many events go in one POST.</summary>
	public const int MaxBatch = 50;

	private readonly Lock gate = new();
	private readonly Func<string?> sharingUser;
	private readonly Func<UsageShareBatch, CancellationToken, Task> send;
	private readonly TimeSpan settle;
	private readonly Queue<SharedUsageEvent> queue = new();
	private readonly ITimer timer;

	/// <summary>Whose events are being queued now; when it changes the old ones go.</summary>
	private string? owner;

	private bool armed, sending, disposed;

	/// <summary>Cancels the POST in flight when the queue is cleared or disposed.</summary>
	private CancellationTokenSource? inFlight;
	private long dropped, faults;

	public UsageShare(Func<string?> sharingUser,
		Func<UsageShareBatch, CancellationToken, Task> send,
		TimeProvider? clock = null, TimeSpan? settle = null)
	{
		ArgumentNullException.ThrowIfNull(sharingUser);
		ArgumentNullException.ThrowIfNull(send);
		this.sharingUser = sharingUser;
		this.send = send;
		this.settle = settle ?? Settle;
		timer = (clock ?? TimeProvider.System).CreateTimer(
			static state => ((UsageShare)state!).OnSettled(),
			this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
	}

	/// <summary>Events thrown away for want of queue room.</summary>
	public long Dropped => Interlocked.Read(ref dropped);

	/// <summary>Exceptions the send raised.</summary>
	public long Faults => Interlocked.Read(ref faults);

	public int Queued { get { lock (gate) return queue.Count; } }

	/// <summary>
	/// Whether an event kind belongs to the call it came from. Everything else
	/// is offered unattributed.
	/// </summary>
	public static bool BelongsToCall(ZenralixEventKind kind) => kind is
		ZenralixEventKind.TranslateStart or ZenralixEventKind.TranslateStop or
		ZenralixEventKind.MintFailed or ZenralixEventKind.Reconnect or ZenralixEventKind.Rotation or
		ZenralixEventKind.ProviderRefused or ZenralixEventKind.AudioGlitches or ZenralixEventKind.Latency;

	public void Offer(ZenralixEvent zenralixEvent, string? callId)
	{
		if (zenralixEvent is null) return;
		// The condition is read for every event, so a toggle takes effect on
		// this very event rather than on a later batch.
		var user = sharingUser();
		lock (gate)
		{
			if (disposed) return;
			// A null or empty user means sharing is off: whatever was queued is discarded, not
			// sent later.
			if (user is not { Length: > 0 }) { ClearLocked(); return; }
			if (!string.Equals(owner, user, StringComparison.Ordinal))
			{
				// Another user took over: their events must never ride in the
				// previous one's batch.
				ClearLocked();
				owner = user;
			}
			// Bounded at MaxQueued: the 201st event evicts the oldest, so the newest are kept and
			// the loss shows in Dropped.
			if (queue.Count >= MaxQueued)
			{
				queue.Dequeue();
				Interlocked.Increment(ref dropped);
			}
			queue.Enqueue(new SharedUsageEvent(zenralixEvent, BelongsToCall(zenralixEvent.Kind) ? callId : null));
			// A flight already running picks the event up. Otherwise arm the
			// timer once for the settle window.
			if (!armed && !sending)
			{
				armed = true;
				// One-shot: the period is infinite, so the timer fires once per arming and is not
				// reset by later events in the window.
				timer.Change(settle, Timeout.InfiniteTimeSpan);
			}
		}
	}

	public void Purge()
	{
		lock (gate) ClearLocked();
	}

	public void Dispose()
	{
		lock (gate)
		{
			if (disposed) return;
			disposed = true;
			ClearLocked();
		}
		timer.Dispose();
	}

	// ---- Internals --------------------------------------------------------

	private void ClearLocked()
	{
		queue.Clear();
		owner = null;
		// A POST still in flight for the previous owner must not outlive the
		// clear.
		try { inFlight?.Cancel(); } catch (ObjectDisposedException) { }
	}

	private void OnSettled()
	{
		lock (gate)
		{
			armed = false;
			if (disposed || sending) return;
			sending = true;
		}
		// The send runs off the timer thread so a slow POST never blocks the next timer callback;
		// the sending flag keeps it to one flight at a time.
		_ = Task.Run(DrainAsync);
	}

	/// <summary>
	/// One flight: keep POSTing while there is anything to send, then stand
	/// down. Events left over when the flight ends re-arm the timer.
	/// </summary>
	private async Task DrainAsync()
	{
		try
		{
			while (true)
			{
				UsageShareBatch batch;
				// The user is read again for every batch, not trusted from the
				// flight's start: a toggle-off or account change stops the flight.
				string? user = sharingUser();
				CancellationTokenSource cancel;
				lock (gate)
				{
					// Disposed or cleared while the timer was still due: leave.
					if (disposed || queue.Count == 0) return;
					if (user is not { Length: > 0 } || !string.Equals(owner, user, StringComparison.Ordinal))
					{
						ClearLocked();
						return;
					}
					// With 120 queued, the flight sends 50, 50 and 20 across three loop turns.
					var take = Math.Min(MaxBatch, queue.Count);
					var events = new List<SharedUsageEvent>(take);
					for (var i = 0; i < take; i++) events.Add(queue.Dequeue());
					batch = new UsageShareBatch(user, events);
					// A fresh source per batch, so cancelling one POST never touches the next.
					cancel = new CancellationTokenSource();
					inFlight = cancel;
				}

				try { await send(batch, cancel.Token).ConfigureAwait(false); }
				// A failed batch is not retried; the counter is where the loss
				// is visible.
				catch (Exception) { Interlocked.Increment(ref faults); }
				finally
				{
					lock (gate)
					{
						// Only this flight's source is released; a clear may already have nulled
						// it, and a later flight must not be unset.
						if (ReferenceEquals(inFlight, cancel)) inFlight = null;
					}
					cancel.Dispose();
				}
			}
		}
		finally
		{
			lock (gate)
			{
				sending = false;
				// Events that arrived while the flight ran.
				if (!disposed && queue.Count > 0 && !armed)
				{
					armed = true;
					timer.Change(settle, Timeout.InfiniteTimeSpan);
				}
			}
		}
	}
}
