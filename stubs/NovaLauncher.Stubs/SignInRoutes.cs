// Stand-in for the Microsoft / Xbox Live / Minecraft services sign-in chain: the OAuth 2.0
// device-code and token endpoints, Xbox user authentication, XSTS authorization, the Minecraft
// login with Xbox and the Minecraft profile. A device code is approved after one pending poll;
// it grants only the one test account below and refuses every token it did not issue.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Web;

namespace NovaLauncher.Stubs;

/// <summary>
/// Registers the sign-in routes on a RouteTable and keeps the issued tokens and device codes in
/// dictionaries that the handlers capture. A token is therefore valid only on the registration that
/// issued it, and each step of the chain accepts only the token kind made by the step before.
/// Unlike the real services, tokens never expire, despite the expires_in and NotAfter values sent.
/// </summary>
public static class SignInRoutes
{
    public const string ClientId = "stub-client";
    public const string AuthorityPath = "/signin/oauth";
    public const string XboxUserAuthPath = "/signin/xbox/user/authenticate";
    public const string XstsAuthPath = "/signin/xsts/authorize";
    public const string MinecraftServicesPath = "/signin/minecraft";
    public const string PlayerName = "StubPlayer";
    public const string PlayerUuid = "5b7e2c1a9f3d4e6b8a0c1d2e3f405162";
    private const string UserHash = "4242424242";

    public static void Register(RouteTable routes)
    {
        // Issued tokens and their kind; device codes and the polls still answered "pending".
        var tokens = new ConcurrentDictionary<string, string>();
        var deviceCodes = new ConcurrentDictionary<string, int>();
        string Issue(string kind)
        {
            var token = kind + "-" + Guid.NewGuid().ToString("N");
            tokens[token] = kind;
            return token;
        }

        bool Has(
            string? token,
            string kind) => token is not null && tokens.TryGetValue(token, out var issued) && issued == kind;
        StubResponse MicrosoftTokens() => StubResponse.Json(new
        {
            token_type = "Bearer",
            scope = "XboxLive.signin offline_access",
            expires_in = 3600,
            access_token = Issue("microsoft"),
            refresh_token = Issue("refresh")
        });
        StubResponse XboxToken(string kind) => StubResponse.Json(new
        {
            IssueInstant = DateTimeOffset.UtcNow,
            NotAfter = DateTimeOffset.UtcNow.AddHours(16),
            Token = Issue(kind),
            DisplayClaims = new { xui = new[] { new { uhs = UserHash } } }
        });

        routes.MapPost(AuthorityPath + "/devicecode", request =>
        {
            var form = HttpUtility.ParseQueryString(request.Body);
            if (form["client_id"] != ClientId)
            {
                return OAuthError("invalid_client", "Unknown client id.");
            }

            if (form["scope"]?.Split(' ').Contains("XboxLive.signin") != true)
            {
                return OAuthError("invalid_scope", "The XboxLive.signin scope is required.");
            }

            var deviceCode = Guid.NewGuid().ToString("N");
            var userCode = deviceCode[..8].ToUpperInvariant();
            var link = request.BaseUrl + AuthorityPath + "/link";
            deviceCodes[deviceCode] = 1;
            return StubResponse.Json(new
            {
                device_code = deviceCode,
                user_code = userCode,
                verification_uri = link,
                expires_in = 900,
                interval = 1,
                message = $"To sign in, open {link} and enter the code {userCode}."
            });
        });

        routes.MapGet(AuthorityPath + "/link", _ => StubResponse.Text("Stand-in sign-in page: every code is approved after one poll."));

        routes.MapPost(AuthorityPath + "/token", request =>
        {
            var form = HttpUtility.ParseQueryString(request.Body);
            if (form["client_id"] != ClientId)
            {
                return OAuthError("invalid_client", "Unknown client id.");
            }

            switch (form["grant_type"])
            {
                case "urn:ietf:params:oauth:grant-type:device_code":
                    var deviceCode = form["device_code"] ?? string.Empty;
                    if (!deviceCodes.TryGetValue(deviceCode, out var pendingPolls))
                    {
                        return OAuthError("expired_token", "The device code is unknown or already used.");
                    }

                    if (pendingPolls > 0)
                    {
                        deviceCodes[deviceCode] = pendingPolls - 1;
                        return OAuthError("authorization_pending", "The code has not been entered yet.");
                    }

                    deviceCodes.TryRemove(deviceCode, out _);
                    return MicrosoftTokens();
                case "refresh_token":
                    // Refresh tokens are used once; a new one comes with each answer.
                    var refreshToken = form["refresh_token"];
                    return Has(refreshToken, "refresh") && tokens.TryRemove(refreshToken!, out _)
                        ? MicrosoftTokens()
                        : OAuthError("invalid_grant", "The refresh token is not valid.");
                default:
                    return OAuthError("unsupported_grant_type", "Unsupported grant type.");
            }
        });

        routes.MapPost(XboxUserAuthPath, request =>
        {
            var ticket = Get(Json(request), "Properties", "RpsTicket");
            return ticket is not null && ticket.StartsWith("d=", StringComparison.Ordinal) && Has(ticket[2..], "microsoft")
                ? XboxToken("xbox")
                : StubResponse.Text(string.Empty, 401);
        });

        routes.MapPost(XstsAuthPath, request =>
        {
            var body = Json(request);
            if (Get(body, "RelyingParty") != "rp://api.minecraftservices.com/")
            {
                return StubResponse.Text(string.Empty, 400);
            }

            return Has(Get(body, "Properties", "UserTokens", "0"), "xbox")
                ? XboxToken("xsts")
                : StubResponse.Text(string.Empty, 401);
        });

        routes.MapPost(MinecraftServicesPath + "/authentication/login_with_xbox", request =>
        {
            const string prefix = "XBL3.0 x=" + UserHash + ";";
            var identityToken = Get(Json(request), "identityToken");
            if (identityToken is null || !identityToken.StartsWith(prefix, StringComparison.Ordinal) || !Has(identityToken[prefix.Length..], "xsts"))
            {
                return MinecraftError(request, "Invalid identity token.");
            }

            return StubResponse.Json(new
            {
                username = Guid.NewGuid().ToString(),
                access_token = Issue("minecraft"),
                token_type = "Bearer",
                expires_in = 86400
            });
        });

        routes.MapGet(MinecraftServicesPath + "/minecraft/profile", request =>
        {
            var authorization = request.Headers["Authorization"];
            if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal) || !Has(authorization[7..], "minecraft"))
            {
                return MinecraftError(request, "Invalid access token.");
            }

            // The real profile answer also carries a capes array, which this stub leaves out.
            return StubResponse.Json(new
            {
                id = PlayerUuid,
                name = PlayerName,
                skins = new[]
                {
                    new { id = "stub-skin", state = "ACTIVE", url = request.BaseUrl + MinecraftServicesPath + "/textures/stubplayer", variant = "CLASSIC" }
                }
            });
        });
    }

    private static StubResponse OAuthError(string error, string description) =>
        StubResponse.Json(new { error, error_description = description }, 400);

    private static StubResponse MinecraftError(StubRequest request, string message) =>
        StubResponse.Json(new { path = request.Path, errorType = "UNAUTHORIZED", error = "UNAUTHORIZED", errorMessage = message }, 401);

    private static JsonElement Json(StubRequest request)
    {
        try
        {
            using var document = JsonDocument.Parse(request.Body);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// The string at a path of property names (or array indexes), or null.
    /// </summary>
    private static string? Get(JsonElement element, params string[] path)
    {
        foreach (var step in path)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(step, out var child))
            {
                element = child;
            }
            else if (element.ValueKind == JsonValueKind.Array && int.TryParse(step, out var index) && index < element.GetArrayLength())
            {
                element = element[index];
            }
            else
            {
                return null;
            }
        }

        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }
}
