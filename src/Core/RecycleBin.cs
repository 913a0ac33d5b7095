/*
 * Moves files and folders to the Recycle Bin through the shell's IFileOperation and reports each
 * outcome in a BinResult. SendMany runs Perform on its own STA thread and waits for it. Perform
 * queues one delete per existing path, attaches a Sink and runs the operation. The Sink sees each
 * item before and after deletion and sorts it into Recycled, PastBin, Failed or NoRoom. It stops
 * the whole run when the token is cancelled or an item would bypass the bin.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PrivaVo.Core;

/// <summary>
/// Отправка в корзину через IFileOperation. Объекты, которые Windows в
/// корзину не примет, насовсем не удаляются: они собираются в NoRoom, и
/// операция отменяется.
/// </summary>
public static class RecycleBin
{
    private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;
    private const uint FOF_WANTNUKEWARNING = 0x4000;
    private const uint FOFX_RECYCLEONDELETE = 0x00080000;
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    private const uint TSF_DELETE_RECYCLE_IF_POSSIBLE = 0x80;
    /// <summary>
    /// This HRESULT is returned from sink callbacks to stop the whole operation, and it is also
    /// compared with the result of PerformOperations.
    /// </summary>
    private const int ERROR_CANCELLED = unchecked((int)0x800704C7);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path, nint bindContext, ref Guid iid, out IShellItem item);

    /// <summary>
    /// Blocks the caller until the worker ends, and progress is invoked on the worker thread. On
    /// other systems nothing is deleted, and a single Failed entry is returned.
    /// </summary>
    public static BinResult SendMany(
        IReadOnlyList<string> paths, nint owner, Action<string, double> progress,
        CancellationToken cancel, bool windowsUi = false)
    {
        var result = new BinResult();
        if (!OperatingSystem.IsWindows()) { result.Failed.Add("корзины здесь нет"); return result; }

        Exception? crash = null;
        // An exception cannot leave the thread, so it is stored in crash and read after Join.
        var worker = new Thread(() =>
        {
            try { if (OperatingSystem.IsWindows()) Perform(paths, owner, progress, cancel, result, windowsUi); }
            catch (Exception e) { crash = e; }
        });
        // The apartment must be set before Start, because it cannot change once the thread runs.
        worker.SetApartmentState(ApartmentState.STA);
        worker.IsBackground = true;
        worker.Start();
        worker.Join();
        if (crash is not null) result.Failed.Add("корзина: " + crash.Message);
        return result;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void Perform(
        IReadOnlyList<string> paths, nint owner, Action<string, double> progress,
        CancellationToken cancel, BinResult result, bool windowsUi)
    {
        var operation = (IFileOperation)Activator.CreateInstance(
            Type.GetTypeFromCLSID(new Guid("3ad05575-8857-4850-9277-11b85bdb8e09"))!)!;
        var sink = new Sink(progress, cancel, result);
        uint cookie = 0;
        try
        {
            // ALLOWUNDO with RECYCLEONDELETE asks for recycling, not removal. NOCONFIRMATION and
            // NOERRORUI suppress shell prompts, so outcomes arrive through the sink.
            uint flags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOFX_RECYCLEONDELETE | FOF_WANTNUKEWARNING;
            if (!windowsUi) flags |= FOF_SILENT;
            Check(operation.SetOperationFlags(flags));
            if (owner != nint.Zero) operation.SetOwnerWindow(owner);
            Check(operation.Advise(sink, out cookie));

            int queued = 0;
            var guid = typeof(IShellItem).GUID;
            foreach (var raw in paths)
            {
                // A path that is missing or that the shell cannot parse is recorded in Failed and
                // skipped, so one bad entry does not stop the rest.
                var path = Path.GetFullPath(raw);
                if (!File.Exists(path) && !Directory.Exists(path)) { result.Failed.Add("нет такого объекта: " + path); continue; }
                int hr = SHCreateItemFromParsingName(path, nint.Zero, ref guid, out var item);
                if (hr < 0) { result.Failed.Add($"{path}: {Reason(hr)}"); continue; }
                // The item is released even when DeleteItem fails. That failure throws through
                // Check, ends Perform, and SendMany reports it as a crash.
                try { Check(operation.DeleteItem(item, nint.Zero)); queued++; }
                finally { Marshal.ReleaseComObject(item); }
            }
            // When every path was skipped, the operation is not run, and Failed already explains
            // why.
            if (queued == 0) return;
            progress("Windows готовит список файлов…", 0);
            int run = operation.PerformOperations();
            operation.GetAnyOperationsAborted(out bool aborted);

            // An item that would have bypassed the bin made the sink cancel the run. NoRoom is
            // then the whole answer, with no Cancelled or Failed entry added.
            if (result.NoRoom.Count > 0) return;

            // A cancelled token or result takes precedence over a failure code. The generic
            // aborted message is added only when no item-level failure explains the abort.
            if (cancel.IsCancellationRequested || run == ERROR_CANCELLED) result.Cancelled = true;
            else if (run < 0) result.Failed.Add("корзина отказала: " + Reason(run));
            else if (aborted && result.Failed.Count == 0) result.Failed.Add("удаление прервано");
        }
        finally
        {
            if (cookie != 0) operation.Unadvise(cookie);
            Marshal.ReleaseComObject(operation);
        }
    }

    /// <summary>
    /// Negative HRESULTs are failures. Reason falls back to the hex code when no exception message
    /// exists.
    /// </summary>
    private static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
    private static string Reason(int hr) => Marshal.GetExceptionForHR(hr)?.Message ?? $"код 0x{hr:X8}";

    /// <summary>
    /// Returns "" when there is no item or no file system path. The shell-allocated string is freed
    /// after it is copied.
    /// </summary>
    private static string PathOf(IShellItem? item)
    {
        if (item is null || item.GetDisplayName(SIGDN_FILESYSPATH, out nint text) < 0) return "";
        try { return Marshal.PtrToStringUni(text) ?? ""; } finally { Marshal.FreeCoTaskMem(text); }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class Sink : IFileOperationProgressSink
    {
        private readonly Action<string, double> _progress;
        private readonly CancellationToken _cancel;
        private readonly BinResult _result;
        private string _name = "";
        public Sink(Action<string, double> progress, CancellationToken cancel, BinResult result)
        { _progress = progress; _cancel = cancel; _result = result; }
        /// <summary>
        /// Callbacks return this: zero to continue, or ERROR_CANCELLED once the token is cancelled,
        /// so cancellation takes effect at the next callback.
        /// </summary>
        private int Go => _cancel.IsCancellationRequested ? ERROR_CANCELLED : 0;

        public int StartOperations() => Go;
        public int FinishOperations(int hrResult) => 0;
        public int PreRenameItem(uint flags, nint item, nint newName) => Go;
        public int PostRenameItem(uint flags, nint item, nint newName, int hr, nint created) => Go;
        public int PreMoveItem(uint flags, nint item, nint folder, nint newName) => Go;
        public int PostMoveItem(uint flags, nint item, nint folder, nint newName, int hr, nint created) => Go;
        public int PreCopyItem(uint flags, nint item, nint folder, nint newName) => Go;
        public int PostCopyItem(uint flags, nint item, nint folder, nint newName, int hr, nint created) => Go;
        public int PreNewItem(uint flags, nint folder, nint newName) => Go;
        public int PostNewItem(uint flags, nint folder, nint newName, nint template, uint attributes, int hr, nint item) => Go;

        public int PreDeleteItem(uint flags, IShellItem item)
        {
            // Без этого флага Windows удалила бы объект насовсем: запоминаем
            // его и отменяем операцию.
            if ((flags & TSF_DELETE_RECYCLE_IF_POSSIBLE) == 0) { _result.NoRoom.Add(PathOf(item)); return ERROR_CANCELLED; }
            _name = Path.GetFileName(PathOf(item));
            return Go;
        }

        public int PostDeleteItem(uint flags, IShellItem item, int hrDelete, IShellItem? created)
        {
            string path = PathOf(item);
            // An item whose delete was cancelled is left out of every list.
            if (hrDelete == ERROR_CANCELLED) return Go;
            if (hrDelete < 0) _result.Failed.Add($"{path}: {Reason(hrDelete)}");
            // created задается, только когда файл попал в корзину, иначе он удален.
            else if (created == null) _result.PastBin.Add(path);
            else _result.Recycled.Add(path);
            return Go;
        }

        public int UpdateProgress(uint total, uint soFar)
        {
            // Progress is capped at 100 percent. For example, soFar 3 of total 4 gives 75, and
            // total 0 gives 0 instead of dividing by zero.
            if (_name.Length > 0 || soFar > 0) _progress(_name, total == 0 ? 0 : Math.Min(100.0, soFar * 100.0 / total));
            return Go;
        }

        public int ResetTimer() => 0;
        public int PauseTimer() => 0;
        public int ResumeTimer() => 0;
    }

    /// <summary>
    /// Method order must match the native vtable, unused members included, because calls are
    /// dispatched by slot. PreserveSig returns HRESULTs instead of throwing.
    /// </summary>
    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        [PreserveSig] int Advise(IFileOperationProgressSink sink, out uint cookie);
        [PreserveSig] int Unadvise(uint cookie);
        [PreserveSig] int SetOperationFlags(uint flags);
        [PreserveSig] int SetProgressMessage(nint message);
        [PreserveSig] int SetProgressDialog(nint dialog);
        [PreserveSig] int SetProperties(nint properties);
        [PreserveSig] int SetOwnerWindow(nint owner);
        [PreserveSig] int ApplyPropertiesToItem(nint item);
        [PreserveSig] int ApplyPropertiesToItems(nint items);
        [PreserveSig] int RenameItem(nint item, nint newName, nint sink);
        [PreserveSig] int RenameItems(nint items, nint newName);
        [PreserveSig] int MoveItem(nint item, nint folder, nint newName, nint sink);
        [PreserveSig] int MoveItems(nint items, nint folder);
        [PreserveSig] int CopyItem(nint item, nint folder, nint newName, nint sink);
        [PreserveSig] int CopyItems(nint items, nint folder);
        [PreserveSig] int DeleteItem(IShellItem item, nint sink);
        [PreserveSig] int DeleteItems(nint items);
        [PreserveSig] int NewItem(nint folder, uint attributes, nint name, nint template, nint sink);
        [PreserveSig] int PerformOperations();
        [PreserveSig] int GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }

    [ComImport, Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperationProgressSink
    {
        [PreserveSig] int StartOperations();
        [PreserveSig] int FinishOperations(int hrResult);
        [PreserveSig] int PreRenameItem(uint flags, nint item, nint newName);
        [PreserveSig] int PostRenameItem(uint flags, nint item, nint newName, int hr, nint created);
        [PreserveSig] int PreMoveItem(uint flags, nint item, nint folder, nint newName);
        [PreserveSig] int PostMoveItem(uint flags, nint item, nint folder, nint newName, int hr, nint created);
        [PreserveSig] int PreCopyItem(uint flags, nint item, nint folder, nint newName);
        [PreserveSig] int PostCopyItem(uint flags, nint item, nint folder, nint newName, int hr, nint created);
        [PreserveSig] int PreDeleteItem(uint flags, IShellItem item);
        [PreserveSig] int PostDeleteItem(uint flags, IShellItem item, int hrDelete, IShellItem? created);
        [PreserveSig] int PreNewItem(uint flags, nint folder, nint newName);
        [PreserveSig] int PostNewItem(uint flags, nint folder, nint newName, nint template, uint attributes, int hr, nint item);
        [PreserveSig] int UpdateProgress(uint total, uint soFar);
        [PreserveSig] int ResetTimer();
        [PreserveSig] int PauseTimer();
        [PreserveSig] int ResumeTimer();
    }

    /// <summary>
    /// GetDisplayName is the only member called here; the others hold their vtable positions.
    /// </summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        [PreserveSig] int BindToHandler(nint bindContext, ref Guid handler, ref Guid iid, out nint result);
        [PreserveSig] int GetParent(out IShellItem? parent);
        [PreserveSig] int GetDisplayName(uint sigdn, out nint name);
        [PreserveSig] int GetAttributes(uint mask, out uint attributes);
        [PreserveSig] int Compare(IShellItem other, uint hint, out int order);
    }
}
