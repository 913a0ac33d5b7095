using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PrivaVo;

/// <summary>
/// Файлы в системном буфере обмена с признаком «вырезано»: Ctrl+C/X/V между панелями и с другими
/// программами. Windows — CF_HDROP и «Preferred DropEffect», как у Проводника; Linux —
/// x-special/gnome-copied-files и text/uri-list, как у файловых менеджеров.
/// </summary>
public static class FileClipboard
{
    // X11 отдаёт чужим только байтовые форматы; text/uri-list у него — DataFormat.File.
    static readonly DataFormat<byte[]> Gnome = DataFormat.CreateBytesPlatformFormat("x-special/gnome-copied-files");

    /// <summary>Кладёт пути в буфер. false — буфер занят другой программой.</summary>
    public static bool Put(nint hwnd, IReadOnlyList<string> paths, bool cut)
    {
        if (OperatingSystem.IsWindows()) return Win.Put(hwnd, paths, cut);
        return Top(hwnd) is { Clipboard: not null } top && Wait(Store(top, paths, cut));
    }

    static async Task<bool> Store(TopLevel top, IReadOnlyList<string> paths, bool cut)
    {
        var item = new DataTransferItem();
        // Первая строка — "copy" или "cut", дальше file:// по одному в строке.
        item.Set(Gnome, Encoding.UTF8.GetBytes((cut ? "cut\n" : "copy\n") + string.Join("\n", paths.Select(p => new Uri(p).AbsoluteUri))));
        item.SetText(string.Join(Environment.NewLine, paths));
        var data = new DataTransfer();
        data.Add(item);
        foreach (var path in paths)
        {
            IStorageItem? file = Directory.Exists(path) ? await top.StorageProvider.TryGetFolderFromPathAsync(path)
                : await top.StorageProvider.TryGetFileFromPathAsync(path);
            if (file is not null) data.Add(DataTransferItem.CreateFile(file));
        }
        await top.Clipboard!.SetDataAsync(data);
        return true;
    }

    /// <summary>Пути из буфера и признак «вырезано»; пусто, если файлов там нет.</summary>
    public static (IReadOnlyList<string> Paths, bool Cut) Get(nint hwnd)
    {
        if (OperatingSystem.IsWindows()) return Win.Get(hwnd);
        return Top(hwnd)?.Clipboard is { } clip ? Wait(Read(clip)) : ([], false);
    }

    /// <summary>Имена, которые встречаются среди источников больше одного раза: в одной папке они легли бы друг на друга.</summary>
    public static List<string> Clashes(IEnumerable<string> sources) =>
        sources.Select(Path.GetFileName)
            .GroupBy(n => n, OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key!).ToList();

    /// <summary>Опустошает буфер (после вставки вырезанного).</summary>
    public static void Clear(nint hwnd)
    {
        if (OperatingSystem.IsWindows()) { Win.Clear(hwnd); return; }
        if (Top(hwnd)?.Clipboard is { } clip) Wait(Done(clip.ClearAsync()));
    }

    /// <summary>Окно с этим дескриптором, иначе главное окно.</summary>
    static TopLevel? Top(nint hwnd) =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.Windows.FirstOrDefault(w => w.TryGetPlatformHandle()?.Handle == hwnd) ?? desktop.MainWindow
            : null;

    static async Task<(IReadOnlyList<string>, bool)> Read(IClipboard clip)
    {
        using var data = await clip.TryGetDataAsync();
        if (data is null) return ([], false);
        if (await data.TryGetValueAsync(Gnome) is { } gnome)
        {
            var lines = Encoding.UTF8.GetString(gnome).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length > 0) return (Local(lines.Skip(1)), lines[0] == "cut");
        }
        if (await data.TryGetFilesAsync() is { Length: > 0 } files)
            return (files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList(), false);
        return ([], false);
    }

    static List<string> Local(IEnumerable<string> uris) =>
        uris.Select(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : null)
            .OfType<string>().ToList();

    static async Task<bool> Done(Task task) { await task; return true; }

    /// <summary>
    /// Вызывающие синхронны и стоят в потоке интерфейса, а буфер Avalonia асинхронный: ждём во вложенном
    /// цикле диспетчера. .Result здесь зависнет — ответ X11 приходит через этот же цикл.
    /// </summary>
    static T Wait<T>(Task<T> task)
    {
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            task.ContinueWith(_ => Dispatcher.UIThread.Post(() => frame.Continue = false), TaskScheduler.Default);
            Dispatcher.UIThread.PushFrame(frame);
        }
        return task.GetAwaiter().GetResult();
    }

    /// <summary>Буфер Windows напрямую: CF_HDROP (DROPFILES с широкими путями) и «Preferred DropEffect».</summary>
    static class Win
    {
        const uint CF_HDROP = 15, GHND = 0x42, DROPEFFECT_MOVE = 2, DROPEFFECT_COPY_LINK = 5;
        static readonly uint DropEffect = RegisterClipboardFormat("Preferred DropEffect");

        public static bool Put(nint hwnd, IReadOnlyList<string> paths, bool cut)
        {
            if (!OpenClipboard(hwnd)) return false;
            try
            {
                EmptyClipboard();
                // DROPFILES: pFiles = 20 (размер заголовка), pt, fNC, fWide = 1; дальше пути через NUL и ещё один NUL.
                var list = string.Concat(paths.Select(p => p + '\0')) + '\0';
                var drop = GlobalAlloc(GHND, (nuint)(20 + list.Length * 2));
                var at = GlobalLock(drop);
                Marshal.WriteInt32(at, 0, 20);
                Marshal.WriteInt32(at, 16, 1);
                Marshal.Copy(list.ToCharArray(), 0, at + 20, list.Length);
                GlobalUnlock(drop);
                SetClipboardData(CF_HDROP, drop);
                var effect = GlobalAlloc(GHND, 4);
                Marshal.WriteInt32(GlobalLock(effect), (int)(cut ? DROPEFFECT_MOVE : DROPEFFECT_COPY_LINK));
                GlobalUnlock(effect);
                SetClipboardData(DropEffect, effect);
                return true;
            }
            finally { CloseClipboard(); }
        }

        public static (IReadOnlyList<string>, bool) Get(nint hwnd)
        {
            if (!OpenClipboard(hwnd)) return ([], false);
            try
            {
                var paths = new List<string>();
                var drop = GetClipboardData(CF_HDROP);
                if (drop != 0)
                    for (uint i = 0, n = DragQueryFile(drop, uint.MaxValue, null, 0); i < n; i++)
                    {
                        var name = new char[DragQueryFile(drop, i, null, 0) + 1];
                        var length = DragQueryFile(drop, i, name, (uint)name.Length);
                        paths.Add(new string(name, 0, (int)length));
                    }
                bool cut = false;
                var effect = GetClipboardData(DropEffect);
                if (effect != 0 && GlobalLock(effect) is var at && at != 0)
                {
                    cut = (Marshal.ReadInt32(at) & DROPEFFECT_MOVE) != 0;
                    GlobalUnlock(effect);
                }
                return (paths, cut);
            }
            finally { CloseClipboard(); }
        }

        public static void Clear(nint hwnd)
        {
            if (!OpenClipboard(hwnd)) return;
            EmptyClipboard();
            CloseClipboard();
        }

        [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(nint hwnd);
        [DllImport("user32.dll")] static extern bool CloseClipboard();
        [DllImport("user32.dll")] static extern bool EmptyClipboard();
        [DllImport("user32.dll")] static extern nint SetClipboardData(uint format, nint data);
        [DllImport("user32.dll")] static extern nint GetClipboardData(uint format);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
        [DllImport("kernel32.dll")] static extern nint GlobalAlloc(uint flags, nuint bytes);
        [DllImport("kernel32.dll")] static extern nint GlobalLock(nint memory);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint memory);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern uint DragQueryFile(nint drop, uint index, char[]? file, uint length);
    }
}
