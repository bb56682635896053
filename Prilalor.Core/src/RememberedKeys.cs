using System.Runtime.CompilerServices;

namespace Prilalor.Core;

/// <summary>
/// Remembered press keys: a press's keyset is kept under the press's identity
/// for a window of time, so repeating the same press reuses its keys rather
/// than starting fresh work. <see cref="Repeat"/> resolves whether a press
/// reuses its kept keyset, asks, or starts fresh.
///
/// One instance serves a panel's lifetime; every instance registers itself so
/// <see cref="SignedOut"/> can discard what the previous account kept.
/// </summary>
internal sealed class RememberedKeys
{
	/// <summary>How long a kept keyset stays claimable.</summary>
	public static readonly TimeSpan Window = TimeSpan.FromHours(24);

	/// <summary>The panel's per-frame render-tab claim key.</summary>
	public const string RenderTab = "panel:render-tab";

	// Instances are strongly referenced only by their owner. A direct
	// subscription on a forever-owned list would keep every instance ever
	// created reachable, so the registry is weak — each instance registers
	// itself at creation.
	private static readonly object ListenersGate = new();
	/// <summary>
	/// Weak references let an instance be collected once its owner drops it; dead entries are
	/// pruned on each read of the registry.
	/// </summary>
	private static readonly List<WeakReference<RememberedKeys>> Listeners = new();

	/// <summary>The single in-process instance shared by the panel's render entry points; set after the registry it joins.</summary>
	public static RememberedKeys Session { get; } = Listening(new RememberedKeys());

	/// <summary>Registers <paramref name="memory"/> for the sign-out signal (weakly held); returns it for one-line construction.</summary>
	public static RememberedKeys Listening(RememberedKeys memory)
	{
		lock (ListenersGate) Listeners.Add(new WeakReference<RememberedKeys>(memory));
		return memory;
	}

	// Latched when a sign-out discarded a keyset that was still held; cleared
	// by ClearSessionChange.
	private static volatile bool _heldAtSessionChange;

	/// <summary>Whether a session change discarded a keyset that was still held.</summary>
	public static bool HeldAtSessionChange => _heldAtSessionChange;

	/// <summary>Clears the session-change latch.</summary>
	public static void ClearSessionChange() => _heldAtSessionChange = false;

	// Every live instance — the registry prunes collected ones off the same pass.
	private static List<RememberedKeys> Listening()
	{
		lock (ListenersGate)
		{
			Listeners.RemoveAll(w => !w.TryGetTarget(out _));
			var live = new List<RememberedKeys>();
			foreach (var w in Listeners)
				if (w.TryGetTarget(out var memory)) live.Add(memory);
			return live;
		}
	}

	private readonly object _gate = new();

	// The instance stamp: keys carry the epoch they were made in, and keys of
	// an earlier epoch are refused after a reset.
	private int _epoch = 1;

	private readonly Dictionary<string, Entry> _kept = new(StringComparer.Ordinal);

	/// <summary>A fresh keyset, already bound to the current epoch.</summary>
	public PressKeys Fresh()
	{
		lock (_gate) return Stamp(new PressKeys());
	}

	/// <summary>The keyset a press of <paramref name="identity"/> reuses while one is live; otherwise a fresh one of the current epoch.</summary>
	public PressKeys For(string identity, DateTimeOffset now)
	{
		// Only a live entry is reused; an expired one is removed by Live and a fresh keyset is
		// returned but not stored.
		lock (_gate) return Live(identity, now)?.Keys ?? Stamp(new PressKeys());
	}

	/// <summary>
	/// A press of <paramref name="target"/> begins under <paramref name="identity"/>:
	/// the live keyset of that identity, else a fresh one that is held until the
	/// press settles.
	/// </summary>
	public PressKeys Begin(string identity, string target, DateTimeOffset now)
	{
		lock (_gate)
		{
			var entry = Live(identity, now);
			// A new entry is stored before any settle, so its Pressing count holds it live past
			// the window until the press settles.
			if (entry is null) _kept[identity] = entry = new Entry(Stamp(new PressKeys()), now, target);
			entry.Pressing++;
			// An entry first stored by Settle has no target; the first Begin fills it in and later
			// ones keep it.
			entry.Target ??= target;
			return entry.Keys;
		}
	}

	/// <summary>Whether a keyset of <paramref name="identity"/> is live.</summary>
	public bool Holds(string identity, DateTimeOffset now)
	{
		lock (_gate) return Live(identity, now) is not null;
	}

	/// <summary>Whether any keyset is live.</summary>
	public bool AnyHeld(DateTimeOffset now)
	{
		// Live may remove expired entries, so the keys are copied before iterating.
		lock (_gate) return _kept.Keys.ToList().Any(k => Live(k, now) is not null);
	}

	/// <summary>Some <i>other</i> identity of the same target holds a live, kept keyset.</summary>
	public bool HoldsOther(string identity, string target, DateTimeOffset now)
	{
		lock (_gate)
			return _kept.ToList().Any(kv =>
				kv.Key != identity && kv.Value.Target == target && kv.Value.Kept && Live(kv.Key, now) is not null);
	}

	/// <summary>
	/// How a press of <paramref name="identity"/> resolves a kept keyset:
	/// reuse its own, ask when another keyset is live, or start fresh.
	/// </summary>
	public RepeatPress Repeat(string identity, bool freshCapture, DateTimeOffset now)
	{
		// A fresh capture or no live keyset of this identity asks when any other keyset is still
		// live, so held work is not silently dropped.
		if (freshCapture || !Holds(identity, now))
			return AnyHeld(now) ? RepeatPress.Ask : RepeatPress.Fresh;
		return RepeatPress.SameKeys;
	}

	/// <summary>Settles how a press that used <paramref name="keys"/> went, without an error.</summary>
	public void Settle(string identity, PressKeys keys, PressResult? result, DateTimeOffset now) =>
		Settle(identity, keys, result, null, now);

	/// <summary>
	/// Settles how a press that used <paramref name="keys"/> went: a settled
	/// result or a job failure releases the keys; a press that began nothing
	/// leaves nothing kept; anything else keeps the keyset, awaiting its
	/// pending work. Keys from an earlier epoch are refused outright.
	/// </summary>
	public void Settle(string identity, PressKeys keys, PressResult? result, Exception? error, DateTimeOffset now)
	{
		lock (_gate)
		{
			// Keys stamped before a Reset are ignored entirely; unstamped keys pass.
			if (keys.Epoch is { } epoch && epoch != _epoch) return;
			_kept.TryGetValue(identity, out var entry);
			// A different keyset kept under the same identity is left alone; this press only
			// settles its own keys.
			if (entry is not null && !ReferenceEquals(entry.Keys, keys)) entry = null;
			// Pressing never drops below zero, even when a press settles twice.
			if (entry is { Pressing: > 0 }) entry.Pressing--;                        // this press's key claim released
			// A result with nothing left unsettled, or a job failure, releases the claim.
			if (result is not null
				? !Unsettled(keys, result)
				: error is not null && RenderPress.IsJobFailure(error))
			{
				// Done marks the keys released even when no entry matches, which also lets the
				// undelivered check treat them as finished.
				keys.Done = true;
				if (entry is not null) Release(identity, entry);
				return;
			}
			// A press that began nothing and holds no keep leaves nothing to remember.
			var undelivered = result is null && !keys.AnyMayHaveStarted
				&& (keys.Done || !keys.AnyTaken) && entry?.Kept != true;
			if (undelivered)
			{
				// The entry is dropped only when no other press still holds it and nothing was
				// kept; otherwise it remains.
				if (entry is not null && entry.Pressing == 0 && !entry.Kept) _kept.Remove(identity);
				return;
			}
			// Keys that reach here without a matching entry are stored afresh, without a target,
			// unless another live keyset is kept under the same identity.
			if (entry is null && Live(identity, now) is not null) return;
			if (entry is null) _kept[identity] = entry = new Entry(keys, now, target: null);
			var newKeep = !entry.Kept;
			entry.Kept = true;
			// Each settle restarts the keep's window from now.
			entry.At = now;
			// A result names the work the keep now awaits; without one, a new
			// keep or work that may have begun leaves the outcome unknown.
			if (result is not null)
			{
				// Waiting is replaced, not merged: only the latest result's resumable work is
				// awaited.
				entry.Waiting = result.Resume.Select(Id).ToHashSet(StringComparer.Ordinal);
				entry.Unknown = keys.AnyMayHaveStarted || result.Items.Any(i => i.MayHaveStarted);
			}
			else
				entry.Unknown |= newKeep || keys.AnyMayHaveStarted;
			// A keep that awaits nothing in particular stays open to the window's end.
			if (entry.Waiting.Count == 0) entry.Unknown = true;
		}
	}

	/// <summary>Forgets every kept keyset.</summary>
	public void Clear()
	{
		lock (_gate) _kept.Clear();
	}

	/// <summary>Forgets the keep of one identity.</summary>
	public void Forget(string identity)
	{
		lock (_gate) _kept.Remove(identity);
	}

	/// <summary>
	/// Discards everything kept and starts a new epoch: keys handed out before
	/// are refused on delivery.
	/// </summary>
	public void Reset()
	{
		lock (_gate)
		{
			_epoch++;
			_kept.Clear();
		}
	}

	/// <summary>Whether the keyset belongs to the current epoch — its lookups and writes are honored.</summary>
	public bool Current(PressKeys keys)
	{
		lock (_gate) return keys.Epoch is not { } epoch || epoch == _epoch;
	}

	/// <summary>
	/// The account came or went: resets every registered instance, latching
	/// <see cref="HeldAtSessionChange"/> when any of them still held a keyset.
	/// </summary>
	public static void SignedOut()
	{
		var now = DateTimeOffset.UtcNow;
		foreach (var memory in Listening())
		{
			// The latch is set before the reset, since after it nothing is held to check.
			if (memory.AnyHeld(now)) _heldAtSessionChange = true;
			memory.Reset();
		}
	}

	/// <summary>Reports the started work of <paramref name="followed"/> that no longer needs resuming.</summary>
	public static void Report(PressResult followed) =>
		Report(followed.Started.Where(w => !followed.Resume.Contains(w)));

	/// <summary>
	/// Some kept work has landed: every live instance records it, and keeps
	/// that await nothing more close.
	/// </summary>
	public static void Report(IEnumerable<PendingWork> definite)
	{
		// Resolve runs on every live instance, because the same work may be kept under several
		// panels.
		var ids = definite.Select(Id).ToList();
		if (ids.Count == 0) return;
		foreach (var memory in Listening()) memory.Resolve(ids);
	}

	/// <summary>
	/// Records <paramref name="ids"/> as answered on keeps they are awaited on;
	/// a keep whose every awaited confirmation landed — and whose outcome is
	/// not unknown — closes.
	/// </summary>
	public void Resolve(IReadOnlyCollection<string> ids)
	{
		lock (_gate)
			foreach (var kv in _kept.ToList())
			{
				var entry = kv.Value;
				// Unknown keeps are skipped, so they close only when their window expires.
				if (!entry.Kept || entry.Unknown || !entry.Waiting.Overlaps(ids)) continue;
				entry.Waiting.ExceptWith(ids);
				if (entry.Waiting.Count > 0) continue;
				entry.Keys.Done = true;
				Release(kv.Key, entry);
			}
	}

	// Whether a press may still have work under way: its keys may have begun
	// something, or an item of its result is running or may have started.
	public static bool Unsettled(PressKeys keys, PressResult? result) =>
		keys.AnyMayHaveStarted
		|| result is not null && result.Items.Any(i => i.Running || i.MayHaveStarted);

	/// <summary>The identity under which a press of <paramref name="work"/> on <paramref name="sources"/> keeps its keyset.</summary>
	public static string Identity(IPressWork work, IReadOnlyList<PressSource> sources) =>
		work.InputsHash(sources.Select(SourceKey));

	/// <summary>The press target: the action's (or the work's) type name joined with its sources.</summary>
	public static string Target(IPressWork work, IReadOnlyList<PressSource> sources) =>
		(work is ActionWork { Action: var action } ? action.GetType().Name
		: work is VideoWork video ? video.Action.GetType().Name
		: work.GetType().Name) + "|" + string.Join(";", sources.Select(SourceKey));

	// A render's own identity: each source with its size, or the view and its
	// width when there are no sources, plus the project the press runs in.
	public static string RunIdentity(IPressWork work, IReadOnlyList<PressSource> sources, string? view, int width, string project)
	{
		// The sizes are part of the identity, so the same source at another size gets a separate
		// keyset.
		var parts = sources.Count > 0
			? sources.Select(s => $"{SourceKey(s)}|{s.Width}x{s.Height}").ToArray()
			: [$"view:{view}|{width}"];
		// The project is appended last, so identical inputs in different projects never share
		// keys.
		return work.InputsHash([.. parts, "project:" + project]);
	}

	// A source's identity: its render id, else its file key, else a hash of its
	// bytes, else its name.
	internal static string SourceKey(PressSource s)
	{
		if (s.RenderId is not null) return "render:" + s.RenderId;
		// The order sets priority: a source with a render id is identified by it even when it also
		// has a path or bytes.
		if (s.Path is not null) return "file:" + RenderPress.FileKey(s.Path);
		return s.Png is { } bytes
			? "image:" + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(bytes))
			: "name:" + s.Name;
	}

	internal static string Id(PendingWork w) => w.Kind + ":" + w.Id;

	private RememberedKeys.Entry? Live(string identity, DateTimeOffset now)
	{
		if (!_kept.TryGetValue(identity, out var entry)) return null;
		// A keyset still being pressed stays live past the window; a kept one lasts until At plus
		// Window, the end included.
		if (entry.Pressing > 0 || (entry.Kept && now - entry.At <= Window)) return entry;
		_kept.Remove(identity);
		return null;
	}

	// Unstamped keys take the current epoch.
	private PressKeys Stamp(PressKeys keys)
	{
		// A keyset already stamped keeps its original epoch.
		keys.Epoch ??= _epoch;
		return keys;
	}

	// A keyset still being pressed only drops its keep; otherwise it is forgotten.
	private void Release(string identity, Entry e)
	{
		if (e.Pressing > 0)
		{
			e.Kept = false;
			e.Waiting.Clear();
			e.Unknown = false;
			return;
		}
		_kept.Remove(identity);
	}

	private sealed class Entry(PressKeys keys, DateTimeOffset at, string? target)
	{
		public PressKeys Keys { get; } = keys;
		public DateTimeOffset At { get; set; } = at;
		// The press target this keyset was begun for.
		public string? Target { get; set; } = target;
		// Concurrent presses of the same identity share the keyset — it is
		// held while any of them is still pressing.
		public int Pressing { get; set; }
		// Whether a settled press kept the keyset.
		public bool Kept { get; set; }
		// The keep's outcome cannot be told from the work it awaits, so it
		// stays open until the window ends.
		public bool Unknown { get; set; }
		// The work a keep is still awaiting confirmation for.
		public HashSet<string> Waiting { get; set; } = new(StringComparer.Ordinal);
	}
}
