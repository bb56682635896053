using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Prilalor.Grasshopper.Types;

namespace Prilalor.Grasshopper.Components;

/// Grasshopper inputs shared by the press components, read the same
/// way wherever they appear.
internal static class PressInputParams
{
  /// <summary>
  /// Reads the Source list as loose goo so every kind of input is kept; sorting them into usable
  /// sources is left to PressSources.Read.
  /// </summary>
  public static IReadOnlyList<IGH_Goo?> ReadSources(IGH_DataAccess da, int index)
  {
    // A list extracts goo as-is, so prilalor images and whatever else
    // comes in is kept until PressSources.Read asks each one for its
    // file.
    List<IGH_Goo?> sources = new List<IGH_Goo?>();
    da.GetDataList(index, sources);
    return sources;
  }

  /// The view name and the width, 1600 unless wired.
  public static (string? View, int Width) ReadViewAndWidth(
      IGH_DataAccess da, int viewIndex, int widthIndex)
  {
    string? view = null;
    // The 1600 default stays only while Width is unwired, because GetData leaves the value
    // untouched when it gets nothing.
    int width = CaptureSize.DefaultWidth;
    da.GetData(viewIndex, ref view);
    da.GetData(widthIndex, ref width);
    return (view, width);
  }

  /// The settings set: Empty until a Settings component plugs in.
  /// Grasshopper hands it over as the right goo type, or none.
  public static RenderSettingsSet ReadSettings(IGH_DataAccess da, int index)
  {
    PrilalorSettingsGoo? goo = null;
    da.GetData(index, ref goo);
    return goo?.Value ?? RenderSettingsSet.Empty;
  }

  /// The references wired in, as a list. Empty with none.
  public static IReadOnlyList<ReferenceImage> ReadReferences(IGH_DataAccess da,
      int index)
  {
    List<PrilalorReferenceGoo> goo = new List<PrilalorReferenceGoo>();
    da.GetDataList(index, goo);
    // Null entries and references without a value are dropped, so an empty or half-wired list
    // gives an empty result, not an error.
    return goo.Where(r => r?.Value != null).Select(r => r.Value!).ToList();
  }

  /// Text from a Grasshopper input: null when empty or blank,
  /// trimmed otherwise.
  public static string? Clean(string? text)
  {
    // Blank text counts as absent, so "  " and "" act like an unwired input.
    return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
  }
}
