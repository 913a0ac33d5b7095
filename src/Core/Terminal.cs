/*
 * Builds Plan records for opening a terminal or an editor. For writes a throwaway .cmd script (for
 * .cmd, .bat, .exe, .com and .py) or a .ps1 script into scratch through Script. Via then wraps the
 * interpreter call in wt when a wt path is given.
 */
using System.Text;

namespace PrivaVo.Core;

public static class Terminal
{
    /// <summary>
    /// A counter appended to script names, so two scripts made in the same millisecond by one
    /// process still differ.
    /// </summary>
    private static int _count;
    private static readonly string[] CmdKinds = [".cmd", ".bat", ".exe", ".com"];

    /// <summary>Файл, который терминал умеет открыть: его можно запустить по Enter.</summary>
    public static bool Runnable(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".ps1" or ".py" || CmdKinds.Contains(extension);
    }

    /// <summary>Знак % в cmd-скрипте удваивается, чтобы не раскрылся как переменная.</summary>
    private static string Cmd(string value) => value.Replace("%", "%%");

    /// <summary>
    /// Doubles single quotes for a single-quoted PowerShell string: it's becomes it''s.
    /// </summary>
    private static string Ps(string value) => value.Replace("'", "''");

    /// <summary>Скрипт пишется на диск в scratch; прежние скрипты старше суток оттуда удаляются.</summary>
    private static string Script(string scratch, string extension, string body)
    {
        Directory.CreateDirectory(scratch);
        // Leftover run-* files last written more than a day ago are deleted; a file that cannot be
        // checked or deleted is skipped.
        foreach (var item in Directory.EnumerateFiles(scratch, "run-*"))
            try { if (File.GetLastWriteTime(item) < DateTime.Now.AddDays(-1)) File.Delete(item); }
            catch { }
        var file = Path.Combine(scratch, $"run-{Environment.ProcessId}-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _count)}{extension}");
        // Only .ps1 scripts get a UTF-8 byte order mark.
        File.WriteAllText(file, body, new UTF8Encoding(extension == ".ps1"));
        return file;
    }

    private static Plan Via(string? wt, string file, string args, string dir, bool runs, string script)
    {
        // The arguments name the script only by its file name, so Start must be the script's
        // folder; with wt, "-d ." starts in that same folder.
        var start = Path.GetDirectoryName(script)!;
        return wt is not null
            ? new Plan(wt, $"-d . {file} {args}", dir, runs, script, start)
            : new Plan(file, args, dir, runs, script, start);
    }

    public static Plan For(string path, bool isDir, string? wt, string shell, string scratch)
    {
        var dir = isDir ? path : Path.GetDirectoryName(path) ?? path;
        var extension = isDir ? "" : Path.GetExtension(path).ToLowerInvariant();
        if (CmdKinds.Contains(extension) || extension == ".py")
        {
            var line = extension == ".py" ? $"@py \"{Cmd(path)}\"" : $"@\"{Cmd(path)}\"";
            // chcp 65001 switches the console to UTF-8 to match the script's encoding, and cd /d
            // also changes the drive.
            var cmd = Script(scratch, ".cmd", $"@chcp 65001 >nul\r\n@cd /d \"{Cmd(dir)}\"\r\n{line}\r\n");
            // /v:off keeps '!' in paths literal, and /k leaves the window open after the file
            // runs.
            return Via(wt, "cmd.exe", "/v:off /k .\\" + Path.GetFileName(cmd), dir, true, cmd);
        }
        // A folder or any other file type gets a script that only changes location, so Runs is
        // true only for .ps1.
        var body = "Set-Location -LiteralPath '" + Ps(dir) + "'" + "\r\n" +
            (extension == ".ps1" ? "& '" + Ps(path) + "'\r\n" : "");
        var ps = Script(scratch, ".ps1", body);
        return Via(wt, shell, "-NoLogo -NoExit -ExecutionPolicy Bypass -File " + Path.GetFileName(ps),
            dir, extension == ".ps1", ps);
    }

    public static string? WindowsTerminal()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var found = Archiver.Find([Path.Combine("Tools", "terminal", "wt.exe")], ["wt.exe"]);
        if (found is not null) return found;
        var alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "wt.exe");
        return File.Exists(alias) ? alias : null;
    }

    /// <summary>Открыть файл в редакторе: с wt — через cmd-скрипт в scratch, без wt — напрямую.</summary>
    public static Plan ForEditor(string editor, string file, string? wt, string scratch)
    {
        var dir = Path.GetDirectoryName(file) ?? "";
        if (wt is null) return new Plan(editor, '"' + file + '"', dir, true, "", dir);
        var cmd = Script(scratch, ".cmd", $"@chcp 65001 >nul\r\n@cd /d \"{Cmd(dir)}\"\r\n@\"{Cmd(editor)}\" \"{Cmd(file)}\"\r\n");
        // /c closes cmd once the editor returns; Start is scratch, where Script wrote the file.
        return new Plan(wt, "-d . cmd.exe /v:off /c .\\" + Path.GetFileName(cmd), dir, true, cmd, scratch);
    }

    /// <summary>PowerShell 7, если он есть в PATH, иначе Windows PowerShell.</summary>
    public static string Shell() => OnPath("pwsh.exe") ? "pwsh.exe" : "powershell.exe";

    public static bool OnPath(string exe)
        => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => { try { return File.Exists(Path.Combine(dir.Trim(), exe)); } catch { return false; } });

    public sealed record Plan(string File, string Args, string Dir, bool Runs, string Script, string Start);
}
