using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace PrivaVo.Core;

/// <summary>Reads drives and folders for the panels.</summary>
public static class Listing
{
    /// <summary>Show hidden and system files. True by default.</summary>
    public static bool ShowHidden { get; set; } = true;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFileW(string name, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(nint device, uint code, byte[] input, int inputSize,
        byte[] output, int outputSize, out int returned, nint overlapped);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>The path a listing uses for the "computer" level: the drive level on Windows, "/" elsewhere.</summary>
    public static string Top => OperatingSystem.IsWindows() ? "" : "/";

    /// <summary>The sources to choose from: every drive, with its free space in the tip, on Windows;
    /// elsewhere the root, the home folder and the places disks are mounted.</summary>
    public static List<Source> Sources()
    {
        var list = new List<Source>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var drive in DriveInfo.GetDrives()) {
                // "C:\" becomes "C:" as the short label, while the full root path stays the path
                // to open.
                string letter = drive.Name.TrimEnd('\\');
                list.Add(new Source(letter, drive.Name, DriveTip(drive), DriveKind(drive)));
            }
            return list;
        }
        list.Add(new Source("/", "/", "Корень файловой системы", "folder"));
        string? home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (Directory.Exists(home)) list.Add(new Source("~", home, home, "folder"));
        string user = Environment.UserName;
        // Only folders that exist are scanned, and one that cannot be listed adds nothing, so a
        // missing mount point never breaks the list.
        foreach (string root in new[] { "/media/" + user, "/run/media/" + user, "/mnt", "/Volumes" })
        {
            if (!Directory.Exists(root)) continue;
            foreach (string mounted in SafeDirs(root))
                list.Add(new Source(Path.GetFileName(mounted), mounted, mounted, "folder"));
        }
        return list;
    }

    /// <summary>The drive's glyph: cloud storage first (told apart by the volume label), then what
    /// Windows says the medium is.</summary>
    private static string DriveKind(DriveInfo drive)
    {
        string label = "";
        // Reading the label of a drive that is not ready, or that drops out between the check and
        // the read, throws; the label then stays empty and only the drive type decides the glyph.
        try { if (drive.IsReady) label = drive.VolumeLabel; } catch { }
        if (Regex.IsMatch(label, @"(?i)google drive|onedrive|dropbox|yandex|icloud")) return "cloud";
        return drive.DriveType switch
        {
            DriveType.Removable => "usb",
            DriveType.Network => "network",
            DriveType.CDRom => "disc",
            DriveType.Fixed when OnUsb(drive.Name.TrimEnd('\\')) => "usb",
            _ => "drive",
        };
    }

    /// <summary>True when the volume's storage device descriptor reports a USB bus.</summary>
    private static bool OnUsb(string letter)
    {
        // Access 0 opens the volume for queries only, which is enough for the storage property
        // IOCTL and needs no admin rights; share read|write keeps it from failing while the volume
        // is in use.
        nint volume = CreateFileW(@"\\.\" + letter, 0, 3 /* FILE_SHARE_READ|WRITE */,
                                  nint.Zero, 3 /* OPEN_EXISTING */, 0, nint.Zero);
        // INVALID_HANDLE_VALUE (-1) means the volume could not be opened; treating that as "not
        // USB" leaves the drive with the plain drive glyph.
        if (volume == new nint(-1)) return false;
        try
        {
            // All twelve bytes zero ask for StorageDeviceProperty with PropertyStandardQuery.
            var query = new byte[12];                       // STORAGE_PROPERTY_QUERY: StorageDeviceProperty
            var answer = new byte[1024];
            // The descriptor's Size field at offset 4 must cover at least 32 bytes before BusType
            // at offset 28 can be trusted; a bus type of 7 is USB.
            return DeviceIoControl(volume, 0x002D1400, query, query.Length,
                                  answer, answer.Length, out int _, nint.Zero)
                && BitConverter.ToInt32(answer, 4) >= 32
                && BitConverter.ToInt32(answer, 28) == 7;   // BusTypeUsb
        }
        finally { CloseHandle(volume); }
    }

    /// <summary>The drive's tip: its name, its label and how much of it is free.</summary>
    private static string DriveTip(DriveInfo drive)
    {
        try
        {
            if (!drive.IsReady) return drive.Name + Lang.T(" — не готов");
            string label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "" : drive.VolumeLabel + " · ";
            return $"{drive.Name} — {label}свободно {Format.Size(drive.AvailableFreeSpace)} из {Format.Size(drive.TotalSize)}";
        }
        catch { return drive.Name; }
    }

    private static IEnumerable<string> SafeDirs(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Reads one level directly. An empty path on Windows is the drive level; a drive whose
    /// root cannot be read still gets a row.</summary>
    public static List<FileRow> Read(string path, RowPalette palette)
    {
        var list = new List<FileRow>();
        if (path == "" && OperatingSystem.IsWindows())
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                DateTime? written = null;
                string label = "";
                // A drive that is not ready or cannot be read still gets a row, with no date and
                // just its letter as display.
                try
                {
                    if (drive.IsReady)
                    {
                        written = drive.RootDirectory.LastWriteTime;
                        label = drive.VolumeLabel;
                    }
                }
                catch { }
                string letter = drive.Name.TrimEnd('\\');
                list.Add(new FileRow
                {
                    Name = letter,
                    FullPath = drive.Name,
                    IsDir = true,
                    IsDrive = true,
                    Modified = written,
                    Display = string.IsNullOrWhiteSpace(label) ? letter : letter + "  " + label,
                    Colour = palette.For(letter, true, written, false),
                });
            }
            return list;
        }
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = ShowHidden ? 0 : FileAttributes.Hidden | FileAttributes.System,
            RecurseSubdirectories = false,
        };
        foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options))
        {
            bool dir = entry is DirectoryInfo;
            // Folders get size -1, so they order before every file when sorting by size ascending.
            long size = dir ? -1 : ((FileInfo)entry).Length;
            DateTime? written = null;
            // The time can fail to read for an entry removed or locked mid-listing; the row then
            // has no date instead of failing the whole listing.
            try { written = entry.LastWriteTime; } catch { }
            list.Add(new FileRow
            {
                Name = entry.Name,
                FullPath = entry.FullName,
                IsDir = dir,
                Size = size,
                Modified = written,
                Display = entry.Name,
                Colour = palette.For(entry.Name, dir, written, entry.Attributes.HasFlag(FileAttributes.System)),
            });
        }
        return list;
    }

    /// <summary>Every file below a path as one flat list: one <see cref="FileRow"/> per file, its Name
    /// the path relative to the root. The flag tells whether the walk was complete.</summary>
    public static (List<FileRow>, bool) ReadFlat(string root, RowPalette palette, CancellationToken cancel, int limit = 200_000)
    {
        // The flag is passed through unchanged; false means the walk stopped early, for example at
        // the limit or on cancellation.
        var (files, complete) = FlatTree.Files(root, ShowHidden, cancel, limit);
        var rows = new List<FileRow>(files.Count);
        foreach (var (relative, entry) in files)
        {
            DateTime? written = null;
            try { written = entry.LastWriteTime; } catch { }
            rows.Add(new FileRow
            {
                Name = relative,
                FullPath = entry.FullName,
                Size = entry.Length,
                Modified = written,
                Display = relative,
                Colour = palette.For(entry.Name, false, written, entry.Attributes.HasFlag(FileAttributes.System)),
            });
        }
        return (rows, complete);
    }

    /// <summary>Folders above files, each group ordered by <paramref name="key"/>; the name breaks ties
    /// for files, and for folders when sorting by size.</summary>
    public static List<FileRow> Sort(IEnumerable<FileRow> rows, SortKey key, bool desc)
    {
        // Both groups are filtered from the same sequence, so a lazy source is enumerated twice.
        var dirs = rows.Where(r => r.IsDir);
        var files = rows.Where(r => !r.IsDir);
        IOrderedEnumerable<FileRow> Order(IEnumerable<FileRow> part) => key switch
        {
            SortKey.Size => desc ? part.OrderByDescending(r => r.Size) : part.OrderBy(r => r.Size),
            SortKey.Date => desc ? part.OrderByDescending(r => r.Modified) : part.OrderBy(r => r.Modified),
            SortKey.Ext => desc ? part.OrderByDescending(r => Path.GetExtension(r.Name), StringComparer.OrdinalIgnoreCase)
                                : part.OrderBy(r => Path.GetExtension(r.Name), StringComparer.OrdinalIgnoreCase),
            _ => desc ? part.OrderByDescending(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                      : part.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
        };
        // Folders have size -1, so without the name tie-break their order under size sort would be
        // undefined in meaning.
        var byKey = key switch
        {
            SortKey.Size => Order(dirs).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => Order(dirs),
        };
        return byKey
            .Concat(Order(files).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
            .ToList();
    }

    public static string Parent(string path)
    {
        // The computer level has no parent, so going up from it stays there.
        if (path == Top) return Top;
        string trimmed = TrimSeparators(path);
        if (OperatingSystem.IsWindows() && trimmed.Length == 2 && trimmed[1] == ':')
            return "";      // "C:" above the drives is the drive level
        // A trailing separator is stripped first, so "/home/user/" goes up to "/home", not to
        // "/home/user"; "/" itself is kept whole.
        return System.IO.Directory.GetParent(path.EndsWith(Path.DirectorySeparatorChar) && path.Length > 1
                 ? trimmed : path)?.FullName ?? Top;
    }

    /// <summary>The breadcrumb labels for a path, each with the path it jumps to. On Windows the bar
    /// leads with "ДИСКИ" for the drive level; a root with no name is labelled "/".</summary>
    public static List<(string Label, string Path)> Crumbs(string path)
    {
        var crumbs = new List<(string, string)>();
        if (OperatingSystem.IsWindows()) crumbs.Add(("ДИСКИ", ""));
        if (path == Top)
        {
            if (!OperatingSystem.IsWindows()) crumbs.Add(("/", "/"));
            return crumbs;
        }
        var full = new List<string>();
        // Walks up to the root, e.g. "C:\a\b" gives "C:\", "C:\a", "C:\a\b" once reversed.
        for (var dir = new DirectoryInfo(path); dir != null; dir = dir.Parent) full.Add(dir.FullName);
        full.Reverse();
        foreach (string item in full)
        {
            // A root has no file name after trimming, so it is labelled by itself: "C:\" becomes
            // "C:", and "/" trims to empty and shows as "/".
            string name = Path.GetFileName(TrimSeparators(item)) is { Length: > 0 } label
                ? label : item.TrimEnd('\\');
            crumbs.Add((name is "" ? "/" : name, item));
        }
        return crumbs;
    }

    /// <summary>Strips trailing separators: "C:\" becomes "C:".</summary>
    private static string TrimSeparators(string path) => path.TrimEnd('\\', '/');
}

/// <summary>Источник для меню и кнопок дисков: подпись, корень, подсказка и вид значка.</summary>
public sealed record Source(string Label, string Root, string Tip, string Kind);
