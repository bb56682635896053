using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prilalor.Core.Mcp;

namespace Prilalor.Core
{
    /// <summary>Upscale: image in, finer image out.</summary>
    internal sealed class UpscaleAction : PaidPostAction
    {
        /// <summary>
        /// Name shown on the button and in questions.
        /// </summary>
        public override string Verb => "Upscale";
        public override string Tool => "upscale_image";
        public override bool PaidOnly => true;

        // No settings, so nothing in the key.
        public override IEnumerable<string> Key => Array.Empty<string>();

        /// <summary>
        /// Upscale has no settings of its own; the source and the confirmed credits are all that is
        /// sent.
        /// </summary>
        protected override Task<ActionStart> CallAsync(PrilalorApi api, CallSource source, int confirm, Guid key, CancellationToken ct) =>
            api.UpscaleAsync(source, confirm, key, ct);
    }

    /// <summary>Enhance: a new pass over an image, with a creativity from 0 (faithful) to 100
    /// (free) and an optional direction.</summary>
    internal sealed class EnhanceAction : PaidPostAction
    {
        /// <summary>
        /// A blank or whitespace prompt becomes null, so "no direction" has a single form in the
        /// key and in the call.
        /// </summary>
        public EnhanceAction(int creativity, string? prompt)
        {
            // The range is not checked here; Check refuses values outside 0 to 100.
            Creativity = creativity;
            Direction = string.IsNullOrWhiteSpace(prompt) ? null : prompt.Trim();
        }

        public int Creativity { get; }
        public string? Direction { get; }

        public override string Verb => "Enhance";
        public override string? Prompt => Direction;
        public override string Tool => "enhance_image";
        public override bool PaidOnly => true;
        /// <summary>
        /// The settings go into the key, so a press with other settings is not taken as a repeat of
        /// the last one.
        /// </summary>
        public override IEnumerable<string> Key => new[] { "creativity=" + Creativity, "prompt=" + Direction };

        public override string? Check(IReadOnlyList<PressSource> sources) =>
            PostActions.CheckCreativity(Creativity) ?? PostActions.CheckPrompt(Direction);

        protected override Task<ActionStart> CallAsync(PrilalorApi api, CallSource source, int confirm, Guid key, CancellationToken ct) =>
            api.EnhanceAsync(source, Creativity, Direction, confirm, key, ct);
    }

    /// <summary>Remove the background: the image without its background.</summary>
    internal sealed class RemoveBackgroundAction : PaidPostAction
    {
        /// <summary>
        /// Not a paid-only action, unlike the others.
        /// </summary>
        public override string Verb => "Remove background";
        public override string SourcePhrase => "remove the background from";
        public override string Tool => "remove_background";
        /// <summary>
        /// Runs on any plan; still charged at the price card's rate.
        /// </summary>
        public override bool PaidOnly => false;

        // No settings, so nothing in the key.
        public override IEnumerable<string> Key => Array.Empty<string>();

        protected override Task<ActionStart> CallAsync(PrilalorApi api, CallSource source, int confirm, Guid key, CancellationToken ct) =>
            api.RemoveBackgroundAsync(source, confirm, key, ct);
    }

    /// <summary>Extend: grow the image out to a new aspect, with an optional direction.</summary>
    internal sealed class ExtendAction : PaidPostAction
    {
        /// <summary>
        /// The aspect is trimmed; an empty one is refused by CheckAspect rather than here.
        /// </summary>
        public ExtendAction(string? aspect, string? prompt)
        {
            Aspect = (aspect ?? "").Trim();
            Direction = string.IsNullOrWhiteSpace(prompt) ? null : prompt.Trim();
        }

        public string Aspect { get; }
        public string? Direction { get; }

        public override string Verb => "Extend";
        public override string? Prompt => Direction;
        public override string Tool => "extend_image";
        public override bool PaidOnly => true;
        /// <summary>
        /// Aspect and direction in the key tell apart extends with different settings.
        /// </summary>
        public override IEnumerable<string> Key => new[] { "aspect=" + Aspect, "prompt=" + Direction };

        public override string? Check(IReadOnlyList<PressSource> sources) =>
            PostActions.CheckAspect(Aspect) ?? PostActions.CheckPrompt(Direction);

        protected override Task<ActionStart> CallAsync(PrilalorApi api, CallSource source, int confirm, Guid key, CancellationToken ct) =>
            api.ExtendAsync(source, Aspect, Direction, confirm, key, ct);
    }

    /// <summary>Adjust: crop, flip and look, each optional, in that order, each step working on
    /// the result of the one before.</summary>
    internal sealed class AdjustAction : PressAction
    {
        /// <summary>
        /// Each step may be null; Check refuses an adjust where all three are.
        /// </summary>
        public AdjustAction(CropBox? crop, string? flip, string? look)
        {
            Crop = crop;
            Flip = flip;
            Look = look;
        }

        public CropBox? Crop { get; }
        public string? Flip { get; }
        public string? Look { get; }

        public override string Verb => "Adjust";
        public override string PriceKey => "adjust";

        // Free, so nothing to ask: the panel's own price of an adjust is zero all the way through.
        public override Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct) => Task.FromResult(new Price("prilalor", 0));
        /// <summary>
        /// Crop numbers use round-trip, invariant formatting, so the same box always gives the same
        /// key text.
        /// </summary>
        public override IEnumerable<string> Key => new[]
        {
            "crop=" + (Crop is { } c ? string.Join(",", new[] { c.X, c.Y, c.Width, c.Height }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))) : ""),
            "flip=" + Flip,
            "look=" + Look,
        };

        /// <summary>
        /// Cast to object so the three different types share one null chain.
        /// </summary>
        public override string? Check(IReadOnlyList<PressSource> sources) =>
            (Crop ?? (object?)Flip ?? Look) is null ? NextStep.Say("Give a Look, a Flip or a Crop: Adjust has nothing to do.") : null;

        public override async Task<ActionStart> StartAsync(PrilalorApi api, CallSource source, int confirmCredits, Guid idempotencyKey, CancellationToken ct)
        {
            var current = source;
            ActionStart? done = null;

            // Crop, flip, look run in that order; each step reads the result of the one before.
            if (Crop is { } crop)
            {
                current = Next(done = await api.CropAsync(current, crop, ct).ConfigureAwait(false));
            }

            if (Flip is { } flip)
            {
                current = Next(done = await api.FlipAsync(current, flip, ct).ConfigureAwait(false));
            }

            if (Look is { } look)
            {
                // Look is last, so its result is not carried on to a further step.
                done = await api.AdjustAsync(current, look, ct).ConfigureAwait(false);
            }

            // Check refuses an adjust with no step, so this throw is not reached in normal use.
            return done ?? throw new InvalidOperationException("Give a Look, a Flip or a Crop: Adjust has nothing to do.");
        }

        // Each step's result is what the next step works on.
        private static CallSource Next(ActionStart done) => new(done.ResultId, null);
    }

    /// <summary>The checks the post actions share, stated once: the rule for both the panel and the
    /// transcript an agent reads, so the two refuse alike and print wordings that cannot drift.</summary>
    internal static class PostActions
    {
        /// <summary>40: prilalor's own default.</summary>
        public const int DefaultCreativity = 40;

        /// <summary>
        /// The longest prompt sent, in characters; longer ones are refused by CheckPrompt.
        /// </summary>
        public const int PromptMax = 4000;

        /// <summary>The smallest side a crop may keep, as a share of the image.</summary>
        public const double MinCropSide = 0.001;

        /// <summary>
        /// With no link given, the default pricing page is named, shortened to
        /// "prilalor.ai/pricing".
        /// </summary>
        public static string PlanText(string verb, string? plansUrl) =>
            verb + " needs a paid prilalor plan: " + Short(plansUrl ?? "https://prilalor.ai/pricing");

        /// <summary>
        /// Takes off the scheme and any trailing slash, so the link reads short in a message.
        /// </summary>
        internal static string Short(string url)
        {
            var rest = url.Trim();
            foreach (var scheme in new[] { "https://", "http://" })
            {
                if (rest.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                {
                    rest = rest[scheme.Length..];
                }
            }

            return rest.TrimEnd('/');
        }

        /// <summary>The look a text names, or null for none; <paramref name="problem"/> says why a
        /// text that names no known look is refused.</summary>
        public static string? Look(string? text, out string? problem)
        {
            problem = null;
            var look = (text ?? "").Trim().ToLowerInvariant();
            // Empty, "none" and "original" all mean no look, so no adjust step.
            if (look.Length == 0 || look == "none" || look == "original")
            {
                return null;
            }

            if (Looks.Contains(look))
            {
                return look;
            }

            // An unknown look returns null, the same as none; only problem tells them apart.
            problem = "Look takes one of " + string.Join(", ", Looks) + ", or nothing.";
            return null;
        }

        /// <summary>The flip a text names, or null for none; <paramref name="problem"/> says why an
        /// unknown one is refused.</summary>
        public static string? Flip(string? text, out string? problem)
        {
            problem = null;
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                // Short forms "h" and "v" are taken too; the answer is always the long name.
                case "":
                case "none":
                    return null;
                case "h":
                case "horizontal":
                    return "horizontal";
                case "v":
                case "vertical":
                    return "vertical";
                default:
                    problem = "Flip takes none, horizontal or vertical.";
                    return null;
            }
        }

        /// <summary>The crop four numbers name, from the top-left and as shares of the image, kept
        /// inside it; null for no numbers, or with <paramref name="problem"/> set when they do not
        /// make a crop.</summary>
        public static CropBox? Crop(IReadOnlyList<double> numbers, out string? problem)
        {
            problem = null;
            // No numbers means no crop, which is not a problem.
            if (numbers.Count == 0)
            {
                return null;
            }

            // NaN and infinity would pass the range checks below unnoticed, so they are refused
            // first.
            if (numbers.Count != 4 || numbers.Any(n => double.IsNaN(n) || double.IsInfinity(n)))
            {
                problem = "Crop takes four numbers, 0–1 from the top-left: x, y, width, height (0, 0, 1, 1 is the whole image).";
                return null;
            }

            var x = numbers[0];
            var y = numbers[1];
            var width = numbers[2];
            var height = numbers[3];
            // x or y may be 1 here; the width check after clamping refuses those.
            if (x < 0 || y < 0 || x > 1 || y > 1 || width < MinCropSide || height < MinCropSide || width > 1 || height > 1)
            {
                problem = "Crop takes four numbers, 0–1 from the top-left: x, y, width, height (0, 0, 1, 1 is the whole image).";
                return null;
            }

            // Width and height are cut so the box ends at the image edge; x 0.8 with width 0.5
            // keeps width 0.2.
            var box = new CropBox(x, y, Math.Min(width, 1 - x), Math.Min(height, 1 - y));
            // Clamping can leave a side too small, such as x 1, which leaves nothing to keep.
            if (box.Width >= MinCropSide && box.Height >= MinCropSide)
            {
                return box;
            }

            problem = "The Crop is outside the image: x and y must leave some of it to keep.";
            return null;
        }

        public static string? CheckAspect(string aspect)
        {
            if (aspect.Length == 0)
            {
                return "Give an Aspect to extend to: " + string.Join(", ", Aspects) + ".";
            }

            // auto is not allowed for Extend; it needs a concrete shape.
            if (aspect.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                return "Extend needs a new shape, not auto: " + string.Join(", ", Aspects) + ".";
            }

            // Matched exactly, so "16:9" passes but "16 : 9" does not.
            return Aspects.Contains(aspect) ? null : $"Aspect takes one of {string.Join(", ", Aspects)}, not {aspect}.";
        }

        public static string? CheckCreativity(int creativity) =>
            creativity < 0 || creativity > 100 ? "Creativity takes 0 (faithful) to 100 (free)." : null;

        public static string? CheckPrompt(string? prompt) =>
            prompt is null || prompt.Length <= PromptMax ? null : $"The Prompt is longer than prilalor takes ({PromptMax} characters).";

        public static readonly string[] Looks = { "golden", "nordic", "moody", "vivid", "faded", "night", "matte" };

        public static readonly string[] Flips = { "horizontal", "vertical" };

        public static readonly string[] Aspects = { "1:1", "3:2", "4:3", "5:4", "16:9", "21:9", "2:3", "3:4", "4:5", "9:16" };
    }
}
