using System.Text.RegularExpressions;
using Prilalor.Core.Mcp;

namespace Prilalor.Core;

/// <summary>The panel's whole palette in one value.</summary>
/// <param name="Dark">Whether these colours are the dark set.</param>
/// <param name="Background">The window.</param>
/// <param name="Surface">Grouped fields: sit one step above the window.</param>
/// <param name="Raised">Tiles that lift off.</param>
/// <param name="Border">Tile and separator borders.</param>
/// <param name="Text">Reading text.</param>
/// <param name="Muted">Small type only: notes and captions.</param>
/// <param name="Disabled">Un-pickable text.</param>
/// <param name="AccentText">Blue text: links and picked controls' labels.</param>
/// <param name="AccentPressedText">Blue text held down.</param>
/// <param name="Fault">Trouble.</param>
internal sealed record PanelPalette(
    bool Dark,
    Rgb Background,
    Rgb Surface,
    Rgb Raised,
    Rgb Border,
    Rgb Text,
    Rgb Muted,
    Rgb Disabled,
    Rgb AccentText,
    Rgb AccentPressedText,
    Rgb Fault)
{
    /// <summary>The minimum contrast for text (WCAG AA).</summary>
    public const double TextContrast = 4.5;

    /// <summary>Un-pickable stays visible, plainly below working type.</summary>
    public const double DisabledContrast = 3.0;

    /// <summary>The one accent blue.</summary>
    public static readonly Rgb Accent = Rgb.Hex(0x1D4ED8);

    /// <summary>The accent when hovered.</summary>
    public static readonly Rgb AccentHover = Rgb.Hex(0x1E40AF);

    /// <summary>The accent when pressed.</summary>
    public static readonly Rgb AccentPressed = Rgb.Hex(0x1E3A8A);

    /// <summary>Text resting on the blue.</summary>
    public static readonly Rgb OnAccent = Rgb.White;

    /// <summary>The light window background.</summary>
    public static readonly Rgb LightBackground = Rgb.Hex(0xF3F3F3);

    /// <summary>The dark window background.</summary>
    public static readonly Rgb DarkBackground = Rgb.Hex(0x323232);

    /// <summary>The light palette, on LightBackground.</summary>
    public static PanelPalette Light { get; } = On(false, LightBackground);

    /// <summary>The dark palette, on DarkBackground.</summary>
    public static PanelPalette DarkTheme { get; } = On(true, DarkBackground);

    /// <summary>The palette for the panel: built on the host's window background when it matches the
    /// theme and every pair stays readable, otherwise the default set.</summary>
    /// <param name="dark">Whether the panel accepted the dark set.</param>
    /// <param name="host">The window background the host took, when it gave one.</param>
    public static PanelPalette For(bool dark, Rgb? host)
    {
        PanelPalette defaults = dark ? DarkTheme : Light;
        // A missing host colour, or one whose lightness disagrees with the chosen theme, falls
        // back to the defaults rather than mixing a dark set onto a light window or the reverse.
        if (host is not { } rgb || rgb.IsDark != dark) return defaults;
        PanelPalette candidate = On(dark, rgb);
        // A host-based palette is used only when every pair in Pairs clears its minimum. One
        // failing pair is enough to return the whole default set.
        return candidate.Readable() ? candidate : defaults;
    }

    /// <summary>The palette for a background: surfaces and tiles mixed off it, the inks fixed.</summary>
    public static PanelPalette On(bool dark, Rgb background)
    {
        if (!dark)
        {
            // In the light set the surface is always pure white, whatever the background, while
            // the tile and border are darkened mixes of it.
            return new PanelPalette(
                false,
                background,
                Rgb.White,
                background.Mix(Rgb.Black, 0.04),
                background.Mix(Rgb.Black, 0.22),
                Rgb.Hex(0x1A1A1A),
                Rgb.Hex(0x595959),
                Rgb.Hex(0x808080),
                Accent,
                AccentPressed,
                Rgb.Hex(0xB42318));
        }

        // In the dark set the raised tile mixes in less white than the surface (7% against 10%),
        // so it sits between the window and the surface.
        return new PanelPalette(
            true,
            background,
            background.Mix(Rgb.White, 0.10),
            background.Mix(Rgb.White, 0.07),
            background.Mix(Rgb.White, 0.24),
            Rgb.Hex(0xF2F2F2),
            Rgb.Hex(0xB8B8B8),
            Rgb.Hex(0x969696),
            Rgb.Hex(0x93B7FF),
            Rgb.Hex(0x7A9FF7),
            Rgb.Hex(0xFFA08A));
    }

    /// <summary>The checked theme chip's fill.</summary>
    public Rgb Picked => Background.Mix(Accent, 0.14);

    /// <summary>Every ink and fill pair with its minimum contrast.</summary>
    public IEnumerable<(string Name, Rgb Ink, Rgb Fill, double Minimum)> Pairs()
    {
        (string Name, Rgb Fill)[] fills =
        [
            ("background", Background),
            ("surface", Surface),
            ("raised tile", Raised),
        ];
        (string Name, Rgb Ink, double Minimum)[] inks =
        [
            ("text", Text, TextContrast),
            ("muted text", Muted, TextContrast),
            ("blue text", AccentText, TextContrast),
            ("fault", Fault, TextContrast),
            ("disabled text", Disabled, DisabledContrast),
        ];
        // The loops run ink by ink, so there are 5 inks times 3 fills, giving 15 pairs. The five
        // fixed pairs after them bring the total to 20.
        foreach ((string inkName, Rgb ink, double minimum) in inks)
        {
            foreach ((string fillName, Rgb fill) in fills)
            {
                yield return (inkName + " on " + fillName, ink, fill, minimum);
            }
        }

        // Pressed blue text is checked only against the window background, not against the surface
        // or the raised tile.
        yield return ("pressed blue text on background", AccentPressedText, Background, TextContrast);
        // Picked is 14% accent mixed into the background, so this pair changes with the host
        // background.
        yield return ("blue text on a picked chip", AccentText, Picked, TextContrast);
        // These three pairs use only the static accent colours, so they do not depend on the
        // background. If one of them fails, Readable is false for every palette, including both
        // defaults.
        yield return ("white on prilalor blue", OnAccent, Accent, TextContrast);
        yield return ("white on prilalor blue, hover", OnAccent, AccentHover, TextContrast);
        yield return ("white on prilalor blue, pressed", OnAccent, AccentPressed, TextContrast);
    }

    /// <summary>Whether every pair clears its minimum.</summary>
    public bool Readable()
    {
        foreach ((string _, Rgb ink, Rgb fill, double minimum) in Pairs())
        {
            // Strict less-than, so a pair exactly at its minimum counts as readable. The first
            // failing pair ends the check.
            if (Rgb.Contrast(ink, fill) < minimum) return false;
        }

        return true;
    }
}

/// <summary>A state panel's message, and whether asking again helps. Every string here is shown verbatim.</summary>
/// <param name="Text">The one line the panel shows.</param>
/// <param name="Retry">Whether the panel offers asking again.</param>
internal sealed record PanelProblem(string Text, bool Retry);

/// <summary>
/// Each string is shown verbatim in a panel, and the charging promise in each line rests on the
/// retry behaviour chosen in Of and Uncertain.
/// </summary>
internal static class PanelProblems
{
    /// <summary>The offline line.</summary>
    public const string Offline = "Can't reach prilalor. Check your connection.";

    /// <summary>The slow line.</summary>
    public const string Slow = "prilalor took too long to answer.";

    /// <summary>Every render slot was in use.</summary>
    public const string SlotsFull = "All your render slots are in use, so this did not start. Nothing was charged: try again when one finishes.";

    /// <summary>Every render slot stayed in use past the wait.</summary>
    public const string SlotWaitOver = "Every render slot stayed in use for 30 minutes, so this did not start. Nothing was charged: try again when one is free.";

    /// <summary>Lost trying to start: asking again sends the same request.</summary>
    public const string StartUncertain = "The connection dropped as it was sent. Try again: it sends the same request, so if prilalor had started it you get that result and nothing more is charged.";

    /// <summary>StartUncertain when trying again would not send the same request.</summary>
    public const string StartUncertainNoRetry = "The connection dropped while prilalor was starting it. It may be running: watch Result and History, and look in your prilalor library before you render again.";

    /// <summary>A fault while starting: asking again sends the same request.</summary>
    public const string StartFaulted = "prilalor hit a problem as it was sent, so it may have started. Look in History. Try again sends the same request, so if it had started you get that result and nothing more is charged.";

    /// <summary>StartFaulted when trying again would not send the same request.</summary>
    public const string StartFaultedNoRetry = "prilalor hit a problem as it was sent, so it may have started. Watch Result and History, and look in your prilalor library before you render again.";

    /// <summary>The connection was lost while a render ran.</summary>
    public const string StillRunning = "Lost the connection while it rendered. It may still finish: Keep waiting follows it again, free.";

    /// <summary>The keep-waiting offer's label.</summary>
    public const string KeepWaiting = "Keep waiting";

    /// <summary>The panel's message for a fault.</summary>
    /// <param name="error">The fault off prilalor.</param>
    /// <param name="sameKeys">Whether trying again sends the same keys.</param>
    /// <returns>The message and whether asking again is offered.</returns>
    public static PanelProblem Of(Exception error, bool sameKeys = false) => error switch
    {
        HttpRequestException => new PanelProblem(Offline, true),
        TaskCanceledException or TimeoutException => new PanelProblem(Slow, true),
        Mcp.PrilalorException { Code: "START_UNCERTAIN" } fault => new PanelProblem(Uncertain(fault.InnerException, sameKeys), true),
        Mcp.PrilalorException { Code: "EARLIER_MAY_RUN" } fault => new PanelProblem(Words(fault.Message), true),
        Mcp.PrilalorException { Code: "SLOT_WAIT_LIMIT" } => new PanelProblem(SlotWaitOver, true),
        Mcp.PrilalorException { Code: "RATE_LIMITED" } fault => new PanelProblem(Words(fault.Message), true),
        Mcp.PrilalorException { Code: "CONCURRENCY_LIMIT" } => new PanelProblem(SlotsFull, true),
        Mcp.PrilalorException { Code: "DAILY_LIMIT" } => new PanelProblem("Today's prilalor limit for Rhino is used up. Raise it on renders.example under Account → Security → Connected apps, or wait until tomorrow (UTC).", false),
        Mcp.PrilalorException { Code: "RENDER_FAILED" } fault => new PanelProblem(Words(fault.Message), true),
        Mcp.PrilalorException { Code: "VALIDATION_FAILED", Credits: { } needed } => new PanelProblem("The price is now " + CreditsText.Of(needed) + ". Nothing was spent: try again to render at that price.", true),
        PriceChangedException changed => new PanelProblem("The price is now " + CreditsText.Of(changed.PerRender) + " a render. Nothing was spent: try again to render at that price.", true),
        _ => new PanelProblem(Words(RenderJob.Explain(error)), error is not InvalidOperationException),
    };

    /// <summary>Whether asking again resends exactly the keys the error reported on.</summary>
    /// <param name="error">The fault the panel is asking again on.</param>
    /// <param name="keys">The keys the panel has right now.</param>
    /// <returns>Whether the same keys stand.</returns>
    public static bool RetrySendsSameKeys(Exception error, PressKeys keys)
    {
        // A job failure never counts as resending the same keys. This check comes first, so it
        // overrides every clause below.
        if (RenderPress.IsJobFailure(error)) return false;
        // The && binds tighter than ||. Same keys hold when any may have started, or when some
        // were taken while not done, or on a gate refusal, or for the two uncertain-start codes.
        return keys.AnyMayHaveStarted || !keys.Done && keys.AnyTaken || RenderPress.IsGateRefusal(error)
            || error is Mcp.PrilalorException { Code: "START_UNCERTAIN" or "EARLIER_MAY_RUN" };
    }

    /// <summary>The Start-uncertain line's words.</summary>
    /// <param name="after">What the start's end raised past the answer's own kind, if anything.</param>
    /// <param name="sameKeys">Whether trying again sends the same keys.</param>
    /// <returns>The line.</returns>
    internal static string Uncertain(Exception? after, bool sameKeys)
    {
        // No inner fault gives the plain dropped-connection line. A StartFault gives the faulted
        // line. Any other inner fault is described in its own words.
        if (after is null) return sameKeys ? StartUncertain : StartUncertainNoRetry;
        if (after is StartFault) return sameKeys ? StartFaulted : StartFaultedNoRetry;
        return $"It may have started on prilalor: the connection dropped as it was sent, and then {RenderPress.AfterNoAnswer(after)}." + (sameKeys ? " Look in History. Try again sends the same request, so if it had started you get that result and nothing more is charged." : " Watch Result and History, and look in your prilalor library before you render again.");
    }

    /// <summary>What a wait's end line says, and what to offer with it.</summary>
    /// <param name="result">The wait's own end.</param>
    /// <returns>The message and the next offer.</returns>
    public static (string Message, PressNext Next) Ended(PressResult result)
    {
        PressNext next = result.Next;
        // Only the keep-waiting case is rewritten here. Every other outcome passes its problem
        // text through Words and keeps its own next offer.
        if (next != PressNext.KeepWaiting) return (Words(result.Problem), next);
        // This takes the error of the first still-running item. It is null when no item is running
        // or that item has no error.
        string? error = result.Items.FirstOrDefault(i => i.Running)?.Error;
        // The known older lost-connection wording is matched exactly and swapped for StillRunning.
        // Any other running error keeps its words plus the free keep-waiting note.
        string blind = error is null || error == "Lost the connection while it rendered. It may still finish on prilalor, and then it appears in your prilalor library."
            ? StillRunning
            : Words(error) + " Keep waiting follows it again, free.";
        // A single render gets no count. With several renders the line leads with the count, for
        // example "2 of 5 renders did not finish here."
        string line = result.Items.Count == 1
            ? blind
            : $"{result.Failed} of {result.Items.Count} renders did not finish here. {blind}";
        return (line, next);
    }

    /// <summary>The panels' message forwarding: older wordings rewritten in the panels' words.</summary>
    /// <param name="message">The forwarded message.</param>
    /// <returns>The same words, in the panels' dialect.</returns>
    public static string Words(string message)
    {
        // Null and whitespace-only messages both come back as an empty string, before any
        // rewriting.
        string text = (message ?? "").Trim();
        if (text.Length == 0) return "";
        // The regex rewrites run before the plain replacements, so their patterns see the wording
        // as it was forwarded.
        text = Network.Replace(text, Offline);
        text = Unexpected.Replace(text, "Something went wrong on prilalor. Try again; if it keeps happening, write to help@renders.example with this: ");
        text = RenderJob.Retry(text, "Try again");
        // These replacements are case-sensitive, which is why the capitalised and lower-case forms
        // are both listed.
        return text
            .Replace("Press Run when", "Try again when")
            .Replace("press Run when", "try again when")
            .Replace("Wait for one to finish, then try again.", "It starts when one finishes.")
            .Replace("connect a Source", "pick a view")
            .Replace("Connect a Source", "Pick a view")
            .Replace("from prilalor Reference", "under Reference images");
    }

    /// <summary>
    /// After the fixed sentence, the pattern also takes up the following sentence to its full stop,
    /// so the whole two-sentence line becomes the offline line.
    /// </summary>
    private static readonly Regex Network = new("prilalor could not be reached\\.[^.]*\\.", RegexOptions.Compiled);

    /// <summary>
    /// This matches the older unexpected-problem wording exactly, so the details that follow it are
    /// kept after the new lead-in.
    /// </summary>
    private static readonly Regex Unexpected = new("prilalor hit an unexpected problem\\. Press Run again; if it happens again, write to help@renders\\.example with this: ", RegexOptions.Compiled);
}
