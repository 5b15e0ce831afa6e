// Stand-in for the launcher's own update server: the feed naming the latest launcher build and
// the package download (a zip of an install folder, made here in code).
using System.Security.Cryptography;
using System.Text;

namespace NovaLauncher.Stubs;

public static class UpdateRoutes
{
    public const string FeedPath = "/launcher/latest.json";

    /// <summary>
    /// The version the feed offers; tests set a newer one to serve an update.
    /// </summary>
    public static string LatestVersion { get; set; } = "1.0.0";

    public static void Register(RouteTable routes)
    {
        routes.MapGet(FeedPath, request =>
        {
            var version = LatestVersion;
            var package = CreatePackage(version);
            return StubResponse.Json(new
            {
                version,
                packageUrl = $"packages/{Uri.EscapeDataString(version)}.zip",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
                size = package.Length,
                releaseNotes = $"Changes in {version}.",
                releaseNotesUrl = $"{request.BaseUrl}/launcher/notes/{Uri.EscapeDataString(version)}"
            });
        });
        routes.MapGet("/launcher/packages/{file}", request => request["file"].EndsWith(".zip", StringComparison.Ordinal)
            ? StubResponse.Bytes(CreatePackage(request["file"][..^4]), "application/zip")
            : StubResponse.NotFound(request.Path));
    }

    /// <summary>
    /// The install folder of build <paramref name="version" />: an executable stand-in and a
    /// version file. Fixed entry times keep the bytes (and so the checksum) the same on each call.
    /// </summary>
    private static byte[] CreatePackage(string version) => StubFiles.Zip(
        ("NovaLauncher.App.exe", Encoding.UTF8.GetBytes("launcher build " + version)),
        ("version.txt", Encoding.UTF8.GetBytes(version)));
}
