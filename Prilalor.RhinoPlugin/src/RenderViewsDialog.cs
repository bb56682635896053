/*
 * A modal dialog that lists named views as check boxes and returns the ticked names, or null on
 * Cancel. Each tick change, and the Tick all and Tick none buttons, runs Update. Update rebuilds
 * the summary, the button text and whether Render is enabled from three inputs: the ticked count,
 * the price of one render and any problem text. The price is asked once in the background, and its
 * result or error is moved back to the UI thread into _perRender or _problem. Closing cancels
 * _life, which stops the price request and turns later updates into no-ops.
 */
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The ticks prilalorRenderViews shows, with what they will cost.
/// </summary>
internal sealed class RenderViewsDialog : Dialog<IReadOnlyList<string>>
{
    private readonly List<CheckBox> _boxes = new();
    private readonly Label _summary = new() { Wrap = WrapMode.Word };
    private readonly Button _render = new() { Text = RenderViews.Button(0) };
    /// <summary>
    /// Cancelled by the Closed handler. Its token goes to the price request, and Update checks it
    /// so that a late reply leaves a closed dialog alone.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Credits for one render; null until the price arrives.
    /// </summary>
    private int? _perRender;
    /// <summary>
    /// Starts as the constructor's problem and is replaced if the price request fails; while set,
    /// CanRender decides with it in view.
    /// </summary>
    private string? _problem;

    public RenderViewsDialog(
        IReadOnlyList<string> views,
        string? problem,
        Func<CancellationToken, Task<int>>? price)
    {
        Title = "prilalor · Render views";
        Padding = new Padding(16);
        Resizable = true;
        MinimumSize = new Size(380, 0);
        _problem = problem;

        var list = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        foreach (var view in views)
        {
            var box = new CheckBox { Text = view };
            box.CheckedChanged += (_, _) => Update();
            _boxes.Add(box);
            list.Items.Add(box);
        }

        var all = new Button { Text = "Tick all" };
        all.Click += (_, _) => TickAll(true);
        var none = new Button { Text = "Tick none" };
        none.Click += (_, _) => TickAll(false);
        var cancel = new Button { Text = "Cancel" };
        cancel.Click += (_, _) => Close(null);

        // CanRender is checked again at click time, and the result is a fresh Ticked() list.
        _render.Click += (_, _) =>
        {
            if (RenderViews.CanRender(Ticked().Count, _perRender, _problem)) Close(Ticked());
        };
        DefaultButton = _render;
        AbortButton = cancel;

        // The list box's minimum height is 28 per view plus 16, capped at 260: for example, 3
        // views give 100, while 10 views would give 296 and are capped at 260.
        Content = new TableLayout
        {
            Spacing = new Size(8, 10),
            Rows =
            {
                new Label { Text = "Tick the named views to render, each with the panel's prompt, mode, engine and settings.", Wrap = WrapMode.Word },
                new TableRow(new Scrollable
                {
                    Content = list,
                    Border = BorderType.Line,
                    Padding = new Padding(8),
                    MinimumSize = new Size(0, Math.Min(260, 28 * views.Count + 16)),
                }) { ScaleHeight = true },
                new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { all, none } },
                _summary,
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { new StackLayoutItem(null, true), cancel, _render },
                },
            },
        };

        Closed += (_, _) => _life.Cancel();

        // The price is only asked when there is no problem and a way to ask.
        if (problem is null && price is not null) AskPrice(price);
        // The first Update shows the zero-tick state before anything is ticked or priced.
        Update();
    }

    /// <summary>
    /// The price of one render, asked once in the background, best effort.
    /// </summary>
    private void AskPrice(Func<CancellationToken, Task<int>> price)
    {
        // The token is read here on the UI thread, before the work moves to the thread pool.
        var ct = _life.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                var credits = await price(ct).ConfigureAwait(false);
                // The result is applied through Application.Instance.Invoke, because fields and
                // controls are only touched on the UI thread.
                Application.Instance.Invoke(() =>
                {
                    _perRender = credits;
                    Update();
                });
            }
            catch (Exception e)
            {
                // Any exception from the price call becomes problem text. If the dialog has
                // already closed, Update returns at once.
                Application.Instance.Invoke(() =>
                {
                    _problem = RenderJob.Explain(e, "Run prilalorRenderViews again");
                    Update();
                });
            }
        });
    }

    /// <summary>
    /// Checked is a nullable bool, so `== true` leaves out both unticked and indeterminate boxes.
    /// The names keep the order of the views.
    /// </summary>
    private IReadOnlyList<string> Ticked() =>
        _boxes.Where(b => b.Checked == true).Select(b => b.Text).ToList();

    private void TickAll(bool on)
    {
        foreach (var box in _boxes) box.Checked = on;
        Update();
    }

    private void Update()
    {
        if (_life.IsCancellationRequested) return;
        var ticked = Ticked().Count;
        _summary.Text = RenderViews.Summary(ticked, _perRender, _problem);
        _render.Text = RenderViews.Button(ticked);
        _render.Enabled = RenderViews.CanRender(ticked, _perRender, _problem);
    }
}
