using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PrivaVo.Core;

/// <summary>
/// Writes settings stores through a temporary file that then replaces the old one, keeping the old one
/// as a .bak copy, so a failed write never leaves a cut-off file. A store that does not open is set aside
/// under a dated name and the .bak copy is used in its place when it opens.
/// </summary>
public static class SafeFile
{
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>Problems reported while nobody listened to <see cref="Problem"/>.</summary>
    public static List<string> Pending { get; } = [];
    public static event Action<string>? Problem;

    private static void Report(string text)
    {
        // Every problem goes to the job log, whether or not anyone is subscribed.
        JobRunner.Log("[НАСТРОЙКИ] " + text);
        // With no subscriber the text waits in Pending for a listener that attaches later.
        if (Problem != null) Problem(text);
        else Pending.Add(text);
    }

    /// <summary>Writes the file through a temporary copy, then replaces the old one.</summary>
    public static bool Write(string path, string text)
    {
        var tmp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written without a byte-order mark, since the UTF8Encoding is built with false.
            File.WriteAllText(tmp, text, Utf8);
            if (File.Exists(path))
                File.Replace(tmp, path, path + ".bak", true);
            else
                File.Move(tmp, path);
            return true;
        }
        catch (Exception ex)
        {
            // The partial temporary file is removed; a failure to remove it is ignored so the
            // original error is the one reported.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            Report(Lang.F("не сохранилось {0}: {1}", Path.GetFileName(path), ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Reads the file, the .bak copy when the file is missing or does not open, and nothing when neither does.
    /// A file that does not open is moved aside under a dated name before the copy takes its place.
    /// </summary>
    public static T? Read<T>(string path, JsonSerializerOptions options) where T : class
    {
        var bak = path + ".bak";
        if (!File.Exists(path))
        {
            // With neither file present there is nothing to report: a first run starts empty
            // quietly.
            if (!File.Exists(bak)) return null;
            // A missing main file with a .bak that does not open gives null with no report.
            try { return JsonSerializer.Deserialize<T>(File.ReadAllText(bak), options); }
            catch { return null; }
        }
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), options); }
        catch (Exception ex)
        {
            var moved = path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // If the move fails, the bad file stays in place and the .bak copy is not written over
            // it, because the copy never overwrites.
            try { File.Move(path, moved); } catch { }
            T? take = null;
            try { if (File.Exists(bak)) take = JsonSerializer.Deserialize<T>(File.ReadAllText(bak), options); } catch { }
            // The main file is restored from .bak only when .bak actually deserialised to a value.
            if (take != null) { try { File.Copy(bak, path, false); } catch { } }
            Report(take != null
                ? Lang.F("{0} испорчен ({1}); взята прошлая версия, испорченный отложен как {2}", Path.GetFileName(path), ex.Message, Path.GetFileName(moved))
                : Lang.F("{0} испорчен ({1}); отложен как {2}, начато с чистого", Path.GetFileName(path), ex.Message, Path.GetFileName(moved)));
            return take;
        }
    }
}
