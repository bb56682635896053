/*
 * Runs the OAuth authorization-code sign-in with PKCE through the browser and a LoopbackListener,
 * then keeps the access token fresh with refresh-token grants, saving sessions through TokenStore.
 * SignInAsync opens the authorize URL, waits for the callback, exchanges the code and saves the
 * tokens. AccessTokenAsync returns a stored token while it has more than a minute left; otherwise
 * it starts or joins one shared RefreshAsync task. A generation counter under _gate ties each
 * sign-in and refresh to the session it began with: SignOut and each kept sign-in bump it, and
 * work begun under an older value does not write. The store lock, taken through HoldSessionAsync,
 * orders token writes with other windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Prilalor.Core.Mcp;

namespace Prilalor.Core.Auth
{
    internal sealed class OAuthClient
    {
        const string ClientId = Endpoints.ClientId;
        static readonly string Resource = Endpoints.Resource;
        static readonly string AuthorizeEndpoint = Endpoints.Authorize;
        static readonly string TokenEndpoint = Endpoints.Token;

        public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

        // How long to wait for another window holding the saved session.
        internal static TimeSpan LockWait { get; set; } = TimeSpan.FromSeconds(130);

        // Refresh errors that mean the saved session is over.
        static readonly HashSet<string> Ended
            = new HashSet<string>(StringComparer.Ordinal) { "invalid_grant", "invalid_client" };

        readonly HttpClient _http;
        readonly TokenStore _store;
        readonly Action<string> _openBrowser;
        readonly object _gate = new object();
        /// <summary>
        /// A refresh or sign-in that began under an earlier value discards its result instead of
        /// saving.
        /// </summary>
        int _generation;
        /// <summary>
        /// Only the latest SignInAsync call may save; earlier concurrent calls fail when they
        /// finish.
        /// </summary>
        int _signInAttempt;
        /// <summary>
        /// The shared refresh task and the generation it was started for; both are read and
        /// replaced only under _gate.
        /// </summary>
        Task<string> _refresh;
        int _refreshGeneration;

        public OAuthClient(HttpClient http, TokenStore store)
            : this(http, store, OpenBrowser)
        {
        }

        internal OAuthClient(HttpClient http, TokenStore store, Action<string> openBrowser)
        {
            _http = http;
            _store = store;
            _openBrowser = openBrowser;
        }

        public async Task<StoredSession> SignInAsync(CancellationToken ct)
        {
            int attempt, generation;
            lock (_gate)
            {
                // Taking the attempt number and generation at the start lets the final save tell
                // whether a newer sign-in or a sign-out happened meanwhile.
                attempt = ++_signInAttempt;
                generation = _generation;
                StoredSession saved = _store.Load();
                if (saved.ClientId != ClientId)
                {
                    saved.ClientId = ClientId;
                    _store.Save(saved);
                }
            }

            // The listener must exist before the authorize URL is built, because its assigned port
            // is part of the redirect URI. Disposing it afterwards frees the port.
            using (var listener = new LoopbackListener())
            {
                // The verifier stays in memory and is sent only with the token request; the
                // browser sees its SHA-256 challenge and the random state.
                string verifier = Pkce.NewVerifier();
                string state = Pkce.NewState();
                _openBrowser(AuthorizeUrl(ClientId, listener.RedirectUri, state, Pkce.Challenge(verifier)));
                // The linked source adds SignInTimeout to the caller's token. The filter below
                // tells the two apart, so a timeout becomes a SignInException while the caller's
                // own cancellation stays an OperationCanceledException.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(SignInTimeout);
                    IReadOnlyDictionary<string, string> answer;
                    try
                    {
                        answer = await listener.WaitAsync(state, timeout.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new SignInException("Sign-in timed out. Select Sign in to try again.");
                    }

                    if (!answer.TryGetValue("state", out string given) || !LoopbackListener.SameState(given, state))
                        throw new SignInException("The sign-in did not come from this Rhino. Select Sign in again.");
                    // An error in the callback wins over any code sent with it; access_denied gets
                    // its own message.
                    if (answer.TryGetValue("error", out string error))
                        throw new SignInException(error == "access_denied"
                            ? "prilalor was not allowed. Select Sign in to try again."
                            : "Sign-in failed (" + error + "). Select Sign in to try again.");
                    if (!answer.TryGetValue("code", out string code))
                        throw new SignInException("Sign-in returned no code. Select Sign in again.");

                    // Uses ct but not the sign-in timeout, so the exchange is not cut short by
                    // time already spent waiting in the browser.
                    var (status, body) = await PostTokenAsync(new Dictionary<string, string>
                    {
                        ["grant_type"] = "authorization_code",
                        ["code"] = code,
                        ["redirect_uri"] = listener.RedirectUri,
                        ["client_id"] = ClientId,
                        ["code_verifier"] = verifier,
                        ["resource"] = Resource,
                    }, ct).ConfigureAwait(false);
                    if (status < 200 || status > 299)
                        throw new SignInException($"prilalor refused the sign-in ({status}). Select Sign in again.");
                    // Parsing before the lock means a malformed answer throws without touching the
                    // stored session.
                    JsonElement tokens = ParseTokens(body);

                    // With orNothing true, failing to get the store lock lets the sign-in save
                    // without it instead of failing.
                    using (await HoldSessionAsync(ct, true).ConfigureAwait(false))
                    {
                        lock (_gate)
                        {
                            // Checked under _gate so no sign-out or newer sign-in can come between
                            // this test and the save.
                            ct.ThrowIfCancellationRequested();
                            if (attempt != _signInAttempt || generation != _generation)
                                throw new SignInException("This sign-in was not kept: prilalor was signed out, or another sign-in started. Select Sign in to try again.");
                            // Bumping the generation makes any refresh still running for the old
                            // session drop its result.
                            _generation++;
                            // Reloads instead of reusing the earlier snapshot, so fields saved
                            // meanwhile, such as AccountLabel, are kept.
                            StoredSession session = _store.Load();
                            session.ClientId = ClientId;
                            Apply(session, tokens);
                            _store.Save(session);
                            return session;
                        }
                    }
                }
            }
        }

        public void SignOut()
        {
            lock (_gate)
                SignOutLocked();
        }

        /// <summary>
        /// Callers must hold _gate. ClientId is kept while tokens and label are cleared, and
        /// MinValue makes Fresh fail at once.
        /// </summary>
        void SignOutLocked()
        {
            _generation++;
            StoredSession session = _store.Load();
            session.AccessToken = null;
            session.RefreshToken = null;
            session.AccountLabel = null;
            session.AccessTokenExpires = DateTimeOffset.MinValue;
            _store.Save(session);
        }

        /// <summary>
        /// Builds a code-flow request with an S256 challenge, the random state and the resource;
        /// offline_access in the scope asks for a refresh token.
        /// </summary>
        internal static string AuthorizeUrl(string clientId, string redirectUri, string state, string challenge)
        {
            var query = new Dictionary<string, string>
            {
                ["response_type"] = "code",
                ["client_id"] = clientId,
                ["redirect_uri"] = redirectUri,
                ["scope"] = "offline_access renders:read renders:create projects:write library:write",
                ["state"] = state,
                ["code_challenge"] = challenge,
                ["code_challenge_method"] = "S256",
                ["resource"] = Resource,
            };
            return AuthorizeEndpoint + "?" + Form(query);
        }

        /// <summary>
        /// Returns status and body for any HTTP answer, error statuses included, so RefreshAsync
        /// can read an OAuth error body.
        /// </summary>
        async Task<(int Status, string Body)> PostTokenAsync(Dictionary<string, string> form, CancellationToken ct)
        {
            using (var content = new FormUrlEncodedContent(form))
            using (HttpResponseMessage res = await _http.PostAsync(TokenEndpoint, content, ct).ConfigureAwait(false))
            {
                string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                return ((int)res.StatusCode, body);
            }
        }

        /// <summary>
        /// Accepts only a JSON object with an access_token; anything else, invalid JSON included,
        /// ends in BAD_RESPONSE. Clone keeps the element usable after the document is disposed.
        /// </summary>
        static JsonElement ParseTokens(string body)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("access_token", out _))
                        return doc.RootElement.Clone();
                }
            }
            catch (JsonException)
            {
            }
            throw new PrilalorException("prilalor sent a sign-in answer this version cannot read.", "BAD_RESPONSE", null, null);
        }

        /// <summary>
        /// A missing or non-Int32 expires_in counts as 3600 seconds; e.g. expires_in 600 gives
        /// UtcNow plus ten minutes. The refresh token is replaced only by a non-empty one, so a
        /// response without one keeps the old token.
        /// </summary>
        internal static void Apply(StoredSession session, JsonElement tokens)
        {
            session.AccessToken = tokens.GetProperty("access_token").GetString();
            int seconds = tokens.TryGetProperty("expires_in", out JsonElement expiresIn)
                          && expiresIn.TryGetInt32(out int given) ? given : 3600;
            session.AccessTokenExpires = DateTimeOffset.UtcNow.AddSeconds(seconds);
            if (tokens.TryGetProperty("refresh_token", out JsonElement refresh))
            {
                string token = refresh.GetString();
                if (!string.IsNullOrEmpty(token))
                    session.RefreshToken = token;
            }
        }

        /// <summary>
        /// EscapeDataString escapes both key and value, so a space becomes %20 rather than '+'.
        /// </summary>
        static string Form(Dictionary<string, string> q)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in q)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value));
            }
            return sb.ToString();
        }

        static void OpenBrowser(string url)
        {
            Desktop.Open(url);
        }

        // A fresh access token, renewing it when needed; one renewal runs at a
        // time and callers share it.
        public async Task<string> AccessTokenAsync(CancellationToken ct, bool forceRefresh = false, string rejected = null)
        {
            // Reads the store without taking _gate; a token with more than a minute left is
            // returned as it is.
            StoredSession session = _store.Load();
            if (!forceRefresh && Fresh(session))
                return session.AccessToken;
            // With no refresh token or client id nothing can be renewed, and null is returned.
            if (string.IsNullOrEmpty(session.RefreshToken) || session.ClientId == null)
                return null;
            Task<string> refresh;
            lock (_gate)
            {
                // A new refresh starts when none exists, the last has finished, or it belongs to
                // an older generation. Otherwise this caller joins the running task, even one
                // started with other forceRefresh or rejected values.
                if (_refresh == null || _refresh.IsCompleted || _refreshGeneration != _generation)
                {
                    int generation = _generation;
                    _refreshGeneration = generation;
                    // RefreshAsync takes no cancellation token, so one caller giving up does not
                    // abort a renewal others wait on.
                    _refresh = Task.Run(() => RefreshAsync(generation, forceRefresh, rejected));
                }
                refresh = _refresh;
            }
            // Cancelling ct ends only this caller's wait; the shared task keeps running.
            return await WaitAsync(refresh, ct).ConfigureAwait(false);
        }

        async Task<string> RefreshAsync(int generation, bool force, string rejected)
        {
            // With orNothing false, failing to get the store lock throws UNAVAILABLE rather than
            // refreshing without it.
            using (await HoldSessionAsync(CancellationToken.None, false).ConfigureAwait(false))
            {
                StoredSession session = _store.Load();
                // Checked again after the lock wait, since a sign-out or sign-in may have happened
                // meanwhile.
                if (!IsCurrent(generation))
                    return Usable(session);
                string sent = session.RefreshToken;
                if (string.IsNullOrEmpty(sent) || session.ClientId == null)
                    return Usable(session);
                // Another window may have renewed while this one waited. A forced refresh skips
                // the request only when the stored token differs from the rejected one; e.g.
                // rejected 'A' and stored 'B' returns 'B' with no request.
                if (Fresh(session) && (!force || rejected != null && session.AccessToken != rejected))
                    return session.AccessToken;

                var (status, body) = await PostTokenAsync(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = sent,
                    ["client_id"] = session.ClientId,
                    ["resource"] = Resource,
                }, CancellationToken.None).ConfigureAwait(false);
                bool ok = status >= 200 && status <= 299;
                JsonElement tokens = ok ? ParseTokens(body) : default;

                lock (_gate)
                {
                    StoredSession current = _store.Load();
                    // A sign-out or new sign-in during the request wins, and the answer is
                    // dropped.
                    if (generation != _generation)
                        return Usable(current);
                    // A changed stored refresh token means a renewal already happened elsewhere,
                    // so the answer to the old token is not saved over it.
                    if (current.RefreshToken != sent)
                        return Usable(current);
                    if (ok)
                    {
                        Apply(current, tokens);
                        _store.Save(current);
                        return current.AccessToken;
                    }
                    // Only invalid_grant or invalid_client on a 400 or 401 signs out; e.g. a 400
                    // with invalid_request keeps the session and returns null below.
                    if ((status == 400 || status == 401) && Ended.Contains(ErrorCode(body) ?? ""))
                    {
                        SignOutLocked();
                        return null;
                    }
                }
                if (status == 429)
                    throw new PrilalorException("prilalor is busy right now and could not renew your sign-in. Wait a moment and try again.", "RATE_LIMITED", null, null);
                // A 5xx, or a failure status below 400 such as a 3xx, becomes UNAVAILABLE; any
                // other 4xx falls through to null.
                if (status >= 500 || status < 400)
                    throw new PrilalorException($"prilalor is not answering right now ({status}). Try again in a minute.", "UNAVAILABLE", null, null);
                return null;
            }
        }

        /// <summary>
        /// An IOException from the store lock is handled two ways. With orNothing a Released is
        /// returned and the caller goes on without the lock; otherwise it becomes UNAVAILABLE.
        /// </summary>
        async Task<IDisposable> HoldSessionAsync(CancellationToken ct, bool orNothing)
        {
            try
            {
                return await _store.LockAsync(LockWait, ct).ConfigureAwait(false);
            }
            catch (IOException) when (orNothing)
            {
                return new Released();
            }
            catch (IOException)
            {
                throw new PrilalorException("Another Rhino window is renewing your prilalor sign-in. Try again in a minute.", "UNAVAILABLE", null, null);
            }
        }

        bool IsCurrent(int generation)
        {
            lock (_gate)
                return generation == _generation;
        }

        /// <summary>
        /// More than one minute must be left; e.g. a token expiring 30 seconds from now counts as
        /// stale.
        /// </summary>
        static bool Fresh(StoredSession session)
            => !string.IsNullOrEmpty(session.AccessToken)
               && session.AccessTokenExpires > DateTimeOffset.UtcNow.AddMinutes(1);

        static string Usable(StoredSession session)
            => Fresh(session) ? session.AccessToken : null;

        /// <summary>
        /// Invalid JSON, a non-object body or an error that is not a string gives null.
        /// </summary>
        static string ErrorCode(string body)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    return doc.RootElement.ValueKind == JsonValueKind.Object
                           && doc.RootElement.TryGetProperty("error", out JsonElement error)
                           && error.ValueKind == JsonValueKind.String
                        ? error.GetString()
                        : null;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gives up waiting on ct without cancelling the task. RunContinuationsAsynchronously keeps
        /// this method's continuation from running inline inside the call that cancels ct.
        /// </summary>
        static async Task<T> WaitAsync<T>(Task<T> task, CancellationToken ct)
        {
            if (!ct.CanBeCanceled || task.IsCompleted)
                return await task.ConfigureAwait(false);
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (ct.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                    throw new OperationCanceledException(ct);
            }
            // Awaited again to surface the task's own result or exception.
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Returned by HoldSessionAsync when it goes on without the lock; disposing it does
        /// nothing.
        /// </summary>
        sealed class Released : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
