using System;

namespace Prilalor.Core
{
    /// <summary>Which tab the panel shows: the names, the ids, and how the History tab lays out
    /// its thumbnails.</summary>
    internal static class PanelTabs
    {
        /// <summary>The width from which History lays its thumbnails out in three columns.</summary>
        public const int ThreeColumnsFrom = 320;

        /// <summary>The setting the chosen tab is remembered in.</summary>
        public const string SettingsKey = "panelTab";

        /// <summary>
        /// The tab's display name; any value outside the three known tabs is named Render, so a
        /// stray enum value still shows a tab.
        /// </summary>
        public static string Name(PanelTab tab) => tab switch
        {
            PanelTab.Render => "Render",
            PanelTab.Result => "Result",
            PanelTab.History => "History",
            _ => "Render",
        };

        /// <summary>The id this tab is named by.</summary>
        public static string Id(PanelTab tab) => Name(tab).ToLowerInvariant();

        /// <summary>Which tab an id names, or none.</summary>
        public static PanelTab? Parse(string? id) => (id ?? "").Trim().ToLowerInvariant() switch
        {
            "render" => PanelTab.Render,
            "result" => PanelTab.Result,
            "history" => PanelTab.History,
            _ => null,
        };

        /// <summary>The tab a remembered setting names. Render when it is missing or names nothing.</summary>
        public static PanelTab Remembered(string? stored) => Parse(stored) ?? PanelTab.Render;

        /// <summary>How many columns the History tab lays its thumbnails out in.</summary>
        public static int HistoryColumns(double width) => width >= ThreeColumnsFrom ? 3 : 2;

        /// <summary>A thumbnail's height for its width: four by three, never below 48.</summary>
        public static int TileHeight(double tileWidth) => Math.Max(48, (int)Math.Round(tileWidth * 3 / 4));

        /// <summary>The width of one thumbnail when the columns share the width with a gap between
        /// them; the whole width when there are no columns.</summary>
        public static double TileWidth(double width, int columns, double gap) =>
            columns > 0 ? Math.Max(0, (width - gap * (columns - 1)) / columns) : width;

        /// <summary>Every tab, in the order the bar shows them.</summary>
        public static readonly PanelTab[] All = { PanelTab.Render, PanelTab.Result, PanelTab.History };
    }
}
