// Stand-in for the game (Minecraft) and for the Forge/NeoForge installers: two tiny Java programs
// compiled at first use with the machine's javac (JAVA_HOME or PATH). The game records the
// arguments it was started with in {gameDir}/stand-in-launch.txt and exits 0; when
// {gameDir}/crash-next-launch exists it writes a crash report with an OutOfMemoryError and exits 1.
// The installer writes the version JSON packed in its jar into {dir}/versions/{id}/{id}.json.
using System.Diagnostics;

namespace NovaLauncher.Stubs;

public static class GameStandIn
{
    public const string GameMainClass = "standin.Game";
    public const string InstallerMainClass = "standin.Installer";

    private const string GameSource = """
        package standin;

        import java.nio.charset.StandardCharsets;
        import java.nio.file.*;
        import java.text.SimpleDateFormat;
        import java.util.*;

        public final class Game {
            public static void main(String[] args) throws Exception {
                Path gameDir = Paths.get(".");
                for (int i = 0; i + 1 < args.length; i++) {
                    if (args[i].equals("--gameDir")) gameDir = Paths.get(args[i + 1]);
                }
                Path crashMarker = gameDir.resolve("crash-next-launch");
                if (Files.exists(crashMarker)) {
                    Files.delete(crashMarker);
                    Path reports = Files.createDirectories(gameDir.resolve("crash-reports"));
                    String time = new SimpleDateFormat("yyyy-MM-dd_HH.mm.ss").format(new Date());
                    String report = "---- Minecraft Crash Report ----\n// Stand-in game\n\nDescription: Out of memory\n\n"
                        + "java.lang.OutOfMemoryError: Java heap space\n";
                    Files.write(reports.resolve("crash-" + time + "-client.txt"), report.getBytes(StandardCharsets.UTF_8));
                    System.err.println("java.lang.OutOfMemoryError: Java heap space");
                    System.exit(1);
                }
                Files.write(gameDir.resolve("stand-in-launch.txt"), Arrays.asList(args), StandardCharsets.UTF_8);
                System.out.println("Stand-in game ran with " + args.length + " arguments.");
            }
        }
        """;

    private const string InstallerSource = """
        package standin;

        import java.io.*;
        import java.nio.charset.StandardCharsets;
        import java.nio.file.*;
        import java.util.regex.*;

        public final class Installer {
            public static void main(String[] args) throws Exception {
                if (args.length != 2 || !args[0].equals("--installClient")) {
                    System.err.println("Usage: --installClient <minecraft folder>");
                    System.exit(2);
                }
                ByteArrayOutputStream bytes = new ByteArrayOutputStream();
                try (InputStream in = Installer.class.getResourceAsStream("/version.json")) {
                    byte[] buffer = new byte[8192];
                    for (int read; (read = in.read(buffer)) > 0; ) bytes.write(buffer, 0, read);
                }
                String json = new String(bytes.toByteArray(), StandardCharsets.UTF_8);
                String id = field(json, "id"), parent = field(json, "inheritsFrom");
                Path dir = Paths.get(args[1]);
                if (!Files.exists(dir.resolve("versions").resolve(parent).resolve(parent + ".jar"))) {
                    System.err.println("Minecraft " + parent + " is not installed in " + dir);
                    System.exit(1);
                }
                Path target = Files.createDirectories(dir.resolve("versions").resolve(id)).resolve(id + ".json");
                Files.write(target, json.getBytes(StandardCharsets.UTF_8));
                System.out.println("Installed " + id);
            }

            private static String field(String json, String name) {
                Matcher match = Pattern.compile("\"" + name + "\"\\s*:\\s*\"([^\"]+)\"").matcher(json);
                if (!match.find()) throw new IllegalStateException("version.json has no " + name);
                return match.group(1);
            }
        }
        """;

    private static readonly Lazy<Dictionary<string, byte[]>> Classes = new(Compile);

    /// <summary>
    /// A class file of the stand-ins, e.g. "standin/Game.class".
    /// </summary>
    public static byte[] ClassFile(string entryName) => Classes.Value[entryName];

    public static byte[] Manifest(string? mainClass) =>
        System.Text.Encoding.UTF8.GetBytes("Manifest-Version: 1.0\r\n" + (mainClass is null ? string.Empty : $"Main-Class: {mainClass}\r\n") + "\r\n");

    private static Dictionary<string, byte[]> Compile()
    {
        var work = Directory.CreateTempSubdirectory("nova-stand-in-");
        try
        {
            var sources = Directory.CreateDirectory(Path.Combine(work.FullName, "src", "standin"));
            File.WriteAllText(Path.Combine(sources.FullName, "Game.java"), GameSource);
            File.WriteAllText(Path.Combine(sources.FullName, "Installer.java"), InstallerSource);
            var output = Path.Combine(work.FullName, "classes");
            var startInfo = new ProcessStartInfo(FindJavac())
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // Class files for Java 8, so any Java the launcher picks can run them.
            foreach (var argument in new[] { "--release", "8", "-nowarn", "-d", output, Path.Combine(sources.FullName, "Game.java"), Path.Combine(sources.FullName, "Installer.java") })
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var javac = Process.Start(startInfo)!;
            var errors = javac.StandardError.ReadToEndAsync();
            javac.StandardOutput.ReadToEnd();
            javac.WaitForExit();
            if (javac.ExitCode != 0)
            {
                throw new InvalidOperationException("javac failed: " + errors.Result);
            }

            return Directory.GetFiles(Path.Combine(output, "standin"))
                .ToDictionary(file => "standin/" + Path.GetFileName(file), File.ReadAllBytes);
        }
        finally
        {
            work.Delete(recursive: true);
        }
    }

    private static string FindJavac()
    {
        var name = OperatingSystem.IsWindows() ? "javac.exe" : "javac";
        var folders = new List<string>();
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } javaHome)
        {
            folders.Add(Path.Combine(javaHome, "bin"));
        }

        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return folders.Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("The game stand-in needs a JDK: set JAVA_HOME or put javac on PATH.");
    }
}
