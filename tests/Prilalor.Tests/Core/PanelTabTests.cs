/*
 * Checks PanelTabState, which tracks the panel's open tab and the badges on the other tabs. Those
 * badges mark a new result, a count of new history items and a busy state while renders run.
 * PanelTabs holds the helpers for the remembered tab id, tab parsing and the history grid's
 * layout.
 */
using Prilalor.Core;
using Xunit;

namespace Prilalor.Tests.Core;

public class PanelTabTests
{
    [Fact]
    public void ThePanelOpensOnItsRememberedTabAndBadgesWhatIsBehindTheOthers()
    {
        // As the Rhino panel builds its tabs from the saved setting, then a press and its finishes.
        var tabs = new PanelTabState(PanelTabs.Remembered(PanelTabs.Id(PanelTab.History)));
        Assert.Equal(PanelTab.History, tabs.Current);
        // An unknown remembered id opens on Render.
        Assert.Equal(PanelTab.Render, new PanelTabState(PanelTabs.Remembered("welcome")).Current);

        Assert.Equal(PanelTab.Result, tabs.RenderPressed());
        // Finishing while the Result tab is open marks no new result, but the three renders are
        // counted on History.
        tabs.Finished(3);
        Assert.False(tabs.ResultNew);
        Assert.Equal(TabBadge.Count, tabs.Badge(PanelTab.History, 0));
        Assert.Equal("3", PanelTabState.CountText(tabs.HistoryNew));

        Assert.True(tabs.Select(PanelTab.Render));
        Assert.False(tabs.Select(PanelTab.Render));
        // With one render running, Result shows Busy; after a failure it shows New.
        Assert.Equal(TabBadge.Busy, tabs.Badge(PanelTab.Result, 1));
        tabs.Failed();
        Assert.Equal(TabBadge.New, tabs.Badge(PanelTab.Result, 1));
        Assert.Equal(TabBadge.None, tabs.Badge(PanelTab.Render, 1));

        // Opening a tab clears its own badge.
        tabs.Select(PanelTab.Result);
        Assert.False(tabs.ResultNew);
        tabs.Select(PanelTab.History);
        Assert.Equal(0, tabs.HistoryNew);
        Assert.Equal(TabBadge.None, tabs.Badge(PanelTab.Result, 0));
    }

    [Fact]
    public void CountsAndLayoutFollowTheirLimits()
    {
        var tabs = new PanelTabState();
        // Zero or negative counts add nothing.
        tabs.Finished(0);
        tabs.Finished(-2);
        Assert.False(tabs.ResultNew);
        Assert.Equal(0, tabs.HistoryNew);
        tabs.Finished(6);
        tabs.Finished(6);
        Assert.Equal(12, tabs.HistoryNew);
        // Counts above nine show as 9+, and negatives show as 0.
        Assert.Equal("9+", PanelTabState.CountText(tabs.HistoryNew));
        Assert.Equal("9", PanelTabState.CountText(9));
        Assert.Equal("0", PanelTabState.CountText(-1));

        Assert.Equal(PanelTab.Result, PanelTabs.Parse(" RESULT "));
        Assert.Null(PanelTabs.Parse("welcome"));
        // The history grid goes from two to three columns at a width of 320.
        Assert.Equal(2, PanelTabs.HistoryColumns(319));
        Assert.Equal(3, PanelTabs.HistoryColumns(320));
        // TileWidth(316, 3, 8) leads to tiles 75 high, while TileWidth(100, 3, 8) leads to 48.
        Assert.Equal(48, PanelTabs.TileHeight(PanelTabs.TileWidth(100, 3, 8)));
        Assert.Equal(75, PanelTabs.TileHeight(PanelTabs.TileWidth(316, 3, 8)));
    }
}
