namespace Prilalor.Core;

using System.Collections.Generic;
using System.Linq;

// How many renders an prilalor user can have running at once, by plan: Lite 2,
// Plus 4, Studio 6, Enterprise 10, and the team plans starter 3, growth 4,
// scale 5. An unknown plan stays at 1: starting too few is only a wait,
// starting too many is a failed start. Pure.
internal static class RenderSlots
{
    public const int FreeSlots = 1;

    // Matched by prefix in this order; the first match wins.
    internal static readonly IReadOnlyList<(string Trim, int Slots)> Tiers =
    [
        ("enterprise", 10),
        ("team scale", 5), ("team growth", 4), ("team starter", 3),
        ("studio", 6), ("plus", 4),
        ("lite", 2),
    ];

    public static int ForPlan(string? plan)
    {
        // Trimmed and lowercased first, so " Studio " gives 6.
        var name = (plan ?? "").Trim().ToLowerInvariant();
        if (name.Length == 0) return FreeSlots;
        foreach (var (trim, slots) in Tiers)
            if (name.StartsWith(trim, System.StringComparison.Ordinal)) return slots;
        return FreeSlots;
    }

    // A panel runs at most two renders at once, and at least one.
    public static int ForPanel(string? plan) => System.Math.Max(1, System.Math.Min(ForPlan(plan), 2));

    // Whether a full set of running renders leaves no slot to start a new one,
    // which is the point of asking before queueing on a busy account.
    public static bool Full(int running, int slots) => running >= System.Math.Max(1, slots);

    // What to say about other work running. Null when nothing is running.
    public static string? RunningNote(int running, int slots) => running <= 0
        ? null
        : running <= System.Math.Max(1, slots) ? $"{running} of {System.Math.Max(1, slots)} running" : $"{running} running";

    public static string QueueNote(int slots) => slots > 1
        ? $"Starts when one of your {slots} renders finishes. Nothing is charged until then."
        : "Starts when your render running now finishes. Nothing is charged until then.";

    // The confirm button's own words: the work itself, and the spend.
    public static string QueueLabel(PressPlan plan) => plan.Renders <= 1
        ? $"Queue render · {Prilalor.Core.CreditsText.Of(plan.Total)}"
        : $"Queue {plan.Renders} renders · {Prilalor.Core.CreditsText.Of(plan.Total)}";
}
