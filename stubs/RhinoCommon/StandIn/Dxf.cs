// Stands in for Rhino's DXF import: LINE and LWPOLYLINE entities of the ENTITIES section, each on the layer it names.
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.StandIn;

internal static class Dxf
{
    /// <summary>Adds the file's linework to the document; how many objects were added.</summary>
    internal static int Read(RhinoDoc doc, string[] lines)
    {
        var pairs = new List<(int Code, string Value)>();
        for (var i = 0; i + 1 < lines.Length; i += 2)
            if (int.TryParse(lines[i].Trim(), out var code)) pairs.Add((code, lines[i + 1].Trim()));

        var added = 0;
        var inEntities = false;
        for (var i = 0; i < pairs.Count; i++)
        {
            var (code, value) = pairs[i];
            if (code == 2 && value == "ENTITIES") inEntities = true;
            if (code == 0 && value == "ENDSEC") inEntities = false;
            if (!inEntities || code != 0 || value is not ("LINE" or "LWPOLYLINE")) continue;

            // The entity's group codes run to the next code 0.
            var end = i + 1;
            while (end < pairs.Count && pairs[end].Code != 0) end++;
            var body = pairs.GetRange(i + 1, end - i - 1);
            var layer = body.FirstOrDefault(p => p.Code == 8).Value ?? "0";

            Curve? curve = value == "LINE"
                ? new LineCurve(new Point3d(Num(body, 10), Num(body, 20), Num(body, 30)), new Point3d(Num(body, 11), Num(body, 21), Num(body, 31)))
                : Polyline(body);
            if (curve is not null && doc.Objects.Add(curve, new ObjectAttributes { LayerIndex = Layer(doc, layer) }) != Guid.Empty) added++;
            i = end - 1;
        }
        return added;
    }

    private static Curve? Polyline(List<(int Code, string Value)> body)
    {
        var elevation = Num(body, 38);
        var points = new List<Point3d>();
        // Bulge values (group code 42) are not read in this stub, so a polyline's arc segments
        // come in straight, unlike Rhino's DXF import, which makes them arcs.
        for (var j = 0; j < body.Count; j++)
            if (body[j].Code == 10)
            {
                var y = j + 1 < body.Count && body[j + 1].Code == 20 ? Parse(body[j + 1].Value) : 0;
                points.Add(new Point3d(Parse(body[j].Value), y, elevation));
            }
        var closed = ((int)Num(body, 70) & 1) == 1;
        if (closed && points.Count > 2) points.Add(points[0]);
        return points.Count >= 2 ? new PolylineCurve(points) : null;
    }

    private static int Layer(RhinoDoc doc, string name)
    {
        var layer = doc.Layers.FindName(name);
        return layer is not null ? layer.Index : doc.Layers.Add(name, System.Drawing.Color.Black);
    }

    private static double Num(List<(int Code, string Value)> body, int code)
        => body.Where(p => p.Code == code).Select(p => Parse(p.Value)).FirstOrDefault();

    private static double Parse(string text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
