/*
 * Compares the installed versions of the program and two bundled tools with the newest releases
 * published for them, and builds jobs that update the tools. CheckAsync loads a JSON cache from
 * the state folder and refreshes it only when forced, missing or stale. A refresh asks every
 * release page in parallel through LatestAsync and writes the cache back. Each returned item pairs
 * Installed with the cached latest tag, and IsNewer compares the two through Parse.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Buffers;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace PrivaVo.Core;
public static class Updates
{
    /// <summary>
    /// Id is the cache key and the switch value for Installed and InstallJob, and Repo is the
    /// owner/name path of the release page.
    /// </summary>
    static readonly (string Id, string Name, string Repo)[] Known =
    [
        ("program", "PrivaVo", "Privedor/disk-tools"),
        ("peazip", "PeaZip", "peazip/PeaZip"),
        ("rclone", "rclone", "rclone/rclone"),
    ];
    /// <summary>
    /// Fresh is how long a cache stays valid after every repository answered; Retry is the shorter
    /// wait after at least one lookup failed.
    /// </summary>
    static readonly TimeSpan Fresh = TimeSpan.FromHours(6), Retry = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Answered is false when any lookup returned null, and Latest maps Id to a tag with its
    /// leading v removed.
    /// </summary>
    sealed class Cache
    {
        public DateTime Checked { get; set; }
        public bool Answered { get; set; }
        public Dictionary<string, string> Latest { get; set; } = [];
    }

    static string CacheFile => Path.Combine(Paths.State, "updates.json");

    public static string ProgramVersion
    {
        get { var v = Assembly.GetExecutingAssembly().GetName().Version; return v is null ? "0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    static string ToolDir(string name)
    {
        // Walks from the base directory up through each parent and returns the first existing
        // Tools/name folder; if none exists, it returns the path under Paths.Root even though that
        // folder is absent.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
        {
            var c = Path.Combine(d.FullName, "Tools", name);
            if (Directory.Exists(c)) return c;
        }
        return Path.Combine(Paths.Root, "Tools", name);
    }
    /// <summary>
    /// Tries version.txt first, then the PeaZip file's ProductVersion, then rclone's own output;
    /// null means no source gave a version. Any id other than "program" or "peazip" is looked up in
    /// the rclone folder.
    /// </summary>
    public static string? Installed(string id)
    {
        if (id == "program") return ProgramVersion;

        var dir = ToolDir(id == "peazip" ? "PeaZip" : "rclone");
        var mark = Path.Combine(dir, "version.txt");
        try { if (File.Exists(mark)) return File.ReadAllText(mark).Trim(); } catch { }
        try
        {
            if (id == "peazip" && File.Exists(Path.Combine(dir, "peazip.exe")))
                return FileVersionInfo.GetVersionInfo(Path.Combine(dir, "peazip.exe")).ProductVersion?.Trim();
            if (id == "rclone" && Ops.Rclone is { } rclone)
            {
                var psi = new ProcessStartInfo(rclone, "version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using var p = Process.Start(psi)!;
                // Only the first line is read: "rclone v1.66.0" yields "1.66.0", and a line
                // without " v" yields null. WaitForExit waits at most 3 seconds.
                var line = p.StandardOutput.ReadLine() ?? "";
                p.WaitForExit(3000);
                var at = line.IndexOf(" v", StringComparison.Ordinal);
                return at >= 0 ? line[(at + 2)..].Trim() : null;
            }
        }
        catch { }
        return null;
    }
    public static async Task<List<UpdateItem>> CheckAsync(bool force = false, CancellationToken cancel = default)
    {
        Cache? cache = null;
        try { if (File.Exists(CacheFile)) cache = JsonSerializer.Deserialize<Cache>(File.ReadAllText(CacheFile)); } catch { }

        // With Answered true, a cache checked 5 hours ago is reused and one checked 7 hours ago is
        // refreshed; with Answered false, a refresh happens after 20 minutes.
        if (force || cache is null || DateTime.Now - cache.Checked > (cache.Answered ? Fresh : Retry))
        {
            var fresh = new Cache { Checked = DateTime.Now, Answered = true };
            // Task.WhenAll returns the results in Known order, whichever request finishes first.
            foreach (var (id, latest) in await Task.WhenAll(Known.Select(async k => (k.Id, await LatestAsync(k.Repo, cancel))).ToList()))
            {
                if (latest is not null) fresh.Latest[id] = latest; else fresh.Answered = false;
            }
            // Older tags fill in for repositories that failed this time, so a network outage keeps
            // the last known tag while Answered stays false.
            if (cache is not null)
                foreach (var (id, tag) in cache.Latest)
                    fresh.Latest.TryAdd(id, tag);
            cache = fresh;
            // A failed write is ignored; the in-memory result is still returned.
            try { File.WriteAllText(CacheFile, JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true })); } catch { }
        }

        // Installed runs again for every item on every call, even when the cache is reused.
        return [.. Known.Select(k => new UpdateItem(k.Id, k.Name, k.Repo, Installed(k.Id),
            cache.Latest.TryGetValue(k.Id, out var l) ? l : null))];
    }

    static async Task<string?> LatestAsync(string repo, CancellationToken cancel)
    {
        try
        {
            // Redirects are off so the redirect response itself is kept and its Location header
            // can be read, rather than the release page being loaded.
            using var client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PrivaVo");
            using var r = await client.GetAsync(Settings.Web($"https://github.com/{repo}/releases/latest"), cancel);
            var at = r.Headers.Location?.ToString() ?? "";
            var i = at.LastIndexOf("/tag/", StringComparison.Ordinal);
            // A Location ending in /releases/tag/v1.66.0 gives "1.66.0". A missing header, a
            // timeout after 8 seconds, cancellation or any other error all give null.
            return i < 0 ? null : at[(i + 5)..].TrimStart('v', 'V');
        }
        catch { return null; }
    }

    /// <summary>
    /// Keeps the leading run of digits and dots: "v1.66.0-beta" becomes 1.66.0. "2" alone fails
    /// Version.TryParse and yields null.
    /// </summary>
    internal static Version? Parse(string s)
        => Version.TryParse(new string(s.TrimStart('v', 'V').TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.'), out var v)
            ? v : null;
    /// <summary>
    /// False when either string cannot be parsed.
    /// </summary>
    public static bool IsNewer(string latest, string installed)
        => (Parse(latest) is { } b && Parse(installed) is { } a) && b > a;

    public static Job? InstallJob(string id)
    {
        var script = Path.Combine(Paths.Root, "Engine", "Install-Tools.ps1");
        // The program itself gets no job; null is also returned when the install script is absent.
        if (!File.Exists(script) || id == "program") return null;
        var ps = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        return new Job
        {
            Title = id == "peazip" ? "PEAZIP: обновление" : "RCLONE: обновление",
            Exe = ps,
            Args = ["-NoLogo", "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script, "-Tool", id,
                "-Root", Paths.Root],
            Output = Ops.Oem,
        };
    }
}
public sealed record WebFont(string Name, string Key, string Hint, bool Nerd);
