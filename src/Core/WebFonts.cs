/*
 * Fetches font catalogs from Google Fonts and Nerd Fonts, downloads a chosen family into its own
 * subfolder of a fonts directory under Paths.History, and lists the downloaded font files. Google
 * and Nerd return WebFont lists sorted by name, and the key in each entry is what FetchGoogle or
 * FetchNerd expect as their argument. Both fetch methods name the target subfolder through Safe
 * and return the paths they wrote. Files then enumerates that folder. All requests share one
 * HttpClient, and catalog and download addresses are passed through Settings.Web before use.
 */
namespace PrivaVo.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Веб-фонты Briterel: каталоги Google Fonts и Nerd Fonts, скачивание в подпапку
/// fonts каталога истории.
/// </summary>
public static class WebFonts
{
    public static string Dir => Path.Combine(Paths.History, "fonts");

    /// <summary>
    /// One client is created once and reused by every method here, with a fifteen-minute timeout
    /// and a fixed User-Agent.
    /// </summary>
    private static readonly HttpClient Http = MakeHttp();

    private static HttpClient MakeHttp()
    {
        HttpClient http = new() { Timeout = TimeSpan.FromMinutes(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PrivaVo");
        return http;
    }

    /// <summary> Полный каталог Google Fonts. </summary>
    public static async Task<List<WebFont>> Google(CancellationToken cancel)
    {
        string json = await Http.GetStringAsync(
            Settings.Web("https://fonts.google.com/metadata/fonts"), cancel);
        // Ответ Google начинается с защитного префикса ")]}'", его срезаем.
        int start = json.IndexOf('{');
        using JsonDocument document = JsonDocument.Parse(json[start..]);
        // Families without a name are skipped, and a missing category becomes an empty string; the
        // family name serves as both the display name and the key.
        List<WebFont> list = [];
        foreach (JsonElement family in
                 document.RootElement.GetProperty("familyMetadataList").EnumerateArray())
        {
            string name = family.GetProperty("family").GetString() ?? "";
            string category = family.TryGetProperty("category", out JsonElement cat)
                ? cat.GetString() ?? "" : "";
            if (name.Length > 0)
                list.Add(new WebFont(name, name, category, false));
        }
        // The sort ignores case, so "abc" and "ABC" end up next to each other.
        return list.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary> Каталог Nerd Fonts из fonts.json репозитория проекта. </summary>
    public static async Task<List<WebFont>> Nerd(CancellationToken cancel)
    {
        string json = await Http.GetStringAsync(
            Settings.Web("https://raw.githubusercontent.com/ryanoasis/nerd-fonts/master/" +
            "bin/scripts/lib/fonts.json"), cancel);
        using JsonDocument document = JsonDocument.Parse(json);
        List<WebFont> list = [];
        foreach (JsonElement font in document.RootElement.GetProperty("fonts").EnumerateArray())
        {
            // folderName is the key and the archive name, and patchedName falls back to it; for
            // example, an entry "Hack" without patchedName gives "Hack Nerd Font" with key "Hack"
            // and "Hack.zip".
            string folder = font.GetProperty("folderName").GetString() ?? "";
            string patched = font.TryGetProperty("patchedName", out JsonElement p)
                ? p.GetString() ?? folder : folder;
            // A repeated folderName keeps only its first entry; the check scans the list built so
            // far.
            if (folder.Length > 0 && !list.Any(w => w.Key == folder))
                list.Add(new WebFont(patched + " Nerd Font", folder, folder + ".zip", true));
        }
        return list.OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Размер архива с релиза Nerd Fonts (-1, если узнать не вышло). HEAD-запрос
    /// следует за перенаправлением релизов, длина берётся из итогового заголовка.
    /// </summary>
    public static async Task<long> NerdSize(string folder, CancellationToken cancel)
    {
        using HttpRequestMessage request = new(HttpMethod.Head, NerdUrl(folder));
        using HttpResponseMessage response = await Http.SendAsync(request, cancel);
        // Only a failure status or a missing Content-Length maps to -1; network errors and
        // cancellation still throw from SendAsync.
        return response.IsSuccessStatusCode
            ? response.Content.Headers.ContentLength ?? -1
            : -1;
    }

    private static string NerdUrl(string folder) =>
        Settings.Web("https://github.com/ryanoasis/nerd-fonts/releases/latest/download/" +
        $"{folder}.zip");

    /// <summary>
    /// Each character that is invalid in a file name becomes '_', so "A/B" becomes "A_B".
    /// </summary>
    private static string Safe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>
    /// Ставит семейство Google Fonts: берёт css у fonts.googleapis.com, по каждому
    /// правилу скачивает файлы начертаний. Возвращает список сохранённых файлов.
    /// </summary>
    public static async Task<List<string>> FetchGoogle(string family, CancellationToken cancel)
    {
        // EscapeDataString turns spaces into %20, but the css2 query expects '+'; for example,
        // "Open Sans" becomes "Open+Sans".
        string query = Uri.EscapeDataString(family).Replace("%20", "+");
        // Не каждое семейство отдаётся с полным набором начертаний: у некоторых нет
        // италика или жирного. Пробуем наборы от полного к пустому.
        string css = null;
        // The first spec that gets a success status wins; the empty spec asks for the family with
        // no axis list at all.
        foreach (string spec in new[] { ":ital,wght@0,400;0,700;1,400;1,700", ":wght@400;700", "" })
        {
            using HttpResponseMessage response = await Http.GetAsync(
                Settings.Web($"https://fonts.googleapis.com/css2?family={query}{spec}"), cancel);
            if (!response.IsSuccessStatusCode) continue;
            css = await response.Content.ReadAsStringAsync(cancel);
            break;
        }
        if (css == null)
            throw new IOException(Lang.F("Google Fonts не отдал {0}", family));
        string dir = Path.Combine(Dir, Safe(family));
        Directory.CreateDirectory(dir);
        List<string> saved = [];
        // Each @font-face body runs up to its first closing brace; only the first url() in it is
        // used, and a block without one is skipped.
        foreach (Match block in Regex.Matches(css, @"@font-face\s*\{(?<body>[^}]*)\}"))
        {
            string body = block.Groups["body"].Value;
            string url = Regex.Match(body, @"url\((?<u>[^)]+)\)").Groups["u"].Value
                .Trim('\'', '"');
            if (url.Length == 0) continue;
            bool italic = Regex.IsMatch(body, @"font-style:\s*italic");
            string weight = Regex.Match(body, @"font-weight:\s*(?<w>\d+)").Groups["w"].Value;
            string ext = Path.GetExtension(new Uri(url).AbsolutePath);
            // The file name is built from family, weight (400 if absent), an "i" for italic, and
            // the URL's extension (".ttf" if none); for example, Open Sans 700 italic from a
            // .woff2 URL becomes "Open Sans-700i.woff2".
            string @file = Path.Combine(dir,
                $"{Safe(family)}-{(weight.Length > 0 ? weight : "400")}" +
                (italic ? "i" : "") + (ext.Length > 0 ? ext : ".ttf"));
            // Blocks that map to an already-saved name, such as other subsets of the same weight
            // and style, are skipped, so only the first URL per name is downloaded.
            if (saved.Contains(file)) continue;
            byte[] bytes = await Http.GetByteArrayAsync(url, cancel);
            await File.WriteAllBytesAsync(file, bytes, cancel);
            saved.Add(file);
        }
        if (saved.Count == 0)
            throw new IOException(Lang.F("в ответе Google Fonts нет файлов {0}", family));
        return saved;
    }

    /// <summary>
    /// Ставит Nerd Font: качает релиз-архив и распаковывает обычные начертания
    /// (Regular, Bold, Italic, BoldItalic) варианта NerdFont, а если их нет —
    /// варианта NerdFontMono.
    /// </summary>
    public static async Task<List<string>> FetchNerd(string folder,
                                                     Action<long, long> progress,
                                                     CancellationToken cancel)
    {
        Directory.CreateDirectory(Paths.State);
        // The archive is a temporary file in Paths.State, and the finally block removes it whether
        // the install succeeds or fails.
        string zip = Path.Combine(Paths.State, "nerd-" + Safe(folder) + ".zip");
        try
        {
            // This using block closes the zip's FileStream before ZipFile.OpenRead reopens the
            // same path for reading.
            using (HttpResponseMessage response = await Http.GetAsync(
                       NerdUrl(folder), HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                // The total stays -1 when the server sends no length and is passed on to progress
                // unchanged.
                long total = response.Content.Headers.ContentLength ?? -1;
                await using Stream from = await response.Content.ReadAsStreamAsync(cancel);
                await using FileStream to = File.Create(zip);
                byte[] buffer = new byte[64 * 1024];
                long done = 0;
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                int read;
                while ((read = await from.ReadAsync(buffer, cancel)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    // Не чаще ~5 раз в секунду: обновление прогресса на каждый кусок
                    // завесило бы отрисовку.
                    if (clock.ElapsedMilliseconds < 200) continue;
                    progress?.Invoke(done, total);
                    clock.Restart();
                }
                // This final report delivers the full byte count even when the last chunks arrived
                // within the 200 ms throttle window.
                progress?.Invoke(done, total);
            }
            string dir = Path.Combine(Dir, Safe(folder));
            Directory.CreateDirectory(dir);
            List<string> saved = [];
            using ZipArchive archive = ZipFile.OpenRead(zip);
            // Matching uses the entry's bare file name and ignores case; "HackNerdFont-Bold.ttf"
            // matches, while "HackNerdFontMono-Bold.ttf" and "HackNerdFontPropo-Regular.ttf" do
            // not, because a hyphen must follow "NerdFont" directly.
            List<ZipArchiveEntry> entries = archive.Entries
                .Where(e => Regex.IsMatch(e.Name,
                    @"NerdFont-(Regular|Bold|Italic|BoldItalic)\.(ttf|otf)$",
                    RegexOptions.IgnoreCase)).ToList();
            if (entries.Count == 0)
                entries = archive.Entries
                    .Where(e => Regex.IsMatch(e.Name,
                        @"NerdFontMono-(Regular|Bold|Italic|BoldItalic)\.(ttf|otf)$",
                        RegexOptions.IgnoreCase)).ToList();
            foreach (ZipArchiveEntry entry in entries)
            {
                string target = Path.Combine(dir, entry.Name);
                // Entries with the same file name in different archive folders overwrite one
                // another, and each is added to saved again.
                entry.ExtractToFile(target, overwrite: true);
                saved.Add(target);
            }
            if (saved.Count == 0)
                throw new IOException(Lang.F("в архиве {0} нет обычных начертаний",
                                             folder + ".zip"));
            return saved;
        }
        finally
        {
            // Deletion errors are swallowed so they cannot replace the result or an exception from
            // the try block.
            try { if (File.Exists(zip)) File.Delete(zip); } catch { }
        }
    }

    /// <summary> Скачанные семейства веб-фонтов, файлы ttf/otf. </summary>
    public static IEnumerable<string> Files()
    {
        // Before any download the folder does not exist, so the result is empty rather than an
        // exception.
        if (!Directory.Exists(Dir)) return [];
        // The scan is recursive and lazy, and only .ttf and .otf files are kept, with the
        // extension matched case-insensitively.
        return Directory.EnumerateFiles(Dir, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase));
    }
}
