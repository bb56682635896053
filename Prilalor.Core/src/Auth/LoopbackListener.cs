/*
 * Receives the browser redirect that ends an OAuth sign-in, on a port the system picks on the
 * loopback address. The constructor starts listening at once, so Port and RedirectUri are valid
 * before the browser is sent there. WaitAsync accepts one connection at a time and hands each to
 * AnswerAsync. AnswerAsync reads only the request line with ReadRequestTarget, parses its query
 * with ParseQuery, checks the state with SameState and writes a small HTML page with RespondAsync.
 * Only a callback carrying the expected state ends the wait; other requests get a 404 or 400 page
 * and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Prilalor.Core.Auth
{
    internal sealed class LoopbackListener : IDisposable
    {
        public const string CallbackPath = "/callback";

        readonly TcpListener _listener;

        public LoopbackListener()
        {
            // Port 0 lets the operating system choose a free port, and binding to Loopback keeps
            // the listener off other network interfaces.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
        }

        /// <summary>
        /// Reads the port actually bound, since the constructor asked for 0.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string RedirectUri => $"http://127.0.0.1:{Port}{CallbackPath}";

        // How long one connection may take to send its request line.
        static internal TimeSpan RequestPatience { get; set; }
            = TimeSpan.FromSeconds(5);

        // Returns the first callback request that carries our state; anything
        // else is answered and the wait continues. Cancellation stops the
        // listener and ends the wait.
        public async Task<IReadOnlyDictionary<string, string>> WaitAsync(
            string state, CancellationToken ct)
        {
            // Stopping the listener is how a pending AcceptTcpClientAsync gets interrupted; the
            // registration is removed when the using block ends.
            using (ct.Register(() => _listener.Stop()))
            {
                for (;;)
                {
                    TcpClient client;
                    // When Stop runs, the pending accept fails; the filter turns only that case
                    // into a cancellation, so accept failures without cancellation still
                    // propagate.
                    try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(ct);
                    }
                    // Each connection is closed after one answer, matching the Connection: close
                    // header RespondAsync sends.
                    using (client)
                    {
                        // Null means the connection was not the expected callback, or it timed out
                        // or failed, so the loop waits for the next one.
                        var result = await AnswerAsync(client, state, ct).ConfigureAwait(false);
                        if (result != null) return result;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the parsed query only for a /callback request whose state matches, whether it
        /// holds a code or an error. Anything else is answered and gives null. A request line that
        /// is late or a failed connection gives null with no answer.
        /// </summary>
        static async Task<Dictionary<string, string>> AnswerAsync(TcpClient client,
                                                                  string state, CancellationToken ct)
        {
            string target;
            Stream stream;
            try
            {
                stream = client.GetStream();
                Task<string> read = ReadRequestTarget(stream);
                // Races the read against RequestPatience so one idle connection cannot hold up the
                // loop. The delay also ends early on cancellation, which is then rethrown, while a
                // plain timeout returns null.
                if (read != await Task.WhenAny(read, Task.Delay(RequestPatience, ct)).ConfigureAwait(false))
                {
                    // The abandoned read may still fault; observe it.
                    _ = read.ContinueWith(t => t.Exception,
                        TaskContinuationOptions.OnlyOnFaulted);
                    ct.ThrowIfCancellationRequested();
                    return null;
                }
                target = await read.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException
                                       or ObjectDisposedException)
            {
                return null;
            }

            // Only the path before '?' is compared, ordinally; e.g. '/favicon.ico' or '/Callback'
            // gets a 404.
            if (target.Split('?')[0] != CallbackPath)
            {
                await RespondAsync(stream, 404, "").ConfigureAwait(false);
                return null;
            }
            var query = ParseQuery(target);
            string given;
            // A missing or wrong state gets a 400 page and the wait goes on, so a stray callback
            // does not end the sign-in.
            if (!query.TryGetValue("state", out given) || !SameState(given, state))
            {
                await RespondAsync(stream, 400, NotOursPage()).ConfigureAwait(false);
                return null;
            }
            // The page reports success only when a code arrived and no error did; the query is
            // returned either way.
            bool accepted = query.ContainsKey("code") && !query.ContainsKey("error");
            await RespondAsync(stream, 200, Page(accepted)).ConfigureAwait(false);
            return query;
        }

        /// <summary>
        /// Hashes both strings with SHA-256 so the loop runs over two 32-byte arrays of equal
        /// length. It ORs the XOR of every byte pair, so all bytes are always visited. Null or
        /// empty on either side is never a match, so two empty states do not pass.
        /// </summary>
        static internal bool SameState(string given, string expected)
        {
            if (string.IsNullOrEmpty(given) || string.IsNullOrEmpty(expected)) return false;
            using (var sha = SHA256.Create())
            {
                byte[] a = sha.ComputeHash(Encoding.UTF8.GetBytes(given));
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(expected));
                int diff = 0;
                for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
                return diff == 0;
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        // The target of one request: "GET /callback?... HTTP/1.1" gives
        // "/callback?...". A request line without a target gives "/".
        static internal async Task<string> ReadRequestTarget(Stream stream)
        {
            var buffer = new byte[8192];
            int read = 0;
            // Stops at the blank line that ends the headers, when the peer closes, or at 8192
            // bytes. The whole buffer is decoded again after each read, so a terminator split
            // across two reads is still found.
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer, read, buffer.Length - read)
                                    .ConfigureAwait(false);
                if (n == 0) break;
                read += n;
                if (Encoding.ASCII.GetString(buffer, 0, read).Contains("\r\n\r\n"))
                    break;
            }
            string[] line = Encoding.ASCII.GetString(buffer, 0, read)
                                    .Split(new[] { "\r\n" }, StringSplitOptions.None)[0]
                                    .Split(' ');
            // An empty read yields one empty token and so also falls to '/', which fails the path
            // check in AnswerAsync.
            return line.Length >= 2 ? line[1] : "/";
        }

        internal static Dictionary<string, string> ParseQuery(string target)
        {
            // Ordinal: "code" must never meet "CODE"; a bare flag ("&error",
            // no "=") gets an empty value.
            var q = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = target.IndexOf('?');
            if (i < 0) return q;
            // Splits after the first '?' and turns '+' into a space before percent-decoding, so
            // '%2B' still decodes to '+'. A later duplicate key overwrites an earlier one; e.g.
            // '?a=1&a=2' gives a = '2'.
            foreach (string pair in target.Substring(i + 1).Split('&'))
            {
                // Empty segments from '&&' or a trailing '&' are skipped.
                if (pair.Length == 0) continue;
                int e = pair.IndexOf('=');
                string key = Uri.UnescapeDataString((e < 0 ? pair : pair.Substring(0, e))
                                                    .Replace('+', ' '));
                string value = e < 0 ? "" : Uri.UnescapeDataString(pair.Substring(e + 1)
                                                    .Replace('+', ' '));
                q[key] = value;
            }
            return q;
        }

        /// <summary>
        /// Writes a complete HTTP/1.1 response whose Content-Length counts the UTF-8 bytes of the
        /// body. Write failures are swallowed, so answering a closed connection never ends the
        /// wait.
        /// </summary>
        static async Task RespondAsync(Stream stream, int status, string html)
        {
            byte[] body = Encoding.UTF8.GetBytes(html);
            string head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 400 ? "Bad Request" : "Not Found")}\r\n"
                         + "Content-Type: text/html; charset=utf-8\r\n"
                         + $"Content-Length: {body.Length}\r\n" + "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            try
            {
                await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
                await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException
                                       or ObjectDisposedException)
            {
                // The browser has gone; nothing is listening any more.
            }
        }

        /// <summary>
        /// AnswerAsync passes true only when it saw a code and no error.
        /// </summary>
        internal static string Page(bool ok)
            => Html(ok
                ? "<h1>prilalor is connected</h1><p>Go back to Rhino. You can close this tab.</p>"
                : "<h1>prilalor was not connected</h1><p>Go back to Rhino and select Sign in again.</p>");

        internal static string NotOursPage()
            => Html("<h1>prilalor was not connected</h1><p>This sign-in link is not for this prilalor window.</p>");

        /// <summary>
        /// Wraps a fragment in a minimal page with inline styling; every caller passes a fixed
        /// string.
        /// </summary>
        static string Html(string body)
            => "<!doctype html><meta charset=utf-8><title>prilalor</title><body style=\""
             + "font:16px system-ui;margin:20vh auto;max-width:28rem;text-align:center\">"
             + body + "</body>";
    }
}
