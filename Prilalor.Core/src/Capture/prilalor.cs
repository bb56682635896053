using System;
using System.Security.Cryptography;
using System.Text;

namespace Prilalor.Core.Capture
{
    static internal class DepthMap
    {
        /// <summary>
        /// The nearest depth maps to 255 and the farthest to Far. 0 is kept for background and NaN,
        /// so Far stays above zero to keep the two apart.
        /// </summary>
        public const byte Near = 255;
        public const byte Far = 24;
        public const float ClearedDepth = 0.99999f;

        // How background pixels are told apart: a negative share means the
        // cleared depth, zero means none, and a positive share picks whichever
        // extreme of Z has the pixel count closest to that share of the frame.
        public static Func<float, bool> BackgroundTest(float[] z,
                                                       double backgroundShare)
        {
            if (backgroundShare < 0)
                return v => v >= ClearedDepth;
            if (backgroundShare == 0 || z.Length == 0)
                return _ => false;
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            foreach (float v in z)
            {
                if (float.IsNaN(v)) continue;
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            // lo > hi only when every value was NaN.
            if (lo > hi) return _ => false;   // nothing but NaN: nothing to declare
            int nLo = 0, nHi = 0;
            foreach (float v in z)
            {
                if (v == lo) nLo++;
                if (v == hi) nHi++;
            }
            double declared = backgroundShare * z.Length;
            // Ties go to the far extreme. Example: 100 pixels and share 0.3 give declared 30; with
            // nHi 28 and nLo 40, hi is picked.
            float pick = Math.Abs(nHi - declared) <= Math.Abs(nLo - declared)
                         ? hi : lo;
            return v => v == pick;
        }

        // Maps Z to bytes: background and NaN stay 0, the nearest depth is 255
        // and the farthest Far. Perspective depth inside [0, 1] is made linear
        // first when the clip planes allow it.
        public static byte[] FromZ(float[] z, Func<float, bool> isBackground,
                                   bool perspective, double near, double far)
        {
            int n = z.Length;
            var d = new double[n];
            bool fits = true;
            for (int i = 0; i < n; i++)
            {
                float v = z[i];
                if (float.IsNaN(v) || isBackground(v)) { d[i] = double.NaN; continue; }
                d[i] = v;
                if (v < 0f || v > 1f) fits = false;
            }
            // Linearising needs every kept value inside [0, 1] and 0 < near < far. Otherwise raw Z
            // is scaled as it is.
            bool withRange = perspective && fits && near > 0 && far > near;
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                if (double.IsNaN(d[i])) continue;
                // Example: with near 1 and far 100, d 0 gives 1 and d 1 gives 100.
                if (withRange) d[i] = Linear(d[i], near, far);
                if (d[i] < lo) lo = d[i];
                if (d[i] > hi) hi = d[i];
            }
            var bytes = new byte[n];
            if (lo > hi) return bytes;
            double span = hi - lo;
            for (int i = 0; i < n; i++)
            {
                double v = d[i];
                if (double.IsNaN(v)) continue;
                // A flat image (span 0) maps every kept pixel to 255.
                double t = span <= 0 ? 0 : (v - lo) / span;
                // Example: t 0 gives 255 and t 1 gives 24. t 0.5 gives 139.5, which Math.Round's
                // default to-even rounding makes 140.
                bytes[i] = (byte)Math.Round(Near - t * (Near - Far));
            }
            return bytes;
        }

        // Perspective depth in [0, 1] to linear distance between the near and
        // far planes.
        public static double Linear(double d, double near, double far)
            => near * far / (far - d * (far - near));
    }
}

namespace Prilalor.Core.Auth
{
    static internal class Pkce
    {
        // verifier and state: 32 and 16 random bytes, unpadded base64url
        public static string NewVerifier()
            => Base64Url(RandomBytes(32));

        /// <summary>
        /// This S256 challenge is the SHA-256 of the ASCII verifier as unpadded base64url. It must
        /// match the code_verifier later sent with the token request.
        /// </summary>
        public static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        public static string NewState()
            => Base64Url(RandomBytes(16));

        /// <summary>
        /// 32 bytes become 43 characters and 16 bytes become 22.
        /// </summary>
        static internal string Base64Url(byte[] bytes)
            => Convert.ToBase64String(bytes)
                      .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(b);
            return b;
        }
    }
}
