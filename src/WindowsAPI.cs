/*
 * Declares the Win32 functions, structures, message numbers and flags that window code calls
 * through platform invoke, in three static classes. Apart from BringWindowToFront, every member is
 * a bare declaration, so each call follows the native export's own rules on buffers, handles and
 * freeing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace GARDELIX
{
    /// <summary>
    /// The user32, shell32, gdi32, ole32 and kernel32 calls of the dialogs: window placement and
    /// focus, icons, the clipboard and the shell folder dialog.
    /// </summary>
    static class WindowsAPI
    {
        /// <summary>
        /// Index of the window class's icon handle for SetClassLong; Const.GCLP_HICON holds the
        /// same -14.
        /// </summary>
        public const int GCL_HICON = -14;
        /// <summary>
        /// Index that makes SetWindowLongPtr replace the window procedure; the previous procedure
        /// it returns must still get every unhandled message through CallWindowProc.
        /// </summary>
        public const int GWL_WNDPROC = -4;
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_APPWINDOW = 0x00040000;

        public const uint WM_DESTROY = 0x0002;
        public const uint WM_ACTIVATE = 0x0006;
        public const uint WM_SETICON = 0x0080;

        /// <summary>
        /// ANSI text format: GetClipboardData gives a global memory handle that is read between
        /// GlobalLock and GlobalUnlock, with the clipboard opened before and closed after.
        /// </summary>
        public const uint CF_TEXT = 1;

        /// <summary>
        /// Shell id of the drives folder; SHGetSpecialFolderLocation returns its item id list,
        /// which CoTaskMemFree releases.
        /// </summary>
        public const int CSIDL_DRIVES = 0x0011;
        public const uint BIF_RETURNONLYFSDIRS = 0x0001;
        public const uint BIF_EDITBOX = 0x0010;
        public const uint BIF_NEWDIALOGSTYLE = 0x0040;
        /// <summary>
        /// 0x40 | 0x10 = 0x50, the resizable dialog with an edit box for typing a path.
        /// </summary>
        public const uint BIF_USENEWUI = BIF_NEWDIALOGSTYLE | BIF_EDITBOX;
        public const int BFFM_INITIALIZED = 1;
        public const int BFFM_SELCHANGED = 2;
        /// <summary>
        /// WM_USER (0x400) + 103 = 0x467, sent to the browse dialog from its callback to preselect
        /// a folder.
        /// </summary>
        public const uint BFFM_SETSELECTIONW = 0x0400 + 103;

        /// <summary>
        /// The native dialog calls this delegate while it is open, so a reference to it must be
        /// held until SHBrowseForFolderW returns, or the collector may free it.
        /// </summary>
        public delegate int BrowseCallbackProc(IntPtr hwnd, int uMsg, IntPtr lParam, IntPtr lpData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            /// <summary>
            /// The dialog writes the chosen item's display name here, so this must point to a
            /// buffer of at least MAX_PATH (260) characters.
            /// </summary>
            public IntPtr pszDisplayName;
            public string lpszTitle;
            public uint ulFlags;
            public BrowseCallbackProc lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        /// <summary>
        /// Edges in screen pixels as GetWindowRect fills them, while MoveWindow takes a width and
        /// height: Left 100 and Right 500 give a width of 400.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// GetIconInfo creates both bitmaps in this struct; the caller owns them and releases each
        /// with DeleteObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        public enum SIIGBF
        {
            SIIGBF_RESIZETOFIT = 0x00,
            SIIGBF_THUMBNAILONLY = 0x08
        }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IShellItemImageFactory
        {
            /// <summary>
            /// PreserveSig makes GetImage return its HRESULT, 0 on success, instead of throwing;
            /// the bitmap handle it yields is the caller's to free with DeleteObject.
            /// </summary>
            [PreserveSig]
            int GetImage(Size size, SIIGBF flags, out IntPtr phbm);
        }

        /// <summary>
        /// Brings the window above the others and gives it the focus.
        /// </summary>
        public static void BringWindowToFront(IntPtr hwnd)
        {
            SetForegroundWindow(hwnd);
        }

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetClassLongW")]
        public static extern int SetClassLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
        public static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SetWindowTextW", CharSet = CharSet.Unicode)]
        public static extern bool SetWindowText(IntPtr hWnd, string lpString);

        [DllImport("user32.dll")]
        public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll")]
        public static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll")]
        public static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        public static extern bool IsClipboardFormatAvailable(uint format);

        [DllImport("user32.dll")]
        public static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        public static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, int nFolder, out IntPtr ppidl);

        /// <summary>
        /// Returns the chosen folder's item id list, or zero when the user cancels; a non-zero
        /// result is freed with CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHBrowseForFolderW(ref BROWSEINFO lpbi);

        /// <summary>
        /// The StringBuilder needs room for MAX_PATH (260) characters; the call returns false for
        /// items that have no file system path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SHGetPathFromIDListW(IntPtr pidl, StringBuilder pszPath);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory ppv);

        [DllImport("ole32.dll")]
        public static extern void CoTaskMemFree(IntPtr pv);
    }

    static class Const
    {
        public const int GCLP_HICON = -14;
    }

    /// <summary>
    /// The kernel32 calls that find a driver's file.
    /// </summary>
    static class NativeMethods
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call failed; each handle
        /// LoadLibrary returns is released with FreeLibrary.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
