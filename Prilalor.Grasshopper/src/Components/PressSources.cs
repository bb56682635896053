using System.IO;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;

namespace Prilalor.Grasshopper.Components;

/// What a Render button's Source list means, kept apart from the
/// component itself.
internal static class PressSources
{
  /// The one source standing for a viewport capture when no Source
  /// is wired.
  public static readonly IReadOnlyList<PressSource> ViewPlaceholder
      = new[] { new PressSource("view", 0, 0, Array.Empty<byte>()) };

  /// prilalor results by their ids (with their file when it is still on
  /// disk), every other image by its file.
  public static IReadOnlyList<PressSource> Read(IReadOnlyList<IGH_Goo?> data,
      out string? problem)
  {
    problem = null;
    List<PressSource> sources = new List<PressSource>();
    List<string> missing = new List<string>();
    foreach (IGH_Goo? item in data)
    {
      // Null items are skipped without a message, so empty branches give nothing and do not warn.
      if (item is null) continue;
      if (item is PrilalorResultGoo result && result.Value is RenderOutcome render)
      {
        string? path = ImageInput.PathOf(item);
        // When the file is still there, hand it over with its id;
        // otherwise send the id alone.
        sources.Add(path != null && File.Exists(path)
            ? PressSource.FromFile(path, render.RenderId)
            : new PressSource("render-" + render.RenderId, 0, 0,
                null, null, render.RenderId));
      }
      else if (item is PrilalorImageGoo image && image.Value is ImageRef captured)
      {
        if (!File.Exists(captured.Path))
        {
          missing.Add(captured.Path);
          continue;
        }
        PressSource source = PressSource.FromFile(captured.Path) with { Captured = captured.FromViewport };
        // A size recorded on the image wins over what the file gives, but only when both sides are
        // positive.
        sources.Add(captured.Width > 0 && captured.Height > 0
            ? source with { Width = captured.Width, Height = captured.Height }
            : source);
      }
      else
      {
        string? path = ImageInput.PathOf(item);
        if (path is null)
        {
          // Only the first unusable item is reported; later ones are skipped without changing the
          // message.
          problem ??= "Source takes prilalor images, prilalor results or image files, not " + Messages.Describe(item) + ".";
          continue;
        }
        if (!File.Exists(path))
        {
          missing.Add(path);
          continue;
        }
        sources.Add(PressSource.FromFile(path));
      }
    }
    // Missing files are reported only when no type problem came first. Sources that were found are
    // still returned either way.
    if (missing.Count > 0 && problem is null)
      problem = missing.Count == 1
          ? "Source not found on this computer: " + missing[0]
          : $"{missing.Count} Source images were not found on this computer.";
    return sources;
  }

  /// Renewal keys: one per source, by render id or by file; with no
  /// sources, one for the view and width.
  public static IEnumerable<string> Keys(IReadOnlyList<PressSource> sources,
      string? view, int width)
  {
    // Example: no sources, view "Front", width 1600 gives the single key "view:Front|1600". A null
    // view becomes "".
    return sources.Count == 0
        ? new[] { $"view:{view ?? ""}|{width}" }
        : sources.Select(s => s.RenderId is string id
            ? "render:" + id
            : "file:" + RenderPress.FileKey(s.Path ?? s.Name));
  }
}
