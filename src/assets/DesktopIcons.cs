/*
 * Both public methods locate the desktop's folder view through the ShellWindows COM object and the
 * top-level browser service. They then scan every view item for one whose file-system path equals
 * the given path. TryGetIconPosition reads that item's position. TryRestoreIconPositionAsync moves
 * the item back to a saved point, polling because a freshly written shortcut may not be in the
 * view yet. Item ID lists returned by FindItemPidl belong to the caller, who frees them with
 * FreeCoTaskMem.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Launcher.assets
{
    // Reads and restores the desktop position of a shortcut icon through the
    // shell's folder view.
    internal static class DesktopIcons
    {
        /// <summary>
        /// Shell window class passed to FindWindowSW so it finds the desktop rather than a folder
        /// window.
        /// </summary>
        private const int SWC_DESKTOP = 8;
        private const int SWFO_NEEDDISPATCH = 1;
        /// <summary>
        /// Makes ItemCount count every item in the view, not just the selection.
        /// </summary>
        private const uint SVGIO_ALLVIEW = 2;
        /// <summary>
        /// Flag that makes SelectAndPositionItems move the item to the supplied point.
        /// </summary>
        private const uint SVSI_POSITIONITEM = 128;
        /// <summary>
        /// Requests the item's file-system path from GetDisplayName; items without one throw and
        /// are skipped.
        /// </summary>
        private const uint SIGDN_FILESYSPATH = 2147844096;

        /// <summary>
        /// Sequential layout matches the Win32 POINT of two 32-bit ints, so it marshals directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct POINT { public int X, Y; }

        /// <summary>
        /// Methods are declared in the COM interface's slot order. Adding, removing or reordering
        /// one shifts every later call to the wrong slot. The same holds for each interface below.
        /// </summary>
        [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IShellWindows
        {
            int Count { get; }
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object Item(object index);
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object NewEnum();
            int Register([MarshalAs(UnmanagedType.IDispatch)] object pid, int hwnd, int swClass, out int plCookie);
            int RegisterPending(int lThreadId, [In] ref object pvarloc, [In] ref object pvarlocRoot, int swClass, out int plCookie);
            void Revoke(int lCookie);
            void OnNavigate(int lCookie, [In] ref object pvarLoc);
            void OnActivated(int lCookie, bool fActive);
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW([In] ref object pvarLoc, [In] ref object pvarLocRoot, int swClass, out int phwnd, int swfwOptions);
            void OnCreated(int lCookie, [MarshalAs(UnmanagedType.IUnknown)] object punk);
            void ProcessAttachDetach(bool fAttach);
        }

        [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProvider
        {
            void QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
        }

        /// <summary>
        /// IUnknown-based, so the inherited window methods GetWindow and ContextSensitiveHelp come
        /// first to keep the later slots aligned.
        /// </summary>
        [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowser
        {
            void GetWindow(out IntPtr phwnd);
            void ContextSensitiveHelp(bool fEnterMode);
            void InsertMenusSB(IntPtr hmenuShared, IntPtr lpMenuWidths);
            void SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, IntPtr hwndActiveObject);
            void RemoveMenusSB(IntPtr hmenuShared);
            void SetStatusTextSB(IntPtr pszStatusText);
            void EnableModelessSB(bool fEnable);
            void TranslateAcceleratorSB(IntPtr pmsg, ushort wID);
            void BrowseObject(IntPtr pidl, uint wFlags);
            void GetViewStateStream(uint grfMode, IntPtr ppStrm);
            void GetControlWindow(uint id, out IntPtr phwnd);
            void SendControlMsg(uint id, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr pret);
            void QueryActiveShellView([MarshalAs(UnmanagedType.IUnknown)] out object ppshv);
            void OnViewWindowActive([MarshalAs(UnmanagedType.IUnknown)] object pshv);
            void SetToolbarItems(IntPtr lpButtons, uint nButtons, uint uFlags);
        }

        [ComImport, Guid("cde725b0-ccc9-4519-917e-325d72fab4ce"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFolderView
        {
            void GetCurrentViewMode(out uint pViewMode);
            void SetCurrentViewMode(uint viewMode);
            void GetFolder(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
            void Item(int iItemIndex, out IntPtr ppidl);
            void ItemCount(uint uFlags, out int pcItems);
            void Items(uint uFlags, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
            void GetSelectionMarkedItem(out int piItem);
            void GetFocusedItem(out int piItem);
            void GetItemPosition(IntPtr pidl, out POINT ppt);
            void GetSpacing(ref POINT ppt);
            void GetDefaultSpacing(out POINT ppt);
            void GetAutoArrange();
            void SelectItem(int iItem, uint dwFlags);
            void SelectAndPositionItems(int cidl, [In, MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, [In, MarshalAs(UnmanagedType.LPArray)] POINT[] apt, uint dwFlags);
        }

        [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem ppsi);
            void GetDisplayName(uint sigdnName, out IntPtr ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare(IShellItem psi, uint hint, out int piOrder);
        }

        [DllImport("shell32.dll")]
        private static extern int SHCreateItemFromIDList(IntPtr pidl, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

        // Current desktop position of the icon whose target is <filePath>
        // (absolute path, no quotes); null when there is no icon info yet.
        public static POINT? TryGetIconPosition(string filePath)
        {
            try
            {
                // Only files directly in the current user's desktop folder can have an icon there.
                // Anything else returns null without touching COM.
                if (!IsOnDesktop(filePath))
                    return null;

                IFolderView view = GetDesktopFolderView();
                if (view == null)
                    return null;

                IntPtr pidl = FindItemPidl(view, filePath);
                if (pidl == IntPtr.Zero)
                    return null;

                try
                {
                    POINT position;
                    // The point is in desktop-view coordinates and is returned as-is, ready to
                    // pass back to TryRestoreIconPositionAsync.
                    view.GetItemPosition(pidl, out position);
                    return position;
                }
                finally
                {
                    // FindItemPidl hands ownership of the ID list to this method, so it is freed
                    // here even when reading the position throws.
                    Marshal.FreeCoTaskMem(pidl);
                }
            }
            catch
            {
                /* best effort: no saved position is not a failure */
                return null;
            }
        }

        // Reapplies the position once the Explorer has registered the new shortcut.
        public static async Task TryRestoreIconPositionAsync(string filePath, POINT position)
        {
            // Up to 15 attempts with a 300 ms pause after each miss, so the method gives up after
            // about 4.5 seconds.
            for (int attempt = 0; attempt < 15; attempt++)
            {
                try
                {
                    // The view is fetched again on every attempt, so a view that was unavailable
                    // earlier can still be found later.
                    IFolderView view = GetDesktopFolderView();
                    if (view != null)
                    {
                        IntPtr pidl = FindItemPidl(view, filePath);
                        if (pidl != IntPtr.Zero)
                        {
                            try
                            {
                                // Moves the single matched item; both arrays hold one entry to
                                // match the count of 1.
                                view.SelectAndPositionItems(
                                    1,
                                    new IntPtr[] { pidl },
                                    new POINT[] { position },
                                    SVSI_POSITIONITEM);
                                Log.Info("Posição do ícone na área de trabalho restaurada.");
                            }
                            finally
                            {
                                Marshal.FreeCoTaskMem(pidl);
                            }
                            // Stops after the first successful placement. An exception falls
                            // through to the delay and another attempt.
                            return;
                        }
                    }
                }
                catch
                {
                    /* retry */
                }
                await Task.Delay(300);
            }
            // Reached only after every attempt missed; the caller gets no error, just this log
            // line.
            Log.Info("Não deu para restaurar a posição do ícone (Explorer não registrou o item a tempo).");
        }

        private static bool IsOnDesktop(string filePath)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Compares the parent directory, not the full path, ignoring case and a trailing
                // separator. For example, a desktop path ending in a backslash still matches.
                string directory = Path.GetDirectoryName(filePath);
                return !string.IsNullOrEmpty(desktop)
                    && string.Equals(
                        Path.TrimEndingDirectorySeparator(directory ?? string.Empty),
                        Path.TrimEndingDirectorySeparator(desktop),
                        StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception counts as not on the desktop.
                return false;
            }
        }

        /// <summary>
        /// Exceptions are not caught here; both public callers catch them.
        /// </summary>
        private static IFolderView GetDesktopFolderView()
        {
            // The COM class created here is used through IShellWindows.
            Type shellWindowsType = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"));
            IShellWindows shellWindows = (IShellWindows)Activator.CreateInstance(shellWindowsType);

            object location = 0; // CSIDL_DESKTOP
            object empty = new object();
            int hwnd;
            // SWC_DESKTOP with location 0 asks for the desktop window itself. SWFO_NEEDDISPATCH
            // makes it return an object that can be queried for services.
            object windowObj = shellWindows.FindWindowSW(ref location, ref empty, SWC_DESKTOP, out hwnd, SWFO_NEEDDISPATCH);
            if (windowObj == null)
                return null;

            var guidSP = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837"); // SID_STopLevelBrowser
            var guidSB = typeof(IShellBrowser).GUID;
            object browserObj;
            ((IServiceProvider)windowObj).QueryService(ref guidSP, ref guidSB, out browserObj);
            ((IShellBrowser)browserObj).QueryActiveShellView(out object viewObj);
            // Cast with as, so an active view that does not implement IFolderView yields null
            // instead of throwing.
            return viewObj as IFolderView;
        }

        private static IntPtr FindItemPidl(IFolderView view, string filePath)
        {
            // Linear scan over every item, so cost grows with the number of desktop icons.
            view.ItemCount(SVGIO_ALLVIEW, out int count);
            var shellItemGuid = typeof(IShellItem).GUID;

            for (int i = 0; i < count; i++)
            {
                // Zero means there is nothing to free. The finally block frees any non-zero list
                // unless ownership has passed to the caller.
                IntPtr pidl = IntPtr.Zero;
                try
                {
                    view.Item(i, out pidl);
                    if (pidl == IntPtr.Zero)
                        continue;

                    // Zero is S_OK; any other HRESULT skips the item.
                    int hr = SHCreateItemFromIDList(pidl, ref shellItemGuid, out IShellItem item);
                    if (hr == 0 && item != null)
                    {
                        item.GetDisplayName(SIGDN_FILESYSPATH, out IntPtr namePtr);
                        string path = Marshal.PtrToStringUni(namePtr);
                        // The path string is allocated by the shell and freed right after it is
                        // copied into a managed string.
                        Marshal.FreeCoTaskMem(namePtr);

                        // Full-path match that ignores only case. For example, Desktop\Game.lnk
                        // matches desktop\GAME.LNK, but a different folder does not.
                        if (string.Equals(path, filePath, StringComparison.OrdinalIgnoreCase))
                        {
                            IntPtr result = pidl;
                            // Clearing the local stops the finally block from freeing the list the
                            // caller now owns.
                            pidl = IntPtr.Zero;
                            return result;
                        }
                    }
                }
                catch
                {
                    /* next item */
                }
                finally
                {
                    if (pidl != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(pidl);
                }
            }
            // No item matched, or the view had no items.
            return IntPtr.Zero;
        }
    }
}
