// Stand-in for the outside web services the launcher calls (see the *Routes classes): starts StubServer on 127.0.0.1 and serves until stopped.
using System.Globalization;
using NovaLauncher.Stubs;

var port = 5055;
if (args.Length > 0 && !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port))
{
    Console.Error.WriteLine("Usage: NovaLauncher.Stubs [port]   (default 5055, 0 picks a free port)");
    return 2;
}

using var server = StubServer.Start(port);
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();

Console.WriteLine($"Stub server listening on {server.BaseUrl}/ (Ctrl+C to stop). Point the launcher at it with:");
foreach (var (name, value) in StubServer.LauncherSettings(server.BaseUrl))
{
    Console.WriteLine($"  NOVA_LAUNCHER_Launcher__{name}={value}");
}

await stopped.Task;
return 0;
