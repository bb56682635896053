/*
 * Turns the items wired into Results into render ids, downloads them on a background worker, and
 * publishes the saved paths and a status line. It can also import a returned DXF into the active
 * Rhino document as linework. SolveInstance reads the inputs and detects a press through
 * RunTrigger. It first hands any finished run to Finish, then calls Start when the press is valid
 * and nothing is busy. The worker reports through Progress, which stores text and re-solves the
 * component on the UI thread. Import settings travel from Start to Finish in _pending, and file
 * paths, linework ids and status survive save and load through Write and Read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Core.Downloads;
using Prilalor.Core.Mcp;
using Prilalor.Core.Regions;
using Prilalor.Grasshopper.Display;
using Prilalor.Model;
using Rhino;
using Rhino.DocObjects;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// The component that saves prilalor renders on the computer as files, and can bring a
/// DXF into the Rhino model as linework. Free; runs when its Download button is
/// pressed or its Download input turns on.
/// </summary>
public sealed class DownloadComponent : GH_Component, ICanvasActions
{
    /// <summary>
    /// Input indices; they must match the order of the Add calls in RegisterInputParams, while
    /// outputs are set by the literal indices 0, 1 and 2.
    /// </summary>
    private const int ResultsIn = 0, FormatIn = 1, FolderIn = 2,
        ImportIn = 3, WidthIn = 4, DownloadIn = 5;

    /// <summary>
    /// Base keys for the indexed entries; the matching counts are stored under separate keys that
    /// Read checks before looping.
    /// </summary>
    private const string FilesKey = "prilalor.download.files";
    private const string IdsKey = "prilalor.download.ids";

    public DownloadComponent()
        : base("prilalor Download", "Download",
            "Download prilalor renders as files (original, PNG, JPG or WebP; several as a ZIP, " +
            "unpacked), or one as a DXF brought into Rhino as linework. Free; runs when you click Download on it.",
            "prilalor", " Library") { }

    public override Guid ComponentGuid => new("8d3f6b2e-41c7-4a9e-b5d0-7e2c19a46f83");

    private string? _status;
    private string? _problem;
    /// <summary>
    /// Written by Progress on the worker thread and read by SolveInstance on the UI thread.
    /// </summary>
    private volatile string? _progress;

    private readonly RunTrigger _press = new();
    private readonly BackgroundWork<DownloadOutcome> _work = new();
    /// <summary>
    /// Paths from the last successful run only; Finish replaces them on success and leaves them in
    /// place when a run fails.
    /// </summary>
    private readonly List<string> _files = [];

    /// <summary>
    /// The objects the last DXF import added; the Linework output lists those still
    /// in the model.
    /// </summary>
    private readonly List<Guid> _linework = [];

    /// <summary>
    /// The import settings, captured when the download starts, so a slider change
    /// under way does not answer a later press; cleared in Finish.
    /// </summary>
    private (bool Import, double? Width)? _pending;

    public override void CreateAttributes() => m_attributes = new ActionButtonAttributes(this);

    IReadOnlyList<Prilalor.Core.Display.CanvasAction> ICanvasActions.CanvasActions =>
        CanvasClick.Needs(CanvasClick.Account("download", _work.Busy, "Downloading…", "Download"),
            this, new[] { "Results" });

    void ICanvasActions.ClickAction(int index) => CanvasClick.Press(this, _press, true);

    protected override Bitmap Icon => Icons.Load("download-24.png");

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Results", "Results",
            "The renders to download: prilalor results (from prilalor Render, prilalor Library, " +
            "any action) or render ids.", GH_ParamAccess.list);
        p.AddTextParameter("Format", "Format",
            string.Join(", ", PrilalorApi.DownloadFormats) + ". original is prilalor's own file; " +
            "dxf makes one render into a CAD drawing (up to 2 minutes).", GH_ParamAccess.item, "original");
        p.AddTextParameter("Folder", "Folder",
            "Optional: where the files go. " +
            "Empty: \"<definition> prilalor downloads\" next to the .gh (in Documents when unsaved).", GH_ParamAccess.item);
        p.AddBooleanParameter("Import DXF", "Import DXF",
            "Bring a DXF into the Rhino model as linework on \"prilalor linework\". " +
            "Empty: yes when Format is dxf.", GH_ParamAccess.item);
        p.AddNumberParameter("Width", "Width",
            "The linework's width in model units, its bottom-left corner at the origin " +
            "on the XY plane. Empty: 10 m.", GH_ParamAccess.item);
        p.AddBooleanParameter("Download", "Download",
            "The Download button on the component does this; wire a Button here to press it " +
            "from the definition. Each press downloads once; nothing is spent.", GH_ParamAccess.item, false);
        // Makes only the first five inputs (Results through Width) optional; Download stays
        // required but has a default of false.
        for (var i = 0; i < 5; i++) p[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Files", "Files", "The downloaded files, one per render (the DXF for dxf).",
            GH_ParamAccess.list);
        p.AddTextParameter("Status", "Status", "What the last press did.", GH_ParamAccess.item);
        p.AddParameter(new Param_Guid(), "Linework", "Linework",
            "The objects a DXF import added to the Rhino model.",
            GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Only the first iteration does any work, so one solution can start at most one download.
        if (da.Iteration > 0) return;

        var data = new List<IGH_Goo>();
        string? format = null, folder = null;
        var import = false;
        double width = 0;
        var widthSent = false;
        var press = false;
        da.GetDataList(ResultsIn, data);
        da.GetData(FormatIn, ref format);
        da.GetData(FolderIn, ref folder);
        // GetData's return value tells an unset Import DXF input apart from one set to false; the
        // dxf default below depends on that.
        var importSent = da.GetData(ImportIn, ref import);
        widthSent = da.GetData(WidthIn, ref width);
        da.GetData(DownloadIn, ref press);

        // The button's down edge, counted once; the settle expiry retires the press.
        var downloadPressed = _press.Update(press, System.DateTime.UtcNow, out var settle);
        // Re-solves 50 ms after the settle period, so the trigger gets another Update call in
        // which the press can be retired.
        if (settle) OnPingDocument()?.ScheduleSolution(
            (int)RunTrigger.Settle.TotalMilliseconds + 50, _ => ExpireSolution(false));

        // Runs before any Start, so Finish consumes the finished run's _pending before a new press
        // replaces it.
        if (_work.TryTake(out var outcome, out var error)) Finish(outcome, error);

        // A null result means the format was not recognised, and the Start condition below then
        // blocks the run.
        var cleanFormat = PrilalorApi.NormalizeDownloadFormat(format);
        var ids = DownloadRenderIds.Read(data, out var libraryImages, out var ignored);
        if (ignored is not null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ignored);
        if (libraryImages > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
            $"{libraryImages} of the Results {(libraryImages == 1 ? "is a library image" : "are library images")} " +
            $"(a crop, a flip, a look), not {(libraryImages == 1 ? "a render" : "renders")}: " +
            $"prilalor downloads renders only. {(libraryImages == 1 ? "Its" : "Their")} file is already on this computer.");
        var problem = Prilalor.Core.Downloads.DownloadRun.Problem(ids, cleanFormat);
        // Warns only when Results has data, so a freshly placed, unwired component shows no
        // warning.
        if (problem is not null && data.Count > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, problem);

        // Written as !(width > 0) so that NaN is caught as well as zero and negatives.
        if (widthSent && !(width > 0)) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Width must be more than 0.");

        if (downloadPressed && !_work.Busy && problem is null && cleanFormat is not null)
        {
            // For dxf, an unset Import DXF means yes and a set one is followed; other formats
            // never import. Example: format "dxf" with Import unset gives true, with Import false
            // gives false.
            var importDxf = cleanFormat == "dxf" && (!importSent | import);
            // A blank Folder is derived from the definition's path, which is null when unsaved; a
            // width of 0 or less becomes null, so ImportDxf uses DxfImport.DefaultWidth.
            Start(ids, cleanFormat,
                string.IsNullOrWhiteSpace(folder) ? Prilalor.Core.Downloads.DownloadRun.Folder(OnPingDocument()?.FilePath) : folder.Trim(),
                importDxf, width > 0 ? width : null);
        }
        // A stored problem takes precedence, and the status remark is shown only when the worker
        // is idle and files exist.
        if (_problem is not null) Messages.Problem(this, _problem);
        else if (!_work.Busy && _files.Count > 0 && _status is not null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, _status);
        Message = _work.Busy ? "Downloading…" : "free";

        var doc = RhinoDoc.ActiveDoc;
        da.SetDataList(0, _files);
        // While busy, Status shows the worker's latest progress text, falling back to
        // "Preparing…".
        da.SetData(1, _work.Busy ? _progress ?? "Preparing…" : _status);
        // Only ids that FindId still resolves in the active document are output, so deleted
        // objects drop out; with no active document the list is empty.
        da.SetDataList(2, _linework
            .Where(id => doc?.Objects.FindId(id) is not null)
            .Select(id => new GH_Guid(id)));
    }

    /// <summary>
    /// Starts the download; asks to sign in first when not signed in.
    /// </summary>
    private void Start(
        IReadOnlyList<string> ids,
        string format,
        string? folder,
        bool importDxf,
        double? width)
    {
        // When not signed in, no run starts and _pending keeps its previous value.
        if (!Prilalor.Core.Services.Store.Load().SignedIn) { _problem = NextStep.SignIn; return; }
        _problem = null;
        // Reset before the worker starts so Status does not briefly show text from the previous
        // run.
        _progress = "Preparing…";
        // Captured here so the values read at press time, not later ones, decide the import in
        // Finish.
        _pending = (importDxf, width);
        _work.Start(this, ct => DownloadRun.RunAsync(Prilalor.Core.Services.Api, LinkDownloader.Shared, ids, format, folder,
                                                     Progress, ct));
    }

    /// <summary>
    /// Shows the download's progress; called from the worker thread.
    /// </summary>
    private void Progress(string text)
    {
        // The store happens first, so the solution expired below reads the new text.
        _progress = text;
        RhinoApp.InvokeOnUiThread(() =>
        {
            // Skips re-solving once the work is no longer busy.
            if (_work.Busy) ExpireSolution(true);
        });
    }

    /// <summary>
    /// Publishes a finished run's files and status, or the error with the next step,
    /// then brings a DXF in when that was asked for.
    /// </summary>
    private void Finish(DownloadOutcome? outcome, Exception? error)
    {
        // Read and cleared up front, so a failed run does not leave its import settings for a
        // later one.
        var pending = _pending;
        _pending = null;
        if (error is not null || outcome is null)
        {
            // If there is neither an error nor an outcome, both the problem and the status end up
            // null.
            _problem = error is null ? null : RenderJob.Explain(error, "Click Download again");
            _status = _problem;
            return;
        }
        _problem = null;
        _files.Clear();
        _files.AddRange(outcome.Files);
        // The folder comes from the first file's path. Example: a single file C:\out\a.png gives
        // "Saved a.png in C:\out."
        var where = Path.GetDirectoryName(outcome.Files.FirstOrDefault() ?? "") ?? "";
        _status = outcome.Files.Count == 1
            ? $"Saved {Path.GetFileName(outcome.Files[0])} in {where}."
            : $"Saved {outcome.Files.Count} files in {where}.";
        var dxf = outcome.Dxf;
        // Imports only when the run returned a DXF and an import was requested when the run
        // started.
        if (dxf is not null && pending is { Import: true } p) ImportDxf(dxf, p.Width);
    }

    /// <summary>
    /// Brings the DXF into the Rhino model and keeps the new objects' ids for the
    /// Linework output.
    /// </summary>
    private void ImportDxf(string path, double? width)
    {
        var doc = RhinoDoc.ActiveDoc;
        // With no document, the previous linework ids are kept and only the status gains a note.
        if (doc is null) { _status += " Open a Rhino document to bring the DXF in."; return; }
        // One undo record around the import.
        var record = doc.BeginUndoRecord("prilalor Download DXF");
        try
        {
            var lines = DxfImport.Import(doc, path, width ?? DxfImport.DefaultWidth(doc));
            // Replaces the previous import's ids, so the Linework output only tracks the latest
            // import.
            _linework.Clear();
            _linework.AddRange(lines);
            _status += lines.Count == 0
                ? " Rhino read no linework from the DXF; open it with Import to see why."
                : $" Added {lines.Count} {(lines.Count == 1 ? "object" : "objects")} to \"prilalor linework\".";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The status keeps its "Saved …" text while the problem is reported; any other
            // exception type propagates, although the finally block still runs.
            _problem = "Rhino could not bring the DXF in: " + error.Message;
        }
        finally
        {
            // Closes the undo record even when the import threw, so the next record is not nested
            // inside it.
            if (record != 0) doc.EndUndoRecord(record);
            doc.Views.Redraw();
        }
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // Each list is written as indexed entries followed by its count; Read depends on the count
        // keys being present.
        for (var i = 0; i < _files.Count; i++) writer.SetString(FilesKey, i, _files[i]);
        writer.SetInt32("prilalor.download.files.count", _files.Count);
        for (var i = 0; i < _linework.Count; i++) writer.SetGuid(IdsKey, i, _linework[i]);
        writer.SetInt32("prilalor.download.ids.count", _linework.Count);
        // Only the status is stored; _problem is not, so a reloaded component shows no stale
        // error.
        if (_status is not null) writer.SetString("prilalor.download.status", _status);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Cleared before reading so a reload replaces the lists rather than appending to them.
        _files.Clear();
        _linework.Clear();
        if (reader.ItemExists("prilalor.download.files.count"))
            for (var i = 0; i < reader.GetInt32("prilalor.download.files.count"); i++) _files.Add(reader.GetString(FilesKey, i));
        if (reader.ItemExists("prilalor.download.ids.count"))
            for (var i = 0; i < reader.GetInt32("prilalor.download.ids.count"); i++) _linework.Add(reader.GetGuid(IdsKey, i));
        // When no status was saved, _status keeps whatever it held before Read.
        if (reader.ItemExists("prilalor.download.status"))
            _status = reader.GetString("prilalor.download.status");
        return base.Read(reader);
    }

    /// <summary>
    /// One item that reveals the saved file, off until there is one.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        // Picks the first saved path that still exists on disk; the menu item is disabled when
        // none does.
        var saved = _files.FirstOrDefault(System.IO.File.Exists);
        Menu_AppendItem(menu, Prilalor.Core.Desktop.RevealLabel(Prilalor.Core.Desktop.Current), (_, _) => Reveal(saved), saved is not null);
        InputLists.AppendMenu(this, menu);
    }

    private void Reveal(string? file)
    {
        // Guards the null that the menu passes when no file existed at the time the menu was
        // built.
        if (file is null) return;
        try { Prilalor.Core.Desktop.Reveal(file); }
        catch (Exception error) when (error is InvalidOperationException
            or System.ComponentModel.Win32Exception or FileNotFoundException)
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not open the folder: " + error.Message); }
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Asks any running download to stop before the component leaves the document.
        _work.Cancel();
        base.RemovedFromDocument(document);
    }
}

/// <summary>
/// Maps <c>prilalor Download</c> inputs into render ids, without treating ordinary
/// text files or images as though one had been generated by prilalor.
/// </summary>
internal static class DownloadRenderIds
{
    /// <summary>
    /// Reads prilalor results, text, integers, whole-number doubles (so a Panel's
    /// <c>150.0</c> means what the user meant), <c>RenderOutcome</c> and
    /// <c>RenderSummary</c> items as render ids. Library image ids (GUIDs) are
    /// counted, not downloaded; anything else is reported once.
    /// </summary>
    public static IReadOnlyList<string> Read(
        IEnumerable<IGH_Goo?> data, out int libraryImages, out string? problem)
    {
        // Only the first unusable item is reported, because ??= keeps the earliest message.
        libraryImages = 0;
        problem = null;
        List<string> ids = [];
        foreach (var goo in data)
        {
            // Null entries, such as empty list slots, are skipped without any message.
            if (goo is null) continue;
            var value = IdOf(goo);
            if (value is null)
            {
                problem ??= "Results takes prilalor results or render ids, not " + Messages.Describe(goo) + ".";
                continue;
            }

            // The render-id check comes first, and only values failing it are tested as GUIDs and
            // counted as library images. Example: "abc" fails both and becomes the problem.
            if (DownloadRun.IsRenderId(value)) ids.Add(value);
            else if (System.Guid.TryParse(value, out _)) libraryImages++;
            else problem ??= "\"" + value + "\" is not an prilalor render id.";
        }
        return ids;
    }

    /// <summary>
    /// The id text an item stands for, or null.
    /// </summary>
    private static string? IdOf(IGH_Goo goo)
    {
        switch (goo)
        {
            // A result wrapper with a null Value does not match this case and falls through to the
            // script-value check below.
            case Prilalor.Grasshopper.Types.PrilalorResultGoo r when r.Value is not null:
                return r.Value.RenderId;
            case GH_String { Value: not null } text:
                // Whitespace-only text returns null here, which the caller reports as a problem.
                return text.Value.Trim().Length > 0 ? text.Value.Trim() : null;
            case GH_Integer integer:
                return integer.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only non-negative whole numbers match; 150.0 becomes "150", while 150.5 or -3 fall
            // through to the script-value check.
            case GH_Number { Value: var number } when number >= 0 && number == System.Math.Floor(number):
                return ((long)number).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Handles other goo types by their script value; anything not listed yields null and is
        // reported by the caller.
        return goo.ScriptVariable() switch
        {
            Prilalor.Core.RenderOutcome r => r.RenderId,
            Prilalor.Core.Mcp.RenderSummary r => r.RenderId,
            string text => text.Trim(),
            _ => null,
        };
    }
}
