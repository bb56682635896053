using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Prilalor.Core.Capture;

/// <summary>
/// How a capture's identity is spelled: the parts with numbers written culture-invariantly, so a
/// key never changes with the user's culture.
/// </summary>
internal static class CaptureKey
{
    /// <summary>
    /// The parts, spelled invariantly and joined by a unit separator, hashed with SHA-256 and cut to
    /// 12 bytes of lowercase hex. Doubles and floats get the round-trip "R" spelling.
    /// </summary>
    public static string Of(params object?[] parts)
    {
        // Unit separator, so ("a","bc") and ("ab","c") hash differently; a null part and an empty
        // string spell the same.
        var material = string.Join("\x1F", parts.Select(p => p switch
        {
            null => "",
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => p.ToString()!,
        }));
        using var sha = SHA256.Create();
        // 12 bytes make a 24-character hex key.
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(material))
            .Take(12).Select(b => b.ToString("x2")));
    }
}
