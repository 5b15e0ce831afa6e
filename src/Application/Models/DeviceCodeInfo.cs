namespace NovaLauncher.Application.Models;

/// <summary>
/// What the user needs to finish a Microsoft device-code sign-in in a browser.
/// </summary>
public sealed record DeviceCodeInfo(string UserCode, string VerificationUri, string Message);
