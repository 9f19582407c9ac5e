/*
 * Lists present USB devices through the Windows SetupAPI, returning each device's instance id and
 * bus-reported description. A filter can restrict the result to devices whose description it
 * contains. GetInfo opens a device information set for the USB enumerator and walks it by index
 * until SetupDiEnumDeviceInfo fails. It asks the two helpers for each device's strings, and a
 * finally block destroys the set. The static constructor builds the property key for the
 * description once, before first use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace GARDELIX.Tokens
{

    public class DeviceEnumerator
    {
        #region DLL Imports

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr SetupDiGetClassDevsW(IntPtr gClass, IntPtr iEnumerator, IntPtr hParent, uint nFlags);

        [DllImport("setupapi.dll")]
        static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, int MemberIndex, ref SP_DEVINFO_DATA DeviceInterfaceData);

        [DllImport("setupapi.dll")]
        static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetupDiGetDevicePropertyW
            (
              IntPtr deviceInfoSet,
              [In] ref SP_DEVINFO_DATA DeviceInfoData,
              [In] ref DEVPROPKEY propertyKey,
              out uint propertyType,
              Byte[] propertyBuffer,
              uint propertyBufferSize,
              out uint requiredSize,
              uint flags
            );

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDeviceInstanceIdA
            (
              IntPtr deviceInfoSet,
              [In] ref SP_DEVINFO_DATA DeviceInfoData,
              [In] IntPtr DeviceInstanceId,
              [In] UInt32 DeviceInstanceIdSize,
              out UInt32 RequiredSize
            );

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        #endregion

        #region Structures

        struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        };
        /// <summary>
        /// This field is passed by ref to SetupDiGetDevicePropertyW, so it is set in the static
        /// constructor instead of being declared readonly.
        /// </summary>
        private static DEVPROPKEY DEVPKEY_Device_BusReportedDeviceDesc;
        public struct DeviceInfo
        {
            public string instanceId;
            public string busDescription;
        };
        /// <summary>
        /// The layout must match the native structure. cbSize is set to the marshalled size before
        /// each enumeration call, because SetupAPI checks it.
        /// </summary>
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public UIntPtr Reserved;
        }
        #endregion

        static DeviceEnumerator()
        {
            DEVPKEY_Device_BusReportedDeviceDesc = new DEVPROPKEY();
            DEVPKEY_Device_BusReportedDeviceDesc.fmtid = new Guid(0x540B947E, 0x8B40, 0x45BC, 0xA8, 0xA2, 0x6A, 0x0B, 0x89, 0x4C, 0xBD, 0xA2);
            DEVPKEY_Device_BusReportedDeviceDesc.pid = 4;
        }


        /// <summary>
        /// DIGCF_PRESENT restricts the set to devices that are currently attached. DIGCF_ALLCLASSES
        /// removes the class filter, so the "USB" enumerator string alone selects the devices.
        /// </summary>
        const UInt32 DIGCF_ALLCLASSES = 0x00000004;
        const UInt32 DIGCF_PRESENT = 0x00000002;

        public static List<DeviceInfo> GetInfo(List<String> filter)
        {
            var result = new List<DeviceInfo>();

            // The enumerator name is passed as a native UTF-16 string and freed as soon as
            // SetupDiGetClassDevsW returns.
            IntPtr ptrGuid = Marshal.StringToHGlobalUni("USB");
            IntPtr hDeviceInfoSet = SetupDiGetClassDevsW(IntPtr.Zero, ptrGuid, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            Marshal.FreeHGlobal(ptrGuid);

            // A zero handle means nothing was opened, so the empty list is returned before the
            // try/finally that would destroy it.
            if (hDeviceInfoSet == IntPtr.Zero)
            {
                return result;
            }


            try
            {
                int iMemberIndex = 0;
                while (true)
                {
                    SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
                    devInfo.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                    bool bRes = SetupDiEnumDeviceInfo
                        (
                          hDeviceInfoSet,
                          iMemberIndex,
                          ref devInfo
                        );
                    // Enumeration stops at the first index that SetupDiEnumDeviceInfo rejects,
                    // normally the one just past the last device.
                    if (!bRes)
                    {
                        break;
                    }

                    string instanceId = GetDeviceInstanceId(hDeviceInfoSet, devInfo);
                    string busDescription = GetDeviceBusDescription(hDeviceInfoSet, devInfo);
                    // A null filter keeps every device. Otherwise the description must match a
                    // filter entry exactly and case-sensitively, and "<unknown>" is kept only if
                    // the filter lists it.
                    if (filter == null || filter.Contains(busDescription))
                    {
                        var info = new DeviceInfo();
                        info.instanceId = instanceId;
                        info.busDescription = busDescription;
                        result.Add(info);
                    }


                    iMemberIndex++;
                }
                return result;
            }
            finally
            {
                // Runs on normal return and on exceptions alike, so the opened set is released
                // exactly once.
                SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
            }
        }

        /// <summary>
        /// Reads the description into a fixed 1024-byte buffer and decodes requiredSize minus the
        /// two-byte UTF-16 terminator: a requiredSize of 14 gives 12 bytes, or six characters. Any
        /// failed call, including one whose value doesn't fit the buffer, returns
        /// "&lt;unknown&gt;".
        /// </summary>
        private static string GetDeviceBusDescription(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            const int BUFFER_SIZE = 1024;
            const int utf16terminatorSize_bytes = 2;
            Byte[] propertyValueBuffer = new Byte[BUFFER_SIZE];

            uint propertyValueType;
            uint requiredSize;
            bool bRes = SetupDiGetDevicePropertyW(
                hDeviceInfoSet,
                ref deviceInfoData,
                ref DEVPKEY_Device_BusReportedDeviceDesc,
                out propertyValueType,
                propertyValueBuffer,
                BUFFER_SIZE,
                out requiredSize,
                0);
            if (!bRes)
            {
                return "<unknown>";
            }

            return System.Text.Encoding.Unicode.GetString(propertyValueBuffer, 0, ((int)requiredSize) - utf16terminatorSize_bytes);
        }
        /// <summary>
        /// Uses two calls. The first, with no buffer, reports the size the ANSI id needs, including
        /// its terminator. The second fills a buffer of that size, which is then converted. If the
        /// size is zero or the second call fails, "&lt;unknown&gt;" is returned. The buffer is
        /// freed whether or not the second call succeeds.
        /// </summary>
        static string GetDeviceInstanceId(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            String strInstanceId = "<unknown>";
            UInt32 size;
            bool bRes = SetupDiGetDeviceInstanceIdA(
                hDeviceInfoSet,
                ref deviceInfoData,
                IntPtr.Zero,
                0,
                out size);
            if (size != 0)
            {
                IntPtr instanceId = Marshal.AllocHGlobal((int)size);
                bRes = SetupDiGetDeviceInstanceIdA(
                    hDeviceInfoSet,
                    ref deviceInfoData,
                    instanceId,
                    size,
                    out size);
                if (bRes)
                {
                    strInstanceId = Marshal.PtrToStringAnsi(instanceId);
                }
                Marshal.FreeHGlobal(instanceId);
            }
            return strInstanceId;
        }
    }
}
