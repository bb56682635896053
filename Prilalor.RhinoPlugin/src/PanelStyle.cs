using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The panel's single palette and spacing — one home, one `PanelTheme`, the
/// same donors the launcher uses. The app draws the launcher once: lines while
/// browsing, solid once committed. The panel draws no button borders of its own
/// off-press either, and with the tree gone the colors ride Rhino's Aero theme
/// intact (the blue-accent regression arrives together with the rim-marked
/// rows' translucency, which `AeroSkin` shows as gray mush). The accent here is a legibility
/// affordance, not a second design.
/// </summary>
internal static class PanelStyle
{
    /// <summary>
    /// Base spacing; chip gaps and padding are multiples of it.
    /// </summary>
    public const int Unit = 8;
    public const float Radius = 6;

    public static PanelPalette Palette => PanelTheme.Palette;
    public static Eto.Drawing.Color Accent => Eto(PanelPalette.Accent);
    public static Eto.Drawing.Color AccentHover => Eto(PanelPalette.AccentHover);
    public static Eto.Drawing.Color AccentPressed => Eto(PanelPalette.AccentPressed);
    public static Eto.Drawing.Color OnAccent => Eto(PanelPalette.OnAccent);
    public static Eto.Drawing.Color Fault => Eto(Palette.Fault);

    public static bool Dark => Palette.Dark;
    public static Eto.Drawing.Color Ink => Eto(Palette.Text);
    public static Eto.Drawing.Color AccentText => Eto(Palette.AccentText);
    public static Eto.Drawing.Color AccentPressedText => Eto(Palette.AccentPressedText);
    public static Eto.Drawing.Color DisabledInk => Eto(Palette.Disabled);
    public static Eto.Drawing.Color Quiet => Eto(Palette.Muted);
    public static Eto.Drawing.Color Surface => Eto(Palette.Background);
    public static Eto.Drawing.Color Field => Eto(Palette.Surface);
    public static Eto.Drawing.Color Raised => Eto(Palette.Raised);
    public static Eto.Drawing.Color Line => Eto(Palette.Border);

    /// <summary>
    /// Alpha is left at its default; translucency comes from Faint, not the palette.
    /// </summary>
    public static Eto.Drawing.Color Eto(Rgb c) => global::Eto.Drawing.Color.FromArgb(c.R, c.G, c.B);

    // The host's own face, so the panel reads as part of Rhino and follows DPI;
    // only size, weight and the drawn mark are ours.
    public static Font Title() => SystemFonts.Bold(SystemFonts.Default().Size + 4);
    public static Font Heading() => SystemFonts.Bold(SystemFonts.Default().Size + 1);

    // Our own instance for the owner-drawn cells: a shared SystemFont handle can be another control's to
    // dispose while our paint path is still using it. Delta is from the host's default size.
    public static Font OwnFont(float delta = 0, bool bold = false) =>
        delta == 0 && !bold ? new Font(SystemFont.Default) : new Font(bold ? SystemFont.Bold : SystemFont.Default, SystemFonts.Default().Size + delta);

    // Labels are lazy: `TextAlignment` reaches the native side only in PreLoad, so a label read or rebound
    // before load (the intro's width probe) sees the stale native value and stays on a stale line
    // (PreLoad/ForceAlignment). One toggle fixes both: the property's own comparison is what pushes.
    public static T AlignLeft<T>(T label) where T : Label
    {
        Realign<T>(label);
        label.LoadComplete += (_, _) => Realign<T>(label);
        return label;
    }

    public static Label Text(string text = "", bool quiet = false) =>
        AlignLeft(new Label { Text = text, Wrap = WrapMode.Word, TextColor = quiet ? Quiet : Ink });

    /// <summary>
    /// One unwrapped heading line: the label's own center vertical-alignment parks
    /// odd-height lines a pixel off.
    /// </summary>
    public static Label Short(string text, bool heading = false) =>
        AlignLeft(new Label { Text = text, Wrap = WrapMode.None, Font = heading ? Heading() : SystemFonts.Default(), TextColor = Ink });

    /// <summary>
    /// Ink at a given opacity, so tints follow the theme's text color in light and dark.
    /// </summary>
    public static Eto.Drawing.Color Faint(float alpha) => new(Ink, alpha);

    // The site palette is authored as 0xRRGGBB; Eto reads ARGB ints.
    public static Eto.Drawing.Color Rgb(int v) => global::Eto.Drawing.Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255, 255);

    // Fixed-width cells (the property column, the compare numbers) must not hand an over-long value; Eto has no trimming mode.
    public static string Fit(Graphics g, Font font, string text, float width)
    {
        // A width of zero or less returns the text whole, since nothing would fit.
        if (width <= 0 || g.MeasureString(font, text).Width <= width) return text;
        // Cuts one character at a time from the end until the text plus ellipsis fits; a long
        // label costs a measure per cut.
        for (var i = text.Length - 1; i > 0; i--)
        {
            // Trailing spaces are removed so the ellipsis never follows a gap.
            var cut = text[..i].TrimEnd() + "…";
            if (g.MeasureString(font, cut).Width <= width) return cut;
        }
        // When even one character plus ellipsis is too wide, only the ellipsis is left.
        return "…";
    }

    /// <summary>
    /// Measured width rounded up, plus four units of padding (32) and any extra.
    /// </summary>
    public static int WidthFor(Font font, string text, int extra = 0) => (int)Math.Ceiling(font.MeasureString(text).Width) + Unit * 4 + extra;

    // One toggle is one comparison, so one `SetAlignment` on the native side — two writes are two, for nothing.
    internal static void Realign<T>(Label l) where T : Label { l.TextAlignment = TextAlignment.Center; l.TextAlignment = TextAlignment.Left; }
}
