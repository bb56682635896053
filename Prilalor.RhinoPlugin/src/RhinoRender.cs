using Prilalor.Capture;
using Prilalor.Core;
using Prilalor.Core.Choices;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Rhino;
using Rhino.Display;

namespace Prilalor.RhinoPlugin;

/// <summary>The panel's choices, captures and render orchestration.</summary>
internal static class RhinoRender
{
    /// <summary>The usable document for a serial number, else the active one.</summary>
    public static RhinoDoc? Doc(uint serialNumber)
        => RhinoDoc.FromRuntimeSerialNumber(serialNumber) ?? RhinoDoc.ActiveDoc;

    public static IReadOnlyList<Choice> Views(RhinoDoc? doc) => doc is null
        ? InputChoices.Views(Array.Empty<string>(), Array.Empty<string>())
        : InputChoices.Views(
            doc.Views.GetViewList(ViewTypeFilter.Model).Select(v => v.ActiveViewport.Name),
            doc.NamedViews.Select(n => n.Name));

    public static bool IsNamedView(RhinoDoc doc, string? name)
        => !string.IsNullOrWhiteSpace(name)
            && doc.Views.Find(name.Trim(), false) is null
            && doc.NamedViews.FindByName(name.Trim()) >= 0;

    public static IReadOnlyList<Choice> DisplayModes() => InputChoices.DisplayModes(
        DisplayCapture.Modes().Select(m => m.EnglishName));

    /// <summary>The grab at the panel's view, display mode and aspect choices.</summary>
    public static CapturedImage Capture(RhinoDoc doc, PanelRenderRequest r, int width)
        => DisplayCapture.Capture(doc, Clean(r.View), width,
            DisplayCapture.FindMode(Clean(r.DisplayMode)), transparent: false, grid: false,
            aspect: r.Aspect);

    /// <summary>The model's directory, else prilalor's own folder for unsaved models.</summary>
    public static string Folder(RhinoDoc doc) =>
        RenderJob.Folder(string.IsNullOrEmpty(doc.Path) ? null : doc.Path);

    /// <summary>Runs a render batch for one captured view.</summary>
    /// <remarks>
    /// <paramref name="queuedJobs"/> receives the job ids once the work is queued.
    /// <paramref name="waitCancel"/> is kept apart from <paramref name="ct"/>.
    /// </remarks>
    public static Task<PressResult> RunAsync(
        CapturedImage grab, RenderBrief brief, PressPlan plan, string folder,
        Action<PressProgress> progress, CancellationToken ct,
        CancellationToken waitCancel = default,
        Action<IReadOnlyList<long>>? queuedJobs = null,
        PressKeys? keys = null)
        => ProjectScope.RunAsync(null, () => RenderPress.RunAsync(
            Services.Api, Services.Queue, Services.Cache,
            new[] { PressSource.FromCapture(grab) }, brief, plan.PerRender, folder,
            progress, _ => { }, ct, waitCancel: waitCancel, queuedJobs: queuedJobs, keys: keys));

    /// <summary>Finishes already archived, uploaded work after a sign-in without mutating its request.</summary>
    public static Task<PressResult> ResumeAsync(
        IReadOnlyList<PendingWork> pending, IReadOnlyList<string> names, string folder, RenderDetails? details,
        Action<IReadOnlyList<long>>? queuedJobs, bool followsEarlier)
        => ProjectScope.RunAsync(null, () => RenderPress.ResumeAsync(
            Services.Api, Services.Queue, Services.Cache, pending, names, folder,
            _ => { }, CancellationToken.None, details: details,
            queuedJobs: queuedJobs, followsEarlier: followsEarlier));

    /// <summary>The describe call, asked of the captured view.</summary>
    public static async Task<string> DescribeAsync(CapturedImage grab, string expert, CancellationToken ct)
    {
        var uploaded = await Services.Api.UploadAsync(grab.Png, ct, true).ConfigureAwait(false);
        return await Services.Api.DescribeImageAsync(new DescribeSource(uploaded, null, null), expert, ct).ConfigureAwait(false);
    }

    /// <summary>Empty field means default (null downstream).</summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
