// Stands in for the hosted render service's image work. Nothing here renders for real: every result is
// the request's own source changed as its arguments say (prompt, seed, settings, region, look, ...).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace RenderService;

static class Pictures
{
    public static readonly string[] Aspects = ["1:1", "3:2", "4:3", "5:4", "16:9", "21:9", "2:3", "3:4", "4:5", "9:16"];
    public static readonly string[] Looks = ["golden", "nordic", "moody", "vivid", "faded", "night", "matte"];

    // Colour words a prompt may use, and the tint each gives.
    static readonly (string Word, Rgba32 Color)[] Words =
    [
        ("red", new(200, 40, 40)), ("orange", new(230, 130, 40)), ("yellow", new(230, 210, 60)),
        ("green", new(60, 160, 70)), ("blue", new(50, 90, 210)), ("purple", new(130, 60, 170)),
        ("pink", new(230, 120, 170)), ("white", new(245, 245, 245)), ("black", new(20, 20, 20)),
        ("wood", new(150, 100, 60)), ("timber", new(160, 110, 65)), ("brick", new(170, 80, 55)),
        ("concrete", new(150, 150, 145)), ("glass", new(140, 190, 210)), ("grass", new(80, 150, 60)),
        ("sunset", new(240, 120, 60)), ("snow", new(235, 240, 250)),
    ];

    public static Image<Rgba32> Load(byte[] bytes) => Image.Load<Rgba32>(bytes);

    public static byte[] Encode(Image image, string format)
    {
        using var stream = new MemoryStream();
        switch (format)
        {
            case "jpg":
                // JPEG has no transparency: what was cut out shows white.
                using (var flat = image.CloneAs<Rgba32>())
                {
                    flat.Mutate(c => c.BackgroundColor(Color.White));
                    flat.SaveAsJpeg(stream, new JpegEncoder { Quality = 88 });
                }
                break;
            case "webp": image.SaveAsWebp(stream, new WebpEncoder { Quality = 88 }); break;
            default: image.SaveAsPng(stream); break;
        }
        return stream.ToArray();
    }

    public static byte[] Thumb(Image<Rgba32> image)
    {
        using var small = image.Clone(c => c.Resize(new ResizeOptions { Size = new Size(320, 320), Mode = ResizeMode.Max }));
        return Encode(small, "png");
    }

    /// <summary>A number from a request's words, so the same request makes the same picture.</summary>
    public static uint Hash(params object?[] parts)
        => BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", parts))));

    static ColorMatrix Tint(Rgba32 c, float amount) => new(
        1 - amount, 0, 0, 0,
        0, 1 - amount, 0, 0,
        0, 0, 1 - amount, 0,
        0, 0, 0, 1,
        c.R / 255f * amount, c.G / 255f * amount, c.B / 255f * amount, 0);

    /// <summary>The colours a prompt names, as tints.</summary>
    static void TintByWords(IImageProcessingContext c, string? prompt, float amount)
    {
        var words = (prompt ?? "").ToLowerInvariant();
        foreach (var (word, color) in Words)
            if (words.Contains(word)) c.Filter(Tint(color, amount));
    }

    static void ToAspect(Image<Rgba32> image, string aspect)
    {
        var parts = aspect.Split(':');
        var want = double.Parse(parts[0]) / double.Parse(parts[1]);
        var (w, h) = (image.Width, image.Height);
        var rect = (double)w / h > want
            ? new Rectangle((w - (int)(h * want)) / 2, 0, Math.Max(1, (int)(h * want)), h)
            : new Rectangle(0, (h - (int)(w / want)) / 2, w, Math.Max(1, (int)(w / want)));
        image.Mutate(c => c.Crop(rect));
    }

    /// <summary>
    /// A render: the source cropped to the aspect, sized by the engine, and graded by the prompt, the seed,
    /// the settings, the mode and the references' average colours.
    /// </summary>
    public static Image<Rgba32> Render(Image<Rgba32> source, string prompt, string expert, string engine, string? mode,
        string? aspect, uint seed, JsonObject settings, IReadOnlyList<Rgba32> references)
    {
        var image = source.Clone();
        if (aspect is { } a && a != "auto") ToAspect(image, a);
        var max = engine switch { "v4-fast" => 768, "v5-studio" => 2048, _ => 1280 };
        image.Mutate(c =>
        {
            c.Resize(new ResizeOptions { Size = new Size(max, max), Mode = ResizeMode.Max });
            c.Hue(seed % 81 - 40f).Saturate(1.05f + (seed >> 8) % 40 / 100f).Contrast(1f + (seed >> 16) % 25 / 100f);
            foreach (var (name, node) in settings)
            {
                switch ((name, node?.ToString()))
                {
                    case ("timeOfDay", "night"): c.Brightness(0.5f).Filter(Tint(new(30, 50, 120), 0.3f)); break;
                    case ("timeOfDay", "blue_hour") or ("ambience", "blue_hour"): c.Brightness(0.75f).Filter(Tint(new(40, 70, 160), 0.25f)); break;
                    case ("timeOfDay", "golden_hour") or ("ambience", "sun"): c.Filter(Tint(new(255, 170, 60), 0.2f)).Brightness(1.08f); break;
                    case ("weather", "overcast"): c.Saturate(0.6f).Brightness(0.95f); break;
                    case ("weather", "clear"): c.Saturate(1.1f); break;
                    case ("renderStyle", "freehand_sketch"): c.Grayscale().DetectEdges().Invert(); break;
                    case ("renderStyle", "cgi_render"): c.Contrast(1.15f); break;
                }
            }
            if (expert == "interior" || mode == "staging") c.Filter(Tint(new(230, 180, 120), 0.12f));
            foreach (var tone in references) c.Filter(Tint(tone, mode == "style_transfer" ? 0.35f : 0.15f));
            TintByWords(c, prompt, 0.15f);
        });
        return image;
    }

    public static Rgba32 Average(Image<Rgba32> image)
    {
        using var one = image.Clone(c => c.Resize(1, 1));
        return one[0, 0];
    }

    /// <summary>Which pixels a region covers: a box or a polygon in unit image space (0-1 from the top left).</summary>
    public static bool[,] Mask(JsonObject region, int w, int h)
    {
        var mask = new bool[w, h];
        if (region["box"] is JsonObject box)
        {
            int x0 = Px(box["x"], w), y0 = Px(box["y"], h);
            int x1 = Px(box["x"]!.GetValue<double>() + box["width"]!.GetValue<double>(), w);
            int y1 = Px(box["y"]!.GetValue<double>() + box["height"]!.GetValue<double>(), h);
            for (var x = x0; x < x1; x++)
                for (var y = y0; y < y1; y++) mask[x, y] = true;
        }
        else if (region["polygon"] is JsonArray polygon)
        {
            var pts = polygon.Select(p => (X: p![0]!.GetValue<double>() * w, Y: p[1]!.GetValue<double>() * h)).ToArray();
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    // Ray casting from the pixel's centre.
                    double px = x + 0.5, py = y + 0.5;
                    var inside = false;
                    for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
                        if ((pts[i].Y > py) != (pts[j].Y > py)
                            && px < (pts[j].X - pts[i].X) * (py - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                            inside = !inside;
                    mask[x, y] = inside;
                }
        }
        return mask;

        static int Px(object? v, int size) => Math.Clamp((int)Math.Round((v is JsonNode n ? n.GetValue<double>() : (double)v!) * size), 0, size);
    }

    static void CopyWhere(Image<Rgba32> into, Image<Rgba32> from, bool[,] mask)
    {
        for (var y = 0; y < into.Height; y++)
            for (var x = 0; x < into.Width; x++)
                if (mask[x, y]) into[x, y] = from[x, y];
    }

    /// <summary>An edit: the prompt's change (hue from its words, tints from its colour words) inside the region, or everywhere.</summary>
    public static Image<Rgba32> Edit(Image<Rgba32> source, string prompt, JsonObject? region)
    {
        var image = source.Clone();
        var h = Hash(prompt);
        using var changed = image.Clone(c =>
        {
            c.Hue(h % 121 - 60f).Saturate(1.2f);
            TintByWords(c, prompt, 0.35f);
        });
        CopyWhere(image, changed, region is null ? Everything(image) : Mask(region, image.Width, image.Height));
        return image;
    }

    static bool[,] Everything(Image image)
    {
        var all = new bool[image.Width, image.Height];
        for (var x = 0; x < image.Width; x++)
            for (var y = 0; y < image.Height; y++) all[x, y] = true;
        return all;
    }

    /// <summary>An erase: the region filled from what surrounds it, smoothed in.</summary>
    public static Image<Rgba32> Erase(Image<Rgba32> source, JsonObject region)
    {
        var image = source.Clone();
        var mask = Mask(region, image.Width, image.Height);
        long r = 0, g = 0, b = 0, n = 0;
        // The ring just outside the region gives the fill.
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                if (mask[x, y]) continue;
                var near = false;
                for (var d = -6; d <= 6 && !near; d += 3)
                    near = mask[Math.Clamp(x + d, 0, image.Width - 1), y] || mask[x, Math.Clamp(y + d, 0, image.Height - 1)];
                if (!near) continue;
                var p = image[x, y];
                (r, g, b, n) = (r + p.R, g + p.G, b + p.B, n + 1);
            }
        var fill = n == 0 ? Average(image) : new Rgba32((byte)(r / n), (byte)(g / n), (byte)(b / n));
        using var patched = image.Clone();
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
                if (mask[x, y]) patched[x, y] = fill;
        patched.Mutate(c => c.GaussianBlur(8));
        CopyWhere(image, patched, mask);
        return image;
    }

    public static Image<Rgba32> Upscale(Image<Rgba32> source)
    {
        var scale = Math.Min(2.0, 4096.0 / Math.Max(source.Width, source.Height));
        return source.Clone(c => c.Resize((int)(source.Width * scale), (int)(source.Height * scale), KnownResamplers.Lanczos3));
    }

    public static Image<Rgba32> Enhance(Image<Rgba32> source, int creativity, string? prompt)
        => source.Clone(c =>
        {
            c.Contrast(1f + creativity / 250f).Saturate(1f + creativity / 200f).GaussianSharpen(0.5f + creativity / 50f);
            TintByWords(c, prompt, 0.1f);
        });

    /// <summary>The background is what joins the border and is near the border's typical colour; it becomes transparent.</summary>
    public static Image<Rgba32> RemoveBackground(Image<Rgba32> source)
    {
        var image = source.Clone();
        int w = image.Width, h = image.Height;
        var border = new List<Rgba32>();
        for (var x = 0; x < w; x++) { border.Add(image[x, 0]); border.Add(image[x, h - 1]); }
        for (var y = 0; y < h; y++) { border.Add(image[0, y]); border.Add(image[w - 1, y]); }
        byte Median(Func<Rgba32, byte> channel) => border.Select(channel).OrderBy(v => v).ElementAt(border.Count / 2);
        var bg = new Rgba32(Median(p => p.R), Median(p => p.G), Median(p => p.B));
        bool Near(Rgba32 p) => Math.Pow(p.R - bg.R, 2) + Math.Pow(p.G - bg.G, 2) + Math.Pow(p.B - bg.B, 2) < 60 * 60;

        var seen = new bool[w, h];
        var todo = new Stack<(int X, int Y)>();
        for (var x = 0; x < w; x++) { todo.Push((x, 0)); todo.Push((x, h - 1)); }
        for (var y = 0; y < h; y++) { todo.Push((0, y)); todo.Push((w - 1, y)); }
        while (todo.Count > 0)
        {
            var (x, y) = todo.Pop();
            if (x < 0 || y < 0 || x >= w || y >= h || seen[x, y] || !Near(image[x, y])) continue;
            seen[x, y] = true;
            image[x, y] = new Rgba32(0, 0, 0, 0);
            todo.Push((x + 1, y)); todo.Push((x - 1, y)); todo.Push((x, y + 1)); todo.Push((x, y - 1));
        }
        return image;
    }

    /// <summary>The picture on a wider or taller canvas, the new margins grown from a blurred copy of it.</summary>
    public static Image<Rgba32> Extend(Image<Rgba32> source, string aspect, string? prompt)
    {
        var parts = aspect.Split(':');
        var want = double.Parse(parts[0]) / double.Parse(parts[1]);
        var (w, h) = (source.Width, source.Height);
        var (cw, ch) = (double)w / h < want ? ((int)Math.Round(h * want), h) : (w, (int)Math.Round(w / want));
        var canvas = source.Clone(c =>
        {
            c.Resize(cw, ch).GaussianBlur(20).Brightness(0.95f);
            TintByWords(c, prompt, 0.2f);
        });
        canvas.Mutate(c => c.DrawImage(source, new Point((cw - w) / 2, (ch - h) / 2), 1f));
        return canvas;
    }

    public static Image<Rgba32> Adjust(Image<Rgba32> source, string look) => source.Clone(c =>
    {
        switch (look)
        {
            case "golden": c.Sepia(0.35f).Saturate(1.2f).Brightness(1.05f); break;
            case "nordic": c.Saturate(0.6f).Brightness(1.1f).Filter(Tint(new(200, 225, 255), 0.15f)); break;
            case "moody": c.Brightness(0.8f).Contrast(1.3f).Saturate(0.8f).Vignette(); break;
            case "vivid": c.Saturate(1.6f).Contrast(1.15f); break;
            case "faded": c.Contrast(0.7f).Brightness(1.1f).Saturate(0.7f); break;
            case "night": c.Brightness(0.45f).Saturate(0.7f).Filter(Tint(new(30, 50, 120), 0.3f)); break;
            case "matte": c.Contrast(0.8f).Filter(Tint(new(40, 40, 40), 0.12f)); break;
        }
    });

    /// <summary>A crop by fractions of the picture from its top left.</summary>
    public static Image<Rgba32> Crop(Image<Rgba32> source, double x, double y, double width, double height)
    {
        int x0 = (int)Math.Round(x * source.Width), y0 = (int)Math.Round(y * source.Height);
        int cw = Math.Max(1, Math.Min(source.Width - x0, (int)Math.Round(width * source.Width)));
        int ch = Math.Max(1, Math.Min(source.Height - y0, (int)Math.Round(height * source.Height)));
        return source.Clone(c => c.Crop(new Rectangle(x0, y0, cw, ch)));
    }

    public static Image<Rgba32> Flip(Image<Rgba32> source, string direction)
        => source.Clone(c => c.Flip(direction == "vertical" ? FlipMode.Vertical : FlipMode.Horizontal));

    /// <summary>A prompt read off the picture: its light, its shape and its two strongest colours.</summary>
    public static string Describe(Image<Rgba32> image, string? expert)
    {
        using var small = image.Clone(c => c.Resize(32, 32));
        var names = new Dictionary<string, int>();
        double sum = 0, sumSq = 0;
        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++)
            {
                var p = small[x, y];
                var l = (0.2126 * p.R + 0.7152 * p.G + 0.0722 * p.B) / 255;
                (sum, sumSq) = (sum + l, sumSq + l * l);
                var name = ColorName(p);
                names[name] = names.GetValueOrDefault(name) + 1;
            }
        var mean = sum / 1024;
        var spread = Math.Sqrt(Math.Max(0, sumSq / 1024 - mean * mean));
        var top = names.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).Take(2).ToList();
        var light = mean > 0.65 ? "bright" : mean < 0.35 ? "dim" : "softly lit";
        var shape = image.Width > image.Height * 1.2 ? "wide" : image.Height > image.Width * 1.2 ? "tall" : "square";
        var subject = expert switch
        {
            "interior" => "interior space", "masterplan" => "masterplan seen from above", "landscape" => "landscape",
            "plan" => "floor plan", "product" => "product shot", _ => "building exterior",
        };
        return $"A {light}, {shape} view of a {subject} in {string.Join(" and ", top)} tones, "
               + $"{(spread > 0.2 ? "crisp" : "gentle")} contrast, photorealistic architectural render";
    }

    static string ColorName(Rgba32 p)
    {
        float r = p.R / 255f, g = p.G / 255f, b = p.B / 255f;
        float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        if (max - min < 0.12f) return max > 0.8f ? "white" : max < 0.2f ? "black" : "grey";
        var hue = max == r ? 60 * ((g - b) / (max - min) % 6) : max == g ? 60 * ((b - r) / (max - min) + 2) : 60 * ((r - g) / (max - min) + 4);
        if (hue < 0) hue += 360;
        return hue switch
        {
            < 15 => "red", < 45 => "orange", < 70 => "yellow", < 160 => "green", < 195 => "teal", < 255 => "blue",
            < 290 => "purple", < 340 => "pink", _ => "red",
        };
    }

    /// <summary>
    /// A short video of the picture: the camera moves over it as asked (zoom, truck, pedestal, ...), by as much as
    /// the motion says, and crossfades into the end frame when there is one. Returns the JPEG frames.
    /// </summary>
    public static (List<byte[]> Frames, int Width, int Height) Frames(Image<Rgba32> source, Image<Rgba32>? end,
        string camera, string motion, int seconds, int fps)
    {
        var amount = motion switch { "subtle" => 0.08, "dynamic" => 0.3, _ => 0.16 };
        var moves = camera == "auto" ? ["zoom-in"] : camera.Split(',', StringSplitOptions.TrimEntries);
        var width = 320;
        var height = Math.Max(2, (int)Math.Round(320.0 * source.Height / source.Width / 2) * 2);
        using var endFrame = end?.Clone(c => c.Resize(width, height));
        var frames = new List<byte[]>();
        var count = seconds * fps;
        for (var i = 0; i < count; i++)
        {
            var t = count == 1 ? 1 : (double)i / (count - 1);
            double zoom = 0, dx = 0, dy = 0;
            foreach (var move in moves)
            {
                var along = amount * t;
                switch (move)
                {
                    case "zoom-in" or "dolly-in": zoom += along; break;
                    case "zoom-out" or "dolly-out": zoom += amount - along; break;
                    case "truck-right" or "pan-right" or "orbit-right": dx += along; break;
                    case "truck-left" or "pan-left" or "orbit-left": dx -= along; break;
                    case "pedestal-up" or "tilt-up": dy -= along; break;
                    case "pedestal-down" or "tilt-down": dy += along; break;
                }
            }
            // The window leaves room for the pans and shrinks as it zooms.
            var scale = 1 / (1 + amount) / (1 + zoom);
            var ww = source.Width * scale;
            var wh = source.Height * scale;
            var cx = Math.Clamp(source.Width / 2.0 + dx * source.Width, ww / 2, source.Width - ww / 2);
            var cy = Math.Clamp(source.Height / 2.0 + dy * source.Height, wh / 2, source.Height - wh / 2);
            var rect = new Rectangle((int)(cx - ww / 2), (int)(cy - wh / 2), Math.Max(1, (int)ww), Math.Max(1, (int)wh));
            using var frame = source.Clone(c => c.Crop(Rectangle.Intersect(rect, source.Bounds())).Resize(width, height));
            if (endFrame is not null && t > 0.7)
                frame.Mutate(c => c.DrawImage(endFrame, (float)((t - 0.7) / 0.3)));
            using var stream = new MemoryStream();
            frame.SaveAsJpeg(stream, new JpegEncoder { Quality = 80 });
            frames.Add(stream.ToArray());
        }
        return (frames, width, height);
    }
}
