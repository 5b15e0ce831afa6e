/*
 * Downloadable file: url, file name, primary flag and optional SHA-1 string.
 */
namespace NovaLauncher.Application.Models;

public sealed record ModrinthVersionFile(string Url, string FileName, bool Primary, string? Sha1);
