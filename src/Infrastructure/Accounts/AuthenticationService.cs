/*
 * Keeps the list of Minecraft accounts in a JSON file store, signs Microsoft accounts in, and
 * renews their tokens before a launch. Every write to the list goes through ChangeAsync, which
 * under a one-slot semaphore reads the whole list, applies a delegate and writes the list back.
 * Microsoft sign-in polls the device-code flow at the configured authority, then
 * SignInToMinecraftAsync chains Xbox user auth, XSTS, the Minecraft services login and the profile
 * fetch, and SaveSignedInAsync merges the result by Minecraft UUID. GetLaunchAccountAsync picks an
 * account and, when its Microsoft token is near expiry, refreshes it through the same chain. Every
 * HTTP call goes through SendAsync, and Ensure turns answers outside 2xx into exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Application.Models;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Configuration;
using NovaLauncher.Infrastructure.Files;

namespace NovaLauncher.Infrastructure.Accounts;

/// <summary>
/// The stored accounts, kept in accounts.json in the config directory, and the Microsoft sign-in
/// chain (device code, Xbox Live, XSTS, Minecraft services) at the <see cref="LauncherOptions" />
/// addresses.
/// </summary>
public sealed partial class AuthenticationService(
    IAppDataService appDataService,
    HttpClient httpClient,
    IOptions<LauncherOptions> options) : IAuthenticationService
{
    /// <summary>
    /// Sent with both the device-code request and the refresh; offline_access is the OAuth scope
    /// that makes the token endpoint return a refresh token.
    /// </summary>
    private const string Scope = "XboxLive.signin offline_access";
    /// <summary>
    /// Passed to JsonContent.Create because, without options, it applies the web defaults and
    /// camel-cases names; with plain options the anonymous objects keep their names, and the login
    /// body's lowercase identityToken keeps its case too.
    /// </summary>
    private static readonly JsonSerializerOptions PlainJson = new();

    // A token this close to its expiry is renewed before a launch.
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The whole account list is one JSON file; each reader treats a null read as an empty list.
    /// </summary>
    private readonly JsonFileStore<List<MinecraftAccount>> _store = new(Path.Combine(appDataService.Paths.ConfigDirectory, "accounts.json"));
    /// <summary>
    /// One-slot semaphore that serializes the read-modify-write cycles in ChangeAsync, so two
    /// concurrent changes in this service cannot overwrite each other's result.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Reads the store directly, outside the gate, so it does not wait for a change in progress.
    /// </summary>
    public async Task<IReadOnlyList<MinecraftAccount>> GetAccountsAsync(
        CancellationToken cancellationToken = default) =>
        await _store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];

    public async Task<MinecraftAccount> AddOfflineAsync(string username, CancellationToken cancellationToken = default)
    {
        // Null becomes empty, which the pattern then rejects; surrounding spaces are dropped
        // before the check, so " Steve " is stored as "Steve".
        username = username?.Trim() ?? string.Empty;
        // Validation runs before the gate is taken, so a bad name never touches the file.
        if (!OfflineNamePattern().IsMatch(username))
        {
            throw new ArgumentException("An offline name is 3 to 16 letters, digits or underscores.");
        }

        return await ChangeAsync(accounts =>
        {
            // The duplicate check is case-insensitive and limited to offline accounts: "steve"
            // clashes with an offline "Steve" but not with a Microsoft account of that name.
            if (accounts.Any(account => account.AccountType == AccountType.Offline &&
                                        account.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"An offline account named {username} already exists.");
            }

            var account = new MinecraftAccount
            {
                AccountType = AccountType.Offline,
                Username = username,
                MinecraftUuid = OfflineUuid(username),
                IsDefault = accounts.Count == 0
            };
            accounts.Add(account);
            return account;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MinecraftAccount> SignInWithMicrosoftAsync(
        Func<DeviceCodeInfo, Task> showCode,
        CancellationToken cancellationToken = default)
    {
        var clientId = RequireClientId();
        var authority = options.Value.MicrosoftAuthorityUrl.TrimEnd('/');
        var code = await PostFormAsync(authority + "/devicecode", new() { ["client_id"] = clientId, ["scope"] = Scope }, cancellationToken).ConfigureAwait(false);
        Ensure(code, "Microsoft sign-in");
        var deviceCode = Require(code.Body, "device_code");
        // The caller shows the user code and the link; polling starts only after this task
        // completes.
        await showCode(new DeviceCodeInfo(
            Require(code.Body, "user_code"),
            Require(code.Body, "verification_uri"),
            GetString(code.Body, "message") ?? string.Empty)).ConfigureAwait(false);

        // Defaults of 5 s between polls and a 900 s lifetime apply when the answer omits those
        // numbers or gives non-integer ones.
        var interval = TimeSpan.FromSeconds(GetInt(code.Body, "interval") ?? 5);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(GetInt(code.Body, "expires_in") ?? 900);
        // The loop ends only by returning a saved account or by throwing.
        while (true)
        {
            // Waits before every poll, including the first; a cancelled token ends the loop with
            // an exception.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            var token = await PostFormAsync(authority + "/token", new()
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["client_id"] = clientId,
                ["device_code"] = deviceCode
            }, cancellationToken).ConfigureAwait(false);

            var error = GetString(token.Body, "error");
            // A pending answer keeps polling until the deadline; after it, the pending answer
            // falls through and ends in an exception from Ensure or Require, since it carries no
            // access token.
            if (error == "authorization_pending" && DateTimeOffset.UtcNow < deadline)
            {
                continue;
            }

            // Each slow_down adds 5 s to the interval for every later poll, e.g. 5 s becomes 10 s,
            // then 15 s.
            if (error == "slow_down")
            {
                interval += TimeSpan.FromSeconds(5);
                continue;
            }

            // Any other error answer, such as a denied request or an expired code, throws here
            // with the server's description.
            Ensure(token, "Microsoft sign-in");
            // The refresh token may be absent; the account is then stored without one, and
            // GetLaunchAccountAsync asks for a new sign-in once the Minecraft token nears expiry.
            var signedIn = await SignInToMinecraftAsync(
                Require(token.Body, "access_token"),
                GetString(token.Body, "refresh_token"),
                cancellationToken).ConfigureAwait(false);
            return await SaveSignedInAsync(signedIn, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task SetDefaultAsync(Guid id, CancellationToken cancellationToken = default) =>
        ChangeAsync(accounts =>
        {
            // An unknown id throws inside the delegate, before ChangeAsync writes, so the file is
            // left untouched.
            if (accounts.All(account => account.Id != id))
            {
                throw new InvalidOperationException("The account no longer exists.");
            }

            foreach (var account in accounts)
            {
                // Exactly one account ends up as the default; all others are cleared.
                account.IsDefault = account.Id == id;
            }

            // The value is unused; ChangeAsync only needs some result.
            return true;
        }, cancellationToken);

    public Task RemoveAsync(Guid id, CancellationToken cancellationToken = default) =>
        ChangeAsync(accounts =>
        {
            var removed = accounts.Find(account => account.Id == id);
            // Removing the default promotes the first remaining account, so a non-empty list keeps
            // a default; an unknown id changes nothing, but the list is still written back.
            if (removed is not null && accounts.Remove(removed) && removed.IsDefault && accounts.Count > 0)
            {
                accounts[0].IsDefault = true;
            }

            return removed is not null;
        }, cancellationToken);

    public async Task<MinecraftAccount> GetLaunchAccountAsync(
        Guid? accountId,
        CancellationToken cancellationToken = default)
    {
        var accounts = await GetAccountsAsync(cancellationToken).ConfigureAwait(false);
        // An explicit id must exist; without one the default account is used, then the first
        // account, and an empty list throws.
        var account = accountId is { } id
            ? accounts.FirstOrDefault(candidate => candidate.Id == id) ?? throw new InvalidOperationException("The chosen account no longer exists.")
            : accounts.FirstOrDefault(candidate => candidate.IsDefault) ?? accounts.FirstOrDefault() ??
              throw new InvalidOperationException("Add an account on the Accounts page before playing.");

        // Offline accounts need no token; a Microsoft account is used as it is only when valid,
        // holding a token, and expiring more than five minutes from now. A null expiry makes the
        // comparison false and forces a refresh.
        if (account.AccountType == AccountType.Offline ||
            (account.IsValid && !string.IsNullOrEmpty(account.AccessToken) && account.TokenExpiresAt > DateTimeOffset.UtcNow + ExpiryMargin))
        {
            return account;
        }

        var signInAgain = $"The Microsoft sign-in of {account.Username} has expired; sign in again on the Accounts page.";
        // Without a refresh token, the only way back is a new device-code sign-in.
        if (string.IsNullOrEmpty(account.RefreshToken))
        {
            throw new InvalidOperationException(signInAgain);
        }

        // The refresh asks for the same scope, so the answer can carry a new refresh token as well
        // as a new access token.
        var token = await PostFormAsync(options.Value.MicrosoftAuthorityUrl.TrimEnd('/') + "/token", new()
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = RequireClientId(),
            ["refresh_token"] = account.RefreshToken,
            ["scope"] = Scope
        }, cancellationToken).ConfigureAwait(false);

        // A refused refresh token is final: the account stays listed but signed out.
        if (GetString(token.Body, "error") is not null)
        {
            // The stored copy is found again by id inside the gate and only its IsValid flag
            // changes; its tokens stay as stored.
            await ChangeAsync(list =>
            {
                var stored = list.Find(candidate => candidate.Id == account.Id);
                if (stored is not null)
                {
                    stored.IsValid = false;
                }

                return stored;
            }, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(signInAgain);
        }

        // An answer outside 2xx that has no error field still throws here.
        Ensure(token, "Microsoft token refresh");
        // A refresh answer without a new refresh token keeps the old one.
        var renewed = await SignInToMinecraftAsync(
            Require(token.Body, "access_token"),
            GetString(token.Body, "refresh_token") ?? account.RefreshToken,
            cancellationToken).ConfigureAwait(false);
        // The renewed account is merged into the stored entry by Minecraft UUID, so the stored id
        // and default flag are kept and that entry is returned.
        return await SaveSignedInAsync(renewed, cancellationToken).ConfigureAwait(false);
    }

    private async Task<MinecraftAccount> SignInToMinecraftAsync(
        string microsoftToken,
        string? refreshToken,
        CancellationToken cancellationToken)
    {
        var settings = options.Value;
        // Step 1 trades the Microsoft access token for an Xbox Live user token.
        var xbox = await PostJsonAsync(settings.XboxUserAuthUrl, new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + microsoftToken },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT"
        }, cancellationToken).ConfigureAwait(false);
        Ensure(xbox, "Xbox Live sign-in");

        // Step 2 trades the Xbox user token for an XSTS token whose relying party is the Minecraft
        // services.
        var xsts = await PostJsonAsync(settings.XstsAuthUrl, new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { Require(xbox.Body, "Token") } },
            RelyingParty = "rp://api.minecraftservices.com/",
            TokenType = "JWT"
        }, cancellationToken).ConfigureAwait(false);
        Ensure(xsts, "Xbox Live authorization");
        // The user hash is the uhs of the first xui claim; a missing or empty claim array throws.
        var userHash =
            xsts.Body.TryGetProperty("DisplayClaims", out var claims) &&
            claims.TryGetProperty("xui", out var xui) &&
            xui.ValueKind == JsonValueKind.Array && xui.GetArrayLength() > 0
                ? Require(xui[0], "uhs")
                : throw new InvalidDataException("The Xbox Live answer has no user hash.");

        var services = settings.MinecraftServicesUrl.TrimEnd('/');
        // Step 3 sends the user hash and the XSTS token in the form "XBL3.0 x={hash};{token}" and
        // gets back the Minecraft access token.
        var login = await PostJsonAsync(services + "/authentication/login_with_xbox", new
        {
            identityToken = $"XBL3.0 x={userHash};{Require(xsts.Body, "Token")}"
        }, cancellationToken).ConfigureAwait(false);
        Ensure(login, "Minecraft sign-in");
        var accessToken = Require(login.Body, "access_token");

        // Step 4 fetches the profile with the Minecraft token as a bearer token.
        using var profileRequest = new HttpRequestMessage(HttpMethod.Get, services + "/minecraft/profile");
        profileRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var profile = await SendAsync(profileRequest, cancellationToken).ConfigureAwait(false);
        // A 404 is checked before Ensure, so it gives the ownership message instead of a generic
        // HTTP error.
        if (profile.Status == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException("This Microsoft account does not own Minecraft.");
        }

        Ensure(profile, "Minecraft profile");
        // Only the first skin is read; with none, skin stays default(JsonElement), and GetString
        // then yields null for both skin fields.
        var skin = profile.Body.TryGetProperty("skins", out var skins) && skins.ValueKind == JsonValueKind.Array && skins.GetArrayLength() > 0
            ? skins[0]
            : default;
        // A new entity with a fresh Guid; SaveSignedInAsync decides whether it or an existing
        // entry is kept.
        return new MinecraftAccount
        {
            AccountType = AccountType.Microsoft,
            Username = Require(profile.Body, "name"),
            MinecraftUuid = Require(profile.Body, "id"),
            SkinUrl = GetString(skin, "url"),
            SkinVariant = GetString(skin, "variant"),
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            TokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(GetInt(login.Body, "expires_in") ?? 86400),
            IsValid = true
        };
    }

    /// <summary>
    /// Stores a signed-in account: one already listed with the same Minecraft UUID is updated.
    /// </summary>
    private Task<MinecraftAccount> SaveSignedInAsync(MinecraftAccount signedIn, CancellationToken cancellationToken) =>
        ChangeAsync(accounts =>
        {
            // The match is by UUID, ignoring case, and only among Microsoft accounts.
            var existing = accounts.Find(account => account.AccountType == AccountType.Microsoft &&
                                                    string.Equals(account.MinecraftUuid, signedIn.MinecraftUuid, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // A brand-new account becomes the default only when the list was empty.
                signedIn.IsDefault = accounts.Count == 0;
                accounts.Add(signedIn);
                return signedIn;
            }

            // The stored Id, IsDefault and AccountType stay; every other field from the sign-in is
            // copied over, and IsValid is set back to true after a refused refresh.
            existing.Username = signedIn.Username;
            existing.SkinUrl = signedIn.SkinUrl;
            existing.SkinVariant = signedIn.SkinVariant;
            existing.AccessToken = signedIn.AccessToken;
            existing.RefreshToken = signedIn.RefreshToken;
            existing.TokenExpiresAt = signedIn.TokenExpiresAt;
            existing.IsValid = true;
            return existing;
        }, cancellationToken);

    private async Task<T> ChangeAsync<T>(Func<List<MinecraftAccount>, T> change, CancellationToken cancellationToken)
    {
        // If cancellation hits while waiting, the gate is never taken and the finally block is not
        // reached, because the try has not begun.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reading inside the gate lets the change see the latest saved list.
            var accounts = await _store.ReadAsync(cancellationToken).ConfigureAwait(false) ?? [];
            var result = change(accounts);
            // The write happens only when the delegate returns; an exception from it leaves the
            // file as it was.
            await _store.WriteAsync(accounts, cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A blank or missing client id stops both sign-in and refresh before any request is sent.
    /// </summary>
    private string RequireClientId() =>
        string.IsNullOrWhiteSpace(options.Value.MicrosoftClientId)
            ? throw new InvalidOperationException("Microsoft sign-in is not configured.")
            : options.Value.MicrosoftClientId;

    private async Task<(HttpStatusCode Status, JsonElement Body)> PostFormAsync(
        string url,
        Dictionary<string, string> fields,
        CancellationToken cancellationToken)
    {
        // FormUrlEncodedContent sends the fields as application/x-www-form-urlencoded, the body
        // form OAuth token endpoints take.
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(fields) };
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(HttpStatusCode Status, JsonElement Body)> PostJsonAsync(
        string url,
        object body,
        CancellationToken cancellationToken)
    {
        // The Xbox services expect the property names exactly as written (PascalCase).
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: PlainJson) };
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Every call asks for JSON, whatever its content type.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read whatever the status, so Ensure can report error fields.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(text);
            // Clone detaches the root from the document, which is disposed when this block ends.
            return (response.StatusCode, document.RootElement.Clone());
        }
        catch (JsonException)
        {
            // A non-JSON body, an empty one included, yields default(JsonElement); GetString and
            // GetInt then return null, and Ensure falls back to the HTTP status.
            return (response.StatusCode, default);
        }
    }

    private static void Ensure((HttpStatusCode Status, JsonElement Body) result, string step)
    {
        // Any status from 200 to 299 passes; e.g. 400 or 401 goes on to build a message.
        if ((int)result.Status is >= 200 and < 300)
        {
            return;
        }

        // Reasons are tried in this order: error_description, error, errorMessage, the Xbox XErr
        // code, then the status, e.g. "Minecraft profile failed: HTTP 500.". XErr is matched by
        // its raw JSON text, so only an unquoted number hits the named cases.
        var reason = GetString(result.Body, "error_description") ?? GetString(result.Body, "error") ?? GetString(result.Body, "errorMessage") ??
            (result.Body.ValueKind == JsonValueKind.Object && result.Body.TryGetProperty("XErr", out var xboxError)
                ? xboxError.GetRawText() switch
                {
                    "2148916233" => "this Microsoft account has no Xbox profile yet",
                    "2148916235" => "Xbox Live is not available in this account's country",
                    "2148916238" => "a child account must be added to a Microsoft family by an adult",
                    var other => "Xbox Live error " + other
                }
                : $"HTTP {(int)result.Status}");
        throw new InvalidOperationException($"{step} failed: {reason}.");
    }

    /// <summary>
    /// A missing or non-string field throws InvalidDataException naming the field.
    /// </summary>
    private static string Require(JsonElement element, string name) =>
        GetString(element, name) ?? throw new InvalidDataException($"The sign-in answer has no \"{name}\".");

    /// <summary>
    /// Returns null for non-object elements, missing properties and non-string values; e.g. a
    /// numeric "id" gives null.
    /// </summary>
    private static string? GetString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Returns null unless the property is a number that fits in Int32; e.g. 3600 gives 3600, while
    /// 3.5 or the string "3600" gives null.
    /// </summary>
    private static int? GetInt(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : null;

    /// <summary>
    /// The UUID the game gives an offline player: the name-based (version 3, MD5) UUID of
    /// "OfflinePlayer:" + name, without dashes.
    /// </summary>
    private static string OfflineUuid(string username)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        // Sets the high nibble of byte 6 to 3, the version of a name-based MD5 UUID.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        // Sets the top two bits of byte 8 to 10, the RFC 4122 variant.
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        // Yields 32 lowercase hex characters with no dashes.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Only 3 to 16 ASCII letters, digits or underscores match; "Ab" and "Bad-Name" fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_]{3,16}$")]
    private static partial Regex OfflineNamePattern();
}
