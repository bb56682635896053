using System;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// A one-pixel rule drawn rather than asked of the theme, so it takes one pixel of flow.
/// </summary>
internal sealed class Hairline : Drawable
{
    public Hairline()
    {
        Height = 1;
        Paint += SafePaint.Wrap((_, e) => e.Graphics.FillRectangle(PanelStyle.Faint(.12f), new RectangleF(0, 0, Width, 1)));
    }
}

/// <summary>
/// A raised, contained surface for the panel's main content, instead of letting it float
/// directly in the chrome.
/// </summary>
internal sealed class Card : Drawable
{
    public Card(Control content)
    {
        Padding = 16;
        Content = content;
        Paint += SafePaint.Wrap((_, e) =>
        {
            var g = e.Graphics;
            g.AntiAlias = true;
            using var path = GraphicsPath.GetRoundRect(
                new RectangleF(.5f, .5f, Width - 1, Height - 1), 8f);
            g.FillPath(PanelStyle.Faint(.04f), path);
            g.DrawPath(PanelStyle.Faint(.12f), path);
        });
    }
}

internal sealed class GlyphView : Drawable
{
    private readonly EmptyGlyph _glyph;

    public GlyphView(EmptyGlyph glyph)
    {
        _glyph = glyph;
        Height = 72;

        Paint += SafePaint.Wrap((_, e) =>
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            // With the default height of 72, d is 70 and the disc sits 1 px from the top, centred
            // across the width.
            float d = Height - 2;
            var disc = new RectangleF((Width - d) / 2, 1, d, d);
            // The tint is stronger on dark themes so the disc still reads against a dark ground.
            g.FillEllipse(new Color(PanelStyle.Accent, PanelStyle.Dark ? .22f : 0.10f), disc);

            // ~44% of the disc for the glyph itself.
            var inner = new RectangleF(disc.X + d * 0.28f, disc.Y + d * 0.28f, d * 0.44f, d * 0.44f);
            var ink = new Color(PanelStyle.AccentText, .85f);
            if (_glyph == EmptyGlyph.Grid) PanelGlyphs.Grid(g, inner, ink);
            else PanelGlyphs.ImagePlus(g, inner, ink);
        });
    }
}

/// <summary>
/// Numbered steps as dots on a connecting line, each with its label below.
/// </summary>
internal sealed class StepsStrip : Drawable
{
    private readonly string[] _steps;
    private readonly Font _font = PanelStyle.OwnFont(-1);

    public StepsStrip(params string[] steps)
    {
        _steps = steps;
        Height = 48;
        Paint += SafePaint.Wrap(OnPaint);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }

    private void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;

        int n = _steps.Length;
        if (n == 0 || Width <= 0) return;

        // Each step gets an equal column; e.g. Width 300 with 3 steps gives centres at 50, 150 and
        // 250.
        float slot = Width / (float)n;
        float dot = 10f;

        using var line = new Pen(PanelStyle.Faint(.18f), 1);
        // Connectors between neighbouring dots.
        for (int i = 0; i < n - 1; i++)
            g.DrawLine(line, slot * i + slot / 2 + dot + 3, dot + 1, slot * (i + 1) + slot / 2 - dot - 3, dot + 1);

        for (int i = 0; i < n; i++)
        {
            float cx = slot * i + slot / 2;
            var disc = new RectangleF(cx - dot, 1, dot * 2, dot * 2);
            g.FillEllipse(new Color(PanelStyle.Accent, PanelStyle.Dark ? .30f : 0.12f), disc);

            string num = (i + 1).ToString(CultureInfo.InvariantCulture);
            var ns = g.MeasureString(_font, num);
            g.DrawText(_font, PanelStyle.AccentText, new PointF(cx - ns.Width / 2, disc.Y + (disc.Height - ns.Height) / 2), num);

            string text = PanelStyle.Fit(g, _font, _steps[i], slot - 4);
            var s = g.MeasureString(_font, text);
            // Labels start 4 px below the disc; each is cut to its column width less 4 px.
            g.DrawText(_font, PanelStyle.Quiet, new PointF(cx - s.Width / 2, disc.Bottom + 4), text);
        }
    }
}

/// <summary>
/// The ordered composite for a first-time surface: a glyph, a title, supporting text,
/// optional steps and the actions.
/// </summary>
internal static class EmptyState
{
    /// <summary>A card with the readiness column inside: glyph, title, words, action.</summary>
    public static Card Build(EmptyGlyph glyph, string title, string text, PanelButton primary, PanelButton secondary,
                             StepsStrip steps = null)
    {
        // The card pads more above and below than at the sides.
        return new Card(new Column(16,
            new GlyphView(glyph),
            new Label { Text = title, Font = PanelStyle.Title(), Wrap = WrapMode.Word, TextAlignment = TextAlignment.Center, TextColor = PanelStyle.Ink },
            new Label { Text = text, Wrap = WrapMode.Word, TextAlignment = TextAlignment.Center, TextColor = PanelStyle.Quiet },
            steps,
            primary,
            secondary))
        {
            // Replaces the Card's uniform 16: 16 at the sides, 24 above and below.
            Padding = new Padding(16, 24)
        };
    }
}

/// <summary>
/// A failure message with an optional retry action beside a dismiss button. Hidden until
/// there is something to say.
/// </summary>
internal sealed class ProblemCard : Section
{
    private readonly Label _text;
    private readonly LinkButton _retry = new LinkButton("Try again", "Does the same again.");
    private readonly IconButton _dismiss = new IconButton(PanelIcon.Remove, "Dismiss");
    private readonly Section _retryRow;

    public event EventHandler Retry;
    public event EventHandler Dismissed;

    public ProblemCard() : base(null)
    {
        _text = PanelStyle.Text("", false);
        _retry.Click += (_, _) => SafeEvent.Raise(this, Retry);
        _dismiss.Click += (_, _) => SafeEvent.Raise(this, Dismissed);
        // The retry row has its own visibility, apart from the card's.
        _retryRow = new Section(new TableLayout
        {
            Rows = { new TableRow(new TableCell(_retry), new TableCell(null, true)) }
        })
        { Visible = false };

        // A drawn line glyph, not a unicode "!" that falls to whatever font happens to have it.
        var icon = new Drawable { Size = new Size(16, 16) };
        icon.Paint += SafePaint.Wrap((_, e) =>
        {
            e.Graphics.AntiAlias = true;
            PanelGlyphs.Warning(e.Graphics, new RectangleF(0, 0, icon.Width, icon.Height), PanelStyle.Fault);
        });

        Content = new Card(new TableLayout
        {
            Spacing = new Size(8, 0),
            Rows =
            {
                new TableRow(new TableCell(icon), new TableCell(new Column(4, _text, _retryRow)) { ScaleWidth = true }, _dismiss)
            }
        })
        { Padding = 12 };

        Visible = false;   // hidden until there is something to say
    }

    /// <summary>
    /// true maps to the standard "Try again" label; false hides the retry row.
    /// </summary>
    public void Say(string text, bool retry) => Say(text, retry ? "Try again" : null);

    public void Say(string text, string action)
    {
        // Null and whitespace-only text both count as empty and hide the card.
        var t = (text ?? "").Trim();
        _text.Text = t;
        if (action != null && action.Length > 0)
        {
            _retry.Text = action;
            // Only the exact text "Try again" gets the repeat tooltip; any other label gets the
            // follow tooltip.
            _retry.ToolTip = action == "Try again"
                ? "Does the same again."
                : "Follows the render prilalor is making again. Nothing more is charged.";
        }
        // With no action, the previous link text stays but its row is hidden; the row also stays
        // hidden when there is no message.
        _retryRow.Showing = action != null && action.Length > 0 && t.Length > 0;
        Showing = t.Length > 0;
    }
}
