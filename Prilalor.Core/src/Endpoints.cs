/*
 * Resolves the service URLs once, when the type is first initialised. The MCP and OAuth bases come
 * from environment variables when those are set, and from the hosted defaults otherwise.
 */
namespace Prilalor.Core;

/// <summary>
/// prilalor's hosted MCP and OAuth endpoints. PRILALOR_MCP_URL and PRILALOR_AUTH_URL point them
/// elsewhere, such as at the stand-in under stubs/RenderService.
/// </summary>
internal static class Endpoints
{
    public static readonly string Mcp = Setting("PRILALOR_MCP_URL", "https://mcp.render.example/mcp");
    public static readonly string Resource = Mcp; // RFC 9728 resource indicator

    /// <summary>
    /// This must stay declared above Authorize, Token and Register, because static initialisers run
    /// in textual order.
    /// </summary>
    private static readonly string Auth = Setting("PRILALOR_AUTH_URL", "https://api.render.example/api/auth/oauth2");
    public static readonly string Authorize = $"{Auth}/authorize";
    public static readonly string Token = $"{Auth}/token";
    public static readonly string Register = $"{Auth}/register";
    public const string ClientId = "https://render.example/grasshopper/oauth-client.json";
    public const string Help = "https://render.example/grasshopper";
    public const string ClientName = "prilalor for Grasshopper";

    public const string Scopes =
        "offline_access renders:read renders:create projects:write library:write";

    public const int MaxInFlight = 2;
    public const string RegisteredRedirect = "http://127.0.0.1/callback";

    /// <summary>
    /// An unset or empty variable falls back to the hosted value. Trailing slashes are trimmed, so
    /// a base ending "oauth2/" still gives Authorize ending "oauth2/authorize", with one slash.
    /// </summary>
    private static string Setting(string name, string hosted)
        => Environment.GetEnvironmentVariable(name) is { Length: > 0 } set ? set.TrimEnd('/') : hosted;
}
