using System;

namespace Prilalor.Core;

internal sealed record PanelSections(
    bool Welcome, bool Tabs, bool Footer,
    bool Now, bool Progress,
    bool Failure,
    bool ResultEmpty, bool Result,
    bool HistoryEmpty, bool History);

internal static class PanelLayout
{
    /// <summary>What the panel shows. While signed out, the welcome card is shown and,
    /// beside it, only what is rendering now — prilalor offers nothing else until it knows
    /// who is asking.</summary>
    public static PanelSections For(bool signedIn, PanelTab tab,
        bool rendering, bool starting, bool hint, bool failure, bool hasShown,
        int historyCount, bool historyKnown)
    {
        // Signed out, only the welcome card and the current render or hint appear; the tabs,
        // footer, results and history stay hidden.
        if (!signedIn)
            return new PanelSections(
                Welcome: true, Tabs: false, Footer: false,
                Now: rendering || hint, Progress: false, Failure: false,
                ResultEmpty: false, Result: false, HistoryEmpty: false, History: false);
        // Starting counts as busy, so the progress bar shows before rendering begins and the
        // empty-result card does not flash meanwhile.
        var busy = rendering || starting;
        var onRender = tab == PanelTab.Render;
        return new(
            Welcome: false, Tabs: true, Footer: onRender,
            Now: onRender && hint, Progress: busy,
            Failure: failure,
            ResultEmpty: !hasShown && !busy, Result: hasShown,
            HistoryEmpty: historyKnown && historyCount == 0, History: historyCount > 0);
    }
}
