/*
 * Rewrites .lnk shortcuts on the desktop and in the Start Menu programs folders whose stored
 * target equals an old executable path so they point at a new one, using the shell link COM
 * object. RetargetShortcuts lists the shortcut files folder by folder and hands each one to
 * Retarget, which loads it, compares its target, saves it only on a match and releases the COM
 * object. A folder that can't be listed, or a shortcut that can't be read or saved, is logged and
 * skipped, so the remaining shortcuts are still processed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Launcher.assets
{
    // Repoints the user's .lnk shortcuts through the shell's IShellLinkW / IPersistFile
    // interfaces.
    internal static class ShellLink
    {
        /// <summary>
        /// Length in characters of the buffer that GetPath fills. It is passed back as cch through
        /// target.Capacity.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// Load mode for IPersistFile.Load, which reads and writes, so a matching link can be saved
        /// back over the same file.
        /// </summary>
        private const int STGM_READWRITE = 2;

        /// <summary>
        /// Member order follows the COM vtable; every member up to SetPath must stay in place.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            /// <summary>
            /// pfd is passed as IntPtr.Zero by Retarget, so no find data is returned. Slots such as
            /// GetIDList or GetHotkey are never called but must remain so that SetPath keeps its
            /// vtable position.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        // Each .lnk on the user's and the common Desktop and Start Menu programs (subfolders
        // included) whose target is oldPath now targets newPath, its working folder too.
        public static void RetargetShortcuts(string oldPath, string newPath)
        {
            // Per-user and all-users locations of both the desktop and the Start Menu programs
            // folder.
            Environment.SpecialFolder[] folders =
            {
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.CommonDesktopDirectory,
                Environment.SpecialFolder.Programs,
                Environment.SpecialFolder.CommonPrograms,
            };

            foreach (Environment.SpecialFolder folder in folders)
            {
                string[] shortcuts;
                try
                {
                    // An empty or missing folder is skipped rather than treated as an error.
                    string path = Environment.GetFolderPath(folder);
                    if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) continue;
                    // AllDirectories makes shortcuts in Start Menu subfolders count. If any
                    // subfolder can't be read, GetFiles throws and this whole folder falls to the
                    // catch below.
                    shortcuts = Directory.GetFiles(path, "*.lnk", SearchOption.AllDirectories);
                }
                catch (Exception ex)
                {
                    Log.Error("Não deu para listar os atalhos de " + folder + ".", ex);
                    continue;
                }

                foreach (string shortcut in shortcuts)
                    Retarget(shortcut, oldPath, newPath);
            }
        }

        private static void Retarget(string shortcut, string oldPath, string newPath)
        {
            object link = null;
            try
            {
                // A single COM object is cast to both IPersistFile and IShellLinkW. Each cast
                // queries the same instance.
                link = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"))); // CLSID_ShellLink
                ((IPersistFile)link).Load(shortcut, STGM_READWRITE);

                StringBuilder target = new StringBuilder(MAX_PATH);
                ((IShellLinkW)link).GetPath(target, target.Capacity, IntPtr.Zero, 0);
                // The match ignores case, so a target of "C:\Games\Launcher.exe" matches oldPath
                // "c:\games\launcher.exe". A non-matching shortcut returns here and is never
                // saved.
                if (!string.Equals(target.ToString(), oldPath, StringComparison.OrdinalIgnoreCase)) return;

                ((IShellLinkW)link).SetPath(newPath);
                ((IShellLinkW)link).SetWorkingDirectory(Path.GetDirectoryName(newPath));
                ((IPersistFile)link).Save(shortcut, true);
                Log.Info("Atalho redirecionado: " + shortcut);
            }
            catch (Exception ex)
            {
                Log.Error("Atalho ignorado (não deu para ler ou salvar): " + shortcut, ex);
            }
            finally
            {
                // This runs on every exit, including the early return and a failed load. link is
                // still null when creation itself threw.
                if (link != null && Marshal.IsComObject(link)) Marshal.ReleaseComObject(link);
            }
        }
    }
}
