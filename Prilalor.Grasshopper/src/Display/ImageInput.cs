using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Prilalor.Grasshopper.Components;
using Prilalor.Grasshopper.Types;

namespace Prilalor.Grasshopper.Display;

/// <summary>The picture file an input item names, whatever kind of item it is.</summary>
internal static class ImageInput
{
    /// <summary>
    /// A prilalor image's, reference's or render's file, or the file text names (quoted or as a
    /// file address); null for an address on the web and for anything else. Whether the file is
    /// there is for the caller to find out.
    /// </summary>
    public static string? PathOf(object? data)
    {
        // One wrapper is taken off, as a generic input hands values over wrapped.
        if (data is GH_ObjectWrapper wrapper) data = wrapper.Value;
        switch (data)
        {
            case PrilalorImageGoo { Value: { } image }: return image.Path;
            case PrilalorReferenceGoo { Value: { } reference }: return reference.Image.Path;
            case PrilalorResultGoo { Value: { } render }: return RenderPressComponent.ShownFile(render);
            case ImageRef image: return image.Path;
        }
        var source = ImageSource.Parse(data switch { GH_String s => s.Value, string s => s, _ => null });
        return source.Kind == ImageSourceKind.File ? source.Value : null;
    }
}
