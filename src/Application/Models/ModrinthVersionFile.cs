namespace NovaLauncher.Application.Models;

public sealed record ModrinthVersionFile(string Url, string FileName, bool Primary, long Size, string? Sha1, string? Sha512);
