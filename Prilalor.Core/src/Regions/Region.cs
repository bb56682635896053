using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Prilalor.Core.Regions;

/// <summary>A point in unit image space.</summary>
public readonly record struct RegionPoint(double X, double Y);

/// <summary>An axis aligned box: where it starts, and how far it reaches.</summary>
public readonly record struct RegionBox(double X, double Y, double Width, double Height);

/// <summary>
/// A mask: where in the image something is, and where it is not.
/// </summary>
public sealed class Region
{
    /// <summary>A polygon is three to 64 points.</summary>
    public const int MinPoints = 3;
    /// <summary>
    /// Polygon size limits, checked after duplicate points are dropped, so a caller may pass more
    /// raw points than this.
    /// </summary>
    public const int MaxPoints = 64;

    /// <summary>The smallest side a box may have, and the smallest area a polygon may have.</summary>
    public const double MinSide = 0.001;
    /// <summary>
    /// Compared against the absolute signed area, so winding direction does not matter.
    /// </summary>
    public const double MinArea = 1e-6;

    /// <summary>
    /// Five decimals in unit space is about a thousandth of a percent of the image side. Num writes
    /// at most five decimals too, so ToJson and FromJson round-trip without drift.
    /// </summary>
    private const int Decimals = 5;

    private Region(RegionBox? box, IReadOnlyList<RegionPoint>? polygon)
    {
        Box = box;
        Polygon = polygon;
    }

    /// <summary>Set for a box mask.</summary>
    public RegionBox? Box { get; }

    /// <summary>Set for a polygon mask.</summary>
    public IReadOnlyList<RegionPoint>? Polygon { get; }

    /// <summary>
    /// The boundary of what is selected, as a list of corners.
    /// </summary>
    public IReadOnlyList<RegionPoint> Outline => Box is { } b
        ? new RegionPoint[] { new(b.X, b.Y), new(b.X + b.Width, b.Y), new(b.X + b.Width, b.Y + b.Height), new(b.X, b.Y + b.Height) }
        : Polygon!;

    /// <summary>How much of the image is selected, as a fraction of it.</summary>
    public double Area => Box is { } b ? b.Width * b.Height : Math.Abs(Geometry.SignedArea(Polygon!));

    /// <summary>A box mask. Coordinates are clamped to the image; a box that has
    /// nothing left of it fails clearly instead of being drawn as a speck.</summary>
    public static Region FromBox(double x, double y, double width, double height)
    {
        if (!Finite(x, y, width, height)) throw new ArgumentException("A region box needs four numbers.");
        // A negative size means the box was dragged the other way. For example x 0.5, width -0.2
        // becomes x 0.3, width 0.2.
        if (width < 0) { x += width; width = -width; }
        if (height < 0) { y += height; height = -height; }
        var left = Round(Clamp01(x));
        var top = Round(Clamp01(y));
        // The far edge is clamped on its own, so a box that reaches past the image keeps only its
        // visible part. For example x 0.9, width 0.3 gives right 1 and width 0.1.
        var right = Round(Clamp01(x + width));
        var bottom = Round(Clamp01(y + height));
        // A box wholly outside the image clamps to zero width and fails here.
        if (right - left < MinSide || bottom - top < MinSide)
            throw new ArgumentException("The region box is outside the image or too thin to see.");
        // The difference of two rounded values is rounded again because floating subtraction can
        // leave digits past the fifth decimal.
        return new Region(new RegionBox(left, top, Round(right - left), Round(bottom - top)), null);
    }

    /// <summary>A polygon mask, clockwise or counter-clockwise, no need to close it.</summary>
    public static Region FromPolygon(IEnumerable<RegionPoint> points)
    {
        var cleaned = new List<RegionPoint>();
        foreach (var p in points)
        {
            if (!Finite(p.X, p.Y)) throw new ArgumentException("A region point needs two numbers.");
            var q = new RegionPoint(Round(Clamp01(p.X)), Round(Clamp01(p.Y)));
            // Rounding can merge neighbouring points, so the comparison uses the rounded point.
            // Only consecutive repeats are dropped.
            if (cleaned.Count == 0 || cleaned[^1] != q) cleaned.Add(q);
        }
        while (cleaned.Count > 1 && cleaned[^1] == cleaned[0]) cleaned.RemoveAt(cleaned.Count - 1);
        if (cleaned.Count < MinPoints)
            throw new ArgumentException($"A region polygon needs at least {MinPoints} points.");
        if (cleaned.Count > MaxPoints)
            throw new ArgumentException($"A region polygon takes at most {MaxPoints} points; this one has {cleaned.Count}.");
        // Catches collinear or collapsed shapes that pass the point count.
        if (Math.Abs(Geometry.SignedArea(cleaned)) < MinArea)
            throw new ArgumentException("The region polygon has no area.");
        return new Region(null, cleaned);
    }

    /// <summary>The compact JSON object for this region.</summary>
    public string ToJson()
    {
        RegionBox b;
        if (Box is { } box) b = box;
        else
        {
            var sb = new StringBuilder("{\"polygon\":[");
            sb.Append(string.Join(",", Polygon!.Select(p => $"[{Num(p.X)},{Num(p.Y)}]")));
            sb.Append("]}");
            return sb.ToString();
        }
        return new StringBuilder()
            .Append("{\"box\":{\"x\":").Append(Num(b.X))
            .Append(",\"y\":").Append(Num(b.Y))
            .Append(",\"width\":").Append(Num(b.Width))
            .Append(",\"height\":").Append(Num(b.Height))
            .Append("}}")
            .ToString();
    }

    /// <summary>Reads a region out of that object. Null for anything that is not
    /// one.</summary>
    public static Region? FromJson(string? text)
    {
        // Null input becomes empty, fails the brace check and returns null without throwing.
        var trimmed = (text ?? "").Trim();
        if (!trimmed.StartsWith("{", StringComparison.Ordinal)) return null;
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Accepts the object either bare or wrapped under "region".
            if (root.TryGetProperty("region", out var nested) && nested.ValueKind == JsonValueKind.Object)
                root = nested;
            JsonElement box;
            // Reads from box, which the TryGetProperty call below assigns before any call to N.
            double? N(string key)
            {
                if (!box.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number) return null;
                return v.GetDouble();
            }
            var hasBox = root.TryGetProperty("box", out box) && box.ValueKind == JsonValueKind.Object;
            var hasPolygon = root.TryGetProperty("polygon", out var polygon) && polygon.ValueKind == JsonValueKind.Array;
            // Exactly one of box or polygon must be present. Both or neither is not a region.
            if (hasBox == hasPolygon) return null;
            if (hasBox)
            {
                if (N("x") is not { } x || N("y") is not { } y || N("width") is not { } w || N("height") is not { } h) return null;
                // FromBox may still throw for a box outside the image; the catch below turns that
                // into null.
                return FromBox(x, y, w, h);
            }
            var points = new List<RegionPoint>();
            foreach (var element in polygon.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 2) return null;
                var pair = element.EnumerateArray().ToList();
                if (pair.Any(v => v.ValueKind != JsonValueKind.Number)) return null;
                points.Add(new RegionPoint(pair[0].GetDouble(), pair[1].GetDouble()));
            }
            // Bad point count or zero area throws ArgumentException, which the catch below turns
            // into null.
            return FromPolygon(points);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Two selections are the same selection, to the precision that
    /// matters: used to decide whether the trace moved.</summary>
    public string Key => ToJson();

    public override string ToString()
    {
        var percent = Area * 100;
        // A region under 1 % of the image shows one decimal so it does not print as 0.
        var size = percent.ToString(percent < 1 ? "0.0" : "0", CultureInfo.InvariantCulture);
        return Box is not null
            ? $"prilalor Region · a box, {size} % of the image"
            : $"prilalor Region · {Polygon!.Count} points, {size} % of the image";
    }

    internal static double Round(double v) => Math.Round(v, Decimals, MidpointRounding.AwayFromZero);
    internal static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    private static bool Finite(params double[] values) => values.All(v => !double.IsNaN(v) && !double.IsInfinity(v));
    private static string Num(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
}
