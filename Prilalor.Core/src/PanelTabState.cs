namespace Prilalor.Core;

/// <summary>The render panel's tab state — plain, render-free data rather than two <c>bool</c>/<c>int</c> fields
/// on the panel itself, so both transitions are testable on their own: that a select flips the showing tab and returns
/// whether it flipped, that arriving on a tab clears only THAT tab's "something new" mark and never the other's, that each
/// badge kind reads the right signal, that a failure lights the dot the same way a finish does (a failure's whole signal is
/// then the dot itself), and that the count is exactly what the row reports at 9 and above. It is changed only through
/// <see cref="Select"/>/<see cref="RenderPressed"/>/<see cref="Finished"/>/<see cref="Failed"/> and read through
/// <see cref="Badge"/>.</summary>
internal sealed class PanelTabState
{
    public PanelTab Current { get; private set; }

    /// <summary>A finished take has arrived while the result tab was not showing, and that tab has not been opened since — a
    /// one-time nudge toward the result tab.</summary>
    public bool ResultNew { get; private set; }

    /// <summary>Entries added since the entries tab was last showing — reset to zero when that tab is selected again.</summary>
    public int HistoryNew { get; private set; }

    public PanelTabState(PanelTab current = PanelTab.Render) => Current = current;

    /// <summary>Move to <paramref name="tab"/>; true when that is a change, so the caller renders only what changed. Arriving
    /// somewhere also clears that tab's own "something new" mark, since its contents are about to be on screen.</summary>
    public bool Select(PanelTab tab)
    {
        // The change is computed before the assignment. The marks below are still cleared when the
        // tab was already showing.
        bool changed = tab != Current;
        Current = tab;
        if (tab == PanelTab.Result) ResultNew = false;
        if (tab == PanelTab.History) HistoryNew = 0;
        return changed;
    }

    /// <summary>Show the result tab for a fresh press and return the tab now showing.</summary>
    public PanelTab RenderPressed()
    {
        // Selecting the result tab clears its dot, so a press never leaves a stale "new" mark on
        // the tab now in view.
        Select(PanelTab.Result);
        return Current;
    }

    /// <summary>Record <paramref name="count"/> entries added in the one finish this signal reports — each mark only where the
    /// tab behind it is not the one in view (the displayed tab is already the thing receiving them).</summary>
    public void Finished(int count = 1)
    {
        // A zero or negative count is ignored, so it can never lower HistoryNew or light the dot.
        if (count <= 0) return;
        if (Current != PanelTab.Result) ResultNew = true;
        // Counts add up across finishes until the history tab is selected again. Two finishes of 3
        // each leave 6.
        if (Current != PanelTab.History) HistoryNew += count;
    }

    /// <summary>A failed take is finished work too, but it renders no picture — lighting the dot is its whole
    /// "something new" signal here, and arriving at the result tab clears the dot exactly the way it clears a finish's.</summary>
    public void Failed()
    {
        // Failure never touches HistoryNew, so only the result dot reports it.
        if (Current != PanelTab.Result) ResultNew = true;
    }

    /// <summary>What <paramref name="tab"/>'s button shows beside its own words: nothing when it is the one in view; for the
    /// result tab its something-new dot, otherwise a busy ring while work is still running; for the history tab its count
    /// while entries have been added.</summary>
    public TabBadge Badge(PanelTab tab, int rendering)
    {
        // The tab in view never shows a badge, even while its own mark is still set.
        if (tab == Current) return TabBadge.None;
        // Arm order matters: the new dot wins over the busy ring, so a finished take stays visible
        // while more work runs.
        return tab switch
        {
            PanelTab.Result when ResultNew => TabBadge.New,
            PanelTab.Result when rendering > 0 => TabBadge.Busy,
            PanelTab.History when HistoryNew > 0 => TabBadge.Count,
            _ => TabBadge.None
        };
    }

    /// <summary>The history tab's count, plain numbers to nine and <c>9+</c> beyond: past nine the exact figure stops being
    /// worth scanning, and every count under ten still shows every figure exactly. Negatives read as 0.</summary>
    public static string CountText(int count) =>
        count <= 9 ? Math.Max(0, count).ToString(System.Globalization.CultureInfo.InvariantCulture) : "9+";
}
