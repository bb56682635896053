#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;
using Rhino;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Bring in an image an image model can use: a sketch, a photo, a site image. Either a file on this
/// computer or an https address. An address is downloaded once and kept with the model. Free;
/// nothing is sent to prilalor.
/// </summary>
public sealed class ImageFileComponent : GH_Component, IImagePreview
{
    /// <summary>How long to wait before fetching again after an address failed to answer.</summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(10);

    /// <summary>What has been got this session, address by address, with the image it gave.</summary>
    private static readonly Dictionary<string, ImageRef> Downloaded = new(StringComparer.Ordinal);

    /// <summary>What the model keeps, under this name, when the document is saved.</summary>
    private const string DownloadsKey = "prilalor.image.downloads";

    /// <summary>
    /// Path of the image from the first iteration; the canvas preview shows it, or nothing when
    /// that iteration gave no image.
    /// </summary>
    private string? _firstPath;

    /// <summary>
    /// Downloads in progress, by address; the source identifies which download is current.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _running = new(StringComparer.Ordinal);
    /// <summary>
    /// Last failure per address, with its UTC time, to hold off a retry.
    /// </summary>
    private readonly Dictionary<string, (string Message, DateTime At)> _failed = new(StringComparer.Ordinal);
    private readonly HashSet<string> _wanted = new(StringComparer.Ordinal);

    public ImageFileComponent()
        : base("prilalor Image", "Image",
            "Bring in a sketch, a photo or a site image as an prilalor Image: a file on this computer, or " +
            "an https address (downloaded once). Free: nothing is sent to prilalor.",
            "prilalor", "      Capture") { }

    public override Guid ComponentGuid => new("a8fc41f5-6094-443e-acf7-226d75a4354c");
    protected override System.Drawing.Bitmap Icon => Icons.Load("image-file-24.png");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    string? IImagePreview.PreviewPath => _firstPath;
    string? IImagePreview.PreviewBusy => _running.Count > 0 ? "Downloading…" : null;
    string? IImagePreview.PreviewEmpty => "No image";

    public override void CreateAttributes() => m_attributes = new PreviewAttributes(this, this);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("File", "File",
            "An image file (PNG, JPEG, WebP, GIF, BMP), or an https address to download it from.",
            GH_ParamAccess.item);
        // Optional, so an empty input gives a remark instead of the component failing to solve.
        p[0].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddParameter(new PrilalorImageParam(), "Image", "Image", "The image, ready for prilalor Render.",
            GH_ParamAccess.item);
        p.AddIntegerParameter("Width", "Width", "The image's width in pixels.", GH_ParamAccess.item);
        p.AddIntegerParameter("Height", "Height", "The image's height in pixels.", GH_ParamAccess.item);
    }

    protected override void BeforeSolveInstance()
    {
        // Emptied before each solve so that _wanted and the preview reflect only the current
        // input.
        _wanted.Clear();
        _firstPath = null;
        base.BeforeSolveInstance();
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string? file = null;
        da.GetData(0, ref file);

        var source = ImageSource.Parse(file);
        ImageRef? image = null;
        switch (source.Kind)
        {
            case ImageSourceKind.None:
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Connect an image file's path or an https address.");
                break;
            case ImageSourceKind.Unsupported:
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Use a file on this computer or an https address (http and other addresses are not downloaded).");
                break;
            case ImageSourceKind.File:
                try
                {
                    image = ImageFiles.FromFile(source.Value);
                }
                catch (InvalidOperationException e)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, e.Message);
                }
                break;
            case ImageSourceKind.Url:
                image = FromUrl(source.Value);
                break;
        }

        // One Image goes to Render. The first that is got here is what the canvas shows.
        if (da.Iteration == 0) _firstPath = image?.Path;
        // With no image, the outputs stay unset for this iteration.
        if (image is null) return;

        da.SetData(0, new PrilalorImageGoo(image));
        da.SetData(1, image.Width);
        da.SetData(2, image.Height);
    }

    /// <summary>
    /// Gets an address' image once and keeps it, so a solve that happens again does not get it again.
    /// While it is being got, nothing is returned; when it arrives, the component solves again on its own.
    /// </summary>
    private ImageRef? FromUrl(string url)
    {
        // Recording every address this solve asks for lets AfterSolveInstance cancel the rest and
        // lets Write keep only these.
        _wanted.Add(url);

        // A kept image whose file has since gone is downloaded again, not returned.
        if (Downloaded.TryGetValue(url, out var image) && File.Exists(image.Path)) return image;

        // One that just failed is not fetched again at once, or every solve would try.
        if (_failed.TryGetValue(url, out var failed) && DateTime.UtcNow - failed.At < RetryAfter)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, failed.Message);
            return null;
        }

        // A solve during a download only repeats the remark, so each address has at most one
        // download running.
        if (!_running.ContainsKey(url)) Download(url);
        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Downloading the image…");
        return null;
    }

    /// <summary>Gets an address' image on the thread pool and, when it arrives, makes the component solve again.</summary>
    private void Download(string url)
    {
        var cts = new CancellationTokenSource();
        _running[url] = cts;
        // A new attempt clears the old failure, so its message is not shown beside "Downloading".
        _failed.Remove(url);

        Task.Run(() => ImageFiles.DownloadAsync(url, cts.Token), cts.Token).ContinueWith(done =>
        {
            // Back on the UI thread; the canvas and this component live there.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                // A callback from a download that was cancelled or replaced finds no entry, or a
                // newer source, under its address and does nothing, so it cannot remove or
                // overwrite the current download.
                if (!_running.TryGetValue(url, out var current) || current != cts) return;
                _running.Remove(url);

                if (done.Status == TaskStatus.RanToCompletion)
                {
                    Downloaded[url] = done.Result;
                }
                else
                {
                    var ex = done.Exception?.GetBaseException();
                    // A cancellation is not a failure: it records nothing and does not solve
                    // again, since the address is no longer wanted or the component was removed.
                    if (ex is not null and not OperationCanceledException)
                        _failed[url] = (ImageFiles.Explain(ex), DateTime.UtcNow);
                    else
                        return;
                }

                // Solving again picks up the new image or shows the failure; FromUrl then returns
                // it from Downloaded, or waits out RetryAfter.
                ExpireSolution(true);
            }));
        }, TaskScheduler.Default);
    }

    protected override void AfterSolveInstance()
    {
        // Addresses that are no longer in the document are no longer wanted: their result would not be
        // kept after the next save.
        foreach (var url in _running.Keys.Where(u => !_wanted.Contains(u)).ToList())
        {
            _running[url].Cancel();
            _running.Remove(url);
        }
        base.AfterSolveInstance();
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Every download is cancelled; their callbacks then find no entry and leave the component
        // alone.
        foreach (var cts in _running.Values) cts.Cancel();
        _running.Clear();
        base.RemovedFromDocument(document);
    }

    /// <summary>
    /// Keeps the images it has got for the addresses in use, so the model opens with the image in it
    /// and the address is asked only the once.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // Only images for addresses in use now are saved; the rest of the session-wide cache stays
        // out of the file.
        var inUse = _wanted.Where(Downloaded.ContainsKey).ToDictionary(u => u, u => Downloaded[u], StringComparer.Ordinal);
        CaptureResults.Write(writer, DownloadsKey, inUse);
        return base.Write(writer);
    }

    /// <summary>Brings back the images from the file, for this session.</summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // An image this session has already got wins over the one read from the file.
        foreach (var entry in CaptureResults.Read(reader, DownloadsKey))
            if (!Downloaded.ContainsKey(entry.Key)) Downloaded[entry.Key] = entry.Value;
        return base.Read(reader);
    }
}
