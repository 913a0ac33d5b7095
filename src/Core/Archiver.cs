/*
 * Packs chosen folders and files into several archive formats, lists archive contents without
 * unpacking, and extracts either chosen entries or whole archives, all by running external 7-Zip,
 * zstd and lz4 executables. Every tool run goes through Exec, which reads output through Pump into
 * a Run object: progress percentages go to callbacks, raw lines go to a handler, and other lines
 * go to a short error tail. Must then turns a nonzero exit code into an IOException. Open builds
 * an ArchiveIndex; ExtractOne and ExtractJob extract through Take into a staging folder, and Land
 * moves the results out. PackJob and UnpackJob return Job objects whose Work delegate reports
 * progress and returns a list of per-item error messages. Temporary folders under the per-process
 * ArchiveTemp path are removed by SweepTemp, SweepStale and Close.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace PrivaVo.Core;

/// <summary>
/// Паковщик на PeaZip (ядро 7-Zip). Разрешённые форматы: ZIP, 7Z, SFX, TAR.LZ4, TAR,
/// TAR.GZ, TAR.ZSTD. На вход берутся папки и отдельные файлы.
/// </summary>
public static class Archiver
{
    /// <summary>
    /// Clean replaces each of these characters, and any control character below space, with '_' in
    /// prefixes and suffixes.
    /// </summary>
    const string InvalidNameChars = "<>:\"/\\|?*";

    /// <summary>
    /// Each entry gives an id, a label, a 7-Zip type for -t, the output extension and a mode.
    /// Create switches on the mode: "direct", "direct_tar" and "sfx" have their own branches, and
    /// any other mode, here "tar_compress", builds a TAR first and then compresses it. PackJob
    /// makes formats in the order of this array.
    /// </summary>
    public static readonly ArchiveFormat[] Formats =
    {
        new("zip", "ZIP", "zip", ".zip", "direct"),
        new("7z", "7Z", "7z", ".7z", "direct"),
        new("sfx", "SFX", "7z", ".exe", "sfx"),
        new("lz4", "TAR.LZ4", "lz4", ".tar.lz4", "tar_compress"),
        new("tar", "TAR", "tar", ".tar", "direct_tar"),
        new("gz", "TAR.GZ", "gzip", ".tar.gz", "tar_compress"),
        new("zstd", "TAR.ZSTD", "zstd", ".tar.zst", "tar_compress"),
    };

    /// <summary>
    /// These level strings go to 7-Zip as -mx=&lt;level&gt;. ZstdLevel and Lz4Level map "0" to a
    /// fast mode and pass the others as numeric levels.
    /// </summary>
    public static readonly string[] Levels = { "0", "1", "3", "5", "7", "9" };

    /// <summary>
    /// After an SFX .exe is built, each selected wrapper packs that .exe again, and Suffix is
    /// appended to its full name. For example, "x.exe" becomes "x.exe.zip". The "zstd" wrapper uses
    /// the zstd tool, and "gz" is passed to 7-Zip as type "gzip".
    /// </summary>
    public static readonly (string Id, string Label, string Suffix)[] SfxWrappers =
    {
        ("zip", "ZIP", ".zip"),
        ("7z", "7Z", ".7z"),
        ("zstd", "ZSTD", ".zst"),
        ("tar", "TAR", ".tar"),
        ("gz", "GZ", ".gz"),
    };

    /// <summary>
    /// Value is what the options store, and Expand is the root written into the SFX config's
    /// InstallPath. Expand keeps %VAR% placeholders unexpanded here. The first entry has an empty
    /// Value and an empty Expand, so it means no root folder.
    /// </summary>
    public static readonly (string Value, string Label, string Expand)[] SfxEnvs =
    {
        ("", "—", ""),
        ("%LOCALDATA%", "LOCALDATA", "%LOCALAPPDATA%"),
        ("%USERDATA%", "USERDATA", "%APPDATA%"),
        ("%USERPROFILE%", "USERPROFILE", "%USERPROFILE%"),
        ("%PROGRAMDATA%", "PROGRAMDATA", "%PROGRAMDATA%"),
        ("%PROGRAMFILES%", "PROGRAMFILES 64", "%ProgramFiles%"),
        ("%PROGRAMFILES_X86%", "PROGRAMFILES x86", "%ProgramFiles(x86)%"),
        ("%COMMONPROGRAMFILES%", "COMMONFILES 64", "%CommonProgramFiles%"),
        ("%COMMONPROGRAMFILES_X86%", "COMMONFILES x86", "%CommonProgramFiles(x86)%"),
        ("%PUBLIC%", "PUBLIC", "%PUBLIC%"),
        ("%SYSTEMDRIVE%", "SYSTEMDRIVE", "%SYSTEMDRIVE%"),
        ("%TEMP%", "TEMP", "%TEMP%"),
        ("%DOCUMENTS%", "DOCUMENTS", "%USERPROFILE%\\Documents"),
        ("%DOWNLOADS%", "DOWNLOADS", "%USERPROFILE%\\Downloads"),
        ("%DESKTOP%", "DESKTOP", "%USERPROFILE%\\Desktop"),
    };

    /// <summary>Форматы, в которых есть пароль: у TAR, LZ4, ZSTD и GZ пароля нет.</summary>
    static readonly HashSet<string> PasswordFormats = new() { "7z", "sfx" };

    /// <summary>Двойные суффиксы отрезаются целиком: иначе из «big.tar.lz4» вышло бы
    /// «big.tar».</summary>
    static readonly string[] Compound =
        { ".sha256.txt", ".tar.zstd", ".tar.lz4", ".tar.zst", ".tar.bz2", ".tar.gz", ".tar.xz" };

    /// <summary>Процент 7-Zip в строке -bsp1, за ним — имя файла, если есть.</summary>
    static readonly Regex SevenPercent = new(@"(\d{1,3})%(?:\s+\d+)?(?:\s+[+=U\-T]\s+(.+))?\s*$");

    /// <summary>TAR-обёртки: раскрываются до внутреннего TAR.</summary>
    static readonly string[] OuterStreams =
        { ".tar.gz", ".tgz", ".tar.bz2", ".tbz2", ".tbz", ".tar.xz", ".txz",
          ".tar.zst", ".tar.zstd", ".tzst", ".tar.lz4" };

    /// <summary>Что распознаётся как архив.</summary>
    static readonly HashSet<string> ArchiveExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".7z", ".zip", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz2", ".tbz",
        ".xz", ".txz", ".zst", ".zstd", ".tzst", ".lz4", ".cab", ".iso", ".wim",
        ".001", ".zipx", ".arj", ".lzh", ".lha", ".z", ".cpio", ".rpm", ".deb",
        ".dmg", ".vhd", ".vhdx",
    };

    /// <summary>
    /// RarPart captures the part number N from "name.partN.rar". Volume matches a trailing
    /// three-digit numeric extension such as ".001".
    /// </summary>
    static readonly Regex RarPart = new(@"\.part(\d+)\.rar$", RegexOptions.IgnoreCase);
    static readonly Regex Volume = new(@"\.(\d{3})$");

    /// <summary>Архивы, внутрь которых входят двойным щелчком.</summary>
    static readonly HashSet<string> EnterExts = new(StringComparer.OrdinalIgnoreCase)
        { ".zip", ".7z", ".rar", ".tar", ".iso" };

    /// <summary>
    /// The path is rebuilt on every access from Paths.State and the current process id, and it is
    /// not created here. Callers create it before writing, and SweepStale uses the numeric folder
    /// name to tell whether the owning process is still running.
    /// </summary>
    static string ArchiveTemp => Path.Combine(Paths.State, "archives",
        Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Входить ли внутрь архива: у многотомных — только с первого тома.</summary>
    public static bool Enters(string name)
    {
        // Worked cases: "b.TAR.GZ" is lowercased and matches an outer stream, so it returns true.
        // "set.part2.rar" returns false because only part 1 is entered. "a.zip.001" strips to
        // "a.zip", whose ".zip" is enterable, so it returns true. "a.zip.002" returns false. The
        // extension checks themselves ignore case.
        string lower = name.ToLowerInvariant();
        if (OuterStreams.Any(lower.EndsWith)) return true;
        var rar = RarPart.Match(name);
        if (rar.Success) return int.Parse(rar.Groups[1].Value) == 1;
        var vol = Volume.Match(name);
        if (vol.Success) return vol.Groups[1].Value == "001"
            && EnterExts.Contains(Path.GetExtension(name[..vol.Index]));
        return EnterExts.Contains(Path.GetExtension(name));
    }

    /// <summary>Удаляет временный каталог архивов этого процесса.</summary>
    public static void SweepTemp()
    {
        try
        {
            // This returns quietly when the folder was never created. Every error in the sweep is
            // swallowed, so calling it at shutdown cannot throw.
            if (!Directory.Exists(ArchiveTemp)) return;
            foreach (string f in Directory.EnumerateFiles(ArchiveTemp, "*", SearchOption.AllDirectories))
            {
                // Attributes are reset first because ExtractOne marks viewed files read-only, and
                // a read-only file can make the recursive delete fail.
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
            }
            // If any file is still locked, the exception is swallowed and the folder stays behind
            // until a later SweepStale run.
            Directory.Delete(ArchiveTemp, true);
        }
        catch { }
    }

    /// <summary>Удаляет временные каталоги архивов, оставшиеся от завершившихся
    /// процессов.</summary>
    public static void SweepStale()
    {
        try
        {
            // Each child folder is named after the id of the process that created it, as
            // ArchiveTemp builds it.
            string root = Path.Combine(Paths.State, "archives");
            if (!Directory.Exists(root)) return;
            foreach (string dir in Directory.EnumerateDirectories(root))
            {
                // A folder whose name is not a plain non-negative integer never sets alive, so it
                // is deleted like a dead process's folder.
                bool alive = false;
                if (int.TryParse(Path.GetFileName(dir), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int pid))
                {
                    // GetProcessById throws when no such process exists, which leaves alive false.
                    // The current process's own folder is found alive and kept.
                    try { using var p = Process.GetProcessById(pid); alive = !p.HasExited; }
                    catch { }
                }
                if (alive) continue;
                try
                {
                    foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                    }
                    Directory.Delete(dir, true);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>Закрытие архива: удаляется его временный каталог.</summary>
    public static void Close(ArchiveIndex? index)
    {
        // A null index or a null Stage means nothing was staged, so there is nothing to remove.
        // Delete errors are ignored.
        string? dir = index?.Stage;
        if (dir is null) return;
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch { }
    }

    /// <summary>Каталог: один прогон 7z l -slt — размер, дата, шифрование каждой
    /// записи без распаковки. Битый архив здесь же не пускает внутрь.</summary>
    public static ArchiveIndex Open(string file, string password, CancellationToken cancel)
    {
        // SevenZip searches the disk on each access, and Open needs it both for listing and for
        // unwrapping outer streams.
        string seven = SevenZip
            ?? throw new IOException(Lang.T("PeaZip не найден: ни в Tools\\PeaZip, ни в Tools\\7zip, ни в PATH"));

        string source = file;
        string? staging = null;
        try
        {
            // Внешняя оболочка (tar.gz …) раскрывается во временный каталог.
            string orig = Path.GetFileName(file).ToLowerInvariant();
            // Outer TAR wrappers are recognised by a lowercased name match. Each one gets its own
            // staging folder under ArchiveTemp, named "tar-" plus eight hex characters of a new
            // GUID.
            if (OuterStreams.Any(orig.EndsWith))
            {
                staging = Path.Combine(ArchiveTemp, "tar-" + Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(staging);
                var journal = new Run();
                // LZ4 files are decompressed by the lz4 tool into "<stem>.tar". For example,
                // "big.tar.lz4" becomes "big.tar". Every other wrapper is extracted with 7-Zip x
                // into the staging folder.
                if (orig.EndsWith(".lz4"))
                {
                    string tar = Path.Combine(staging, StemOf(Path.GetFileName(file)) + ".tar");
                    Must(Exec(Lz4 ?? throw new IOException(DisabledReason("lz4", "none")),
                        new[] { "-d", "-f", file, tar }, staging, journal, cancel), "LZ4", journal);
                }
                else Must(Exec(seven, Seven("x", new[] { "-sccUTF-8", "-y", "-o" + staging }, file),
                    staging, journal, cancel), "7Z", journal);
                // The first .tar in the staging folder becomes the listing source; otherwise the
                // first file found is used. If the folder is empty, First throws, and the catch
                // below removes the staging folder.
                source = Directory.EnumerateFiles(staging)
                    .FirstOrDefault(f => f.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
                    ?? Directory.EnumerateFiles(staging).First();
            }

            // Entries lists the inner TAR when a wrapper was unpacked, otherwise the file itself.
            // The index keeps both paths and the staging folder, which stays on disk until Close.
            var (entries, skipped) = Entries(seven, source, password, cancel);
            return new ArchiveIndex(file, source, staging, password, entries, skipped);
        }
        catch
        {
            // On any failure the staging folder is deleted before rethrowing, so only a successful
            // Open leaves one behind.
            if (staging is not null) try { Directory.Delete(staging, true); } catch { }
            throw;
        }

    }

    /// <summary>Пароль не подошел или его и нет. Сторожат именно сообщения 7-Zip:
    /// ERROR висит на любом битом архиве.</summary>
    static bool SaysPassword(string line) =>
        line.Contains("Wrong password", StringComparison.OrdinalIgnoreCase)
        || line.Contains("encrypted archive", StringComparison.OrdinalIgnoreCase);

    /// <summary>Список без распаковки. Записи с небезопасными путями не попадают в
    /// список и считаются.</summary>
    static (List<ArchiveEntry> Entries, int Skipped) Entries(
        string seven, string source, string password, CancellationToken cancel)
    {
        // These locals hold the record currently being read. 7-Zip's -slt output prints one "Key =
        // value" line per property, and a "Path = " line starts each new record.
        var everything = new List<ArchiveEntry>();
        var bad = new List<string>();
        string? path = null;
        bool dir = false, encrypted = false;
        long size = 0;
        DateTime? when = null;
        int skipped = 0;

        // Raise turns the collected record into an entry and resets the state. It does nothing
        // before the first Path line.
        void Raise()
        {
            if (path is null) return;
            // Slashes are normalised to '\' and empty and "." segments are dropped. For example,
            // "./docs//a.txt" becomes ["docs","a.txt"].
            string[] parts = path.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => s != ".").ToArray();
            // A path is rejected and counted in skipped if any segment is "..", contains ':', or
            // ends with '.' or space, or if the raw path starts with a separator. For example,
            // "a/../b", "C:x" and "/etc/x" are all skipped. A path that reduces to no segments is
            // neither added nor counted.
            if (parts.Length > 0 && (Array.Exists(parts, s => s is ".." || s.Contains(':') || s.EndsWith('.') || s.EndsWith(' '))
                || path.StartsWith('/') || path.StartsWith('\\')))
                { skipped++; path = null; dir = encrypted = false; size = 0; when = null; return; }
            // Directory entries always get size 0, whatever the Size line said.
            if (parts.Length > 0)
                everything.Add(new ArchiveEntry(string.Join('\\', parts), dir, dir ? 0 : size, when, encrypted));
            path = null; dir = encrypted = false; size = 0; when = null;
        }

        // The "Path = " check comes first, so a value that itself contains " = " still becomes the
        // path.
        Action<string> take = line =>
        {
            if (line.StartsWith("Path = ", StringComparison.Ordinal))
            {
                Raise();
                path = line[7..];
                return;
            }
            int eq = line.IndexOf(" = ", StringComparison.Ordinal);
            if (eq < 0)
            {
                // Lines without " = " are kept only if they look like errors. They are later used
                // both for detecting password problems and for the error message.
                if (line.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || SaysPassword(line))
                    bad.Add(line.Trim());
                return;
            }
            if (path is null) return; // строки описания самого архива
            string key = line[..eq], val = line[(eq + 3)..];
            switch (key)
            {
                // dir is sticky within a record: either a "Folder = +" line or an Attributes value
                // starting with 'D' marks the entry as a directory.
                case "Folder": dir = dir || val == "+"; break;
                case "Attributes": dir = dir || val.StartsWith('D'); break;
                // If TryParse fails, its out parameter sets size to 0.
                case "Size": long.TryParse(val, out size); break;
                case "Encrypted": encrypted = val == "+"; break;
                case "Modified":
                    // Only the first 19 characters are parsed, so any fractional seconds are
                    // dropped. A shorter or unparsable value leaves when null.
                    if (val.Length >= 19 && DateTime.TryParseExact(val[..19], "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var t)) when = t;
                    break;
            }
        };

        // Because Raw is set, Exec hands every line to take and skips its own percent and tail
        // handling, so errors are collected only in bad.
        var run = new Run { Raw = take };
        int code = Exec(seven, Seven("l", new[] { "-slt", "-ba", "-sccUTF-8", "-p" + password }, source),
            Path.GetDirectoryName(source), run, cancel);
        // The last record has no following Path line, so it is flushed here after the process
        // ends.
        Raise();
        // Exit code 1 is treated as success here, and the entries read so far are returned. Code 2
        // or above throws: a password message gives ArchivePasswordException, worded by whether a
        // password was supplied, and anything else gives IOException with the first error line.
        if (code >= 2)
        {
            if (bad.Any(SaysPassword))
                throw new ArchivePasswordException(Lang.T(password.Length == 0
                    ? "архив закрыт паролем" : "пароль не подошёл"));
            throw new IOException(Lang.F("архив не читается [{0}] {1}", code, bad.FirstOrDefault() ?? ""));
        }
        return (everything, skipped);
    }

    /// <summary>Распаковка выбранных записей — отдельной задачей.</summary>
    public static Job ExtractJob(ArchiveIndex index, string dir, IReadOnlyList<ArchiveEntry> items,
        string target, string overwrite)
    {
        // The job's title and progress text use only the archive's file name.
        string name = Path.GetFileName(index.File);
        return new Job
        {
            Title = "РАСПАКОВКА: " + name,
            Work = (progress, cancel) =>
            {
                var bad = new List<string>();
                string seven = SevenZip
                    ?? throw new IOException(Lang.T("PeaZip не найден: ни в Tools\\PeaZip, ни в Tools\\7zip, ни в PATH"));
                // Staging is created inside target itself, so Land's moves stay within the target
                // folder tree. Its name starts with ".briterel-unpack-", and it is hidden where
                // the platform allows.
                string stage = Path.Combine(target, ".briterel-unpack-" + Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(ArchiveTemp);
                // This is the list file that Take writes the entry paths into for 7-Zip's -i@
                // switch.
                string names = Path.Combine(ArchiveTemp, "names-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
                Directory.CreateDirectory(stage);
                try { new DirectoryInfo(stage).Attributes |= FileAttributes.Hidden; } catch { }
                try
                {
                    // Extraction progress is scaled to 95%. The move phase reports nothing until
                    // the final 100 after cleanup.
                    Take(seven, index, items, stage, names,
                        pct => progress(name, pct * 0.95, -1),
                        (pct, file) => progress(name + " · " + file, pct * 0.95, -1),
                        bad, name, cancel);

                    // The log shows the root folder as "\" when dir is empty.
                    JobRunner.Log($"UNPACK {index.File} [{(dir.Length == 0 ? "\\" : dir)}] x{items.Count} -> {target}");
                    // 7-Zip x keeps full entry paths, so each item is found under stage plus the
                    // browsed folder plus the item's Name. For example, with dir "a\b" and Name
                    // "c.txt", the source is stage\a\b\c.txt.
                    string from = dir.Length == 0 ? stage : Path.Combine(stage, OsPath(dir));
                    foreach (var item in items)
                    {
                        cancel.ThrowIfCancellationRequested();
                        string src = Path.Combine(from, item.Name);
                        // A directory entry can be missing from stage if extraction produced
                        // nothing under it. A directory with no files in the index is created
                        // empty; any other missing item is reported.
                        if (item.IsDir ? !Directory.Exists(src) : !File.Exists(src))
                        {
                            // Пустую папку создать самим.
                            if (item.IsDir && !index.Files(item).Any())
                                Directory.CreateDirectory(src);
                            else
                            {
                                bad.Add(Lang.F("не распаковалось: {0}", item.Rel));
                                continue;
                            }
                        }
                        try
                        {
                            // One item's failure is recorded and the loop moves on; only
                            // cancellation stops the job.
                            Land(src, Path.Combine(target, item.Name), item.IsDir, overwrite, bad, cancel);
                        }
                        catch (Exception x) when (x is not OperationCanceledException)
                        {
                            bad.Add(item.Name + ": " + x.Message);
                        }
                    }
                    // Cancellation is checked once more after the loop, so a cancel during the
                    // last item is not reported as a finished run.
                    cancel.ThrowIfCancellationRequested();
                }
                finally
                {
                    // Временный каталог и список имён удаляются при любом исходе,
                    // при отмене тоже.
                    try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
                    try { File.Delete(names); } catch { }
                }
                // Progress 100 is reported only after the finally block has cleaned up, and only
                // when no exception escaped.
                progress("", 100.0, -1);
                return bad;
            },
        };
    }

    /// <summary>Одна запись во временный каталог — для просмотра.</summary>
    public static string ExtractOne(ArchiveIndex index, ArchiveEntry file, CancellationToken cancel)
    {
        // ExtractOne runs synchronously, unlike ExtractJob, and is meant for opening a single
        // entry for viewing.
        string seven = SevenZip
            ?? throw new IOException(Lang.T("PeaZip не найден: ни в Tools\\PeaZip, ни в Tools\\7zip, ни в PATH"));
        Directory.CreateDirectory(ArchiveTemp);
        string into = Path.Combine(ArchiveTemp, "view-" + Guid.NewGuid().ToString("N")[..8]);
        string names = Path.Combine(ArchiveTemp, "names-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        Directory.CreateDirectory(into);
        try
        {
            var bad = new List<string>();
            // The progress callbacks are no-ops. Warnings collected in bad are discarded, and only
            // a missing output file counts as failure.
            Take(seven, index, new[] { file }, into, names, _ => { }, (_, _) => { }, bad, file.Name, cancel);
            // The file is looked up by its full relative path, because 7-Zip x recreates the
            // archive folders under into.
            string got = Path.Combine(into, OsPath(file.Rel));
            if (!File.Exists(got)) throw new IOException(Lang.F("не распаковалось: {0}", file.Rel));
            // Только для просмотра: файл помечается «только чтение».
            try { File.SetAttributes(got, File.GetAttributes(got) | FileAttributes.ReadOnly); }
            catch { }
            // On success the view folder stays on disk so the file can be opened. It is removed
            // only by SweepTemp or SweepStale.
            return got;
        }
        catch
        {
            // On failure the half-filled view folder is deleted and the error passes up.
            try { Directory.Delete(into, true); } catch { }
            throw;
        }
        finally
        {
            // The list file is removed whether extraction succeeded or not.
            try { File.Delete(names); } catch { }
        }
    }

    /// <summary>Распаковка записей по списку имён.</summary>
    static void Take(string seven, ArchiveIndex index, IReadOnlyList<ArchiveEntry> items, string into, string list,
        Action<double> percent, Action<double, string> file, List<string> bad, string name, CancellationToken cancel)
    {
        // Any nonzero Unsafe count on the index blocks every extraction from it, even of entries
        // that were accepted.
        if (index.Unsafe > 0)
            throw new IOException(Lang.F("в архиве есть записи с небезопасными путями ({0}): распаковка из него отключена",
                index.Unsafe));

        // Entry paths are written one per line, in UTF-8 without BOM and with this system's
        // separators. The -scsUTF-8 switch below tells 7-Zip to read the list as UTF-8.
        File.WriteAllLines(list, items.Select(i => OsPath(i.Rel)), new UTF8Encoding(false));
        // Percent lines that name a file report only its file name; bare percent lines go to the
        // percent callback.
        var run = new Run { Percent = (pct, f) =>
        {
            if (f.Length > 0) file(pct, Path.GetFileName(f));
            else percent(pct);
        } };
        // -y answers 7-Zip's prompts with yes, -o sets the output folder, and -i@ limits
        // extraction to the listed paths.
        int code = Exec(seven, Seven("x", new[]
        {
            "-sccUTF-8", "-scsUTF-8", "-y", "-p" + index.Password, "-o" + into, "-i@" + list,
        }, index.Source), into, run, cancel);
        if (code >= 2)
        {
            // Неверный пароль или битые данные у зашифрованного — пароль спрашивается
            // заново.
            if (run.Tail.Any(SaysPassword)
                || (index.NeedsPassword(items) && run.Tail.Any(l =>
                    l.Contains("Data Error", StringComparison.OrdinalIgnoreCase)
                    || l.Contains("CRC Failed", StringComparison.OrdinalIgnoreCase))))
            {
                bool typed = index.Password.Length > 0;
                index.Password = "";
                throw new ArchivePasswordException(Lang.T(typed ? "пароль не подошёл" : "архив закрыт паролем"));
            }
            // Any other failure with code 2 or above throws via Must with 7-Zip's last error line.
            Must(code, "7Z", run);
        }
        // Exit code 1 means 7-Zip finished with warnings; the files are kept and the warning is
        // reported.
        if (code == 1) bad.Add(Lang.F("с предупреждениями: {0}", name));

        // Наружу — только ожидаемое: лишние файлы останавливают распаковку.
        var shown = new HashSet<string>(items.SelectMany(index.Files).Select(e => OsPath(e.Rel)), StringComparer.OrdinalIgnoreCase);
        var alien = Directory.EnumerateFiles(into, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(into, f)).Where(rel => !shown.Contains(rel)).Take(5).ToList();
        if (alien.Count > 0)
            throw new IOException(Lang.F("распаковка остановлена: вышли файлы, которых нет в списке архива ({0}) — в приёмник ничего не перенесено",
                string.Join(", ", alien)));
    }

    /// <summary>Перенос из временного каталога в приёмник по режиму перезаписи.</summary>
    /// <param name="bad">Общий список ошибок задачи.</param>
    internal static void Land(string src, string dst, bool dir, string overwrite, List<string> bad, CancellationToken cancel)
    {
        // Land recurses through folders, so this check runs once per file and folder moved.
        cancel.ThrowIfCancellationRequested();
        if (!dir)
        {
            // A folder already holding the file's name blocks the move unless the mode is
            // "rename", which picks "name (2).ext" and so on.
            if (Directory.Exists(dst))
            {
                if (overwrite != "rename") { bad.Add(Lang.F("не распаковано: имя {0} занято папкой", Path.GetFileName(dst))); return; }
                dst = UniqueFile(dst);
            }
            else if (File.Exists(dst))
            {
                // In "skip" mode the file stays in staging and is deleted with it. Any mode other
                // than "overwrite" or "skip" renames.
                if (overwrite == "skip") return;
                if (overwrite != "overwrite") dst = UniqueFile(dst);
            }
            // The overwrite flag is true only in "overwrite" mode; otherwise dst was chosen to be
            // free.
            File.Move(src, dst, overwrite == "overwrite");
            return;
        }

        // Каталог не затирается целиком: при совпадении содержимое сливается.
        if (File.Exists(dst))
        {
            // A file with the folder's name blocks it unless the mode is "rename", which uses
            // "name (2)".
            if (overwrite != "rename") { bad.Add(Lang.F("не распаковано: имя {0} занято файлом", Path.GetFileName(dst))); return; }
            dst = UniqueFolder(dst);
        }
        if (!Directory.Exists(dst))
        {
            // A folder that does not yet exist is moved whole in one step.
            Directory.Move(src, dst);
            return;
        }
        // An existing folder is merged child by child, with the same mode applied at each level.
        // For example, in rename mode an incoming a.txt next to an existing a.txt lands as "a
        // (2).txt", while a new b.txt moves as is.
        foreach (string d in Directory.EnumerateDirectories(src))
            Land(d, Path.Combine(dst, Path.GetFileName(d)), true, overwrite, bad, cancel);
        foreach (string f in Directory.EnumerateFiles(src))
            Land(f, Path.Combine(dst, Path.GetFileName(f)), false, overwrite, bad, cancel);
    }

    /// <summary>«x (2).ext». Дальше 10 000 — бросить и перезаписать, а не крутить.</summary>
    static string UniqueFile(string path)
    {
        // The extension is kept after the counter: "report.pdf" becomes "report (2).pdf", then
        // "report (3).pdf".
        string dir = Path.GetDirectoryName(path)!,
               stem = Path.GetFileNameWithoutExtension(path),
               ext = Path.GetExtension(path);
        // The first name taken by neither a file nor a folder wins. If 2 through 9999 are all
        // taken, the original path is returned.
        for (int n = 2; n < 10000; n++)
        {
            string cand = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(cand) && !Directory.Exists(cand)) return cand;
        }
        return path;
    }

    /// <summary>
    /// Outside Windows the bare executable name is used.
    /// </summary>
    static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>Сначала рядом с программой и выше по каталогам, потом в PATH.</summary>
    internal static string? Find(IEnumerable<string> relative, IEnumerable<string> onPath)
    {
        // Starting at the program's folder and moving up to the root, each relative candidate is
        // tried in list order at every level. The first existing file wins, so list order sets the
        // priority.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            foreach (string rel in relative)
            {
                string cand = Path.Combine(d.FullName, rel);
                if (File.Exists(cand)) return cand;
            }

        // Then each PATH entry is tried with each name. Entries that make Path.Combine throw are
        // skipped.
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            foreach (string name in onPath)
            {
                try { string cand = Path.Combine(dir, name); if (File.Exists(cand)) return cand; }
                catch { }
            }
        return null;
    }

    /// <summary>
    /// The property searches the disk on every access, so callers read it once into a local.
    /// Bundled PeaZip layouts are tried before a standalone 7zip folder, and 7z, 7za and 7zz are
    /// accepted on PATH.
    /// </summary>
    public static string? SevenZip => Find(
        new[] { Path.Combine("Tools", "PeaZip", "res", "bin", "7z", Exe("7z")),
                Path.Combine("Tools", "PeaZip", "res", "7z", Exe("7z")),
                Path.Combine("Tools", "7zip", "bin", Exe("7z")),
                Path.Combine("Tools", "7zip", "bin", Exe("7za")) },
        new[] { Exe("7z"), Exe("7za"), Exe("7zz") });

    /// <summary>
    /// zstd is needed for TAR.ZSTD, the SFX zstd wrapper and testing .zst output.
    /// </summary>
    public static string? Zstd => Find(
        new[] { Path.Combine("Tools", "PeaZip", "res", "bin", "zstd", Exe("zstd")),
                Path.Combine("Tools", "zstd", Exe("zstd")) },
        new[] { Exe("zstd") });

    /// <summary>
    /// lz4 is needed for creating, unwrapping and testing .tar.lz4.
    /// </summary>
    public static string? Lz4 => Find(
        new[] { Path.Combine("Tools", "PeaZip", "res", "bin", "lz4", Exe("lz4")),
                Path.Combine("Tools", "lz4", Exe("lz4")) },
        new[] { Exe("lz4") });

    /// <summary>Модуль самораспаковки рядом с 7-Zip.</summary>
    static string? SfxModule(string sevenZip)
    {
        // The module must be in the same folder as the 7-Zip executable that was found. The first
        // of the four names present is used.
        string dir = Path.GetDirectoryName(sevenZip)!;
        foreach (string name in new[] { "7z.sfx", "7zCon.sfx", "7zSD.sfx", "7zS.sfx" })
            if (File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);
        return null;
    }

    /// <summary>Формат доступен: нужная программа найдена; SFX — только в Windows и с
    /// модулем самораспаковки рядом с 7-Zip.</summary>
    public static bool Available(string formatId) => formatId switch
    {
        "zstd" => Zstd is not null,
        "lz4" => Lz4 is not null,
        "sfx" => OperatingSystem.IsWindows() && SevenZip is { } k && SfxModule(k) is not null,
        _ => SevenZip is not null,
    };

    /// <summary>Шифрование не нужно или формат умеет пароль (7Z, SFX).</summary>
    public static bool Encrypts(string formatId, string encryption) =>
        encryption == "none" || PasswordFormats.Contains(formatId);

    /// <summary>Почему формат недоступен; пусто — доступен.</summary>
    public static string DisabledReason(string formatId, string encryption)
    {
        // First throws if formatId is not in Formats.
        string label = Formats.First(f => f.Id == formatId).Label;
        // The encryption check comes before availability, so a format that cannot encrypt is
        // reported that way even when its tool exists. ZIP gets its own message.
        if (!Encrypts(formatId, encryption))
            return formatId == "zip"
                ? "ZIP не шифруем: для ZIP остался бы только старый ZipCrypto, его взламывают. AES-256 — в 7Z и SFX."
                : Lang.F("{0} не умеет шифрование: в этом формате его нет.", label);
        // An empty string means the format can be used with this encryption setting.
        if (Available(formatId)) return "";
        return formatId switch
        {
            "lz4" => "TAR.LZ4 недоступен: нет lz4.exe (Tools\\lz4).",
            "zstd" => "TAR.ZSTD недоступен: нет zstd.exe (PeaZip или Tools\\zstd).",
            "sfx" => "SFX недоступен: нет модуля 7z.sfx рядом с 7z.exe.",
            _ => Lang.F("{0} недоступен: PeaZip не найден.", label),
        };
    }

    /// <summary>База имени и расширение, compound-суффиксы — целиком.</summary>
    static (string Base, string Ext) SplitName(string name)
    {
        // Compound suffixes are tried first and only when something precedes them. For example,
        // "big.tar.lz4" splits into ("big", ".tar.lz4"), while a bare ".tar.gz" falls through to
        // (".tar", ".gz").
        foreach (string ext in Compound)
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && name.Length > ext.Length)
                return (name[..^ext.Length], name[^ext.Length..]);
        string single = Path.GetExtension(name);
        return single.Length > 0 ? (name[..^single.Length], single) : (name, "");
    }

    /// <summary>Свободное имя рядом: «имя_002.ext».</summary>
    static string Unique(string path)
    {
        // An unused path is returned unchanged; only a clash gets a number.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var (b, e) = SplitName(Path.GetFileName(path));
        string dir = Path.GetDirectoryName(path)!;
        for (int n = 2; n < 10000; n++)
        {
            // The counter is padded to at least three digits before the full suffix. For example,
            // "a.tar.gz" becomes "a_002.tar.gz".
            string cand = Path.Combine(dir, $"{b}_{n:000}{e}");
            if (!File.Exists(cand) && !Directory.Exists(cand)) return cand;
        }
        // Unlike UniqueFile, this throws when 2 through 9999 are all taken, so Create never
        // overwrites.
        throw new IOException("не удалось подобрать свободное имя: " + path);
    }

    /// <summary>Имя объекта без расширения (папка остается папкой).</summary>
    public static string BaseName(string fullPath)
    {
        // Folders keep their full name, dots included.
        if (Directory.Exists(fullPath)) return Path.GetFileName(fullPath);
        string s = Path.GetFileNameWithoutExtension(fullPath);
        // When no stem is left, as with ".bashrc", the full file name is used.
        return s is { Length: > 0 } ? s : Path.GetFileName(fullPath);
    }

    static string Clean(string text) =>
        new(text.Select(c => InvalidNameChars.Contains(c) || c < ' ' ? '_' : c).ToArray());

    /// <summary>Одиночная «N» в шаблоне — номер набора.</summary>
    static string Sequence(string text, int number)
    {
        // Only an uppercase N counts, and only when each side is the string edge or one of ". _ -"
        // or space. For example, "N_" with number 3 gives "3_", "v.N" gives "v.3", and "Nord" is
        // left unchanged.
        if (text.Length == 0) return text;
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            bool alone = text[i] == 'N'
                && (i == 0 || "._- ".Contains(text[i - 1]))
                && (i == text.Length - 1 || "._- ".Contains(text[i + 1]));
            sb.Append(alone ? number.ToString() : text[i].ToString());
        }
        return sb.ToString();
    }

    /// <summary>Префикс + база + суффикс, запрещенное оболочкой — в "_".</summary>
    public static string DisplayName(string baseName, PackOptions o, int number)
    {
        // Only the prefix and suffix are cleaned; baseName comes from an existing file or folder
        // name. For example, prefix "N-", base "photos", suffix "_bak" and number 2 give
        // "2-photos_bak". Leading and trailing spaces and dots are trimmed.
        string n = (Clean(Sequence(o.Prefix, number)) + baseName + Clean(Sequence(o.Suffix, number)))
            .Trim(' ', '.');
        if (o.Underscore) n = n.Replace(' ', '_');
        // If trimming leaves nothing, the plain base name is used.
        return n.Length > 0 ? n : baseName;
    }

    /// <summary>Пароль в журнал не попадает.</summary>
    static string Redact(IEnumerable<string> args) =>
        string.Join(" ", args.Select(a => a.StartsWith("-p", StringComparison.Ordinal) && a.Length > 2
            ? "-p[REDACTED]" : a.Contains(' ') ? "\"" + a + "\"" : a));

    /// <summary>Один процесс: хвост вывода для ошибки и обработчики вывода.</summary>
    sealed class Run
    {
        /// <summary>
        /// Tail keeps the last 30 non-blank, non-percent lines, for Must's error message. A Run can
        /// be reused for several processes, so the tail carries across them.
        /// </summary>
        public readonly List<string> Tail = new();
        /// <summary>
        /// Percent receives the number and the file name after it, which is empty when 7-Zip
        /// printed none.
        /// </summary>
        public Action<double, string>? Percent;
        /// <summary>
        /// When Raw is set, it gets every line, blank ones included, and Percent and Tail are
        /// bypassed.
        /// </summary>
        public Action<string>? Raw;
    }

    static int Exec(string exe, IReadOnlyList<string> args, string? cwd, Run run, CancellationToken cancel)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = cwd,
        };
        // ArgumentList вместо Arguments: пробелы и кавычки в именах список
        // экранирует сам.
        foreach (string a in args) psi.ArgumentList.Add(a);

        // The command is logged with passwords hidden by Redact.
        JobRunner.Log("RUN: " + Path.GetFileName(exe) + " " + Redact(args));
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("процесс не создан: " + exe);
        p.StandardInput.Close(); // 7-Zip спрашивает перезапись — ждать ей ответа негде
        var gate = new object();
        // Both pump tasks call this concurrently, so the Raw handler and the tail updates run
        // under gate. Percent callbacks are made outside the lock.
        Action<string> take = line =>
        {
            if (run.Raw is { } raw) { lock (gate) raw(line); return; }
            var pct = SevenPercent.Match(line);
            // A match counts only if the trimmed line begins with the matched number. For example,
            // " 45% 12 + dir\f.txt" gives 45 and "dir\f.txt", while a line with a percentage in
            // its middle is treated as text.
            if (pct.Success && line.TrimStart().StartsWith(pct.Groups[1].Value, StringComparison.Ordinal))
            {
                if (double.TryParse(pct.Groups[1].Value, out double v))
                    run.Percent?.Invoke(v, pct.Groups[2].Value.Trim());
                return;
            }
            // Percent lines are neither logged nor kept in the tail; blank lines are dropped.
            if (string.IsNullOrWhiteSpace(line)) return;
            lock (gate)
            {
                JobRunner.Log(line.TrimEnd());
                run.Tail.Add(line.TrimEnd());
                if (run.Tail.Count > 30) run.Tail.RemoveAt(0);
            }
        };
        // stdout and stderr are drained on separate tasks so neither pipe fills and blocks the
        // process.
        var pumps = new[]
        {
            Task.Run(() => Pump(p.StandardOutput, take)),
            Task.Run(() => Pump(p.StandardError, take)),
        };
        // The process is polled every 200 ms for cancellation. On cancel the whole process tree is
        // killed and awaited.
        while (!p.WaitForExit(200))
            if (cancel.IsCancellationRequested)
            {
                try { p.Kill(true); } catch { }
                p.WaitForExit(); break;
            }
        // The pumps get up to two more seconds to deliver the remaining output before the exit
        // code is read.
        Task.WaitAll(pumps, 2000);
        cancel.ThrowIfCancellationRequested();
        // A nonzero exit code is returned, not thrown; callers decide via Must or their own
        // checks.
        return p.ExitCode;
    }

    /// <summary>7-Zip рисует проценты через CR без LF и через BS — ReadLine ждал
    /// бы конца архива.</summary>
    static void Pump(StreamReader reader, Action<string> line)
    {
        // Input is read in 4096-character blocks instead of by line.
        char[] buffer = new char[4096];
        var pending = new StringBuilder();
        int n;
        while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
            for (int i = 0; i < n; i++)
            {
                char c = buffer[i];
                // CR, LF and backspace each end the current segment. Empty segments are dropped,
                // so a run of backspaces before a percent gives one line.
                if (c is '\r' or '\n' or '\b')
                {
                    if (pending.Length > 0) { line(pending.ToString()); pending.Clear(); }
                }
                else pending.Append(c);
            }
        // Text after the last separator is sent once the stream ends.
        if (pending.Length > 0) line(pending.ToString());
    }

    static void Must(int code, string what, Run run)
    {
        // Exit code 0 returns; every other code throws, so callers that accept 1 as a warning
        // check the code before calling Must.
        if (code == 0) return;
        // Последняя ERROR-строка, не последняя строка: «Wrong password» висит на
        // записи, после которой ERROR нет.
        string last = run.Tail.LastOrDefault(l => l.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
                                                  || l.Contains("Wrong password", StringComparison.OrdinalIgnoreCase))
            ?? run.Tail.LastOrDefault() ?? "";
        // The message reads like "7Z [2] ERROR: ...", with the label, the exit code and the chosen
        // line.
        throw new IOException($"{what} [{code}] {last}".Trim());
    }

    /// <summary>-bsp1 — прогресс, -bso1 — вывод, -bse1 — ошибки: всё в stdout.</summary>
    static string[] Progress7 => new[] { "-bsp1", "-bso1", "-bse1" };

    /// <summary>
    /// Arguments come in a fixed order: command, switches, progress switches, "--", archive, then
    /// names. For example, adding "docs" to a rooted "C:\out\a.7z" gives: a -t7z … -bsp1 -bso1
    /// -bse1 -- C:\out\a.7z .\docs on Windows.
    /// </summary>
    static List<string> Seven(string command, IEnumerable<string> switches, string archive, IEnumerable<string>? names = null)
    {
        var args = new List<string> { command };
        args.AddRange(switches);
        args.AddRange(Progress7);
        // После «--» имена не принимаются за ключи.
        args.Add("--");
        // A rooted archive path is passed unchanged; a relative one is anchored to the working
        // directory.
        args.Add(Literal(archive));
        // The item names are relative to the working directory that callers pass to Exec, such as
        // fromDir when packing.
        if (names is not null) args.AddRange(names.Select(Literal));
        return args;
    }

    /// <summary>Относительное имя — с «.\» впереди («./» вне Windows).</summary>
    static string Literal(string name) => Path.IsPathRooted(name) ? name : "." + Path.DirectorySeparatorChar + name;

    /// <summary>Путь записи с «\» — с разделителем этой системы: так его ждут 7-Zip и диск.</summary>
    static string OsPath(string rel) => rel.Replace('\\', Path.DirectorySeparatorChar);

    /// <summary>Папка-источник: выбранные в ней объекты — папки и файлы.</summary>
    public static Job PackJob(string fromDir, IReadOnlyList<string> names, string outRoot, PackOptions o)
    {
        // Selected formats keep the order of the Formats array, not the order in the options.
        var formats = Formats.Where(f => o.Formats.Contains(f.Id)).ToList();
        string what = "УПАКОВКА: " + (names.Count == 1 ? names[0] : Lang.F("объектов {0}", names.Count));
        return new Job
        {
            Title = what,
            Work = (progress, cancel) =>
            {
            var bad = new List<string>();
            string seven = SevenZip
                ?? throw new IOException("PeaZip не найден: ни в Tools\\PeaZip, ни в Tools\\7zip, ни в PATH");

            // «Один архив на всё» — все объекты в один архив с именем папки-источника;
            // иначе у каждого объекта свой архив.
            var sets = o.Scope == "one" && names.Count > 1
                ? new List<(string BaseName, List<string> Items)> { (Path.GetFileName(fromDir.TrimEnd('\\', '/')) is { Length: > 0 } root ? root : "archive", names.ToList()) }
                : names.Select(n => (BaseName: BaseName(Path.Combine(fromDir, n)), Items: new List<string> { n })).ToList();

            // A step is one format of one set. For example, 2 sets × 3 formats give total 6; at
            // step 4 and 50%, progress is (4 + 0.5) × 100 / 6 = 75%.
            int total = Math.Max(1, sets.Count * formats.Count);
            int step = 0, number = 0;
            // The working folder sits in outRoot, named after the local start time to the second.
            // It holds inner TAR and 7Z files until the finally block below removes it.
            string staging = Path.Combine(outRoot, ".briterel-pack-" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            try
            {
            foreach (var (baseName, items) in sets)
            {
                number++;
                bool ok = true;
                var made = new List<string>();
                foreach (var f in formats)
                {
                    cancel.ThrowIfCancellationRequested();
                    var run = new Run();
                    // pos copies the current step for the callback, since step keeps changing.
                    int pos = step;
                    run.Percent = (pct, file) => progress(
                        f.Label + " · " + baseName + (file.Length > 0 ? " · " + Path.GetFileName(file) : ""),
                        (pos + pct / 100.0) * 100.0 / total, -1);
                    progress(f.Label + " · " + baseName, step * 100.0 / total, -1);
                    try
                    {
                        var outs = Create(seven, f, fromDir, items, baseName, number, outRoot, staging, o, run, cancel);
                        made.AddRange(outs);
                        foreach (string target in outs)
                        {
                            JobRunner.Log("OK -> " + target);
                            // Every output is tested when verification is on, including each SFX
                            // wrapper. The password is passed only when encryption is enabled.
                            if (o.Verify)
                            {
                                progress(Lang.F("проверка · {0}", Path.GetFileName(target)),
                                    (pos + 0.99) * 100.0 / total, -1);
                                Test(seven, target, o.Encryption == "none" ? "" : o.Password, run, cancel);
                                JobRunner.Log("TEST OK -> " + target);
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception x)
                    {
                        // A failed format is recorded and the loop continues with the next format;
                        // ok marks the set as not fully made.
                        ok = false;
                        bad.Add($"{f.Label}: {baseName}: {x.Message}");
                        JobRunner.Log($"[УПАКОВКА] {f.Label}: {baseName}: {x.Message}");
                    }
                    step++;
                }

                // Sources are removed only when every selected format succeeded for this set and
                // at least one format was selected.
                if (o.DeleteSource && ok && formats.Count > 0)
                    foreach (string n in items)
                    {
                        string src = Path.Combine(fromDir, n);
                        // A source folder is kept when PathGuard.Inside reports that one of this
                        // set's outputs lies inside it, so the new archive is not removed along
                        // with its source.
                        if (Directory.Exists(src) && made.Any(a => PathGuard.Inside(a, src)))
                        {
                            bad.Add(Lang.F("архив лежит внутри источника, источник не удалён: {0}", n));
                            continue;
                        }
                        // Each source goes through Remove, which uses the recycle bin on Windows.
                        // A failure is reported per item, and cancellation stops the job.
                        try { JobRunner.Log("DELETE SOURCE -> " + src); Remove(src, cancel); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception x) { bad.Add(Lang.F("архив готов, источник не удалился: {0}", n) + " · " + x.Message); }
                    }
            }
            }
            finally
            {
                // Рабочий каталог удаляется при любом исходе.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }

            progress("", 100.0, -1); // закрыть индикатор
            return bad;
            },
        };
    }

    /// <summary>В корзину; не в Windows — удаление.</summary>
    static void Remove(string path, CancellationToken cancel)
    {
        // Outside Windows, folders are deleted recursively and files directly, with no recycle
        // bin.
        if (!OperatingSystem.IsWindows()) { if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path); return; }
        var r = RecycleBin.SendMany(new[] { path }, nint.Zero, (_, _) => { }, cancel, false);
        // The outcome categories are checked in a fixed order, and the first non-empty one becomes
        // the exception.
        if (r.Cancelled) throw new OperationCanceledException(cancel);
        if (r.NoRoom.Count > 0) throw new IOException(Lang.T("корзина Windows его не примет — оставлен на месте"));
        if (r.PastBin.Count > 0) throw new IOException(Lang.T("удалён мимо корзины"));
        if (r.Failed.Count > 0) throw new IOException(string.Join("; ", r.Failed));
    }

    /// <summary>Аргументы шифрования. <c>-mhe=on</c> — шифрование имен тоже, только
    /// для 7Z.</summary>
    static string[] Encryption(string type, PackOptions o)
    {
        // "none" adds no switches; any other setting requires a password and adds "-p<password>".
        if (o.Encryption == "none") return Array.Empty<string>();
        if (o.Password.Length == 0)
            throw new IOException("нужен пароль для шифрования");
        // "names" also encrypts the archive headers, but only when the type is "7z". CreateSfx
        // passes "7z" for its inner archive, so header encryption applies there too.
        if (o.Encryption == "names" && type == "7z")
            return new[] { "-p" + o.Password, "-mhe=on" };
        return new[] { "-p" + o.Password };
    }

    /// <summary>Уровень сжатия для ZSTD: 1..19, иначе быстрый.</summary>
    static string ZstdLevel(string level) =>
        int.TryParse(level, out int n) && n > 0 ? "-" + Math.Min(19, n) : "--fast=1";

    /// <summary>Уровень сжатия для LZ4: 1..12, иначе быстрый.</summary>
    static string Lz4Level(string level) =>
        int.TryParse(level, out int n) && n > 0 ? "-" + Math.Min(12, n) : "--fast";

    /// <summary>Хвост пути установки: подстановка имени объекта.</summary>
    static string SfxTail(string template, string name) =>
        (template ?? "").Trim().Replace("{name}", name).Replace("{NAME}", name)
            .Replace("<name>", name).Replace("<NAME>", name)
            .Replace("<имя>", name).Replace('/', '\\').Trim('\\');

    /// <summary>Папка установки: корень из переменной окружения плюс хвост шаблона.
    /// Без корня — один хвост.</summary>
    public static string SfxInstallPath(string env, string template, string name)
    {
        // An unknown env value makes FirstOrDefault return the default tuple, whose null Expand
        // becomes "". For example, "%DOWNLOADS%" with template "{name}" and name "Tool" gives
        // "%USERPROFILE%\Downloads\Tool".
        string root = SfxEnvs.FirstOrDefault(e => e.Value == env).Expand ?? "";
        string tail = SfxTail(template, name);
        return root.Length > 0 ? (tail.Length > 0 ? root + "\\" + tail : root) : tail;
    }

    /// <summary>SFX — внутренний 7Z, модуль самораспаковки и конфиг установки.</summary>
    static List<string> CreateSfx(string seven, string fromDir, List<string> items, string baseName,
        string target, string staging, PackOptions o, Run run, CancellationToken cancel)
    {
        // This throws the same message DisabledReason gives for SFX when no module sits beside
        // 7-Zip.
        string module = SfxModule(seven)
            ?? throw new IOException(DisabledReason("sfx", "none"));
        // The inner 7Z is built in its own subfolder of the pack job's working folder. That
        // subfolder is removed with the working folder, not here.
        string stage = Path.Combine(staging, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(stage);
        string inner = Path.Combine(stage, baseName + ".7z");
        Must(Exec(seven, Seven("a",
            new[] { "-t7z", "-mx=" + o.Level, "-mmt=on", "-sccUTF-8" }.Concat(Encryption("7z", o)), inner, items),
            fromDir, run, cancel), "SFX", run);

        string install = SfxInstallPath(o.SfxEnv, o.SfxPath, baseName);
        var config = new StringBuilder();
        config.Append(";!@Install@!UTF-8!\r\n");
        // Backslashes and quotes are escaped inside the quoted values. For example, the path
        // %USERPROFILE%\Tools is written as %USERPROFILE%\\Tools.
        config.Append($"Title=\"{baseName.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"\r\n");
        if (install.Length > 0) config.Append($"InstallPath=\"{install.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"\r\n");
        config.Append("GUIMode=\"2\"\r\n");
        config.Append(";!@InstallEnd@!\r\n");
        // The .exe is built by concatenation in this order: module bytes, UTF-8 BOM, the config
        // text between its start and end markers, then the inner 7Z archive.
        using (var outFs = File.Create(target))
        {
            outFs.Write(File.ReadAllBytes(module));
            outFs.Write(new UTF8Encoding(true).GetPreamble());
            outFs.Write(Encoding.UTF8.GetBytes(config.ToString()));
            using var srcFs = File.OpenRead(inner);
            srcFs.CopyTo(outFs);
        }
        JobRunner.Log("SFX INSTALL PATH -> " + install);

        var made = new List<string> { target };
        foreach (var w in SfxWrappers.Where(w => o.SfxWrappers.Contains(w.Id)))
        {
            // Wrapper names get a numbered variant when taken, so "x.exe.zip" can become
            // "x.exe_002.zip".
            string wrapped = Unique(target + w.Suffix);
            if (w.Id == "zstd")
                Must(Exec(Zstd ?? throw new IOException(DisabledReason("zstd", "none")),
                    new[] { "-f", "-T0", "--fast=1", "-o", wrapped, target },
                    Path.GetDirectoryName(target)!, run, cancel), "SFX ZSTD", run);
            else
            {
                // The 7-Zip wrappers store the .exe at -mx=0; "tar" gets no level switch.
                var args = new List<string> { "-t" + (w.Id == "gz" ? "gzip" : w.Id), "-sccUTF-8" };
                if (w.Id != "tar") args.AddRange(new[] { "-mx=0", "-mmt=on" });
                Must(Exec(seven, Seven("a", args, wrapped, new[] { target }),
                    Path.GetDirectoryName(target)!, run, cancel), "SFX " + w.Label, run);
            }
            made.Add(wrapped);
        }
        // The list holds the .exe first, then each wrapper, so PackJob logs and tests all of them.
        return made;
    }

    static List<string> Create(string seven, ArchiveFormat f, string fromDir, List<string> items,
        string baseName, int number, string outRoot, string staging, PackOptions o, Run run, CancellationToken cancel)
    {
        // A format that cannot carry the chosen encryption fails this format only, with
        // DisabledReason's message.
        if (!Encrypts(f.Id, o.Encryption))
            throw new IOException(DisabledReason(f.Id, o.Encryption));
        // The "per_folder" layout puts each set's archives in outRoot\<baseName>; otherwise they
        // all go directly into outRoot.
        string destDir = o.Layout == "per_folder" ? Path.Combine(outRoot, baseName) : outRoot;
        Directory.CreateDirectory(destDir);
        // The name is the decorated display name plus the format's extension, made unique with
        // "_002"-style numbering.
        string target = Unique(Path.Combine(destDir, DisplayName(baseName, o, number) + f.Ext));

        switch (f.Mode)
        {
            // ZIP and 7Z are packed in one 7-Zip call, with level, multithreading and encryption
            // switches.
            case "direct":
                Must(Exec(seven, Seven("a",
                    new[] { "-t" + f.Type, "-mx=" + o.Level, "-mmt=on", "-sccUTF-8" }
                        .Concat(Encryption(f.Type, o)), target, items), fromDir, run, cancel), f.Label, run);
                return new List<string> { target };
            case "direct_tar":
                // TAR без пароля.
                Must(Exec(seven, Seven("a",
                    new[] { "-ttar", "-sccUTF-8" },
                    target, items), fromDir, run, cancel), f.Label, run);
                return new List<string> { target };
            case "sfx":
                return CreateSfx(seven, fromDir, items, baseName, target, staging, o, run, cancel);
            default:
                // TAR.GZ, TAR.ZSTD and TAR.LZ4 first pack the items into "<base>.tar" in a private
                // stage folder, then compress that single file into target.
                string stage = Path.Combine(staging, Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(stage);
                string inner = Path.Combine(stage, baseName + ".tar");
                Must(Exec(seven, Seven("a", new[] { "-ttar", "-sccUTF-8" }, inner, items), fromDir, run, cancel), "TAR", run);
                if (f.Id == "zstd")
                    Must(Exec(Zstd ?? throw new IOException(DisabledReason("zstd", "none")),
                        new[] { "-f", "-T0", ZstdLevel(o.Level), "-o", target, inner }, stage, run, cancel), f.Label, run);
                else if (f.Id == "lz4")
                    Must(Exec(Lz4 ?? throw new IOException(DisabledReason("lz4", "none")),
                        new[] { "-f", Lz4Level(o.Level), inner, target }, stage, run, cancel), f.Label, run);
                else
                    Must(Exec(seven, Seven("a", new[] { "-t" + f.Type, "-mx=" + o.Level, "-mmt=on", "-sccUTF-8" }, target, new[] { inner }), stage, run, cancel), f.Label, run);
                // The stage folder is removed right away, ignoring errors; the pack job's finally
                // removes whatever remains.
                try { Directory.Delete(stage, true); } catch { }
                return new List<string> { target };
        }
    }

    /// <summary>Проверка готового архива: ZSTD и LZ4 — своими программами, остальное —
    /// 7-Zip.</summary>
    static void Test(string seven, string archive, string password, Run run, CancellationToken cancel)
    {
        // The tool is chosen by the output's lowercased extension. .zst/.zstd and .lz4 are tested
        // by their own tools without a password; everything else goes through 7-Zip t with the
        // given password.
        string lower = archive.ToLowerInvariant();
        if (lower.EndsWith(".zst") || lower.EndsWith(".zstd"))
        {
            Must(Exec(Zstd!, new[] { "-t", archive }, Path.GetDirectoryName(archive), run, cancel), "ZSTD TEST", run);
            return;
        }
        if (lower.EndsWith(".lz4"))
        {
            Must(Exec(Lz4!, new[] { "-t", archive }, Path.GetDirectoryName(archive), run, cancel), "LZ4 TEST", run);
            return;
        }
        Must(Exec(seven, Seven("t", new[] { "-sccUTF-8", "-p" + password }, archive),
            Path.GetDirectoryName(archive), run, cancel), "TEST", run);
    }

    /// <summary>Архив ли это; у многотомных — только первый том.</summary>
    public static bool IsArchive(string name)
    {
        // Unlike Enters, this does not look inside multi-volume names: "a.part1.rar" and any
        // "x.001" count as archives, while "a.part2.rar" and "x.002" do not.
        var rar = RarPart.Match(name);
        if (rar.Success) return int.Parse(rar.Groups[1].Value) == 1;
        var vol = Volume.Match(name);
        if (vol.Success) return vol.Groups[1].Value == "001";
        // The last extension is checked case-insensitively, so "x.tar.gz" is accepted through
        // ".gz".
        return ArchiveExts.Contains(Path.GetExtension(name));
    }

    /// <summary>Имя архива без номера тома и архивного расширения.</summary>
    public static string StemOf(string name)
    {
        // At most one of the RAR part suffix or the numeric volume suffix is removed.
        string stem = name;
        var rar = RarPart.Match(stem);
        if (rar.Success) stem = stem[..rar.Index];
        else
        {
            var vol = Volume.Match(stem);
            if (vol.Success) stem = stem[..vol.Index];
        }
        // A whole outer stream suffix is stripped, so "big.tar.lz4" gives "big" and "a.tgz" gives
        // "a".
        foreach (string outer in OuterStreams)
            if (stem.EndsWith(outer, StringComparison.OrdinalIgnoreCase))
                return stem[..^outer.Length];
        // A remaining archive extension is stripped: "set.part1.rar" gives "set" and "a.zip.001"
        // gives "a". "notes.txt" is returned as is.
        string ext = Path.GetExtension(stem);
        return ext.Length > 0 && ArchiveExts.Contains(ext) ? stem[..^ext.Length] : stem;
    }

    /// <summary>Все тома набора: .partN.rar, .NNN, .zip с .zNN; иначе сам файл.</summary>
    static List<string> Volumes(string first)
    {
        // Volumes are looked for only in the first file's folder, and names are matched
        // case-insensitively.
        string dir = Path.GetDirectoryName(first)!;
        string file = Path.GetFileName(first);
        Regex? set = null;
        var part = RarPart.Match(file);
        // "set.part1.rar" matches every "set.partN.rar". "a.7z.001" matches "a.7z.NNN". "a.zip"
        // matches itself plus "a.z01", "a.z02" and so on.
        if (part.Success)
            set = new Regex("^" + Regex.Escape(file[..part.Index]) + @"\.part\d+\.rar$", RegexOptions.IgnoreCase);
        else
        {
            var v = Volume.Match(file);
            if (v.Success) set = new Regex("^" + Regex.Escape(file[..v.Index]) + @"\.\d{3}$", RegexOptions.IgnoreCase);
            else if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                set = new Regex("^" + Regex.Escape(file[..^4]) + @"\.(zip|z\d{2})$", RegexOptions.IgnoreCase);
        }
        if (set is null) return new List<string> { first };
        // The result includes the given file whenever it exists, because its own name matches the
        // pattern.
        return Directory.EnumerateFiles(dir).Where(f => set.IsMatch(Path.GetFileName(f))).ToList();
    }

    /// <summary>Корневые объекты архива. Заодно ловит битый архив до распаковки.</summary>
    static HashSet<string> TopLevel(string seven, string archive, string password, Run run, CancellationToken cancel)
    {
        var top = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        // Only the first segment of each entry path is kept. For example, "photos/2/a.jpg" and
        // "photos/b.jpg" both add "photos".
        var list = new Run { Raw = line =>
        {
            if (line.StartsWith("Path = ", StringComparison.Ordinal))
            {
                string p = line[7..].Replace('/', '\\').Trim('\\');
                if (p.Length == 0) return;
                int cut = p.IndexOf('\\');
                top.Add(cut < 0 ? p : p[..cut]);
                return;
            }
            if (line.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Wrong password", StringComparison.OrdinalIgnoreCase))
                errors.Add(line.Trim());
        } };
        int code = Exec(seven, Seven("l", new[] { "-slt", "-ba", "-sccUTF-8", "-p" + password }, archive), Path.GetDirectoryName(archive), list, cancel);
        // Any nonzero code throws here, even 1. The collected error lines are also copied into the
        // caller's Run tail.
        if (code != 0)
        {
            run.Tail.AddRange(errors);
            throw new IOException(Lang.F("архив не читается [{0}] {1}", code, errors.FirstOrDefault() ?? ""));
        }
        return top;
    }

    /// <summary>Распаковка архивов целиком — отдельной задачей.</summary>
    public static Job UnpackJob(IReadOnlyList<string> archives, string? otherRoot, UnpackOptions o)
    {
        string what = "РАСПАКОВКА: " + (archives.Count == 1 ? Path.GetFileName(archives[0]) : Lang.F("архивов {0}", archives.Count));
        return new Job
        {
            Title = what,
            Work = (progress, cancel) =>
            {
            var bad = new List<string>();
            string seven = SevenZip
                ?? throw new IOException("PeaZip не найден: ни в Tools\\PeaZip, ни в Tools\\7zip, ни в PATH");
            // These map to 7-Zip's overwrite switches: -aoa overwrites, -aos skips existing files,
            // and any other setting uses -aou, which renames the extracted file.
            string overwrite = o.Overwrite switch
            {
                "overwrite" => "-aoa",
                "skip" => "-aos",
                _ => "-aou", // «Переименовать»
            };

            for (int i = 0; i < archives.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                string archive = archives[i];
                string name = Path.GetFileName(archive);
                // "here" or a missing other root unpacks next to the archive.
                string where = o.Target == "here" || otherRoot is null
                    ? Path.GetDirectoryName(archive)!
                    : otherRoot;
                var run = new Run();
                // step copies the loop index for the progress callback. Each archive takes an
                // equal share of the bar.
                int step = i;
                run.Percent = (pct, file) => progress(name + (file.Length > 0 ? " · " + Path.GetFileName(file) : ""),
                    (step + pct / 100.0) * 100.0 / archives.Count, -1);
                progress(name, step * 100.0 / archives.Count, -1);
                string? staging = null;
                // The volume list is taken before extraction and only when the archives are to be
                // deleted afterwards.
                var volumes = o.DeleteArchives ? Volumes(archive) : new List<string>();
                try
                {
                    string source = archive;
                    var lower = name.ToLowerInvariant();
                    if (OuterStreams.Any(lower.EndsWith))
                    {
                        // Unlike Open, this staging folder sits in the destination folder. It is
                        // removed in this archive's finally block.
                        staging = Path.Combine(where, ".briterel-unpack-" + Guid.NewGuid().ToString("N")[..8]);
                        Directory.CreateDirectory(staging);
                        if (lower.EndsWith(".lz4"))
                        {
                            string tar = Path.Combine(staging, StemOf(name) + ".tar");
                            Must(Exec(Lz4 ?? throw new IOException(DisabledReason("lz4", "none")), new[] { "-d", "-f", archive, tar }, staging, run, cancel), "LZ4", run);
                        }
                        else Must(Exec(seven, Seven("x", new[] { "-sccUTF-8", "-y", "-o" + staging }, archive), staging, run, cancel), "7Z", run);
                        source = Directory.EnumerateFiles(staging)
                            .FirstOrDefault(f => f.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
                            ?? Directory.EnumerateFiles(staging).First();
                    }

                    string dest;
                    // "flat" extracts straight into where, and "folder" always makes a folder
                    // named after StemOf. Any other mode lists the root items first, which also
                    // fails early on a damaged archive.
                    if (o.Mode == "flat") dest = where;
                    else
                    {
                        var top = o.Mode == "folder" ? null : TopLevel(seven, source, o.Password, run, cancel);
                        // Своя папка, если в корне архива не один объект или он занят.
                        bool wrap = top is null || top.Count != 1
                            || (o.Overwrite == "rename" && (Directory.Exists(Path.Combine(where, top.First()))
                                || File.Exists(Path.Combine(where, top.First()))));
                        dest = wrap ? Path.Combine(where, StemOf(name)) : where;
                        // In rename mode an existing wrap folder is replaced by "photos (2)" and
                        // so on.
                        if (wrap && o.Overwrite == "rename"
                            && (Directory.Exists(dest) || File.Exists(dest)))
                            dest = UniqueFolder(dest);
                    }
                    Directory.CreateDirectory(dest);
                    JobRunner.Log("UNPACK " + archive + " -> " + dest);
                    int code = Exec(seven, Seven("x", new[] { "-sccUTF-8", overwrite, "-p" + o.Password,
                        "-o" + dest }, source), dest, run, cancel);
                    // Code 2 or above throws through Must, and the catch below records it against
                    // this archive.
                    if (code >= 2) Must(code, "7Z", run);
                    // Archives are deleted only after a clean exit. A warning exit keeps them, and
                    // skip mode keeps them with a log line.
                    if (code == 1) bad.Add(Lang.F("с предупреждениями: {0}", name));
                    else if (o.DeleteArchives && o.Overwrite == "skip")
                        JobRunner.Log("KEEP ARCHIVE (skip) -> " + archive);
                    else if (o.DeleteArchives)
                        foreach (string vol in volumes)
                        {
                            JobRunner.Log("DELETE ARCHIVE -> " + vol);
                            try { Remove(vol, cancel); }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception x) { bad.Add(Lang.F("распаковано, архив не удалился: {0}", Path.GetFileName(vol)) + " · " + x.Message); }
                        }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception x)
                {
                    // One archive's failure is recorded and the loop continues with the next
                    // archive; cancellation stops the whole job.
                    bad.Add(name + ": " + x.Message);
                    JobRunner.Log("[РАСПАКОВКА] " + name + ": " + x.Message);
                }
                finally
                {
                    // The unwrap staging folder is removed whatever the outcome.
                    if (staging is not null) try { Directory.Delete(staging, true); } catch { }
                }
            }
            progress("", 100.0, -1);
            return bad;
            },
        };
    }

    /// <summary>
    /// This appends " (n)" to the whole name, so "photos" becomes "photos (2)". If 2 through 9999
    /// are all taken, the original path is returned.
    /// </summary>
    static string UniqueFolder(string path)
    {
        for (int n = 2; n < 10000; n++)
        {
            string cand = $"{path} ({n})";
            if (!Directory.Exists(cand) && !File.Exists(cand)) return cand;
        }
        return path;
    }
}

