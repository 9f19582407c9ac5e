/*
 * Builds a bit mask of system health checks: an active, up-to-date antivirus; no hotfixes without
 * an install date; the Windows Update service not disabled; and no remote session. Each check
 * returns its SystemParameters flag or 0, and GetSystemParameters ORs them together. Only the
 * antivirus check catches exceptions; a WMI, service or registry failure in the others propagates
 * out of GetSystemParameters.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace GARDELIX.gardelix_sysinfo
{
    /// <summary>
    /// Класс-обертка для сбора параметров проверки состояния системы
    /// </summary>
    public static class SystemParametersMonitor
    {
        /// <summary>
        /// Reset at the start of each GetSystemParameters call and holds the last result.
        /// </summary>
        private static Int64 _resultBitMask;

        private const String TerminalServerKey              = "SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\";
        private const String GlassSessionId                 = "GlassSessionId";
        private const String WindowsUpdateCenterServiceName = "wuauserv";
        private const String WindowsDefenderServiceName     = "WinDefend";

        /// <summary>
        /// SM_REMOTESESSION index for GetSystemMetrics; nonzero means the process runs in a remote
        /// session.
        /// </summary>
        private const int SmRemoteSession = 0x1000;

        #region Stub dll calls

        [DllImport("user32.dll", ExactSpelling = true)]
        private static extern int GetSystemMetrics(int index);
        
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern uint GetCurrentProcessId();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
        #endregion

        #region SystemParameters

        private static Int64 IsAntivirusEnabled()
        {
            try
            {
                using (var objSearcher = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT * FROM AntiVirusProduct"))
                {
                    var objCollection = objSearcher.Get();
                    var products = objCollection.Cast<ManagementBaseObject>();
                    // A productState with the scanner-on bit 0x1000 and without the out-of-date bit
                    // 0x10 counts as enabled. Any WMI or parse failure yields 0.
                    return products.Any(x => (int.Parse(x["productState"].ToString()) & 0x1010) == 0x1000)
                        ? (Int64)SystemParameters.ANTIVIRUS_ENABLE : (Int64)0;
                }
            }
            catch
            {
                return 0;
            }
        }

        private static Int64 IsOsUpdateActual()
        {
            // Counts KB hotfixes whose InstalledOn is null; zero such entries sets
            // OS_JUST_UPDATED.
            using (var objSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_QuickFixEngineering WHERE HotFixID LIKE 'KB%' AND InstalledOn is NULL"))
            using (var objCollection = objSearcher.Get())
                return objCollection.Count == 0 ? (Int64)SystemParameters.OS_JUST_UPDATED : (Int64)0;
        }

        private static Int64 IsUpdateSystemOsActive()
        {
            // Only the Disabled start mode clears the flag; Manual and Automatic both set it.
            using (var controller = new ServiceController(WindowsUpdateCenterServiceName))
                return controller.StartType != ServiceStartMode.Disabled ? (Int64)SystemParameters.OS_UPDATE_ENABLED : (Int64)0;
        }
        
        private static Int64 HasNoActiveRemoteSession()
        {
            var remoteSession = false;
            if (GetSystemMetrics(SmRemoteSession) != 0)
            {
                remoteSession = true;
            }
            else using (var tsKey = Registry.LocalMachine.OpenSubKey(TerminalServerKey))
            {
                // If the key or the value is missing, or it does not parse as an unsigned integer,
                // remoteSession stays false and the flag is set.
                var objConsoleSessionId = tsKey?.GetValue(GlassSessionId);
                uint consoleSessionId;
                if (objConsoleSessionId != null && UInt32.TryParse(objConsoleSessionId.ToString(), out consoleSessionId))
                {
                    uint currentSessionId;
                    // Example: console session 1 and process session 2 mean remote, so the result
                    // is 0; if the session lookup fails, the session counts as local.
                    if (ProcessIdToSessionId(GetCurrentProcessId(), out currentSessionId)) remoteSession = (currentSessionId != consoleSessionId);
                }
            }
            return remoteSession ? 0 : (Int64)SystemParameters.NOT_REMOTE_SESSION;
        }
        
        public static Int64 GetSystemParameters()
        {
            _resultBitMask = 0;
            _resultBitMask |= IsAntivirusEnabled()
                              | IsOsUpdateActual()
                              | IsUpdateSystemOsActive()
                              | HasNoActiveRemoteSession();
            return _resultBitMask;
        }
        #endregion
    }
}
