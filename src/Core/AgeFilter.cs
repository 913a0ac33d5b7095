using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PrivaVo.Core;

/// <summary>
/// Фильтр по давности файла.
/// Именной фильтр отвечает «какие», этот — «когда изменены»; вместе дают запросы вроде
/// «*.doc изменились за последнюю неделю». Токен живёт в маске вместе с *.ext.
/// </summary>
public static class AgeFilter
{
    /// <summary>
    /// Tokens are compared after lower-casing, so they must stay lower-case.
    /// </summary>
    public const string Hour = "@age:hour";
    public const string Day = "@age:day";
    public const string Week = "@age:week";

    public static bool IsToken(string mask) => mask.StartsWith("@age:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Самый жёсткий из стажных фильтров набора: чего не выбрали — неограничено.</summary>
    public static AgeLimit Of(IEnumerable<string> masks)
    {
        var limit = AgeLimit.None;
        foreach (var mask in masks ?? Array.Empty<string>())
        {
            var age = mask.ToLowerInvariant() switch { Hour => AgeLimit.Hour, Day => AgeLimit.Day, Week => AgeLimit.Week, _ => AgeLimit.None };
            // A smaller AgeLimit value is taken as the stricter limit, so the tightest of several
            // tokens wins.
            if (age != AgeLimit.None && (limit == AgeLimit.None || age < limit)) limit = age;
        }
        return limit;
    }

    /// <summary>
    /// Drops every token starting with '@', not only age tokens, leaving plain name masks.
    /// </summary>
    public static List<string> Names(IEnumerable<string> masks) => (masks ?? Array.Empty<string>()).Where(m => !m.StartsWith('@')).ToList();

    /// <summary>
    /// Подходит ли файл с такой меткой под давность. «Последний час» — не старше 60 минут,
    /// «день» — сегодня или вчера, «неделя» — не раньше, чем 7 дат назад.
    /// Дата до 1991 года считается неправдоподобной: при включённом фильтре такой файл не подходит.
    /// </summary>
    public static bool Fits(AgeLimit age, DateTime modified, DateTime now)
    {
        if (age == AgeLimit.None) return true;
        // Applies only when a limit is set; with AgeLimit.None even such dates pass.
        if (modified.Year <= 1990) return false;
        // Negative spans mean a timestamp in the future, which fits no limit.
        var hours = (now - modified).TotalHours;
        // Calendar days, not 24-hour spans: 23:50 yesterday against 00:10 today is one day.
        var days = (now.Date - modified.Date).Days;
        return age switch
        {
            AgeLimit.Hour => hours >= 0 && hours < 1,
            AgeLimit.Day => days >= 0 && days <= 1,
            AgeLimit.Week => days >= 0 && days <= 7,
            _ => true,
        };
    }

    /// <summary>С какой даты/времени файл считается свежим (граница включительно).</summary>
    public static DateTime Since(AgeLimit age, DateTime now) => age switch
    {
        AgeLimit.Hour => now.AddHours(-1),
        AgeLimit.Day => now.Date.AddDays(-1),
        AgeLimit.Week => now.Date.AddDays(-7),
        _ => DateTime.MinValue,
    };

    /// <summary>
    /// Ключи давности для robocopy.
    /// /MAXAGE режет только по дате: для часа файлы этой даты, изменённые раньше часа назад,
    /// дописываются списком /XF с полными путями. Слишком длинный список — null.
    /// </summary>
    public static List<string>? RobocopyArgs(AgeLimit age, string src, DateTime now, CancellationToken cancel)
    {
        if (age == AgeLimit.None) return [];
        var since = Since(age, now);
        // Robocopy takes a date only, so for an hour limit everything since midnight of the
        // hour-ago date passes here.
        var args = new List<string> { "/MAXAGE:" + since.Date.ToString("yyyyMMdd") };
        if (age != AgeLimit.Hour || !Directory.Exists(src)) return args;
        var stale = new List<string>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var file in new DirectoryInfo(src).EnumerateFiles("*", options))
        {
            cancel.ThrowIfCancellationRequested();
            var modified = file.LastWriteTime;
            // Only files inside that date window but older than an hour need excluding; earlier
            // ones /MAXAGE already drops.
            if (modified >= since.Date && !Fits(age, modified, now)) stale.Add(file.FullName);
        }
        if (stale.Count == 0) return args;
        // Each path is counted with three extra characters for quoting and a separator; past 24
        // 000 the command line would be too long.
        if (stale.Sum(p => p.Length + 3) > 24_000) return null;
        args.Add("/XF");
        args.AddRange(stale);
        return args;
    }

    /// <summary>Ключ rclone --max-age в секундах.</summary>
    public static string[] RcloneArgs(AgeLimit age, DateTime now) =>
        age == AgeLimit.None ? System.Array.Empty<string>() : ["--max-age", $"{(long)Math.Ceiling((now - Since(age, now)).TotalSeconds)}s"];
}

/// <summary>Давность: без ограничения, затем от самой жёсткой — час, сутки, неделя.</summary>
public enum AgeLimit { None, Hour, Day, Week }
