/*
 * Builds lists of Job objects that copy, move, synchronise or count files by running robocopy on
 * Windows, or rclone when robocopy is not chosen or not available. CopyItems and Sync are the
 * entry points. Each item or folder gets an engine job, which may be followed by a Stamp job that
 * resets copied files' times and a Check job that compares BLAKE3 hashes. Masks are split by
 * AgeFilter into name masks and an age limit, and arguments that depend on directory contents or
 * the current clock are filled in by a job's Prepare step rather than at build time. CountCopy,
 * Measure and CountMirrorDeletes run robocopy with /L, which only lists, and parse its output. The
 * static settings (Engine, MultiThread, Threads, Unbuffered, StampNow, VerifyHash) are read when
 * jobs are built, so changing them later does not alter jobs already made.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace PrivaVo.Core;


/// <summary>Файловые операции: robocopy на Windows, rclone как запасной и везде там, где есть.</summary>
public static class Ops
{
	/// <summary>Проверять копию по хешу BLAKE3 после операции (перенос тогда удаляет источник только после сверки).</summary>
	public static bool VerifyHash { get; set; }

	/// <summary>
	/// Threads is clamped when it is used, so Threads = 200 gives "/MT:128" and 0 gives "/MT:1".
	/// With MultiThread off the switch is left out entirely.
	/// </summary>
	private static string[] Mt => MultiThread ? [$"/MT:{Math.Clamp(Threads, 1, 128)}"] : [];

	/// <summary>robocopy только на Windows и если в настройках не выбран rclone.</summary>
	public static bool UseRobocopy => OperatingSystem.IsWindows() && Engine != "rclone";

	/// <summary>Имена, которые уже есть в целевом каталоге — файлом или папкой.</summary>
	public static List<string> AlreadyThere(string to, IEnumerable<string> names) =>
		names.Where(n => n.Length > 0 && (File.Exists(Path.Combine(to, n)) || Directory.Exists(Path.Combine(to, n)))).ToList();

	/// <summary>Копировать без буферизации (/J у robocopy).</summary>
	public static bool Unbuffered { get; set; }

	/// <summary>Ставит скопированным файлам текущее время, если копирование прошло.</summary>
	private static Job Stamp(string title, string src, string dst,
		IReadOnlyList<string>? masks, StrongBox<bool> copied) => new()
		{
			Title = title,
			Work = (_, cancel) =>
			{
				// copied is set only by the OnSuccess of the engine job placed just before this
				// one, so a failed copy leaves every target's time as it is.
				if (!copied.Value) return ["копирование не удалось — время копий не менялось"];
				var errors = new List<string>();
				var now = DateTime.Now;
				var filter = FileFilter.From(masks);
				// A single-file source pairs directly with dst. A folder is walked recursively as
				// (relative path, FileInfo) pairs and filtered by the same masks as the copy,
				// using the file name and the source write time.
				IEnumerable<(FileInfo Source, string Target)> pairs = File.Exists(src)
					? new[] { (new FileInfo(src), dst) }
					: FlatTree.Walk(src, true, cancel)
						.Where(f => filter == null || filter.Passes(Path.GetFileName(f.Item1), f.Item2.LastWriteTime))
						.Select(f => (f.Item2, Path.Combine(dst, f.Item1)));
				foreach (var (source, target) in pairs)
				{
					// Cancellation is checked per file, so a long tree walk can stop between
					// files.
					cancel.ThrowIfCancellationRequested();
					try
					{
						// A target is restamped only when it exists and its UTC write time still
						// equals the source's; any other target is skipped.
						if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) != source.LastWriteTimeUtc) continue;
						File.SetCreationTime(target, now);
						File.SetLastWriteTime(target, now);
					}
					catch (Exception e)
					{
						// One failing file is recorded and the loop goes on; the returned list is
						// this job's error report.
						errors.Add(target + ": " + e.Message);
					}
				}
				return errors;
			}
		};

	/// <summary>Сверка BLAKE3 места назначения с исходником.</summary>
	private static Job Check(string title, Func<List<Verify.Pair>> pairs,
		bool deleteSource, IReadOnlyList<string> prune) => new()
		{
			Title = title,
			Work = (progress, cancel) => Verify.Run(pairs(), deleteSource, prune, progress, cancel)
		};

	/// <summary>robocopy из системного каталога Windows.</summary>
	private static string Robocopy => Path.Combine(Environment.SystemDirectory, "robocopy.exe");

	/// <summary>Кодировка вывода консоли (OEM), иначе UTF-8.</summary>
	internal static System.Text.Encoding Oem
	{
		// The code-page provider is registered on each read because .NET Core does not know OEM
		// code pages without it. If the culture's code page still cannot be resolved, UTF-8 is
		// used instead.
		get
		{
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
			try { return System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
			catch { return System.Text.Encoding.UTF8; }
		}
	}

	/// <summary>Путь к rclone: рядом с программой, в каталогах выше или в PATH. Иначе null.</summary>
	public static string? Rclone
	{
		get
		{
			var exe = OperatingSystem.IsWindows() ? "rclone.exe" : "rclone";
			// Climbs from the application folder up to the root and tries Tools/rclone, rclone and
			// the folder itself at each level, so the nearest copy wins over PATH.
			for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
				foreach (var cand in new[] { Path.Combine(dir.FullName, "Tools", "rclone", exe),
						Path.Combine(dir.FullName, "rclone", exe),
						Path.Combine(dir.FullName, exe) })
					if (File.Exists(cand)) return cand;
			// PATH entries that make Path.Combine throw are skipped silently. An empty PATH yields
			// no candidates, and the getter then returns null.
			foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
				try { var cand = Path.Combine(dir, exe); if (File.Exists(cand)) return cand; } catch { }
			return null;
		}
	}

	/// <summary>Путь, который robocopy поймёт: завершающий обратный слэш дополняется точкой.</summary>
	private static string R(string path) => path.EndsWith('\\') ? path + "." : path;

	/// <summary>
	/// "/R:2 /W:5" means two retries five seconds apart, and /XJ skips junctions. /NDL and /NJH
	/// drop directory lines and the header, and /BYTES prints sizes as plain byte counts, which
	/// RoboFileLine needs in order to parse them.
	/// </summary>
	private static readonly string[] Carry = ["/COPY:DAT", "/DCOPY:DAT", "/R:2", "/W:5", "/XJ", "/NDL", "/NJH", "/BYTES"];
	/// <summary>
	/// /J is appended only while Unbuffered is on; the base array itself is never changed.
	/// </summary>
	private static IEnumerable<string> RoboCarry => Unbuffered ? [.. Carry, "/J"] : Carry;

	/// <summary>
	/// When set for a copy (not a move), source times are not carried over and CopyItems adds a
	/// Stamp job after each robocopy job.
	/// </summary>
	public static bool StampNow { get; set; }

	/// <summary>Ключи robocopy для копии: при StampNow время исходника не переносится.</summary>
	private static IEnumerable<string> ItemCarry(bool move) =>
		StampNow && !move
			? RoboCarry.Select(a => a switch { "/COPY:DAT" => "/COPY:DA", "/DCOPY:DAT" => "/DCOPY:DA", _ => a })
			: RoboCarry;

	/// <summary>
	/// This is the rclone counterpart of ItemCarry: metadata is normally preserved, and a StampNow
	/// copy keeps the local write time instead.
	/// </summary>
	private static string[] ItemMeta(bool move) =>
		StampNow && !move ? ["--local-no-set-modtime"] : ["--metadata"];

	/// <summary>Задача robocopy: коды выхода ниже 8 — успех.</summary>
	private static Job Robo(string title, IEnumerable<string> args) => new()
	{
		Title = title,
		Exe = Robocopy,
		Args = [.. args],
		Output = Oem,
		Succeeded = code => code is >= 0 and < 8,
		Measure = (job, cancel) => Measure(job.Args, cancel)
	};

	/// <summary>Сколько файлов и байт уйдёт по задаче: тот же robocopy с /L читает дерева и не трогает</summary>
	public static (int Files, long Bytes) Measure(IReadOnlyList<string> args, CancellationToken cancel)
	{
		// Measure runs the caller's argument list again with /L, so it reports the transfer
		// without performing it. /NP and /NJS remove progress and the summary, leaving only
		// per-file lines to parse.
		var psi = new ProcessStartInfo(Robocopy)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			StandardOutputEncoding = Oem
		};
		foreach (var a in args.Concat(["/L", "/NP", "/NJS"]))
			psi.ArgumentList.Add(a);
		using var process = Process.Start(psi)!;
		// Cancelling kills robocopy, which ends the read loop. The check after WaitForExit then
		// throws rather than returning partial counts.
		using var stop = cancel.Register(() => { try { process.Kill(); } catch { } });
		var files = 0;
		long bytes = 0;
		while (process.StandardOutput.ReadLine() is { } line)
		{
			// Lines starting with '*' are the entries that CountMirrorDeletes counts as
			// destination-only extras, so they are not part of the transfer.
			if (line.TrimStart().StartsWith('*')) continue;
			var m = RoboFileLine.Match(line);
			if (!m.Success) continue;
			files++;
			// A file whose size will not parse is still counted, but adds 0 bytes.
			bytes += long.TryParse(m.Groups[1].Value, out var n) ? n : 0;
		}
		process.WaitForExit();
		cancel.ThrowIfCancellationRequested();
		return (files, bytes);
	}

	/// <summary>
	/// Matches a non-blank class label, tabs, a size in group 1, a tab and a name that does not end
	/// in a backslash, so directory lines are rejected. For example, "    New File  \t\t
	/// 1024\tphoto.jpg" yields 1024.
	/// </summary>
	private static readonly Regex RoboFileLine = new(@"^\s*[^\s\t][^\t]*\t+\s*(\d+)\t(.*[^\\])$");

	private static Job RoboMasked(string title, string src, string dst,
		IReadOnlyList<string> masks, IEnumerable<string> keys)
	{
		// Name masks go straight after source and destination, because robocopy accepts file names
		// only before its switches. With no names and no age limit the plain job is returned.
		var names = AgeFilter.Names(masks);
		var age = AgeFilter.Of(masks);
		var job = Robo(title, new[] { R(src), R(dst) }.Concat(names).Concat(keys));
		if (names.Count == 0 && age == AgeLimit.None) return job;
		// The work is deferred to Prepare, which returns null to proceed or a message explaining
		// why the job cannot run.
		job.Prepare = cancel =>
		{
			// A source folder that is missing needs no alignment, so the job runs with its
			// arguments as built.
			if (!Directory.Exists(src)) return null;
			if (names.Count > 0)
			{
				var align = AlignMasks(src, names, cancel);
				if (align == null)
					return Lang.F("маски: слишком много имён, которые robocopy понимает иначе, чем программа; выберите движок rclone или уточните маску");
				// Index 2 + names.Count is just after the original masks. For example, with src,
				// dst and "*.jpg" the extra names go in at index 3, which is still before any
				// switch.
				job.Args.InsertRange(2 + names.Count, align.Value.Case);
				// The /XF exclusions are placed at the end, after the switches.
				job.Args.AddRange(align.Value.Exclude);
			}
			if (age != AgeLimit.None)
			{
				// The age limit is turned into robocopy arguments from the current time and the
				// source tree. A null result means the list would be too long.
				var done = AgeFilter.RobocopyArgs(age, src, DateTime.Now, cancel);
				if (done == null)
					return Lang.T("фильтр времени: слишком много файлов этого дня для robocopy; выберите движок rclone");
				job.Args.AddRange(done);
			}
			return null;
		};
		return job;
	}

	/// <summary>Доводит обычную маску до того, что robocopy приносит без фокусов, а если не может — из выноса вычитает</summary>
	private static (List<string> Case, List<string> Exclude)? AlignMasks(string src, IReadOnlyList<string> masks, CancellationToken cancel)
	{
		var (cased, missed) = Mask.Win32Mismatch(src, masks, cancel);
		// Every name that Mask.Win32Mismatch reports as missed goes into a single /XF list; if
		// there are none, nothing is added.
		List<string> exclude = missed.Count > 0 ? ["/XF", .. missed] : [];
		// порог с запасом: команду целиком берёт CreateProcess
		if (cased.Concat(exclude).Sum(a => a.Length + 3) > 24_000) return null;
		return (cased, exclude);
	}

	/// <summary>rclone делает то же кроссплатформенно и многопоточно.</summary>
	private static Job Rc(string title, IEnumerable<string> args)
	{
		// A missing rclone throws when the job is built, not when it runs.
		var exe = Rclone ?? throw new InvalidOperationException("rclone не найден: ни в Tools\\rclone, ни в PATH");
		// This mirrors Mt: --transfers takes the clamped Threads, or 1 when MultiThread is off.
		var tune = new[] { "--transfers", (MultiThread ? Math.Clamp(Threads, 1, 128) : 1).ToString() };
		var job = new Job
		{
			Title = title,
			Exe = exe,
			Args = [.. args.Concat(tune).Concat(RcloneTail)]
		};
		// If the arguments carry "--max-age" followed by a placeholder token from RcloneMasks,
		// Prepare swaps in a real limit computed at run time. The argument's position is captured
		// once, here, when the job is built.
		var at = job.Args.IndexOf("--max-age");
		if (at >= 0 && at + 1 < job.Args.Count && AgeFilter.IsToken(job.Args[at + 1]))
		{
			var age = AgeFilter.Of(new[] { job.Args[at + 1] });
			job.Prepare = _ => { job.Args[at + 1] = AgeFilter.RcloneArgs(age, DateTime.Now)[1]; return null; };
		}
		return job;
	}

	/// <summary>
	/// This tail is appended to every rclone job: a 5 s sleep between retries, and one-line stats
	/// every 5 s at NOTICE level.
	/// </summary>
	private static readonly string[] RcloneTail =
		["--retries-sleep", "5s", "--stats", "5s", "--stats-one-line", "--stats-log-level", "NOTICE"];

	/// <summary>Копирование или перенос отмеченного на панели.</summary>
	public static List<Job> CopyItems(string fromDir, string toDir, IEnumerable<FileRow> items, bool move,
		IReadOnlyList<string>? masks = null)
	{
		var scoped = items.ToList();
		masks ??= [];
		// Search-result masks apply only to found files, so marking any folder together with them
		// is rejected before any job is built.
		if (SearchTokens.Any(masks) && scoped.Any(i => i.IsDir)) throw new InvalidOperationException(Lang.T("из результатов поиска копируются найденные файлы, не папки"));
		var filtered = masks.Count > 0;
		// With VerifyHash on, the engine only copies, and the following Check job is given
		// deleteSource = move, so sources are removed only after the hashes match.
		var engineMove = move && !VerifyHash;
		var jobs = new List<Job>();
		var title = move ? "ПЕРЕНОС" : "КОПИРОВАНИЕ";
		var verifying = VerifyHash;
		foreach (var item in scoped)
		{
			var src = Path.Combine(fromDir, item.Name);
			var dst = Path.Combine(toDir, item.Name);
			void Core()
			{
				var carryArgs = ItemCarry(move);
				var metaArgs = ItemMeta(move);
				if (UseRobocopy)
				{
					// There are three robocopy shapes. A filtered folder uses /S and /MOV, which
					// skip empty folders and move files only. An unfiltered folder uses /E and
					// /MOVE, and a single file is passed as its parent folders plus its name,
					// without /MT.
					jobs.Add(item.IsDir
						? filtered
							? RoboMasked(title + ": " + item.Name + " · фильтр", src, dst, masks,
								[.. new[] { "/S" }, .. Mt, .. carryArgs, .. (engineMove ? new[] { "/MOV" } : [])])
							: Robo(title + ": " + item.Name,
								[R(src), R(dst), "/E", .. Mt, .. carryArgs, .. (engineMove ? new[] { "/MOVE" } : [])])
						: Robo(title + ": " + item.Name,
							[R(Path.GetDirectoryName(src)!), R(Path.GetDirectoryName(dst)!), Path.GetFileName(src), .. carryArgs, .. (engineMove ? new[] { "/MOV" } : [])]));
					// The StrongBox is shared by the engine job's OnSuccess and the Stamp job, so
					// Stamp acts only when that engine job succeeded.
					if (StampNow && !move)
					{
						var copied = new StrongBox<bool>();
						jobs[^1].OnSuccess = () => copied.Value = true;
						jobs.Add(Stamp("ВРЕМЯ КОПИРОВАНИЯ: " + item.Name, src, dst, filtered ? masks : null, copied));
					}
				}
				else
				{
					// rclone uses "copyto"/"moveto" for a single file. A folder gets either the
					// mask filters or --create-empty-src-dirs, never both.
					var verb = engineMove ? "move" : "copy";
					jobs.Add(item.IsDir
						? Rc(title + ": " + item.Name, [verb, src, dst, .. metaArgs, .. (filtered ? RcloneMasks(masks) : ["--create-empty-src-dirs"])])
						: Rc(title + ": " + item.Name, [verb + "to", src, dst, .. metaArgs]));
				}
			}
			Core();
			if (verifying)
			{
				// Only an unfiltered folder move passes its source folder to the check as prune;
				// files and filtered moves pass an empty list.
				var prune = move && item.IsDir && !filtered ? new[] { src } : [];
				// The pair list is a lambda, so Verify.Tree walks the trees when the check runs,
				// after the engine job.
				jobs.Add(Check("ПРОВЕРКА BLAKE3: " + item.Name,
					() => Verify.Tree(src, dst, filtered ? masks : null), move, prune));
			}
		}
		return jobs;
	}

	private static IEnumerable<string> RcloneMasks(IReadOnlyList<string> masks)
	{
		// Each name mask becomes a case-insensitive --include. The age limit becomes a placeholder
		// token, which Rc later replaces with a real time limit: Hour and Day have their own
		// token, and any other limit uses the week token.
		if (masks.Count == 0) yield break;
		var names = AgeFilter.Names(masks);
		foreach (var m in names) { yield return "--include"; yield return Mask.ForRclone(m); }
		if (names.Count > 0) yield return "--ignore-case";
		var age = AgeFilter.Of(masks);
		if (age != AgeLimit.None) { yield return "--max-age"; yield return age switch { AgeLimit.Hour => "@age:hour", AgeLimit.Day => "@age:day", _ => "@age:week" }; }
	}

	/// <summary>
	/// Puts a backslash before rclone glob characters so a name matches literally. For example,
	/// "a[1].txt" becomes "a\[1\].txt".
	/// </summary>
	private static string EscapeFilter(string name)
	{
		var sb = new System.Text.StringBuilder();
		foreach (var ch in name)
		{
			if (@"\*?[]{}".Contains(ch)) sb.Append('\\');
			sb.Append(ch);
		}
		return sb.ToString();
	}

	/// <summary>Синхронизация каталогов; с VerifyHash — со сверкой BLAKE3 после неё.</summary>
	public static List<Job> Sync(SyncMode mode, string src, string dst,
		IReadOnlyList<FileRow> marked, bool firstBisync,
		IReadOnlyList<string>? masks = null)
	{
		var jobs = SyncJobs(mode, src, dst, marked, firstBisync, masks);
		// Bisync gets no hash check, and without VerifyHash the sync jobs are returned unchanged.
		if (!VerifyHash || mode == SyncMode.Bisync) return jobs;
		var plan = new List<Verify.Pair>();
		var scope = marked.Select(r => (r.Name, r.IsDir)).ToList();
		var label = src + " -> " + dst;
		// The plan job is put first and fills the shared list from the trees before syncing. The
		// final Check reads that same list, so the jobs must run in list order.
		jobs.Insert(0, new Job
		{
			Title = "ПЛАН ПРОВЕРКИ: " + label,
			Work = (progress, cancel) =>
			{
				plan.AddRange(Verify.Plan(mode, src, dst, scope, masks));
				return [];
			}
		});
		jobs.Add(Check("ПРОВЕРКА BLAKE3: " + label, () => plan, false, []));
		return jobs;
	}

	private static List<Job> SyncJobs(SyncMode mode, string src, string dst,
		IReadOnlyList<FileRow> marked, bool firstBisync, IReadOnlyList<string>? masks)
	{
		masks ??= [];
		if (SearchTokens.Any(masks)) throw new InvalidOperationException(Lang.T("из результатов поиска — F5 или F6 по отмеченным"));
		var filtered = masks.Count > 0;
		var label = src + " -> " + dst;
		if (mode == SyncMode.Bisync)
		{
			// The work directory lives under Paths.History, and the first run adds --resync.
			var b = new List<string> { "bisync", src, dst, "--max-delete", "50", "--create-empty-src-dirs", "--metadata", "--workdir", Path.Combine(Paths.History, "bisync") };
			if (firstBisync) b.Add("--resync");
			// rclone до 1.64 (так в Debian) не знает у bisync --create-empty-src-dirs.
			if (Updates.Parse(Updates.Installed("rclone") ?? "") < new Version(1, 64)) b.Remove("--create-empty-src-dirs");
			return [Rc("BISYNC: " + src + " <-> " + dst, b)];
		}
		var verb = mode == SyncMode.Update ? "ОБНОВЛЕНИЕ" : "SYNC";
		var sel = marked.Count > 0 ? $" · отмечено: {marked.Count}" : "";
		if (!UseRobocopy)
		{
			var command = mode == SyncMode.Update ? "copy" : "sync";
			var jobs = new List<Job>();
			// With nothing marked, one job syncs the whole folders.
			if (marked.Count == 0)
			{
				jobs.Add(Rc(verb + ": " + label, [command, src, dst, .. Tail()]));
				return jobs;
			}
			foreach (var r in marked.Where(r => r.IsDir))
				jobs.Add(Rc(verb + ": " + r.Name + sel, [command, System.IO.Path.Combine(src, r.Name), System.IO.Path.Combine(dst, r.Name), .. Tail()]));
			var nameFilter = FileFilter.From(masks);
			// Marked files are filtered by name only. They share one rclone copy, and each file is
			// given a "/"-anchored --include so that the same name in a subfolder does not match.
			var singles = marked.Where(r => !r.IsDir && (nameFilter is null || nameFilter.PassesName(r.Name))).ToList();
			if (singles.Count > 0)
			{
				var args = new List<string> { "copy", src, dst };
				if (mode == SyncMode.Update)
					args.Add("--update");
				foreach (var r in singles) args.AddRange(new[] { "--include", "/" + EscapeFilter(r.Name) });
				args.Add("--metadata");
				jobs.Add(Rc(verb + ": файлы" + sel, args));
			}
			return jobs;
		}
		// Filtered runs use /S, which neither copies empty folders nor deletes anything. Update
		// adds /XO to skip files older than the destination, and an unfiltered Mirror uses /MIR.
		var keys = filtered ? (mode == SyncMode.Update ? new[] { "/S", "/XO" } : ["/S"])
			: (mode == SyncMode.Update ? new[] { "/E", "/XO" } : ["/MIR"]);
		if (filtered) verb += " · фильтр";
		var roboJobs = new List<Job>();
		if (marked.Count == 0)
			roboJobs.Add(RoboMasked(verb + ": " + label, src, dst, masks, [.. Mt, .. keys, .. RoboCarry]));
		else
		{
			foreach (var r in marked.Where(r => r.IsDir))
				roboJobs.Add(RoboMasked(verb + ": " + r.Name + sel, Path.Combine(src, r.Name), Path.Combine(dst, r.Name), masks, [.. Mt, .. keys, .. RoboCarry]));
			var files = marked.Where(r => !r.IsDir).Select(r => r.Name).ToList();
			if (files.Count > 0)
			{
				// Marked files go into one robocopy call as bare names, without /S, /E or /MT.
				roboJobs.Add(Robo(verb + ": файлы" + sel, [R(src), R(dst), .. files, .. (mode == SyncMode.Update ? new[] { "/XO" } : []), .. RoboCarry]));
			}
		}
		return roboJobs;

		// Only Mirror caps deletions, at 200. Filtered runs leave out --create-empty-src-dirs.
		List<string> Tail()
		{
			var t = new List<string>();
			if (mode == SyncMode.Update) t.Add("--update");
			if (mode == SyncMode.Mirror) t.AddRange(new[] { "--max-delete", "200" });
			t.AddRange(RcloneMasks(masks));
			t.AddRange(filtered ? new[] { "--metadata" } : new[] { "--create-empty-src-dirs", "--metadata" });
			return t;
		}
	}

	/// <summary>Сколько файлов придётся скопировать и байт в них — robocopy /L без единого действия.</summary>
	public static async Task<(int Files, long Bytes)> CountCopy(string src, string dst,
		IReadOnlyList<FileRow> marked, IReadOnlyList<string>? masks)
	{
		// The result (-1, -1) means "unknown". It is returned under rclone and whenever masks
		// cannot be aligned.
		if (!UseRobocopy) return (-1, -1);
		masks ??= [];
		// /XO is always used, so the count is what an Update would copy.
		var key = masks.Count > 0 ? new[] { "/S", "/XO" } : new[] { "/E", "/XO" };
		var names = AgeFilter.Names(masks);
		var age = AgeFilter.Of(masks);
		var runs = new List<string[]>();
		// The runs are: the whole folders when nothing is marked, one per marked folder, and one
		// run for all marked files.
		if (marked.Count == 0) runs.Add([R(src), R(dst), .. names]);
		foreach (var r in marked)
			if (r.IsDir) runs.Add([R(System.IO.Path.Combine(src, r.Name)), R(System.IO.Path.Combine(dst, r.Name)), .. names]);
		var files = marked.Where(r => !r.IsDir).Select(r => r.Name).ToList();
		string[] single = [R(src), R(dst), .. files];
		if (files.Count > 0) runs.Add(single);
		var count = 0;
		long bytes = 0;
		// The runs are awaited one after another, so the shared count and bytes are never updated
		// at the same time.
		foreach (var run in runs) await Task.Run(() =>
		{
			var args = run.ToList();
			// Folder runs have exactly 2 + names.Count entries. Only those, and only when their
			// source exists, get mask alignment and age arguments.
			if (names.Count > 0 && run.Length == 2 + names.Count && Directory.Exists(run[0]))
			{
				var align = AlignMasks(run[0], names, CancellationToken.None);
				if (align == null) { count = -1; return; }
				args.InsertRange(2 + names.Count, align.Value.Case);
				args.AddRange(align.Value.Exclude);
			}
			if (age != AgeLimit.None && run.Length == 2 + names.Count && Directory.Exists(run[0]))
			{
				var done = AgeFilter.RobocopyArgs(age, run[0], DateTime.Now, CancellationToken.None);
				if (done is null) { count = -1; return; }
				args.AddRange(done);
			}
			// Once any run sets count to -1, this run and every later run return here and the
			// method reports (-1, -1).
			if (count < 0) return;
			var psi = new ProcessStartInfo(Robocopy)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				StandardOutputEncoding = Oem,
			};
			// The marked files are copied without /S or /E, so same names in subfolders are not counted.
			foreach (var a in args.Concat(run == single ? ["/XO"] : key).Concat(["/L", "/XJ", "/NJH", "/NJS", "/NP", "/NDL", "/BYTES"]))
				psi.ArgumentList.Add(a);
			using var p = Process.Start(psi)!;
			string? line;
			while ((line = p.StandardOutput.ReadLine()) != null)
			{
				if (line.TrimStart().StartsWith('*')) continue;
				var m = RoboFileLine.Match(line);
				if (!m.Success) continue;
				count++;
				bytes += long.TryParse(m.Groups[1].Value, out var b) ? b : 0;
			}
			p.WaitForExit();
		});
		return count < 0 ? (-1, -1) : (count, bytes);
	}

	/// <summary>Engine, выбранный в настройках: Robocopy или rclone</summary>
	public static string Engine { get; set; } = "robocopy";

	public static bool MultiThread { get; set; } = true;

	public static int Threads { get; set; } = 8;

	/// <summary>Сколько лишнего на месте назначения удалит зеркалирование: /L /MIR /FP без копирования.</summary>
	public static async Task<int> CountMirrorDeletes(string src, string dst, IReadOnlyList<FileRow> marked)
	{
		// Under rclone the count is unknown and -1 is returned. Only marked folders are checked,
		// and marked files are ignored.
		if (!UseRobocopy) return -1;
		List<(string S, string D)> runs = marked.Count > 0
			? marked.Where(r => r.IsDir).Select(r => (Path.Combine(src, r.Name), Path.Combine(dst, r.Name))).ToList()
			: [(src, dst)];
		var count = 0;
		foreach (var (s, d) in runs)
		{
			// A destination folder that does not exist has nothing to delete and adds 0.
			if (!Directory.Exists(d)) continue;
			count += await Task.Run(() =>
			{
				var psi = new ProcessStartInfo(Robocopy)
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					StandardOutputEncoding = Oem
				};
				// /MIR with /L lists the deletions without doing them, and /FP prints full paths.
				// Each line starting with '*' is counted as one extra entry.
				foreach (var a in new[] { R(s), R(d), "/MIR", "/L", "/XJ", "/NJH", "/NJS", "/NP", "/FP" })
					psi.ArgumentList.Add(a);
				using var p = Process.Start(psi)!;
				var n = 0;
				while (p.StandardOutput.ReadLine() is { } line)
					if (line.TrimStart().StartsWith('*')) n++;
				p.WaitForExit();
				return n;
			});
		}
		return count;
	}
}

/// <summary>Синхронизация: Update добавляет новое и более свежее, Mirror делает зеркало, Bisync — в обе стороны.</summary>
public enum SyncMode { Update, Mirror, Bisync }
