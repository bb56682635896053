using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prilalor;
using Prilalor.Core.Auth;
using Prilalor.Core.Regions;

namespace Prilalor.Core.Mcp;

/// <summary>
/// A failure reported by prilalor, with its code and the credits involved when it names them.
/// </summary>
internal sealed class PrilalorException(string message, string? code = null, int? credits = null, Exception? inner = null)
    : Exception(message, inner)
{
    public string? Code { get; } = code;

    public int? Credits { get; } = credits;
}

/// <summary>
/// prilalor's tools, over the Model Context Protocol at <see cref="Endpoints.Mcp"/>. The exchange is one request and one answer,
/// which is why a single POST carries it.
/// </summary>
internal sealed class McpClient(HttpClient http, OAuthClient auth)
{
    // The transport and the dated revisions are tied together: only 2025-03-26 and later carry Streamable HTTP.
    private const string ProtocolVersion = "2025-06-18";

    /// <summary>
    /// Interlocked gives each request its own JSON-RPC id even when calls run concurrently.
    /// </summary>
    private int _nextId;

    /// <summary>
    /// Call a tool and return the structuredContent, which is the JSON the equivalent REST endpoint would have
    /// returned.
    /// </summary>
    public async Task<JsonElement> CallToolAsync(string name, object arguments, CancellationToken ct)
    {
        arguments = PrilalorApi.WithProject(name, arguments);

        string? token = await auth.AccessTokenAsync(ct).ConfigureAwait(false) ?? throw new PrilalorException(
            NextStep.SignIn, "SIGNED_OUT");

        (HttpStatusCode status, string body) = await PostAsync(name, arguments, token, ct).ConfigureAwait(false);

        // A token the server refuses is renewed once and the call sent again.
        if (status == HttpStatusCode.Unauthorized)
        {
            // rejected names the token that was refused, so the client can replace that one
            // instead of returning it again from its cache. A second 401 is not retried.
            // ReadResult turns it into the sign-in message.
            token = await auth.AccessTokenAsync(ct, forceRefresh: true, rejected: token).ConfigureAwait(false)
                    ?? throw new PrilalorException(NextStep.SignInAgain, "SIGNED_OUT");
            (status, body) = await PostAsync(name, arguments, token, ct).ConfigureAwait(false);
        }

        return ReadResult(status, body);
    }

    /// <summary>Sends one tool call and returns the status and body, answering nothing: that is the caller's.</summary>
    private async Task<(HttpStatusCode status, string body)> PostAsync(
        string name, object arguments, string token, CancellationToken ct)
    {
        int id = Interlocked.Increment(ref _nextId);
        string payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["method"] = "tools/call",
            ["params"] = new Dictionary<string, object?> { ["name"] = name, ["arguments"] = arguments },
        });

        using HttpRequestMessage req = new(HttpMethod.Post, Endpoints.Mcp)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // Streamable HTTP requires the client to accept both JSON and SSE. The server may answer
        // with either.
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Accept.ParseAdd("text/event-stream");
        req.Headers.Add("MCP-Protocol-Version", ProtocolVersion);

        using HttpResponseMessage response = await http.SendAsync(req, ct).ConfigureAwait(false);
        return (response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    /// <summary>Turns an HTTP response into the element the caller parses, or into prilalor's own messages.</summary>
    internal static JsonElement ReadResult(HttpStatusCode status, string body)
    {
        // HTTP status codes are checked before the body, so a 401, 429, 5xx or 403 never reaches
        // JSON parsing whatever the body holds.
        if (status == HttpStatusCode.Unauthorized)
        {
            throw new PrilalorException(NextStep.SignInAgain, "SIGNED_OUT");
        }

        if (status == (HttpStatusCode)429)
        {
            throw new PrilalorException("Too many prilalor requests this minute. Wait a moment and press Run again.",
                "RATE_LIMITED");
        }

        if ((int)status >= 500)
        {
            throw new PrilalorException($"prilalor is not answering right now ({(int)status}). Try again in a minute.",
                "UNAVAILABLE");
        }

        if (status == HttpStatusCode.Forbidden)
        {
            throw new PrilalorException(
                "This sign-in cannot render. Sign out, then sign in again and allow rendering.", "INSUFFICIENT_SCOPE");
        }

        string? message = JsonRpcMessage(body);
        if (message is null)
        {
            throw new PrilalorException($"prilalor sent an answer this version cannot read ({(int)status}).",
                "BAD_RESPONSE");
        }

        try
        {
            return ReadMessage(message);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new PrilalorException($"prilalor sent an answer this version cannot read ({(int)status}).",
                "BAD_RESPONSE", null, error);
        }
    }

    /// <summary>
    /// One JSON-RPC message out of either transport: a single JSON object as is, or a server-sent events stream
    /// from which the last message carrying an answer is taken.
    /// </summary>
    internal static string? JsonRpcMessage(string body)
    {
        // A body starting with "{" is taken as a plain JSON answer, and anything else is read as
        // an event stream.
        string trimmed = body.TrimStart();
        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            return trimmed;
        }

        string? answer = null;
        StringBuilder data = new();
        using StringReader lines = new(body);
        string? line;
        while ((line = lines.ReadLine()) is not null)
        {
            if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                if (data.Length > 0)
                {
                    data.Append('\n');
                }

                // The field value after "data:" is taken with leading spaces dropped. Multiple
                // data lines in one event are joined with newlines, as SSE specifies.
                data.Append(line.Substring(5).TrimStart());
            }
            else if (line.Length == 0 && data.Length > 0)
            {
                answer = Pick(data.ToString()) ?? answer;
                data.Clear();
            }
        }

        // The stream may end without a closing blank line, so the final event is handled here.
        if (data.Length > 0)
        {
            answer = Pick(data.ToString()) ?? answer;
        }

        return answer;
    }

    private static string? Pick(string data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            // Only messages carrying result or error count as answers. Unparsable data returns
            // null and is skipped.
            return document.RootElement.TryGetProperty("result", out _)
                   || document.RootElement.TryGetProperty("error", out _)
                ? data
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonElement ReadMessage(string message)
    {
        using JsonDocument document = JsonDocument.Parse(message);
        JsonElement root = document.RootElement;

        // A protocol error is a failure of the exchange; a tool error is a failure of the tool, which arrives
        // here as a result with isError set.
        if (root.TryGetProperty("error", out JsonElement protocol))
        {
            string detail = (protocol.TryGetProperty("message", out JsonElement m) ? m.GetString() : null)
                            ?? "prilalor refused the request.";
            throw new PrilalorException(detail, "RPC_ERROR");
        }

        JsonElement result = root.GetProperty("result");
        // The content is cloned because the document is disposed when this method returns, and a
        // returned element must outlive it.
        JsonElement content = result.TryGetProperty("structuredContent", out JsonElement structured)
            ? structured.Clone()
            : default;

        // Only a literal true counts as a failure. A missing isError, or a false one, means
        // success, and success must carry an object.
        if (!(result.TryGetProperty("isError", out JsonElement failed) && failed.ValueKind == JsonValueKind.True))
        {
            if (content.ValueKind != JsonValueKind.Object)
            {
                throw new PrilalorException("prilalor sent an answer this version cannot read.", "BAD_RESPONSE");
            }

            return content;
        }

        string? code = null;
        int? credits = null;
        if (content.ValueKind == JsonValueKind.Object && content.TryGetProperty("error", out JsonElement error))
        {
            code = error.TryGetProperty("code", out JsonElement c) ? c.GetString() : null;
            if (error.TryGetProperty("credits", out JsonElement k) && k.TryGetInt32(out int n))
            {
                credits = n;
            }
        }

        // The message comes from the first text item in content. The code and credits come from
        // structuredContent.error, when it is present.
        throw new PrilalorException(FirstText(result) ?? "prilalor refused the request.", code, credits);
    }

    private static string? FirstText(JsonElement result)
    {
        if (!result.TryGetProperty("content", out JsonElement content) || content.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (JsonElement item in content.EnumerateArray())
        {
            if (item.TryGetProperty("type", out JsonElement type) && type.GetString() == "text"
                && item.TryGetProperty("text", out JsonElement text))
            {
                return text.GetString();
            }
        }

        return null;
    }

}
