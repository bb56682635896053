using System;

namespace Prilalor.Core.Capture;

/// <summary>
/// What a reference line means, without yet knowing whether its target exists: parsing and
/// existence are different errors. A row is a file, a remote https image, unusable or unsupported.
/// </summary>
internal enum ImageSourceKind
{
    /// <summary>Nothing usable on the row: empty, or quotes with nothing inside.</summary>
    None,
    /// <summary>A bare name or a file URI's local path.</summary>
    File,
    /// <summary>An absolute https address: fetched as an input.</summary>
    Url,
    /// <summary>A scheme that is not https or file, or text that is no absolute URI: refused.</summary>
    Unsupported,
}

/// <summary>One parsed reference line; <see cref="Value"/> is the unquoted text.</summary>
internal readonly record struct ImageSource(ImageSourceKind Kind, string Value)
{
    /// <summary>
    /// One reference line to what it points at: trimmed and unquoted, then read as a file unless it
    /// holds "://", in which case an https address is a URL, a file URI is its local path, and
    /// anything else is unsupported.
    /// </summary>
    public static ImageSource Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new ImageSource(ImageSourceKind.None, "");
        // Quotes are stripped from both ends, including unmatched ones, and the text is trimmed
        // again in case there were spaces inside the quotes.
        var v = text.Trim().Trim('"', '\'').Trim();
        if (v.Length == 0) return new ImageSource(ImageSourceKind.None, "");
        // Without "://" the text is always a file, even a relative or malformed path.
        if (v.IndexOf("://", StringComparison.Ordinal) < 0)
            return new ImageSource(ImageSourceKind.File, v);
        if (!Uri.TryCreate(v, UriKind.Absolute, out var uri))
            return new ImageSource(ImageSourceKind.Unsupported, v);
        // An https URI without a host is refused, and AbsoluteUri gives the URI's normalised
        // spelling.
        if (uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0)
            return new ImageSource(ImageSourceKind.Url, uri.AbsoluteUri);
        // A file URI resolves to its local path.
        if (uri.IsFile) return new ImageSource(ImageSourceKind.File, uri.LocalPath);
        // Covers http, ftp and any other scheme that is not https or file.
        return new ImageSource(ImageSourceKind.Unsupported, v);
    }
}
