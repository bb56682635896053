/*
 * Custom-drawn Eto controls and layout helpers for a side panel: a file drop well, an animated
 * progress line, a text link, a wordmark, an icon button, and the Section, Note, PairRow and
 * Column containers. The interactive drawn controls wire their mouse, keyboard and focus handlers
 * in the constructor. They keep small hover, pressed or drag flags and repaint from those flags in
 * Paint, which is wrapped by SafePaint.Wrap. Click, Dropped and Pasted are raised through
 * SafeEvent.Raise. Column wraps each item in a Section and listens to that section's Toggled
 * event, then recomputes which sections count as first so spacing appears only between visible
 * ones. Note shows or hides itself through Showing, and PairRow rebuilds its layout when its width
 * crosses a threshold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace Prilalor.RhinoPlugin
{
    /// <summary>The panel's dashed drop well. A real drag-and-drop target (files dragged in, and file paths
    /// only - drags that carry no file URIs are ignored) that is also a keyboard-focusable button: Space or
    /// Enter raises Click.</summary>
    sealed class DropArea : Drawable
    {
        /// <summary>
        /// The title is drawn centred in the bold font and shortened to fit. The hint wraps by word
        /// into whatever height remains below the title.
        /// </summary>
        readonly string _title;
        readonly string _hint;
        /// <summary>
        /// Both flags change only through Set, so repeated mouse or drag events with no real change
        /// cause no repaint.
        /// </summary>
        bool _hover;
        bool _dragging;
        /// <summary>
        /// These fonts are created for this control alone and are released in Dispose.
        /// </summary>
        readonly Font _font = PanelStyle.OwnFont(0, true);
        readonly Font _small = PanelStyle.OwnFont(-1);
        public DropArea(string title, string hint)
        {
            _title = title;
            _hint = hint;
            Height = 88;
            CanFocus = true;
            Cursor = Cursors.Pointer;
            // Without AllowDrop the DragEnter, DragOver and DragDrop handlers below would not be
            // reached.
            AllowDrop = true;
            Paint += SafePaint.Wrap(OnPaint);
            MouseEnter += (_, _) => Set(ref _hover, true);
            MouseLeave += (_, _) => Set(ref _hover, false);
            MouseUp += (_, e) =>
            {
                // Only a primary-button release on an enabled well counts as a click.
                if (e.Buttons != MouseButtons.Primary || !Enabled) return;
                e.Handled = true;
                Focus();   // the Panel moves focus to the control under a click; claiming it ourselves keeps
                           // Space/Enter afterwards from re-opening the dialog through the Panel's key handler
                SafeEvent.Raise(this, Click);
            };
            KeyDown += (_, e) =>
            {
                if (!Enabled) return;
                // The modifiers must equal the platform's common modifier exactly, so Ctrl+Shift+V
                // does not paste. This check runs first and returns, so it never falls through to
                // the Space/Enter branch.
                if (e.Key == Keys.V && e.Modifiers == Application.Instance.CommonModifier)
                {
                    e.Handled = true;
                    SafeEvent.Raise(this, Pasted);
                    return;
                }
                if (e.Key is Keys.Space or Keys.Enter) { e.Handled = true; SafeEvent.Raise(this, Click); }
            };
            // Acceptance is re-evaluated on every DragOver as well as on entry, so Effects stays
            // correct if Enabled changes mid-drag.
            DragEnter += (_, e) => Drag(e, true);
            DragOver += (_, e) => Drag(e, true);
            // Leaving clears the drag highlight. A completed drop clears it in the DragDrop
            // handler instead.
            DragLeave += (_, e) => Set(ref _dragging, false);
            DragDrop += (_, e) =>
            {
                Set(ref _dragging, false);
                // Uris may be null, and only file URIs become paths. A drop carrying one web link
                // and one file yields a single path; a drop with no files raises nothing.
                string[] paths = e.Data.Uris?.Where(u => u.IsFile).Select(u => u.LocalPath).ToArray() ?? Array.Empty<string>();
                if (paths.Length > 0) SafeEvent.Raise(this, Dropped, paths);
            };
            GotFocus += (_, _) => Invalidate();
            LostFocus += (_, _) => Invalidate();
        }

        public event EventHandler Click;
        public event EventHandler<string[]> Dropped;
        /// <summary>Ctrl+V (Cmd+V on macOS) while the well is focused.</summary>
        public event EventHandler Pasted;

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _font.Dispose(); _small.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The drag is accepted when the well is enabled and the data holds any URIs. Non-file URIs
        /// are only filtered out at drop time. Copy tells the platform to show the copy cursor.
        /// </summary>
        void Drag(DragEventArgs e, bool over)
        {
            bool accepted = Enabled && e.Data.ContainsUris;
            e.Effects = accepted ? DragEffects.Copy : DragEffects.None;
            Set(ref _dragging, over && accepted);
        }

        /// <summary>
        /// The field is passed by ref, so one helper serves both flags and invalidates only on an
        /// actual change.
        /// </summary>
        void Set(ref bool field, bool value)
        {
            if (field == value) return;
            field = value;
            Invalidate();
        }

        void OnPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.AntiAlias = true;
            // The outline is inset by one pixel so the 1.5-wide dashed pen is not clipped at the
            // control's edges.
            RectangleF bounds = new RectangleF(1, 1, Width - 2, Height - 2);
            using IGraphicsPath path = GraphicsPath.GetRoundRect(bounds, 8);
            // Either an active drag or keyboard focus switches the border to the thicker accent
            // dash.
            bool active = _dragging || HasFocus;
            // While dragging, the fill is the accent at 12% alpha. Otherwise it is a faint wash,
            // slightly stronger on hover.
            g.FillPath(_dragging ? new Color(PanelStyle.Accent, 0.12f) : PanelStyle.Faint(_hover ? 0.06f : 0.03f), path);
            using (Pen pen = new Pen(active ? PanelStyle.Accent : PanelStyle.Faint(0.3f), active ? 1.5f : 1) { DashStyle = new DashStyle(0, 3, 3) })
                g.DrawPath(pen, path);

            float icon = 20;
            Color glyph = Enabled ? PanelStyle.AccentText : PanelStyle.DisabledInk;
            // The 20-unit icon is centred horizontally, 8 below the top of the outline.
            PanelGlyphs.ImagePlus(g, new RectangleF((Width - icon) / 2, bounds.Y + 8, icon, icon), glyph, 1.5f);
            string title = PanelStyle.Fit(g, _font, _title, bounds.Width - 16);
            SizeF titleSize = g.MeasureString(_font, title);
            // The icon spans Y+8 to Y+28, so the title starts 4 below it.
            float titleY = bounds.Y + 12 + icon;
            g.DrawText(_font, Enabled ? PanelStyle.Ink : PanelStyle.DisabledInk, new PointF((Width - titleSize.Width) / 2, titleY), title);
            // The hint box runs from 2 below the title to 2 above the outline's bottom. With
            // Height 88 the bounds end at 87 and titleY is 33. A 16-high title then gives a hint
            // box from 51, 34 high.
            RectangleF lines = new RectangleF(bounds.X + 8, titleY + titleSize.Height + 2, bounds.Width - 16, bounds.Bottom - titleY - titleSize.Height - 4);
            using SolidBrush small = new SolidBrush(PanelStyle.Quiet);
            // Text that still does not fit after word wrapping is cut at a word and ends with an
            // ellipsis.
            g.DrawText(_small, small, lines, _hint, FormattedTextWrapMode.Word, FormattedTextAlignment.Center, FormattedTextTrimming.WordEllipsis);
        }
    }

    /// <summary>The thin line pegged under the panel's header for the length of a generation. A drawn bar,
    /// not Eto's progress control. Running animates a short band across; idle it is a quiet full-width
    /// rule, so the header keeps its line and the band appears to travel along it.</summary>
    sealed class ProgressStripe : Drawable
    {
        /// <summary>
        /// The band's position is derived from elapsed time modulo this period, not from a counted
        /// number of frames.
        /// </summary>
        const double Period = 1.6; // seconds for one crossing
        /// <summary>
        /// A null timer means idle, and Running is read directly from it.
        /// </summary>
        UITimer _timer;
        /// <summary>
        /// The clock runs from construction and is never reset, so the band continues from wherever
        /// the elapsed time puts it.
        /// </summary>
        readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

        public ProgressStripe()
        {
            Height = 4;
            Paint += SafePaint.Wrap(OnPaint);
        }

        public bool Running
        {
            get { return _timer != null; }
            set
            {
                if (value == Running) return;
                if (value)
                {
                    // The timer only invalidates, about 30 times a second. Because OnPaint reads
                    // the clock, late or skipped ticks do not slow the band.
                    _timer = new UITimer { Interval = 1.0 / 30 };
                    _timer.Elapsed += (_, _) => Invalidate();
                    _timer.Start();
                }
                else Stop();
                // Both transitions repaint, so stopping immediately leaves only the idle track.
                Invalidate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Stopping here keeps a running timer from invalidating a disposed control.
            if (disposing) Stop();
            base.Dispose(disposing);
        }

        void Stop()
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        void OnPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.AntiAlias = true;
            RectangleF track = new RectangleF(0, 0, Width, Height);
            float radius = Height / 2f;
            using IGraphicsPath trackPath = GraphicsPath.GetRoundRect(track, radius);
            g.FillPath(PanelStyle.Faint(0.1f), trackPath);
            if (!Running || Width <= 0) return;

            // phase rises from 0 to 1 once per period, for example 2.4 s gives 0.8 s into the
            // cycle and phase 0.5.
            double phase = (_clock.Elapsed.TotalSeconds % Period) / Period;
            float bandWidth = Width * 0.35f;
            // The band starts fully off the left edge (-bandWidth) and ends fully off the right
            // (Width). With Width 200, band 70 and phase 0.5, bandLeft = -70 + 0.5 × 270 = 65, so
            // the band spans 65 to 135.
            float bandLeft = (float)(-bandWidth + phase * (Width + bandWidth));
            float left = Math.Max(0, bandLeft);
            float right = Math.Min(Width, bandLeft + bandWidth);
            // Near either end the clipped band can be a sub-pixel sliver. It is skipped rather
            // than drawn as a speck.
            if (right - left < 1) return;
            using IGraphicsPath band = GraphicsPath.GetRoundRect(new RectangleF(left, 0, right - left, Height), radius);
            g.FillPath(PanelStyle.Accent, band);
        }
    }

    /// <summary>A text-only accent action, exposing the Button surface the panel uses: Text, Enabled, and a
    /// replaceable Click.</summary>
    sealed class LinkButton : Drawable
    {
        string _text;
        bool _hover;
        bool _down;
        readonly Font _font = PanelStyle.OwnFont(0);
        public LinkButton(string text, string tip = null)
        {
            _text = text;
            ToolTip = tip;
            Height = 24;
            CanFocus = true;
            Cursor = Cursors.Pointer;
            Paint += SafePaint.Wrap(OnPaint);
            MouseEnter += (_, _) => Set(ref _hover, true);
            // Leaving cancels a press, so releasing outside the control never fires Click.
            MouseLeave += (_, _) => { Set(ref _down, false); Set(ref _hover, false); };
            MouseDown += (_, e) =>
            {
                if (e.Buttons != MouseButtons.Primary) return;
                e.Handled = true;
                Set(ref _down, true);
            };
            MouseUp += (_, e) =>
            {
                e.Handled = true;
                // Click needs all three: a primary press that began here, an enabled control, and
                // a release inside the bounds.
                bool fire = _down && Enabled && new RectangleF(PointF.Empty, Size).Contains(e.Location);
                Set(ref _down, false);
                if (fire) SafeEvent.Raise(this, Click);
            };
            KeyDown += (_, e) =>
            {
                if (e.Key is not (Keys.Space or Keys.Enter) || !Enabled) return;
                e.Handled = true;
                SafeEvent.Raise(this, Click);
            };
            GotFocus += (_, _) => Invalidate();
            LostFocus += (_, _) => Invalidate();
            // The width follows the text. The Text setter recomputes it the same way.
            Width = PanelStyle.WidthFor(_font, _text) - 16;
        }

        public event EventHandler Click;

        public string Text
        {
            get { return _text; }
            set
            {
                if (_text == value) return;
                _text = value;
                Width = PanelStyle.WidthFor(_font, _text) - 16;
                Invalidate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _font.Dispose();
            base.Dispose(disposing);
        }

        void Set(ref bool field, bool value)
        {
            if (field == value) return;
            field = value;
            Invalidate();
        }

        void OnPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.AntiAlias = true;
            // Disabled wins over pressed, and pressed wins over the normal accent colour.
            Color ink = !Enabled ? PanelStyle.DisabledInk : _down ? PanelStyle.AccentPressedText : PanelStyle.AccentText;
            // The text is drawn at x = 2, so 2 units are reserved on each side when fitting.
            string text = PanelStyle.Fit(g, _font, _text, Width - 4);
            SizeF size = g.MeasureString(_font, text);
            float y = (Height - size.Height) / 2;
            g.DrawText(_font, ink, new PointF(2, y), text);
            // The underline is one unit high along the bottom of the measured text, in the same
            // colour as the text. It shows on hover or focus.
            if (_hover || HasFocus) g.FillRectangle(ink, new RectangleF(2, y + size.Height - 1, size.Width, 1));
        }
    }

    /// <summary>
    /// The wordmark, left-aligned. The PNGs are black or white only, so the variant is chosen by the color
    /// the header draws its text with (PanelStyle.Ink). The mark is the fallback when a word master is
    /// missing or too wide for the control; a plain accent tile stands in when the mark is missing too.
    /// </summary>
    sealed class BrandMark : Drawable
    {
        /// <summary>
        /// Wordmark images are scaled to this height. Their width follows the image's aspect ratio.
        /// </summary>
        const float WordHeight = 15; // "prilalor" cap height
        const float MarkSide = 20;   // fallback mark side length

        /// <summary>
        /// The images are shared by every instance and loaded once. Any of them may remain null.
        /// </summary>
        static Bitmap _wordLight, _wordDark, _mark;
        /// <summary>
        /// The flag is set before loading, so missing or broken resources are not retried on later
        /// paints.
        /// </summary>
        static bool _loaded;

        public BrandMark()
        {
            Height = 24;
            Width = 24;
            ToolTip = "prilalor: renders of your Rhino views";
            Paint += SafePaint.Wrap(OnPaint);
        }

        void OnPaint(object sender, PaintEventArgs e)
        {
            // Loading waits until the first paint rather than construction.
            LoadLogos();
            Graphics g = e.Graphics;
            g.AntiAlias = true;
            g.ImageInterpolation = ImageInterpolation.High;

            Color ink = PanelStyle.Ink;
            // Eto colour components run from 0 to 1, so a sum above 1.5 means light ink, and the
            // dark-background variant is chosen. White ink sums to 3 and black to 0.
            bool dark = ink.R + ink.G + ink.B > 1.5f;
            Bitmap word = dark ? _wordDark : _wordLight;
            if (word != null)
            {
                // Example: a 400×100 image drawn 15 high is 60 wide.
                float width = WordHeight * word.Width / word.Height;
                // A wordmark wider than the control is not drawn; the mark fallback below is drawn
                // instead.
                if (width <= Width)
                {
                    // Left-aligned; vertically centered in the control.
                    g.DrawImage(word, new RectangleF(0, (Height - WordHeight) / 2, width, WordHeight));
                    return;
                }
            }
            // The fallback is a 20-unit square, left-aligned and vertically centred, drawn from
            // the mark image or as a rounded accent tile.
            RectangleF dest = new RectangleF(0, (Height - MarkSide) / 2, MarkSide, MarkSide);
            if (_mark != null)
                g.DrawImage(_mark, dest);
            else
                using (IGraphicsPath round = GraphicsPath.GetRoundRect(dest, 5))
                    g.FillPath(PanelStyle.Accent, round);
        }

        static void LoadLogos()
        {
            if (_loaded) return;
            _loaded = true;
            _wordLight = Resource("prilalor-wordmark.png");
            _wordDark = Resource("prilalor-wordmark-dark.png");
            _mark = Resource("prilalor-mark.png");
        }

        /// <summary>
        /// The manifest name is the namespace prefix plus the file name. A missing resource or any
        /// decoding exception yields null.
        /// </summary>
        static Bitmap Resource(string name)
        {
            try
            {
                using Stream stream = typeof(BrandMark).Assembly.GetManifestResourceStream("Prilalor.RhinoPlugin." + name);
                return stream == null ? null : new Bitmap(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>A borderless icon button: a 24-dip frame with a glyph of 1.5px strokes. Hollow on rest, a
    /// soft plate on hover, a stronger plate on press. Stroke drawing keeps it crisp at any scale.</summary>
    sealed class IconButton : Drawable
    {
        readonly PanelIcon _icon;
        bool _hover;
        bool _down;
        public IconButton(PanelIcon icon, string tip)
        {
            _icon = icon;
            ToolTip = tip;
            Size = new Size(24, 24);
            CanFocus = true;
            Cursor = Cursors.Pointer;
            Paint += SafePaint.Wrap(OnPaint);
            MouseEnter += (_, _) => Redraw(true);
            // Leaving clears the press, so a release outside cannot fire Click.
            MouseLeave += (_, _) => { _down = false; Redraw(false); };
            MouseDown += (_, e) =>
            {
                if (e.Buttons != MouseButtons.Primary) return;
                _down = true;
                Invalidate();
                e.Handled = true;
            };
            MouseUp += (_, e) =>
            {
                e.Handled = true;
                // Click needs a primary press that began here, an enabled button, and a release
                // inside the bounds.
                bool fire = _down && Enabled && new RectangleF(PointF.Empty, Size).Contains(e.Location);
                _down = false;
                Invalidate();
                if (fire) SafeEvent.Raise(this, Click);
            };
            KeyDown += (_, e) =>
            {
                if (e.Key is not (Keys.Space or Keys.Enter) || !Enabled) return;
                e.Handled = true;
                SafeEvent.Raise(this, Click);
            };
            GotFocus += (_, _) => Invalidate();
            LostFocus += (_, _) => Invalidate();
        }

        public event EventHandler Click;

        /// <summary>
        /// The glyph colour depends on Enabled, so a change must repaint.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        /// <summary>
        /// margin is a fraction of the side taken from each edge. With side 24 and margin 0.25 the
        /// result is (6, 6, 12, 12).
        /// </summary>
        static RectangleF Inset(float side, float margin)
        {
            return new RectangleF(side * margin, side * margin, side * (1 - margin * 2), side * (1 - margin * 2));
        }

        void Redraw(bool hover)
        {
            if (_hover == hover) return;
            _hover = hover;
            Invalidate();
        }

        void OnPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.AntiAlias = true;
            // The shorter dimension is used so the glyph stays square if the control is resized
            // non-square.
            int side = Math.Min(Width, Height);
            using IGraphicsPath plate = GraphicsPath.GetRoundRect(new RectangleF(0.5f, 0.5f, side - 1, side - 1), 4);
            // The plate appears only on an enabled, hovered button and is twice as strong while
            // pressed.
            if (_hover && Enabled) g.FillPath(PanelStyle.Faint(_down ? 0.16f : 0.08f), plate);
            if (HasFocus) g.DrawPath(PanelStyle.Accent, plate);

            Color ink = !Enabled ? PanelStyle.DisabledInk : _hover ? PanelStyle.Ink : PanelStyle.Quiet;
            using Pen pen = new Pen(ink, 1.5f);
            float center = side / 2f;
            switch (_icon)
            {
                case PanelIcon.Remove:
                    // The two diagonals of the cross each extend 18% of the side from centre.
                    float arm = side * 0.18f;
                    g.DrawLine(pen, center - arm, center - arm, center + arm, center + arm);
                    g.DrawLine(pen, center - arm, center + arm, center + arm, center - arm);
                    break;
                case PanelIcon.More:
                    // Three dots of radius 9% of the side sit 22% of the side apart.
                    float dot = side * 0.09f;
                    for (int i = -1; i <= 1; i++)
                        g.FillEllipse(ink, new RectangleF(center + i * side * 0.22f - dot, center - dot, dot * 2, dot * 2));
                    break;
                case PanelIcon.Expand:
                    PanelGlyphs.Expand(g, Inset(side, 0.28f), pen);
                    break;
                case PanelIcon.Save:
                    PanelGlyphs.Save(g, Inset(side, 0.27f), pen);
                    break;
                case PanelIcon.Place:
                    PanelGlyphs.Place(g, Inset(side, 0.25f), pen);
                    break;
                case PanelIcon.Back:
                    PanelGlyphs.Back(g, Inset(side, 0.25f), pen);
                    break;
                default:
                    // The default glyph is an arc starting at -60° and sweeping 300°, leaving a
                    // gap. The arrowhead's tip sits at the arc's start point, since cos 60° = 0.5
                    // and sin 60° ≈ 0.87.
                    float r = side * 0.25f;
                    g.DrawArc(pen, new RectangleF(center - r, center - r, r * 2, r * 2), -60, 300);
                    PointF tip = new PointF(center + r * 0.5f, center - r * 0.87f);
                    float head = side * 0.13f;
                    g.FillPolygon(ink, new[]
                    {
                        tip,
                        new PointF(tip.X - head * 1.2f, tip.Y - head),
                        new PointF(tip.X - head * 0.2f, tip.Y + head * 1.1f),
                    });
                    break;
            }
        }
    }

    /// <summary>A panel segment that may come and go; the owning Column closes the gap around shown segments only.</summary>
    class Section : Panel
    {
        /// <summary>
        /// The gap is applied only as top padding, and only when the section is not first.
        /// </summary>
        int _gap;
        /// <summary>
        /// A new section starts as first, with no top padding, until a Column's Regap says
        /// otherwise.
        /// </summary>
        bool _first = true;
        public Section(Control content = null)
        {
            Content = content;
        }
        internal event EventHandler Toggled;
        /// <summary>
        /// Showing must be used instead of setting Visible directly. Only Showing raises Toggled,
        /// which makes the owning Column recompute gaps.
        /// </summary>
        public bool Showing
        {
            get { return Visible; }
            set
            {
                if (Visible == value) return;
                Visible = value;
                SafeEvent.Raise(this, Toggled);
            }
        }

        internal int Gap { set { _gap = value; Pad(); } }
        /// <summary>
        /// Setting the same value again does nothing, so Regap passes over unchanged sections
        /// cheaply.
        /// </summary>
        internal bool First { set { if (_first == value) return; _first = value; Pad(); } }
        void Pad()
        {
            int top = _first ? 0 : _gap;
            // Padding is replaced only when the top differs, avoiding needless layout passes.
            if (Padding.Top != top) Padding = new Padding(0, top, 0, 0);
        }
    }

    /// <summary>Inline text; hides itself when there is nothing to say.</summary>
    sealed class Note : Section
    {
        readonly Label _label;
        public Note(string text = "", bool quiet = true)
        {
            // The label starts empty, and the Text assignment below then decides whether the note
            // is shown.
            _label = PanelStyle.Text("", quiet);
            Content = _label;
            Text = text;
        }

        public string Text
        {
            get { return _label.Text ?? ""; }
            set
            {
                string text = value ?? "";
                if (_label.Text != text) _label.Text = text;
                // Whitespace-only text is still stored on the label but hides the note.
                Showing = text.Trim().Length > 0;
            }
        }

        public Color TextColor
        {
            get { return _label.TextColor; }
            set { _label.TextColor = value; }
        }

        /// <summary>
        /// The colour is set before the text, so a note revealed by this call already shows the
        /// right colour. Null or empty text hides the note.
        /// </summary>
        public void Say(string text, bool fault)
        {
            _label.TextColor = fault ? PanelStyle.Fault : PanelStyle.Quiet;
            Text = text ?? "";
        }
    }

    /// <summary>Two actions side by side while both fit, stacked when they cannot - so a translated label
    /// never collides instead of merely wrapping. The row is rebuilt only when the width crosses its
    /// threshold.</summary>
    sealed class PairRow : Panel
    {
        readonly PanelButton _a;
        readonly PanelButton _b;
        /// <summary>
        /// Null until the first Arrange, so the first call always builds a layout.
        /// </summary>
        bool? _wide;
        public PairRow(PanelButton a, PanelButton b)
        {
            _a = a;
            _b = b;
            SizeChanged += (_, _) => Arrange();
            Arrange();
        }

        void Arrange()
        {
            // Below the two labels' needed width (and before the first layout) the stacked row is used.
            bool wide = Width > 0 && Width >= _a.NeededWidth + _b.NeededWidth + 8;
            if (_wide == wide) return;
            _wide = wide;
            // Swap to the new row before retiring the old one.
            Control old = Content;
            // Both buttons are detached from the current layout so they can be placed into the new
            // one.
            _a.Detach();
            _b.Detach();
            Content = wide
                ? new TableLayout
                {
                    Spacing = new Size(8, 0),
                    Rows = { new TableRow(new TableCell(_a, true), new TableCell(_b, true)) },
                }
                : new Column(8, _a, _b);
            // The old container is disposed only after the new one has replaced it as Content.
            old?.Dispose();
        }
    }

    /// <summary>
    /// A vertical run of panel segments with one constant gap, owning that invariant: the gap appears exactly once
    /// between consecutive visible segments, whatever state each one is in. Content gets a Section wrapper, which
    /// is what makes it a segment.
    /// </summary>
    sealed class Column : StackLayout
    {
        readonly int _gap;
        /// <summary>
        /// The list keeps sections in the same order as Items, which Regap relies on to find the
        /// first visible one.
        /// </summary>
        readonly List<Section> _sections = new List<Section>();
        public Column(int gap, params Control[] items)
        {
            _gap = gap;
            // Spacing stays zero because all separation comes from each Section's top padding.
            Spacing = 0;
            // Stretched segments all fill the column, so notes and buttons wrap at the same width.
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            foreach (Control item in items) Add(item);
        }

        public int Gap { get { return _gap; } }

        public void Add(Control item)
        {
            if (item == null) return;
            // A control that is already a Section, such as a Note, is added as is. Anything else
            // gets a plain wrapper.
            Section section = item as Section ?? new Section(item);
            section.Gap = _gap;
            // Every show or hide of any section recomputes the gaps of the whole column.
            section.Toggled += (_, _) => Regap();
            _sections.Add(section);
            Items.Add(section);
            Regap();
        }

        public void Clear()
        {
            // The list is copied so the sections can still be disposed after both collections are
            // emptied.
            List<Section> old = _sections.ToList();
            _sections.Clear();
            Items.Clear();
            foreach (Section section in old) section.Dispose();
        }

        void Regap()
        {
            // Only between visible segments, so collapsing one removes its own gap too.
            bool seen = false;
            // Every section up to and including the first visible one is marked first. With A
            // hidden and B and C visible, A and B get no gap and C gets one.
            foreach (Section section in _sections)
            {
                section.First = !seen;
                if (section.Visible) seen = true;
            }
        }
    }
}
