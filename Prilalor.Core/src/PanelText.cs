using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Prilalor.Core.Examples;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

namespace Prilalor.Core
{
    /// <summary>The words the panel shows, built in one place so every view of the panel says
    /// the same.</summary>
    internal static class PanelText
    {
        /// <summary>One line of reassurance, shown while a render is running.</summary>
        public const string KeepModelling = "You can keep modelling: Rhino is not blocked while prilalor renders.";

        /// <summary>How many renders the progress line names before it only counts.</summary>
        public const int ProgressShown = 3;

        /// <summary>
        /// Said on Result before any render exists, in place of an empty image.
        /// </summary>
        public const string ResultEmptyTitle = "Your first render";
        public const string ResultEmpty = "Pick a view and a style on Render, then click Render. It takes about a minute, and you can keep modelling.";

        /// <summary>Nothing finished yet: said instead of an empty panel.</summary>
        public const string HistoryEmptyTitle = "No renders yet";
        /// <summary>
        /// Shown on History when the list is empty.
        /// </summary>
        public const string HistoryEmpty = "Every render you make, here, in Grasshopper or on prilalor.ai, collects here, newest first.";

        /// <summary>The account line: the plan, then the credits, each kept apart.</summary>
        public static string Account(Account a) => Plan(a) + " plan · " + Credits(a);

        /// <summary>
        /// Grouped with invariant separators, so 12345 credits reads "12,345 credits" whatever the
        /// machine's culture.
        /// </summary>
        public static string Credits(Account a) => a.Credits.ToString("N0", CultureInfo.InvariantCulture) + " credits";

        /// <summary>The plan's name, capitalised.</summary>
        public static string Plan(Account a) => a.Plan.Length == 0 ? "Free" : char.ToUpperInvariant(a.Plan[0]) + a.Plan[1..];

        /// <summary>A render that is running, said plainly enough that a user knows nothing is stuck.</summary>
        public static string Now(RenderJobState job)
        {
            // The stage label comes first, then the view, so the line reads the same with or
            // without a prompt.
            var line = StageText.Label(job.Stage) + " · " + job.Details.ViewName;
            var prompt = job.Details.Prompt;
            // A prompt is cut to 60 characters here; a null or empty prompt leaves only stage and
            // view.
            return prompt is { Length: > 0 } ? line + " · " + Short(prompt, 60) : line;
        }

        /// <summary>One running render, said with how long it has run, the way the panel lists each.</summary>
        public static string NowLine(RenderJobState job, DateTimeOffset now) =>
            $"{StageText.Label(job.Stage).TrimEnd('…', '.', ' ')} · {Elapsed(now - job.Since)} · {job.Details.ViewName}";

        /// <summary>What the Result header says while something renders: how many are running.
        /// <paramref name="starting"/> is said when nothing is running yet, and "Starting…" when
        /// it is empty.</summary>
        public static string ProgressTitle(int running, string? starting = null) =>
            running > 0 ? (running == 1 ? "Rendering" : "Rendering " + running)
                : string.IsNullOrWhiteSpace(starting) ? "Starting…" : starting;

        /// <summary>Each render running right now, one line apiece with how long it has taken, so a
        /// job that has been processing for minutes is visible instead of hidden behind a count.</summary>
        public static string ProgressLines(IReadOnlyList<RenderJobState> active, DateTimeOffset now)
        {
            // At most ProgressShown renders get a line of their own; with 5 running, three lines
            // and then "and 2 more".
            var lines = new List<string>();
            for (var i = 0; i < active.Count && i < ProgressShown; i++)
            {
                lines.Add(NowLine(active[i], now));
            }

            if (active.Count > ProgressShown)
            {
                lines.Add($"and {active.Count - ProgressShown} more");
            }

            // The prompt is added only when exactly one render runs, since with several there is
            // no single direction to show.
            var prompt = active.Count == 1 ? active[0].Details.Prompt : "";
            if (prompt is { Length: > 0 })
            {
                lines.Add(Short(prompt, 90));
            }

            return string.Join("\n", lines);
        }

        /// <summary>Minutes and seconds, the way a work timer shows them.</summary>
        public static string Elapsed(TimeSpan t)
        {
            // Negative spans, as from clock skew, show as 0:00; 125 seconds shows as "2:05".
            var total = Math.Max(0, (int)t.TotalSeconds);
            return total / 60 + ":" + (total % 60).ToString("00");
        }

        /// <summary>What a history item is called: its view, style, credits, and when it ran,
        /// each kept out when there is nothing to say.</summary>
        public static string Caption(HistoryItem item, int? credits = null)
        {
            var parts = new List<string>();
            var expert = item.Expert;
            if (expert is { Length: > 0 })
            {
                // Each part is added only when it has something to say, so the " · " joins never
                // leave empty gaps.
                parts.Add(Capital(expert));
            }

            var view = item.ViewName;
            if (view is { Length: > 0 })
            {
                parts.Add(view);
            }

            if (credits is int cost)
            {
                parts.Add($"{cost} credits");
            }

            var state = item.State;
            // A succeeded state is left out: only states worth noticing, such as failed, are
            // named.
            if (state is { Length: > 0 } && state != "succeeded")
            {
                parts.Add(Capital(state));
            }

            if (item.CreatedAt is DateTimeOffset when)
            {
                // A fixed invariant format in local time, for example "3 Mar 14:05".
                parts.Add(when.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture));
            }

            return string.Join(" · ", parts);
        }

        /// <summary>What the Result tab says in place of a render: nothing chosen yet, an
        /// animation, a render that failed or is still running, or one whose file is still
        /// loading or cannot be shown.</summary>
        public static string ResultPlaceholder(HistoryItem? item, bool hasFile, bool video)
        {
            if (item is null)
            {
                // No history item chosen yet.
                return "Your render shows here. Click Render below, or render from Grasshopper.";
            }

            if (video)
            {
                // The video check comes before the success check, so an animation never gets the
                // still-image wording.
                return hasFile ? "An animation: click to play it in your video player."
                    : "An animation: loading it…";
            }

            if (!item.Succeeded)
            {
                // Any unknown state falls to the generic not-ready wording.
                return item.State switch
                {
                    "failed" => "This render failed. Pick another one in History.",
                    "queued" or "running" or "processing" or "pending" => "Still rendering on prilalor…",
                    _ => "This render is not ready yet.",
                };
            }

            // A succeeded item with a file that is not shown means the file cannot be displayed;
            // without a file it is still loading.
            return hasFile ? "This image cannot be shown here. Use Open file." : "Loading the render…";
        }

        /// <summary>Splits a row's one line into its title and the rest of it. A trailing ellipsis
        /// is taken off the rest and shown on the title instead; an ending that is not there is
        /// left alone.</summary>
        public static (string Title, string Remainder) RowParts(string? text)
        {
            var s = text ?? "";
            // The title ends at the first " · "; a line with no separator is all title.
            var split = s.IndexOf(" · ", StringComparison.Ordinal);
            if (split < 0)
            {
                return (s, "");
            }

            var title = s[..split];
            // The separator is three characters long, so the rest starts three past it.
            var rest = s[(split + 3)..].Trim();
            // "…" is tried before "...", and the loop stops at the first that matches, so only one
            // ending is taken off.
            foreach (var ending in new[] { "…", "..." })
            {
                if (!rest.EndsWith(ending, StringComparison.Ordinal))
                {
                    continue;
                }

                rest = rest[..^ending.Length].TrimEnd();
                // The title never gets a second ellipsis when it already ends in one.
                if (!title.EndsWith("…", StringComparison.Ordinal))
                {
                    title += "…";
                }

                break;
            }

            return (title, rest);
        }

        /// <summary>A direction on one line, cut to <paramref name="max"/> characters with an
        /// ellipsis when cut.</summary>
        public static string Short(string text, int max)
        {
            // Newlines become spaces so the direction stays on one line.
            var line = text.Trim().Replace('\n', ' ');
            // One character is kept for the ellipsis, so the result is never longer than max;
            // "abcdef" at max 4 gives "abc…".
            return line.Length <= max ? line : line[..Math.Max(0, max - 1)].TrimEnd() + "…";
        }

        private static string Capital(string word) =>
            word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];
    }

    /// <summary>The words the welcome screen shows: one place to change them, and to find out
    /// what a first-time user is told.</summary>
    internal static class PanelWelcome
    {
        /// <summary>
        /// The welcome screen's heading.
        /// </summary>
        public const string Title = "Render this view in about a minute";

        /// <summary>
        /// Promises that nothing is charged before a click.
        /// </summary>
        public const string Lead = "prilalor turns the Rhino view you are looking at into a finished render. Each render shows its price on the button: nothing is spent until you click it.";

        /// <summary>The button that signs the user in.</summary>
        public const string SignIn = "Sign in to prilalor";

        /// <summary>Why the button leaves Rhino, said before it does.</summary>
        public const string SignInNote = "Opens prilalor.ai in your browser. New to prilalor? You can create a free account there.";

        /// <summary>Said while the browser sign-in is waiting, with no progress bar to go by.</summary>
        public const string SigningIn = "Finish signing in in your browser…";

        /// <summary>Backing out of the browser sign-in that is waiting.</summary>
        public const string CancelSignIn = "Cancel sign-in";

        /// <summary>
        /// Heading above the example definitions.
        /// </summary>
        public const string GrasshopperHeading = "Or start in Grasshopper";

        /// <summary>
        /// Tells the user how to use an example once it opens.
        /// </summary>
        public const string ExamplesHint = "Each opens a new Grasshopper canvas with a ready-made definition. Click the buttons on its components from left to right.";

        /// <summary>The example definitions as the welcome lists them: the number, the name, and
        /// the first line of its explanation.</summary>
        public static IReadOnlyList<(int Number, string Name, string Does)> Examples() =>
            ExampleCatalog.All.Select(e => (e.Number, e.Number + " · " + e.Name, e.Explanation.Split('\n')[0])).ToList();
    }
}
