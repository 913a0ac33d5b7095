using System.Runtime.InteropServices;

namespace PrivaVo.Core;

/// <summary>The Explorer context menu: the same menu the system shows for
/// these paths, opened on our rows. COM does the work: IContextMenu over
/// the parent folder's IShellFolder for exactly the selected items.</summary>
public static class ShellMenu
{
    // Explorer's dark popup menu: uxtheme's undocumented ordinals
    // #135 (SetPreferredAppMode) and #136 (FlushMenuThemes).
    [DllImport("uxtheme.dll", EntryPoint = "#135")]
    static extern int SetPreferredAppMode(int mode);   // 0 default, 1 allow dark, 2 force dark, 3 force light
    /// <summary>
    /// This export is imported by ordinal only, with no name.
    /// </summary>
    [DllImport("uxtheme.dll", EntryPoint = "#136")]
    static extern void FlushMenuThemes();
    static void ApplyMenuTheme()
    {
        // The mode must be set and the menu themes flushed before the popup is built, or the menu
        // keeps its previous look.
        try { SetPreferredAppMode(Dark ? 2 : 3); FlushMenuThemes(); }
        catch { /* OS without the table: the light default stays */ }
    }

    public static bool Dark { get; set; } = true;

    // ---- owner-drawn submenu messages ------------------------------------
    // Submenus such as "Send to" are drawn by their handler; their
    // measure/draw/init messages reach our window and must be forwarded
    // to the menu object while it is tracked.
    static IContextMenu2? _menu2;
    /// <summary>
    /// These hold the menu object only while Show is tracking it, so HandleMessage can forward to
    /// it. Outside Show they are null and nothing is forwarded.
    /// </summary>
    static IContextMenu3? _menu3;
    public static bool HandleMessage(uint msg, nint wParam, nint lParam, out nint result)
    {
        result = 0;
        // Without this forwarding, the submenu shows but every row is blank.
        if (msg is >= 43 and <= 44 or 279 or 288) // WM_DRAWITEM / WM_MEASUREITEM / INITMENUPOPUP / MENUCHAR
        {
            // IContextMenu3 is tried first because it can return a result. A return of 0 means the
            // handler took the message.
            if (_menu3?.HandleMenuMsg2(msg, wParam, lParam, out result) == 0) return true;
            if (_menu2?.HandleMenuMsg(msg, wParam, lParam) == 0) return true;
        }
        return false;
    }

    static Guid IID_IShellFolder = new("000214E6-0000-0000-C000-000000000046");
    static Guid IID_IContextMenu = new("000214e4-0000-0000-c000-000000000046");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHParseDisplayName(string name, nint bindingContext,
        out nint pidl, uint sfgaoIn, out uint sfgaoOut);
    [DllImport("shell32.dll")]
    static extern int SHBindToParent(nint pidl, ref Guid riid, out nint ppv, out nint pidlLast);
    [DllImport("user32.dll")]
    static extern nint CreatePopupMenu();
    [DllImport("user32.dll")]
    static extern bool DestroyMenu(nint hMenu);
    [DllImport("user32.dll")]
    static extern uint TrackPopupMenuEx(nint hmenu, uint flags, int x, int y,
        nint hwnd, nint tpm);
    [DllImport("ole32.dll")]
    static extern void CoTaskMemFree(nint pv);

    const uint CMF_NORMAL = 0x00000000;
    const uint CMF_EXPLORE = 0x00000004;
    const uint CMF_CANRENAME = 0x00000010;
    const uint TPM_RETURNCMD = 0x0100;
    const uint TPM_RIGHTBUTTON = 0x0002;
    const uint CMIC_MASK_UNICODE = 0x00004000;
    const uint CMIC_MASK_PTINVOKE = 0x20000000;
    /// <summary>
    /// Menu ids run from FirstId up to LastId. A return of 0 from TrackPopupMenuEx means nothing
    /// was chosen, which is why FirstId is 1.
    /// </summary>
    const uint FirstId = 1, LastId = 0x7FFF;

    /// <summary>The Explorer context menu for these paths (full paths;
    /// all from one parent folder), opened at (x, y) over the window.
    /// The system menu owns the message pump while it is tracked.</summary>
    public static void Show(nint hwnd, IReadOnlyList<string> paths, int x, int y)
    {
        // An empty selection would give GetUIObjectOf no items to describe, so the method returns
        // before touching COM.
        if (!OperatingSystem.IsWindows() || paths.Count == 0) return;
        var pidls = new List<nint>();
        nint folder = 0, menuObj = 0, hMenu = 0;
        try
        {
            // pidls per item, each freed after tracking.
            var children = new List<nint>();
            foreach (var p in paths)
            {
                // A path the shell cannot parse is skipped. The menu then covers only the items
                // that did parse.
                if (SHParseDisplayName(Path.GetFullPath(p), 0, out var pid, 0, out _) != 0) continue;
                // The pidl is kept until the end because the child id from SHBindToParent points
                // into it. Freeing it early would leave children pointing at freed memory.
                pidls.Add(pid);
                if (SHBindToParent(pid, ref IID_IShellFolder, out var pf, out var rest) != 0) continue;
                // Only the first parent folder is kept; later ones are released. This relies on
                // every path sharing one parent.
                if (folder == 0) folder = pf;
                else Marshal.Release(pf);
                children.Add(rest);
            }
            // If nothing bound, there is no folder to ask for a menu. The finally block still
            // frees any parsed pidls.
            if (folder == 0 || children.Count == 0) return;

            ((IShellFolder)Marshal.GetObjectForIUnknown(folder))
                .GetUIObjectOf(hwnd, (uint)children.Count, children.ToArray(),
                    ref IID_IContextMenu, 0, out menuObj);
            var menu = (IContextMenu)Marshal.GetObjectForIUnknown(menuObj);
            // One or both casts may come out null, since a handler need not implement the later
            // interfaces.
            _menu2 = menu as IContextMenu2;
            _menu3 = menu as IContextMenu3;
            ApplyMenuTheme();

            hMenu = CreatePopupMenu();
            // The flags ask for the Explorer-style menu and let it offer Rename.
            menu.QueryContextMenu(hMenu, 0, FirstId, LastId, CMF_EXPLORE | CMF_CANRENAME);

            // With TPM_RETURNCMD the chosen id comes back here instead of being posted to the
            // window, so the command can be invoked directly.
            var cmd = TrackPopupMenuEx(hMenu, TPM_RETURNCMD | TPM_RIGHTBUTTON,
                x, y, hwnd, 0);
            if (cmd >= FirstId)
            {
                // The verb is passed as an offset from FirstId, not as a string. For example, id 5
                // becomes verb offset 4.
                var info = new CMINVOKECOMMANDINFOEX
                {
                    cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                    fMask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE,
                    hwnd = hwnd,
                    lpVerb = (nint)(cmd - FirstId),
                    lpVerbW = (nint)(cmd - FirstId),
                    lpDirectoryW = Path.GetDirectoryName(Path.GetFullPath(paths[0])),
                    nShow = 1,
                    ptInvoke = new POINT { X = x, Y = y },
                };
                menu.InvokeCommand(ref info);
            }
        }
        finally
        {
            // The statics are cleared first, so no message arriving during cleanup is forwarded to
            // a menu that is being released.
            _menu2 = null;
            _menu3 = null;
            if (hMenu != 0) DestroyMenu(hMenu);
            if (menuObj != 0) Marshal.Release(menuObj);
            if (folder != 0) Marshal.Release(folder);
            // The pidls are freed last because the child ids and the folder were all derived from
            // them.
            foreach (var p in pidls) CoTaskMemFree(p);
        }
    }

    // ---- minimal interop ------------------------------------------------

    // IContextMenu: exactly three methods, in vtable order.
    [ComImport, Guid("000214e4-0000-0000-c000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu
    {
        /// <summary>
        /// PreserveSig returns the HRESULT rather than throwing, so a failing shell handler does
        /// not raise an exception.
        /// </summary>
        [PreserveSig]
        int QueryContextMenu(nint hmenu, uint indexMenu,
            uint idCmdFirst, uint idCmdLast, uint flags);
        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig]
        int GetCommandString(nuint idCmd, uint type, nint reserved,
            nint name, uint cch);
    }

    // IContextMenu2: the base methods redeclared in vtable order, then the
    // owner-drawn message handler.
    [ComImport, Guid("000214f4-0000-0000-c000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu2
    {
        /// <summary>
        /// The order of these declarations must match the COM vtable. Reordering them calls the
        /// wrong native slot.
        /// </summary>
        [PreserveSig]
        int QueryContextMenu(nint hmenu, uint indexMenu,
            uint idCmdFirst, uint idCmdLast, uint flags);
        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig]
        int GetCommandString(nuint idCmd, uint type, nint reserved,
            nint name, uint cch);
        [PreserveSig]
        int HandleMenuMsg(uint msg, nint wParam, nint lParam);
    }

    // IContextMenu3: as IContextMenu2, plus the handler that returns a result.
    [ComImport, Guid("bcfce0a0-ec17-11d0-8d10-00a0c90f2719"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu3
    {
        [PreserveSig]
        int QueryContextMenu(nint hmenu, uint indexMenu,
            uint idCmdFirst, uint idCmdLast, uint flags);
        [PreserveSig]
        int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig]
        int GetCommandString(nuint idCmd, uint type, nint reserved,
            nint name, uint cch);
        [PreserveSig]
        int HandleMenuMsg(uint msg, nint wParam, nint lParam);
        [PreserveSig]
        int HandleMenuMsg2(uint msg, nint wParam, nint lParam, out nint result);
    }

    // IShellFolder: declared in vtable order; only GetUIObjectOf is called.
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellFolder
    {
        /// <summary>
        /// Methods without PreserveSig throw on a failing HRESULT. That includes GetUIObjectOf, and
        /// the throw is still caught by Show's finally cleanup.
        /// </summary>
        void ParseDisplayName(nint hwnd, nint pbc,
            [MarshalAs(UnmanagedType.LPWStr)] string name,
            out uint eaten, out nint pidl, ref uint attributes);
        void EnumObjects(nint hwnd, int flags, out nint enumIdList);
        void BindToObject(nint pidl, nint pbc, ref Guid riid, out nint ppv);
        void BindToStorage(nint pidl, nint pbc, ref Guid riid, out nint ppv);
        [PreserveSig]
        int CompareIDs(nint lParam, nint pidl1, nint pidl2);
        void CreateViewObject(nint hwndOwner, ref Guid riid, out nint ppv);
        void GetAttributesOf(uint count,
            [MarshalAs(UnmanagedType.LPArray)] nint[] pidls, ref uint attributes);
        void GetUIObjectOf(nint hwndOwner, uint count,
            [MarshalAs(UnmanagedType.LPArray)] nint[] pidls,
            ref Guid riid, nint reserved, out nint ppv);
        void GetDisplayNameOf(nint pidl, uint flags, nint name);
        void SetNameOf(nint hwnd, nint pidl,
            [MarshalAs(UnmanagedType.LPWStr)] string name, uint flags,
            out nint pidlOut);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }

    // Layout matches CMINVOKECOMMANDINFOEX with CMIC_MASK_UNICODE; fields
    // beyond our mask stay null.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CMINVOKECOMMANDINFOEX
    {
        /// <summary>
        /// cbSize is set from Marshal.SizeOf so that the callee can recognise this as the extended
        /// structure.
        /// </summary>
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        public nint lpVerb;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpParameters;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpTitle;
        public nint lpVerbW;
        public string? lpParametersW;
        public string? lpDirectoryW;
        public string? lpTitleW;
        public POINT ptInvoke;
    }
}
