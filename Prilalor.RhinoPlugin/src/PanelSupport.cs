using System.Globalization;
using Prilalor.Core;
using Prilalor.Core.Jobs;
using Prilalor.Model;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime.Notifications;
using Eto.Forms;

namespace Prilalor.RhinoPlugin;

/// <summary>What a row in result hands to its action. A job that has not
/// finished has no file yet, but it may have one already.</summary>
internal static class ResultFiles
{
    /// <summary>The file on disk for a row, or null while it is still rendering.</summary>
    public static string? FileOf(HistoryItem? item)
    {
        // A null row has no file; callers may pass a row that was never selected.
        if (item is null) return null;
        var local = item.LocalPath;
        // A stored path is used only while the file is still on disk; otherwise the cache is asked
        // by render id.
        if (local is not null && File.Exists(local)) return local;
        return Services.Cache.Find(item.RenderId);
    }

    /// <summary>The image made of a finished video, if it is still here.</summary>
    public static string? SourceOf(HistoryItem? item)
    {
        if (item is null) return null;
        var source = item.SourcePath;
        // A missing or deleted source path falls back to the cache lookup for the same render.
        return source is null || !File.Exists(source)
            ? Services.Cache.FindSource(item.RenderId) : source;
    }

    /// <summary>What the panel shows for a row: the file itself, or the image a
    /// video was made from, so a video's strip thumbnail is a picture on disk.</summary>
    public static string? PictureOf(HistoryItem? item)
    {
        var file = FileOf(item);
        // For a video the poster is tried after the source image, so the strip still shows a
        // picture when the source is gone.
        return PanelActions.IsVideo(item, file)
            ? SourceOf(item) ?? Core.VideoPosters.Find(Services.Cache, item!.RenderId)
            : file ?? Services.Cache.FindThumb(item!.RenderId);
    }

    /// <summary>Plays a finished animation in the computer's video player.</summary>
    public static string Play(HistoryItem? item)
    {
        var file = item is null ? null : FileOf(item);
        // The existence check is repeated because the file can be removed between the lookup and
        // the play.
        if (file is null || !File.Exists(file))
            return "The animation is still downloading. Try again in a moment.";
        try
        {
            Desktop.Open(file);
            return "Playing in your video player.";
        }
        catch (Exception ex)
        {
            // Any failure to launch the player is turned into text, so the panel shows it rather
            // than throwing.
            return "The animation could not be opened: " + ex.Message;
        }
    }

    /// <summary>Places the render as a picture on the current construction plane.</summary>
    public static string Place(RhinoDoc? doc, HistoryItem? item)
    {
        var file = FileOf(item);
        var why = PanelActions.WhyNot(ResultAction.Place, item, file);
        // The refusal reason from WhyNot wins; a null file with no reason gets the generic
        // not-yet-here text.
        if (why is not null || file is null) return why ?? "The image is not on this computer yet.";
        if (doc is null) return "Open a Rhino model first.";

        // A view without a valid construction plane falls back to world XY, so placing never fails
        // on the plane.
        var plane = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY;
        if (!plane.IsValid) plane = Plane.WorldXY;
        var undo = doc.BeginUndoRecord("prilalor Place in model");
        try
        {
            // DefaultWidth sets the picture's size in model units; the out flag says whether an
            // earlier picture was replaced.
            var id = PictureBake.Add(doc, file, plane, PictureBake.DefaultWidth(doc), out var replaced);
            if (id == Guid.Empty) return "Rhino could not place this image as a picture.";
            ModelLayer.SelectOnly(doc, new[] { id });
            return Prilalor.Core.PanelActionText.Placed("prilalor renders", replaced);
        }
        catch (Exception ex) { return "Rhino could not place it: " + ex.Message; }
        finally { if (undo != 0) doc.EndUndoRecord(undo); doc.Views.Redraw(); }
    }

    /// <summary>Asks where to save the file, then copies it there.</summary>
    public static string Save(Eto.Forms.Control owner, HistoryItem? item)
    {
        var file = item is null ? null : FileOf(item);
        if (file is null) return "The image is not on this computer yet.";
        var extension = Path.GetExtension(file);
        using var dialog = new SaveFileDialog
        {
            Title = PanelActions.IsVideo(item, file) ? "Save the animation" : "Save the render",
            FileName = "prilalor-" + item!.RenderId + extension,
            Filters = { new FileFilter(extension.TrimStart('.').ToUpperInvariant()
                + " " + (PanelActions.IsVideo(item, file) ? "animation" : "image"), extension) },
        };
        // A cancelled dialog returns null even though the return type says string; callers must
        // accept null as "nothing to say".
        if (dialog.ShowDialog(owner) != DialogResult.Ok || string.IsNullOrEmpty(dialog.FileName)) return null!;
        // A name typed without an extension gets the source file's extension, so the copy keeps
        // its type.
        var destination = Path.HasExtension(dialog.FileName) ? dialog.FileName : dialog.FileName + extension;
        try
        {
            // Overwrite is on because the dialog has already asked about replacing an existing
            // file.
            File.Copy(file, destination, overwrite: true);
            return "Saved " + Path.GetFileName(destination) + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "That did not save: " + ex.Message;
        }
    }

    /// <summary>The label that says what a row is: engine, view, time.</summary>
    public static string Caption(HistoryItem item)
    {
        var parts = new List<string>();

        // The expert's own name, else the id with a capital first letter.
        var expert = RenderExperts.Find(item.Expert);
        if (expert is not null) parts.Add(expert.Name);
        else if (item.Expert is { Length: > 0 } word) parts.Add(char.ToUpperInvariant(word[0]) + word[1..]);

        if (item.ViewName is { Length: > 0 } view) parts.Add(view);
        if (item.CreatedAt is { } stamp)
            parts.Add(stamp.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        // Missing parts are left out, not left blank, so no separator is ever doubled.
        return string.Join(" · ", parts);
    }
}

/// <summary>
/// Wraps Eto event handlers so a click that throws is reported instead of lost.
/// </summary>
internal static class SafeEvent
{
    /// <summary>Wraps a control's click or change handler.</summary>
    public static EventHandler<T> Wrap<T>(EventHandler<T> handler) => (sender, e) =>
    {
        // Every exception is caught, because an event handler that throws can end up closing the
        // panel.
        try { handler(sender, e); }
        catch (Exception ex) { SafePaint.Report(sender?.GetType().Name ?? "control", ex, "handle a click on"); }
    };

    /// <summary>Wraps a control's parameterless event.</summary>
    public static EventHandler Wrap(EventHandler handler) => (sender, e) =>
    {
        try { handler(sender, e); }
        catch (Exception ex) { SafePaint.Report(sender?.GetType().Name ?? "control", ex, "handle a click on"); }
    };

    /// <summary>
    /// Runs a handler that was already captured, guarded.
    /// </summary>
    public static void Raise(object sender, EventHandler? handler)
    {
        // A handler captured as null means no subscribers, so there is nothing to run.
        if (handler is null) return;
        try { handler(sender, EventArgs.Empty); }
        catch (Exception ex) { SafePaint.Report(sender.GetType().Name, ex, "handle a click on"); }
    }

    /// <inheritdoc cref="Raise(object, EventHandler?)"/>
    public static void Raise<TArgs>(object sender, EventHandler<TArgs>? handler, TArgs args)
    {
        if (handler is null) return;
        try { handler(sender, args); }
        catch (Exception ex) { SafePaint.Report(sender.GetType().Name, ex, "handle a click on"); }
    }

    /// <summary>Runs a deferred action that must not throw.</summary>
    public static void Run(string where, Action action)
    {
        // Deferred work runs outside any caller's try block, so a failure here is reported and the
        // loop continues.
        try { action(); }
        catch (Exception ex) { SafePaint.Report(where, ex, "run"); }
    }

    /// <summary>Queues <paramref name="action"/> on the UI loop, guarded.</summary>
    public static void Post(string where, Action action)
        => Application.Instance.AsyncInvoke(() => Run(where, action));

    /// <summary>Queues a guarded action on Rhino's UI thread.</summary>
    public static void Idle(string where, Action action)
        => RhinoApp.InvokeOnUiThread(() => Run(where, action));
}

/// <summary>
/// Guards every Eto paint handler. A panel that throws gets closed by Rhino, so
/// the only sure cure is never to throw.
/// </summary>
internal static class SafePaint
{
    public static EventHandler<Eto.Forms.PaintEventArgs> Wrap(EventHandler<Eto.Forms.PaintEventArgs> paint) => (sender, e) =>
    {
        try { paint(sender, e); }
        catch (Exception ex) { Report(sender?.GetType().Name ?? "control", ex, "draw"); }
    };

    /// <summary>
    /// Writes a handler exception to the command line and to a file in the temp
    /// folder, once for each verb and place.
    /// </summary>
    internal static void Report(string where, Exception ex, string verb)
    {
        // The key is verb plus place, so each pair is reported only once per session, however
        // often it fails.
        lock (Said) { if (!Said.Add(verb + " " + where)) return; }
        try
        {
            RhinoApp.WriteLine($"prilalor: could not {verb} {where}: {ex.Message}");
            // The temp-folder log keeps the full exception with its stack, while the command line
            // shows only the message.
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "prilalor paint errors.txt"),
                $"{DateTime.Now:O} {where}{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch (Exception) { /* reporting must never throw */ }
    }

    // One report per place. A draw runs on every redraw, and a handler that
    // throws there would otherwise repeat the same text forever.
    private static readonly HashSet<string> Said = new(StringComparer.Ordinal);
}
