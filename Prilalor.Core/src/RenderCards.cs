using Prilalor.Core.Jobs;

namespace Prilalor.Core;

/// <summary>
/// The active image renders, one card per press. A press may enqueue several
/// jobs; jobs with the same details that start within <see cref="PressWindow"/>
/// of the press's first job share one card.
/// </summary>
internal static class RenderCards
{
	/// <summary>The gap under which a job with the same details joins the earlier job's card.</summary>
	public static readonly TimeSpan PressWindow = TimeSpan.FromSeconds(3);

	// A queued stage reads as waiting; any later stage as rendering.
	public static CardState StateOf(Stage stage) => stage == Stage.Queued ? CardState.Waiting : CardState.Rendering;

	/// <summary>A card's status words: waiting for a free slot, or rendering with its progress.</summary>
	public static string Line(RenderCard card, DateTimeOffset now)
	{
		// A total of one or less shows no variation count.
		if (card.State == CardState.Waiting)
			return card.Total <= 1 ? "Waiting for a free slot · " + card.ViewName : $"Waiting for a free slot · {card.Total} variations · {card.ViewName}";
		var elapsed = PanelText.Elapsed(now - card.Since);
		if (card.Total <= 1) return "Rendering · " + elapsed + " · " + card.ViewName;
		// Once any variation has landed the view name gives way to the done count.
		return card.Landed <= 0
			? $"Rendering {card.Total} variations · {elapsed} · {card.ViewName}"
			: $"Rendering {card.Total} variations · {card.Landed} done · {elapsed}";
	}

	// A job joins a press when its details match the press's first job and it
	// started within the press window.
	private static bool SamePress(List<RenderJobState> press, RenderJobState job) =>
		press[0].Details == job.Details && job.Since - press[0].Since <= PressWindow;

	/// <summary>The jobs of <paramref name="active"/> grouped into cards, newest first.</summary>
	public static IReadOnlyList<RenderCard> From(
		IReadOnlyList<RenderJobState> active,
		IDictionary<long, (long Key, int Max)> seen)
	{
		// Jobs in id order; each joins the last press when it belongs to it.
		var images = active.OrderBy(j => j.Job).ToList();
		var groups = new List<List<RenderJobState>>();
		foreach (var job in images)
		{
			// Only the most recent group is checked, so a matching job after an unrelated one
			// starts a new card.
			if (groups.LastOrDefault() is { } press && SamePress(press, job)) press.Add(job);
			else groups.Add([job]);
		}

		var cards = new List<RenderCard>();
		foreach (var press in groups)
		{
			// The card keeps the key and total first seen for any of its jobs.
			var established = press.Select(j => seen.TryGetValue(j.Job, out var entry) ? entry : ((long Key, int Max)?)null)
				.FirstOrDefault(e => e is not null);
			// With no remembered entry the card takes its earliest job id as its key, so the key
			// stays stable while jobs finish.
			var key = established?.Key ?? press[0].Job;
			// The total never shrinks: 4 jobs first seen, 1 remaining later, still gives a total
			// of 4 and 3 landed.
			var total = Math.Max(established?.Max ?? 0, press.Count);
			// Every job remembers the card's key and total, so later calls that
			// only see the remaining jobs still plan the full count.
			foreach (var job in press) seen[job.Job] = (key, total);
			cards.Add(new RenderCard(
				key,
				press.Select(j => j.Job).ToList(),
				StateOf(press.Min(j => j.Stage)),
				press[0].Details.ViewName,
				PromptText.ForDisplay(press[0].Details.Prompt),
				press.Min(j => j.Since),
				total));
		}
		// Forget jobs that are no longer active.
		var live = new HashSet<long>(active.Select(j => j.Job));
		// Keys are listed before removing so the dictionary isn't changed mid-enumeration.
		foreach (var key in seen.Keys.Where(k => !live.Contains(k)).ToList()) seen.Remove(key);
		// Groups were built oldest first by job id; reversing puts the newest card on top.
		cards.Reverse();
		return cards;
	}
}

/// <summary>
/// One press's image render, whatever its size: the card key, the press's
/// server job ids, and its face.
/// </summary>
internal sealed record RenderCard(
	long Key,
	IReadOnlyList<long> Jobs,
	CardState State,
	string ViewName,
	string? Prompt,
	DateTimeOffset Since,
	int Total)
{
	/// <summary>Jobs still in the server record — depletes as work lands.</summary>
	public int Running => Jobs.Count;

	/// <summary>Variations already done: the press's total minus the jobs still running.</summary>
	public int Landed => Math.Max(0, Total - Jobs.Count);
}
