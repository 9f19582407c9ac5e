/*
 * Shows the shell folder picker rooted at the drives folder, preselects initialDir, and subclasses
 * the picker window so that each activation centers it on the primary screen, sets the application
 * icon and brings it to the front. The constructor stores itself in a static field because the
 * static BrowseCallbackProc reads the title from it. On BFFM_INITIALIZED that callback swaps in
 * MessageReceived as the window procedure and keeps the old one in another static. MessageReceived
 * forwards every message to the old procedure and puts it back on WM_DESTROY. ShowDialog blocks
 * until the picker closes, frees the native memory and turns the chosen item into a path.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;


namespace GARDELIX.Forms
{
	//
	// Console-style directory selection dialog
	//
	class BrowseForFolderDialog: ILocalizable
	{
		#region localizable

		public string LocalizeString(BrowseForFolderDialog_loc.StringId id)
		{
			return BrowseForFolderDialog_loc.LocalizeString(id);
		}
		
		public void SwitchLanguage()
		{
		}

		/// <summary>
		/// The integer is cast to StringId unchecked, so only 0 or 1 resolve; any other value makes
		/// the dictionary lookup throw KeyNotFoundException.
		/// </summary>
		public String LS(int i)
		{
			return LocalizeString((BrowseForFolderDialog_loc.StringId)i);
		}

		#endregion

		#region consts

		/// <summary>
		/// Capacity given to the StringBuilder that SHGetPathFromIDListW fills.
		/// </summary>
		private static readonly int MAX_PATH = 260;

		#endregion

		// Callback delegates

		private delegate IntPtr WindowProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam);

		// User-visible dialog data

        private string initialDir;	// Initial directory
		private string strTitle;		// Title string
		private string strText;		// Explaining text
		private string selectedPath;	// Selected path

		// Local singleton variables (dirty)

	    private static BrowseForFolderDialog instance;
	    /// <summary>
	    /// Held in a static so the delegate behind the native function pointer is not
	    /// garbage-collected while the window still calls it.
	    /// </summary>
	    private static WindowProc newWindowProc;
	    /// <summary>
	    /// Original window procedure returned by SetWindowLongPtr; every message is forwarded to
	    /// it, and it is restored on WM_DESTROY.
	    /// </summary>
	    private static IntPtr savedWndProc;

		//
		// Standard constructor
		//

		public BrowseForFolderDialog(string initialDir, string strTitle = null, string strText = null)
		{
			this.initialDir = initialDir;
			
			this.strTitle = strTitle ?? LocalizeString(BrowseForFolderDialog_loc.StringId.STR_TITLE);
			this.strText = strText ?? LocalizeString(BrowseForFolderDialog_loc.StringId.STR_TEXT);

			// The callback's lpData already carries the initial path, so the title reaches it only
			// through this static; each new dialog replaces it.
			instance = this;
		}

		//
		// Window message message receiver
		//

		private static IntPtr MessageReceived(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam)
		{
			switch (uMsg)
			{
				case WindowsAPI.WM_DESTROY:
					// Puts the original procedure back before the window goes away, then still
					// falls through to CallWindowProc below.
					WindowsAPI.SetWindowLongPtr(hwnd, WindowsAPI.GWL_WNDPROC, savedWndProc);
					break;

                    // Custom message handling, positioning etc.
				case WindowsAPI.WM_ACTIVATE:
					{
						WindowsAPI.RECT rc;
						WindowsAPI.GetWindowRect(hwnd, out rc);
						// Centering example: screen width 1920 and window width 600 give posx =
						// (1920 - 600) / 2 = 660; posy is computed the same way.
						int posx = (Screen.PrimaryScreen.Bounds.Width - (rc.Right - rc.Left)) / 2;
						int posy = (Screen.PrimaryScreen.Bounds.Height - (rc.Bottom - rc.Top)) / 2;
						WindowsAPI.MoveWindow(hwnd, posx, posy, rc.Right - rc.Left, rc.Bottom - rc.Top, true);

						WindowsAPI.SendMessage(hwnd, WindowsAPI.WM_SETICON, 0, UI.Icon);
						WindowsAPI.SendMessage(hwnd, WindowsAPI.WM_SETICON, 1, UI.Icon);

						// Replaces all extended styles with WS_EX_APPWINDOW alone, which gives the
						// ownerless picker a taskbar button; this repeats on every activation.
						WindowsAPI.SetWindowLongPtr(hwnd, WindowsAPI.GWL_EXSTYLE, new IntPtr(WindowsAPI.WS_EX_APPWINDOW));
						WindowsAPI.BringWindowToFront(hwnd);
					}
					break;
			}
			// Every message, handled above or not, still reaches the original procedure.
			return WindowsAPI.CallWindowProc(savedWndProc, hwnd, uMsg, wParam, lParam);
		}

		//
		// Callback on dialog initialization and event processing
		//

		public static int BrowseCallbackProc(IntPtr hwnd,	int uMsg,	IntPtr lParam, IntPtr lpData)
		{
			switch (uMsg)
			{
				case WindowsAPI.BFFM_INITIALIZED:
					WindowsAPI.SetWindowText(hwnd, instance.strTitle);
                    // wParam 1 tells the picker that lParam is a path string rather than a PIDL;
                    // lpData is curSelPointer from BROWSEINFO.lParam.
                    WindowsAPI.PostMessage(hwnd, WindowsAPI.BFFM_SETSELECTIONW, (IntPtr)1, lpData);
					newWindowProc = new WindowProc(MessageReceived);
					var func = Marshal.GetFunctionPointerForDelegate(newWindowProc);
					savedWndProc = WindowsAPI.SetWindowLongPtr(hwnd, WindowsAPI.GWL_WNDPROC, func);
					break;

				case WindowsAPI.BFFM_SELCHANGED:
					Thread.Sleep(100);
					break;
			}
			// Returns 0 for every notification.
			return 0;
		}

		//
		// External selected directory response
		//

		public string SelectedPath {
			get {
			    return selectedPath;
			}
			
		}

		//
		// Show the dialog
		//

		public DialogResult ShowDialog()
		{
			IntPtr pidl;
			// The root is the drives virtual folder, so the user cannot browse above it; the PIDL
			// is freed after the picker returns.
			WindowsAPI.SHGetSpecialFolderLocation(IntPtr.Zero, WindowsAPI.CSIDL_DRIVES, out pidl);

            // Unmanaged UTF-16 copy of initialDir, passed to the callback as lpData; it must
            // outlive SHBrowseForFolderW, so it is freed only after that call.
            IntPtr curSelPointer = Marshal.StringToHGlobalUni(initialDir);

            WindowsAPI.BROWSEINFO bInfo = new WindowsAPI.BROWSEINFO()
                                              {
                                                  hwndOwner   = IntPtr.Zero,
                                                  pidlRoot    = pidl,
                                                  pszDisplayName = IntPtr.Zero,
                                                  lpszTitle   = strText,
                                                  ulFlags     = WindowsAPI.BIF_RETURNONLYFSDIRS
                                                           | WindowsAPI.BIF_USENEWUI
                                                           | WindowsAPI.BIF_EDITBOX
                                                           | WindowsAPI.BIF_NEWDIALOGSTYLE,
                                                  lpfn        = BrowseCallbackProc,
                                                  lParam      = curSelPointer,
                                                  iImage      = 0
                                              };

            // Blocks until the picker closes and returns zero on cancel.
            IntPtr pidlSelected = WindowsAPI.SHBrowseForFolderW(ref bInfo);

            Marshal.FreeHGlobal(curSelPointer);
			WindowsAPI.CoTaskMemFree(pidl);
			if (pidlSelected != IntPtr.Zero)
			{
				StringBuilder sb = new StringBuilder(MAX_PATH);
                WindowsAPI.SHGetPathFromIDListW(pidlSelected, sb);
				WindowsAPI.CoTaskMemFree(pidlSelected);
				// selectedPath is written only on OK, so after Cancel SelectedPath keeps its
				// earlier value, or null if none was ever chosen.
				selectedPath = sb.ToString();
				return DialogResult.OK;
			}
			return DialogResult.Cancel;

		}
	}
}
