namespace Prilalor.Core;

/// <summary>
/// The panel's three tabs and the badges a tab can show.
/// </summary>
internal enum PanelTab { Render, Result, History }

/// <summary>
/// Count shows a number on the tab, while New and Busy are plain marks.
/// </summary>
internal enum TabBadge { None, Busy, New, Count }
