/*
 * Manages the local game folder: it finds a Java runtime, brings files in line with a manifest by
 * SHA-256, and starts the game process. The constructor creates the root folder and runs java
 * -version, reading the version from the first line the process writes to stderr. SyncAsync has to
 * run before Start so that the classpath entries exist on disk. Start relies on Java being
 * non-null, which callers check first.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;

namespace DorviRix.Launcher;

public sealed class GameFolder
{
    public GameFolder(string root)
    {
        Root = Directory.CreateDirectory(root).FullName;
        // JAVA_HOME is used only when it is set and non-empty; otherwise the bare name java is
        // left to the PATH search.
        var java = Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } home ? Path.Combine(home, "bin", "java") : "java";
        try
        {
            using var process = Process.Start(new ProcessStartInfo(java, "-version") { RedirectStandardError = true })!;
            // The first line reads like: openjdk version "17.0.15" 2025-04-15
            var line = process.StandardError.ReadLine() ?? string.Empty;
            // Takes the text between the first pair of quotes, so the line above gives 17.0.15; a
            // line with no quote is kept whole.
            JavaVersion = line.Split('"') is [_, var number, ..] ? number : line;
            process.WaitForExit();
            // Java is set only after the probe process has started and finished, so a missing
            // binary leaves it null.
            Java = java;
        }
        catch (Win32Exception)
        {
            // Not installed: Java stays null and nothing is launched.
        }
    }

    public string Root { get; }

    public string? Java { get; }

    public string JavaVersion { get; } = string.Empty;

    /// <summary>Half the machine's memory, kept between 1 and 4 GB.</summary>
    public long RamMb { get; } = Math.Clamp(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2 / 1048576, 1024, 4096);

    public async Task<int> SyncAsync(SiteClient site, Manifest manifest, Action<double> progress)
    {
        var downloaded = 0;
        for (var i = 0; i < manifest.Files.Length; i++)
        {
            var file = manifest.Files[i];
            var path = Path.Combine(Root, file.Path);
            // A missing file, or one whose hash differs, is fetched again; matching files are left
            // alone, so syncing an unchanged folder downloads nothing.
            if (!File.Exists(path) || !Matches(await File.ReadAllBytesAsync(path), file.Sha256))
            {
                var bytes = await site.GetBytesAsync("files/" + file.Path);
                // The download is checked before anything is written, so a bad copy throws and
                // leaves the existing file untouched.
                if (!Matches(bytes, file.Sha256))
                {
                    throw new InvalidDataException($"Хеш файла {file.Path} не совпадает.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, bytes);
                downloaded++;
            }

            // Reports the share of manifest entries done: with 3 files it reports 1/3, then 2/3,
            // then 1.0. An empty manifest reports nothing.
            progress((i + 1.0) / manifest.Files.Length);
        }

        return downloaded;
    }

    public void Start(Manifest manifest, string username, string token)
    {
        var start = new ProcessStartInfo(Java!) { WorkingDirectory = Root };
        var classpath = string.Join(Path.PathSeparator, manifest.Classpath.Select(entry => Path.Combine(Root, entry)));
        // JVM options come before the main class and game arguments after it. ArgumentList passes
        // each value as a separate argument, so paths with spaces need no quoting.
        foreach (var argument in new[] { $"-Xmx{RamMb}M", "-cp", classpath, manifest.MainClass, "--username", username, "--accessToken", token, "--gameDir", Root })
        {
            start.ArgumentList.Add(argument);
        }

        // The game process is not awaited; its handle is released at once and the game runs on its
        // own.
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// The comparison ignores case, so a lower-case hex digest from the site matches the upper-case
    /// output of ToHexString.
    /// </summary>
    private static bool Matches(byte[] bytes, string sha256) =>
        Convert.ToHexString(SHA256.HashData(bytes)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
}
