namespace Prilalor.Core;

/// <summary>
/// One of the operator's own images used to shape a render: the house
/// style, a material, a palette. Roles follow Renders' references[]
/// field {url, role}, where role is auto, style, material, atmosphere,
/// colour or geometry.
/// </summary>
public sealed record ReferenceImage(ImageRef Image, string Role)
{
    /// <summary>
    /// Only the American "color" is listed; NormalizeRole maps "colour" onto it before the lookup.
    /// </summary>
    public static readonly string[] Roles = { "auto", "style", "material", "atmosphere", "color", "geometry" };

    /// <summary>
    /// The role as Renders will accept it. An empty role is "style",
    /// British "colour" is the same role as "color", and an unknown role
    /// is null rather than "auto": asking for a role is asking for it, so
    /// a bad one fails where it was typed instead of quietly meaning
    /// something else.
    /// </summary>
    public static string? NormalizeRole(string? role)
    {
        // Null, blank and padded roles all collapse here, so " Style " and "STYLE" both give
        // "style".
        var value = (role ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0)
            return "style";
        if (value == "colour")
            value = "color";
        return Roles.Contains(value) ? value : null;
    }
}
