// WebStandIn: a local stand-in for the public web services that PrivaVo's update check (Updates)
// and web fonts (WebFonts) ask: github.com release pages and Nerd Fonts release zips,
// raw.githubusercontent.com (the Nerd Fonts list), fonts.google.com (the catalogue),
// fonts.googleapis.com (css2) and fonts.gstatic.com (font files). Every host sits under its own
// path prefix on one loopback port, so "https://host/path" is asked as
// "http://127.0.0.1:port/host/path": that is what the program's WebBase setting does.
// Nothing is canned: release tags come from the command line, the catalogues, css and zips are
// built at run time from the font files in the folders it is given.
//
//   dotnet run --project stubs/WebStandIn -- --port 8765 --fonts /usr/share/fonts/truetype/dejavu
//       --release rclone/rclone=v1.99.0 --release OWNER/REPO=TAG
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WebStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 8765;
        List<string> fonts = [];
        Dictionary<string, string> releases = [];
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--fonts": fonts.Add(args[i + 1]); break;
                case "--release": var kv = args[i + 1].Split('=', 2); releases[kv[0]] = kv[1]; break;
                default: Console.Error.WriteLine("usage: --port N --fonts DIR... --release owner/repo=tag..."); return;
            }
        using var server = new StandIn(port, fonts, releases);
        Console.WriteLine($"{server.Base}: {server.Families.Count} font families, {releases.Count} releases");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>One face read from a font file's own tables.</summary>
public sealed record Face(string Family, int Weight, bool Italic, string Category, string File)
{
    static readonly string[] Weights = ["Thin", "ExtraLight", "Light", "Regular", "Medium", "SemiBold", "Bold", "ExtraBold", "Black"];

    /// <summary>Nerd Fonts style name: Regular, Bold, Italic, BoldItalic, LightItalic…</summary>
    public string Style
    {
        get
        {
            string w = Weights[Math.Clamp(Weight / 100 - 1, 0, 8)];
            return Italic ? (w == "Regular" ? "" : w) + "Italic" : w;
        }
    }

    /// <summary>Reads name (16 or 1), OS/2 and post; condensed or expanded faces give null.</summary>
    public static Face? Read(string file)
    {
        byte[] b = System.IO.File.ReadAllBytes(file);
        int U16(int at) => b[at] << 8 | b[at + 1];
        int Table(string tag)
        {
            for (int i = 0; i < U16(4); i++)
                if (Encoding.ASCII.GetString(b, 12 + 16 * i, 4) == tag)
                    return (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(12 + 16 * i + 8));
            return -1;
        }
        int name = Table("name"), os2 = Table("OS/2"), post = Table("post");
        if (name < 0 || os2 < 0 || U16(os2 + 6) != 5) return null;
        string? Name(int id)
        {
            string? other = null;
            for (int i = 0; i < U16(name + 2); i++)
            {
                int r = name + 6 + 12 * i, at = name + U16(name + 4) + U16(r + 10), length = U16(r + 8);
                if (U16(r + 6) != id) continue;
                if (U16(r) == 3 && U16(r + 4) == 0x409) return Encoding.BigEndianUnicode.GetString(b, at, length);
                other ??= U16(r) == 3 ? Encoding.BigEndianUnicode.GetString(b, at, length) : Encoding.Latin1.GetString(b, at, length);
            }
            return other;
        }
        string? family = Name(16) ?? Name(1);
        if (family is null) return null;
        bool mono = post >= 0 && BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(post + 12)) != 0;
        // PANOSE serif style 11..13 is sans serif.
        string category = mono ? "Monospace" : b[os2 + 33] is >= 11 and <= 13 ? "Sans Serif" : "Serif";
        // fsSelection bit 0 is italic, bit 9 oblique.
        return new Face(family, U16(os2 + 4), (U16(os2 + 62) & 0x201) != 0, category, file);
    }
}

public sealed class StandIn : IDisposable
{
    const string NerdZip = "/github.com/ryanoasis/nerd-fonts/releases/latest/download/";
    const string NerdList = "/raw.githubusercontent.com/ryanoasis/nerd-fonts/master/bin/scripts/lib/fonts.json";

    readonly HttpListener listener = new();
    readonly IReadOnlyDictionary<string, string> releases;

    /// <summary>"http://127.0.0.1:port/", the value for the program's WebBase.</summary>
    public string Base { get; }
    public Dictionary<string, List<Face>> Families { get; } = [];

    /// <summary>Port 0 takes a free one.</summary>
    public StandIn(int port, IEnumerable<string> fontDirs, IReadOnlyDictionary<string, string> releases)
    {
        this.releases = releases;
        foreach (string file in fontDirs.SelectMany(d => Directory.EnumerateFiles(d, "*.*", SearchOption.AllDirectories))
                     .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)).Order())
        {
            if (Face.Read(file) is not { } face) continue;
            List<Face> faces = Families.TryGetValue(face.Family, out var known) ? known : Families[face.Family] = [];
            if (!faces.Any(f => f.Weight == face.Weight && f.Italic == face.Italic)) faces.Add(face);
        }
        if (port == 0)
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Base = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Base);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    public void Dispose() => listener.Close();

    static string Folder(string family) => family.Replace(" ", "");

    string FileUrl(Face f) => $"{Base}fonts.gstatic.com/s/{Folder(f.Family).ToLowerInvariant()}/v1/{Path.GetFileName(f.File)}";

    void Serve(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        bool head = context.Request.HttpMethod == "HEAD";
        void Send(string type, byte[] body)
        {
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            if (!head) response.OutputStream.Write(body);
        }
        try
        {
            string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            Match m;
            Face? file;
            if ((m = Regex.Match(path, "^/github.com/(?<repo>[^/]+/[^/]+)/releases/latest$")).Success
                && releases.TryGetValue(m.Groups["repo"].Value, out string? tag))
            {
                // github.com answers releases/latest with a redirect to the tag's page.
                response.StatusCode = 302;
                response.RedirectLocation = $"{Base}github.com/{m.Groups["repo"].Value}/releases/tag/{tag}";
            }
            else if ((m = Regex.Match(path, "^/github.com/(?<repo>[^/]+/[^/]+)/releases/tag/(?<tag>[^/]+)$")).Success)
                Send("text/html", Encoding.UTF8.GetBytes($"<h1>{WebUtility.HtmlEncode(m.Groups["repo"].Value)} {WebUtility.HtmlEncode(m.Groups["tag"].Value)}</h1>"));
            else if (path.StartsWith(NerdZip) && path.EndsWith(".zip")
                     && Families.Values.FirstOrDefault(f => Folder(f[0].Family) == path[NerdZip.Length..^4]) is { } faces)
                Send("application/zip", Zip(faces));
            else if (path == NerdList)
                Send("application/json", JsonSerializer.SerializeToUtf8Bytes(new
                {
                    fonts = Families.Keys.Select(f => new { unpatchedName = f, folderName = Folder(f), patchedName = Folder(f) }),
                }));
            else if (path == "/fonts.google.com/metadata/fonts")
                // Google's answer starts with the guard ")]}'".
                Send("application/json", Encoding.UTF8.GetBytes(")]}'\n" + JsonSerializer.Serialize(new
                {
                    familyMetadataList = Families.Select(f => new { family = f.Key, category = f.Value[0].Category }),
                })));
            else if (path == "/fonts.googleapis.com/css2" && Css(Uri.UnescapeDataString(context.Request.Url.Query)) is { } css)
                Send("text/css", Encoding.UTF8.GetBytes(css));
            else if ((file = Families.Values.SelectMany(f => f).FirstOrDefault(f => FileUrl(f) == Base + path[1..])) is not null)
                Send("font/ttf", File.ReadAllBytes(file.File));
            else
                // css2 answers 400 for a family or style it lacks; the rest 404.
                response.StatusCode = path == "/fonts.googleapis.com/css2" ? 400 : 404;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            response.StatusCode = 500;
        }
        response.Close();
    }

    /// <summary>css2 for "?family=Name+Words:ital,wght@0,400;1,700", null when a style is missing.</summary>
    string? Css(string query)
    {
        Match m = Regex.Match(query, "family=(?<name>[^:&]*)(:(?<axes>[^@&]*)@(?<list>[^&]*))?");
        if (!m.Success || !Families.TryGetValue(m.Groups["name"].Value.Replace('+', ' '), out var faces)) return null;
        string[] axes = m.Groups["axes"].Value.Split(',');
        int ital = Array.IndexOf(axes, "ital"), wght = Array.IndexOf(axes, "wght");
        IEnumerable<(bool Italic, int Weight)> wanted = m.Groups["list"].Success
            ? m.Groups["list"].Value.Split(';').Select(t => t.Split(','))
                .Select(v => (ital >= 0 && v[ital] == "1", wght >= 0 ? int.Parse(v[wght]) : 400))
            : [(false, 400)];
        StringBuilder css = new();
        foreach (var (italic, weight) in wanted)
        {
            if (faces.FirstOrDefault(f => f.Italic == italic && f.Weight == weight) is not { } face) return null;
            css.Append($"@font-face {{\n  font-family: '{face.Family}';\n  font-style: {(italic ? "italic" : "normal")};\n" +
                       $"  font-weight: {weight};\n  font-display: swap;\n  src: url({FileUrl(face)}) format('truetype');\n}}\n");
        }
        return css.ToString();
    }

    /// <summary>A release zip as Nerd Fonts names its entries: FamilyNerdFont-Style.ttf.</summary>
    static byte[] Zip(List<Face> faces)
    {
        using MemoryStream stream = new();
        using (ZipArchive zip = new(stream, ZipArchiveMode.Create))
            foreach (Face face in faces)
                zip.CreateEntryFromFile(face.File, $"{Folder(face.Family)}NerdFont-{face.Style}{Path.GetExtension(face.File)}");
        return stream.ToArray();
    }
}
