/*
 * Starts another program through the Win32 CreateProcess call so that it runs apart from this
 * process. The new process is hidden, has no console, asks to break away from this process's job
 * and gets the given working directory. StartProcess builds the command line in an unmanaged
 * Unicode buffer and frees that buffer whatever the outcome. A failed start raises an exception
 * carrying the Win32 error code.
 */
using System;
using System.Runtime.InteropServices;

namespace GARDELIX
{
	class ProcessStarter
	{
		/// <summary>
		/// CharSet.Auto resolves to the Unicode CreateProcessW on current Windows, which matches
		/// the StringToHGlobalUni buffer. The command line is passed as an IntPtr to a writable
		/// buffer because CreateProcessW may modify it.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool CreateProcess(
			string lpApplicationName,
			IntPtr lpCommandLine,
			IntPtr lpProcessAttributes,
			IntPtr lpThreadAttributes,
			bool bInheritHandles,
			uint dwCreationFlags,
			IntPtr lpEnvironment,
			string lpCurrentDirectory,
			[In] ref STARTUPINFO lpStartupInfo,
			out PROCESS_INFORMATION lpProcessInformation
		);

		public static void StartProcess(string path, string workdir, string args)
		{
			const int STARTF_USESHOWWINDOW = 0x00000001;
			const int SW_HIDE = 0x00000000;
			const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;
			const uint DETACHED_PROCESS = 0x00000008;
			IntPtr pCommandLine = IntPtr.Zero;
			try
			{
				STARTUPINFO lpStartupInfo = new STARTUPINFO();
				lpStartupInfo.cb = Marshal.SizeOf(lpStartupInfo);
				lpStartupInfo.dwFlags = STARTF_USESHOWWINDOW;
				lpStartupInfo.wShowWindow = SW_HIDE;

				// The program path must be the first token of the command line. It is quoted when
				// it contains a space after its first character, so a path under "Program Files"
				// stays a single token before the args.
				string commandLine = (path.IndexOf(" ") > 0 ? ("\"" + path + "\"") : path) + " " + args;
				pCommandLine = Marshal.StringToHGlobalUni(commandLine);

				PROCESS_INFORMATION pi;

				// No handles are inherited, and a null environment gives the new process this
				// process's environment.
				bool res = CreateProcess(path, pCommandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_BREAKAWAY_FROM_JOB | DETACHED_PROCESS, IntPtr.Zero, workdir, ref lpStartupInfo, out pi);
				if (res)
					Shared.Log($"запущен новый процесс, pid={pi.dwProcessId}");
				else
				{
					string message = $"ошибка запуска процесса {Marshal.GetLastWin32Error()}";
					throw new Exception(message);
				}
			}
			finally
			{
				if (pCommandLine != IntPtr.Zero)
					Marshal.FreeHGlobal(pCommandLine);
			}
		}

		/// <summary>
		/// Field order and Unicode strings follow the native STARTUPINFOW layout. cb must hold the
		/// marshalled size of the struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct STARTUPINFO
		{
			public Int32 cb;
			public string lpReserved;
			public string lpDesktop;
			public string lpTitle;
			public Int32 dwX;
			public Int32 dwY;
			public Int32 dwXSize;
			public Int32 dwYSize;
			public Int32 dwXCountChars;
			public Int32 dwYCountChars;
			public Int32 dwFillAttribute;
			public Int32 dwFlags;
			public Int16 wShowWindow;
			public Int16 cbReserved2;
			public IntPtr lpReserved2;
			public IntPtr hStdInput;
			public IntPtr hStdOutput;
			public IntPtr hStdError;
		}

		internal struct PROCESS_INFORMATION
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public int dwProcessId;
			public int dwThreadId;
		}

		public struct SECURITY_ATTRIBUTES
		{
			public int nLength;
			public IntPtr lpSecurityDescriptor;
			public int bInheritHandle;
		}
	}
}
