using System;

namespace GARDELIX.gardelix_sysinfo
{
    /// <summary>
    /// Bits of SystemParametersMonitor.GetSystemParameters, from the highest letter of
    /// Shared.GetSysInfo to the lowest.
    /// </summary>
    [Flags]
    public enum SystemParameters : long
    {
        NOT_REMOTE_SESSION = 1,
        OS_UPDATE_ENABLED = 2,
        OS_JUST_UPDATED = 4,
        ANTIVIRUS_ENABLE = 8
    }
}
