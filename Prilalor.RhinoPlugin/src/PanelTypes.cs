using Prilalor.Core;

namespace Prilalor.RhinoPlugin;

/// <summary>The tools for marking an area of an image.</summary>
internal enum EditTool
{
    Brush,
    Rectangle,
}

/// <summary>The picture shown in an empty area.</summary>
internal enum EmptyGlyph
{
    ImagePlus,
    Grid,
}

/// <summary>What the large viewer asks of the panel that opened it.</summary>
internal interface ILargeViewerHost
{
    bool Alive { get; }

    uint DocumentSerialNumber { get; }

    bool HasSettingsOf(string renderId);

    bool UseSettingsOf(string renderId);

    void PressFromViewer(IPressWork work, IReadOnlyList<PressSource> sources, string verb, Action<string> say, Action settled);
}

/// <summary>The icons drawn on the panel's buttons.</summary>
internal enum PanelIcon
{
    Refresh,
    Remove,
    More,
    Expand,
    Save,
    Place,
    Back,
}
