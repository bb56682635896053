using System.IO;
using System.Security.Cryptography;
using System.Text;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

namespace Prilalor.Core;

/// <summary>One render the user asked for: send one view, pull the picture back.</summary>
internal static class RenderJob
{
    public const string StoppedBeforeStart = "Stopped before it started. Nothing was charged.";

    /// <summary>The modes the component names. Anything else is rejected here
    /// instead of leaving a user to find out after a spend.</summary>
    public static readonly string[] Modes =
        ["exterior", "interior", "masterplan", "landscape", "plan", "product"];

    /// <summary>Normalise a mode before it reaches RenderSettings. Case and
    /// surrounding whitespace do not change the mode. Empty means the public default.
    /// Unknown means null, and the caller must refuse the run.</summary>
    public static string? NormalizeMode(string? mode)
    {
        var s = (mode ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) return "exterior";
        return Modes.Contains(s) ? s : null;
    }

    /// <summary>The aspect that fits what the user saw: the viewport's proportions,
    /// snapped to the nearest ratio prilalor accepts.</summary>
    public static string AspectFor(int width, int height)
    {
        // Zero or negative sizes would make the logarithm undefined, so the choice is left to
        // prilalor.
        if (width <= 0 || height <= 0) return "auto";
        // Ratios are compared on a log scale so that 2:1 and 1:2 sit the same distance from 1:1;
        // 1920 by 1080 gives about 0.575, nearest to 16:9.
        double target = Math.Log((double)width / height);
        return Ratios.OrderBy(r => Math.Abs(Math.Log(r.Ratio) - target)).First().Name;
    }

    private static readonly (string Name, double Ratio)[] Ratios =
    {
        ("1:1", 1.0), ("3:2", 1.5), ("4:3", 4.0 / 3), ("5:4", 1.25),
        ("16:9", 16.0 / 9), ("21:9", 21.0 / 9),
        ("2:3", 2.0 / 3), ("3:4", 0.75), ("4:5", 0.8), ("9:16", 9.0 / 16),
    };

    /// <summary>Renders go in a folder beside the Grasshopper definition. Unsaved, they go to
    /// Documents/prilalor renders.</summary>
    public static string Folder(string? definitionPath)
    {
        if (!string.IsNullOrEmpty(definitionPath))
        {
            var directory = Path.GetDirectoryName(definitionPath)!;
            return Path.Combine(directory, Path.GetFileNameWithoutExtension(definitionPath) + " prilalor renders");
        }
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "prilalor renders");
    }

    /// <summary>A stable fingerprint of what one run will ask prilalor.</summary>
    public static string InputsHash(RenderSettings s, string? view, int width)
    {
        // Fields are joined by newlines so that neighbouring values cannot run together; a missing
        // engine, seed or view hashes as an empty field.
        var text = string.Join('\n', s.Prompt, s.Mode, s.Engine ?? "", s.Seed?.ToString() ?? "", view ?? "", width);
        // Only the first 8 bytes are kept, giving 16 lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 8).ToLowerInvariant();
    }

    /// <summary>Ask prilalor for the picture, wait, and keep a copy on the user's machine.</summary>
    public static async Task<RenderOutcome> RunAsync(
        PrilalorApi api,
        RenderQueue queue,
        ResultCache cache,
        CapturedImage grab,
        RenderSettings s,
        int price,
        string folder,
        Action<Stage> progress,
        Action<string> started,
        CancellationToken ct,
        RenderEvents? events = null)
    {
        // Every render announces itself, and every one lands in history, failures included.
        var hub = events ?? Services.Events;
        var details = new RenderDetails(s.Prompt, s.Mode, s.Engine, grab.ViewName);
        var job = hub.Queued(details);
        string? source = null;
        bool accepted = false;
        try
        {
            void Advance(Stage stage)
            {
                hub.StageChanged(job, stage);
                progress(stage);
            }
            // The slot is held for the whole run, upload included.
            var outcome = await queue.RunAsync(async slot =>
            {
                Advance(Stage.Uploading);
                var imageUrl = await api.UploadAsync(grab.Png, slot, true).ConfigureAwait(false);

                Advance(Stage.Rendering);
                // The viewport's proportions, sent explicitly.
                var aspect = AspectFor(grab.Width, grab.Height);
                var request = new RenderRequest(s.Prompt, s.Mode, s.Engine, imageUrl, price, aspect, s.Seed);
                // A press that may have reached prilalor is reported as uncertain
                // rather than as a plain failure.
                var press = new PressKeys();
                var pressKey = press.For(0);
                string renderId;
                try
                {
                    renderId = await Transient.RetryAsync(() => press.SendAsync(0, () =>
                        api.CreateRenderAsync(request, pressKey, slot), slot), slot).ConfigureAwait(false);
                }
                catch (Exception e) when (press.MayHaveStarted(0))
                {
                    throw RenderPress.StartUncertain(
                        e,
                        RenderPress.UncertainAfter(e, e, slot));
                }
                // Set only after prilalor returned an id; Failure uses it to tell "nothing was
                // charged" from "the render keeps going".
                accepted = true;
                // The capture is kept under the render id once prilalor has accepted the render.
                source = cache.SaveSource(renderId, grab.Png);
                hub.Started(job, renderId);
                started(renderId);
                return await FinishAsync(api, cache, renderId, grab.ViewName, folder, Advance, slot).ConfigureAwait(false);
            }, () => Advance(Stage.Queued),
            ct, false).ConfigureAwait(false);
            // Notes and the Finished event are written only after the slot is released, so a slow
            // write never holds another render back.
            RenderNotes.For(outcome, details, null, PressSource.FromCapture(grab), DateTimeOffset.UtcNow).TryWrite();
            hub.Finished(job, outcome, source);
            return outcome;
        }
        catch (Exception e)
        {
            // Failed is reported before rethrowing, so history keeps failures too and the caller
            // still sees the original exception.
            hub.Failed(job, Failure(e, ct, accepted));
            throw;
        }
    }

    /// <summary>Open a render that was left behind: ask prilalor where it ended up and
    /// keep a copy, without charging for a picture that already exists.</summary>
    public static async Task<RenderOutcome> ResumeAsync(
        PrilalorApi api,
        RenderQueue queue,
        ResultCache cache,
        string renderId,
        string viewName,
        string folder,
        Action<Stage> progress,
        CancellationToken ct,
        RenderEvents? events = null)
    {
        var hub = events ?? Services.Events;
        // A resumed render has no prompt, mode or engine here; only the view name is known.
        var job = hub.Queued(new RenderDetails(null, null, null, viewName));
        // Started comes straight away because the render id already exists on prilalor.
        hub.Started(job, renderId);
        try
        {
            void Advance(Stage stage)
            {
                hub.StageChanged(job, stage);
                progress(stage);
            }
            // It is the same render, not a new one; sharing the slot keeps this
            // from racing another render.
            var outcome = await queue.RunAsync(slot =>
            {
                Advance(Stage.Rendering);
                return FinishAsync(api, cache, renderId, viewName, folder, Advance, slot);
            }, () => Advance(Stage.Queued), ct, false).ConfigureAwait(false);
            // The source capture is looked up, not saved, since it was stored when the render was
            // first accepted.
            hub.Finished(job, outcome, cache.FindSource(renderId));
            return outcome;
        }
        catch (Exception e)
        {
            hub.Failed(job, Failure(e, ct));
            throw;
        }
    }

    /// <summary>One line for a render that ended early. When the wait was cancelled,
    /// the message says the wait ended, not that the render died.
    /// <paramref name="started"/> is false only when prilalor never accepted the render.</summary>
    internal static string Failure(Exception error, CancellationToken ct, bool started = true)
    {
        // Only a cancel of the caller's own token reads as stopped; a timeout or a cancel from
        // elsewhere falls through to Explain like any other error.
        if (error is not OperationCanceledException || !ct.IsCancellationRequested) return Explain(error);
        if (!started) return StoppedBeforeStart;
        return "Stopped waiting here. The render keeps going on prilalor and shows in History.";
    }

    private static async Task<RenderOutcome> FinishAsync(
        PrilalorApi api, ResultCache cache, string renderId, string viewName, string folder, Action<Stage> progress, CancellationToken ct)
    {
        // This waits for the render to end; cancelling here stops only the local wait.
        var result = await api.WaitAsync(renderId, ct).ConfigureAwait(false);

        progress(Stage.Saving);
        // The file is kept in the cache under its render id.
        var cached = await cache.EnsureAsync(renderId, result.ImageUrl, api.DownloadAsync, ct).ConfigureAwait(false);

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName(viewName, renderId, result.ImageUrl));
        // The user gets a copy; the cached file stays as it is.
        File.Copy(cached, path, overwrite: true);

        return new RenderOutcome(renderId, path, cached, result.OpenInPrilalor, result.CreditsCharged);
    }

    internal static string FileName(string viewName, string renderId, string imageUrl)
    {
        // The extension comes from the URL path, so a query string does not end up in it.
        var extension = Path.GetExtension(new Uri(imageUrl).AbsolutePath).ToLowerInvariant();
        // Any other extension, or none, is saved as .png.
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".webp" or ".mp4")) extension = ".png";

        // Every character that is not a letter, digit, hyphen or underscore becomes a hyphen; "Top
        // View/1" gives "Top-View-1".
        var slug = new string(viewName.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray()).Trim('-');
        // A name with nothing usable falls back to "view"; the render id keeps file names apart.
        return (slug.Length == 0 ? "view" : slug) + "-" + renderId + extension;
    }

    /// <summary>Explain the error, with its press-again instruction replaced by
    /// <paramref name="again"/>.</summary>
    public static string Explain(Exception error, string again) => Retry(Explain(error), again);

    /// <summary>Swap the press-again instruction in the text for <paramref name="again"/>,
    /// keeping the capital where the sentence starts with it.</summary>
    internal static string Retry(string text, string again)
    {
        // The lower-case form is for a match in mid-sentence, so "Press Apply again" turns into
        // "press Apply again" after a colon.
        var lower = again.Length == 0 ? again : char.ToLowerInvariant(again[0]) + again[1..];
        var retried = PressAgain.Replace(text, m => m.Groups["p"].Value == "P" ? again : lower);
        // Text already marked as a next step is marked again after the replacement.
        return NextStep.Is(text) ? NextStep.Say(retried) : retried;
    }

    private static readonly System.Text.RegularExpressions.Regex PressAgain = new(
        "(?<p>[Pp])ress (Run|Apply|Save|Download|Create|Refresh|Capture|Sign In) again",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Say what actually happened, in words someone who has never seen an API
    /// can act on. Keyed off the machine's codes where there are any, since matching
    /// their English would break the day prilalor words them differently.</summary>
    public static string Explain(Exception error)
    {
        switch (error)
        {
            // These cases match on the service's codes first; order matters, since the bare
            // PrilalorException case below catches everything else.
            case PrilalorException { Code: "DAILY_LIMIT" }:
                return "Today's prilalor limit for Grasshopper is used up. Raise it on renders.example under Account → Security → Connected apps, or wait until tomorrow (UTC).";

            case PrilalorException { Code: "CONCURRENCY_LIMIT" }:
                return "Two prilalor renders are already running on your account. Press Run again when one finishes.";

            // Only a validation failure that carries a credit figure is treated as a price change;
            // others fall to the service's own message.
            case PrilalorException { Code: "VALIDATION_FAILED", Credits: { } mismatch }:
                return $"The price is now {mismatch} credits. Nothing was spent: press Run again to render at {mismatch} credits.";

            case PrilalorException other:
                // Any other code carries its own sentence, written for people.
                return other.Message;

            case PriceChangedException { Renders: 1 } acceptedOlder:
                return $"The price is now {acceptedOlder.PerRender} credits. Nothing was spent: press Run again to render at {acceptedOlder.PerRender} credits.";

            case PriceChangedException changed:
                return $"The price is now {changed.PerRender} credits a render, {changed.Total} for these {changed.Renders}. Nothing was spent: press Run again to render at that price.";

            case InvalidOperationException invalid:
                return invalid.Message;

            case HttpRequestException:
                return "prilalor could not be reached. Check the internet connection and press Run again.";

            // This case sits below InvalidOperationException and HttpRequestException, so only a
            // timeout-style cancel that reached Explain lands here.
            case TaskCanceledException:
                return "prilalor took too long to answer. Press Run again.";

            default:
                return "prilalor hit an unexpected problem. Press Run again; if it happens again, write to support@renders.example with this: " + error.Message;
        }
    }
}
