using System;
using System.Runtime.InteropServices;
using System.Text;

namespace gpsdev
{
    class Program
    {
        // https://learn.microsoft.com/zh-cn/windows-hardware/drivers/install/system-defined-device-setup-classes-available-to-vendors
        /// <summary>
        /// COM1
        /// </summary>
        static Guid ComPort = new Guid(@"4d36e978-e325-11ce-bfc1-08002be10318");
        /// <summary>
        /// USB (MS)
        /// </summary>
        static Guid USB = new Guid(@"36fc9e60-c465-11cf-8056-444553540000");
        /// <summary>
        /// 传感器
        /// </summary>
        static Guid Sensor = new Guid(@"5175d334-c371-4806-b3ba-71fd53c9258d");

        #region Main entrance

        static void Main(string[] args)
        {
            // 代码：0-禁用com口 1-启用com口 2-禁用传感器
            if (args.Length == 0)
            {
                return;
            }
            // Only the exact strings "0", "1" and "2" do anything. Any other argument exits
            // without touching a device. "0" passes 2 (the Disable value of StateChangeAction) and
            // "1" passes 1 (Enable).
            if (args[0] == "0")
            {
                // 禁用com口
                SetDev(2);
            }
            else if (args[0] == "1")
            {
                // 启用com口
                SetDev(1);
            }
            else if (args[0] == "2")
            {
                // 禁用传感器
                DisableHUAWEI_GPS();
            }
        }

        #endregion

        #region private functions

        /// <summary>
        /// Disables the first sensor-class device whose hardware ID matches. It stops after the
        /// first match, so a second matching device is left as it is.
        /// </summary>
        static void DisableHUAWEI_GPS()
        {
            //Used to specify a pointer to the GUID for a device setup class.If the ClassGuid parameter is NULL, information about all device information sets is returned.
            var guid = Guid.Empty;
            IntPtr info = IntPtr.Zero;

            try
            {
                // Get information about all the attached devices for the specified device setup class.
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                CheckError("SetupDiGetClassDevs");
                // Enumerate the installed devices from the device information set that SetupDiGetClassDevs returns. SetupDiEnumDeviceInfo retrieves information about a device in a device information set.
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                // SetupAPI rejects an SP_DEVINFO_DATA whose cbSize does not match the native
                // structure size.
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    // The end of the list is detected only through the last Win32 error, so this
                    // check must come straight after the call, before any other P/Invoke resets
                    // it.
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    // No more devices, and no matching device found.
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        // Running past the last device without a match always ends in an
                        // ApplicationException carrying this fixed code. The method never returns
                        // quietly when nothing matches.
                        CheckError("No device found matching filter.", 851967);
                    }
                    CheckError("SetupDiEnumDeviceInfo");

                    if (devdata.classGuid == Sensor)
                    {
                        string hardwareIds = GetStringPropertyForDevice(info, devdata, 1u); // hardware id
                        // Hardware IDs come back as several null-separated strings, so Contains
                        // checks every ID at once. All three substrings must appear, though not
                        // necessarily in the same ID.
                        if (hardwareIds != null && hardwareIds.Contains("USB") && hardwareIds.Contains("12D1") && hardwareIds.Contains("1570"))
                        {
                            // 找到传感器
                            var ch = new SP_CLASSINSTALL_HEADER();
                            ch.cbSize = (uint)Marshal.SizeOf(ch);
                            ch.InstallFunction = DIF_PROPERTYCHANGE;

                            SP_PROPCHANGE_PARAMS _params = new SP_PROPCHANGE_PARAMS();
                            _params.ClassInstallHeader = ch;
                            _params.StateChange = (uint)StateChangeAction.Disable;
                            _params.Scope = (uint)Scopes.Global; // Gobal or Config - specific
                            // With Global scope the profile number is not used, so 0 is passed.
                            _params.HwProfile = 0;   // required for Config - specific

                            // The class install params must be set on this device before
                            // SetupDiChangeState, which reads them to know which state change to
                            // apply.
                            SetupDiSetClassInstallParams(info, ref devdata, ref _params, (uint)Marshal.SizeOf(_params));
                            CheckError("SetupDiSetClassInstallParams");

                            SetupDiChangeState(info, ref devdata);
                            CheckError("SetupDiChangeState");
                            break;
                        }
                    }
                    i++;
                }
            }
            finally
            {
                // The device information set is always released, including when CheckError throws
                // partway through the loop.
                if (info != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(info);
                }
            }
        }

        /// <summary>
        /// Enables or disables the first serial-port device whose hardware ID matches. The action
        /// is sent to SetupDiChangeState as given, so it must be a StateChangeAction value.
        /// </summary>
        static void SetDev(uint action)
        {
            //Used to specify a pointer to the GUID for a device setup class.If the ClassGuid parameter is NULL, information about all device information sets is returned.
            var guid = Guid.Empty;
            IntPtr info = IntPtr.Zero;

            try
            {
                // Get information about all the attached devices for the specified device setup class.
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                CheckError("SetupDiGetClassDevs");
                // Enumerate the installed devices from the device information set that SetupDiGetClassDevs returns. SetupDiEnumDeviceInfo retrieves information about a device in a device information set.
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    // No more devices, and no matching device found.
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        // Running past the last device without a match always ends in an
                        // ApplicationException carrying this fixed code. The method never returns
                        // quietly when nothing matches.
                        CheckError("No device found matching filter.", 851967);
                    }
                    CheckError("SetupDiEnumDeviceInfo");

                    if (devdata.classGuid == ComPort)
                    {
                        string hardwareIds = GetStringPropertyForDevice(info, devdata, 1u); // hardware id
                        // Hardware IDs come back as several null-separated strings, so Contains
                        // checks every ID at once. All three substrings must appear, though not
                        // necessarily in the same ID.
                        if (hardwareIds != null && hardwareIds.Contains("USB") && hardwareIds.Contains("1546") && hardwareIds.Contains("01A7"))
                        {
                            // 找到com口
                            var ch = new SP_CLASSINSTALL_HEADER();
                            ch.cbSize = (uint)Marshal.SizeOf(ch);
                            ch.InstallFunction = DIF_PROPERTYCHANGE;

                            SP_PROPCHANGE_PARAMS _params = new SP_PROPCHANGE_PARAMS();
                            _params.ClassInstallHeader = ch;
                            _params.StateChange = action;
                            _params.Scope = (uint)Scopes.Global; // Gobal or Config - specific
                            // With Global scope the profile number is not used, so 0 is passed.
                            _params.HwProfile = 0;   // required for Config - specific

                            // The class install params must be set on this device before
                            // SetupDiChangeState, which reads them to know which state change to
                            // apply.
                            SetupDiSetClassInstallParams(info, ref devdata, ref _params, (uint)Marshal.SizeOf(_params));
                            CheckError("SetupDiSetClassInstallParams");

                            SetupDiChangeState(info, ref devdata);
                            CheckError("SetupDiChangeState");
                            break;
                        }
                    }
                    i++;
                }
            }
            finally
            {
                // The device information set is always released, including when CheckError throws
                // partway through the loop.
                if (info != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(info);
                }
            }
        }

        /// <summary>
        /// A lasterror of -1 means read the thread's last Win32 error now. Any other value is used
        /// as is. Only 0 counts as success, so calls that leave a stale nonzero error still throw.
        /// </summary>
        static void CheckError(string message, int lasterror = -1)
        {
            var hr = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (hr != 0)
            {
                // throws the last windows error witha message
                throw new ApplicationException(
                    string.Format("Error disabling hardware device (Code {0}): {1}",
                    hr, message));
            }
        }

        /// <summary>
        /// Reads one registry property of a device as a UTF-16 string. It returns null when the
        /// property has no data. Property 1 is the hardware ID list.
        /// </summary>
        static string GetStringPropertyForDevice(
            IntPtr info, // pointer to the device set inormation set
            SP_DEVINFO_DATA devdata, // the device information element
            uint propId // the property we want
            )
        {
            uint proptype;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // A 512-byte buffer to start, enough for 256 UTF-16 characters including the
                // terminators. It grows to the size the call asks for when that is larger.
                uint bufsize = 0x200; // starting buffe 512
                buffer = Marshal.AllocHGlobal((int)bufsize);

                uint requiredSize = 0; // required bytes
                while (!SetupDiGetDeviceRegistryPropertyW(
                    info,
                    ref devdata,
                    propId,
                    out proptype,
                    buffer,
                    bufsize,
                    ref requiredSize) && Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                {
                    bufsize = requiredSize;
                    buffer = Marshal.ReAllocHGlobal(buffer, (IntPtr)bufsize);
                }
                // Only the bytes the call reports as used are copied. For example, a requiredSize
                // of 40 gives 20 UTF-16 characters, trailing nulls included.
                byte[] arr = new byte[requiredSize];
                Marshal.Copy(buffer, arr, 0, (int)requiredSize);
                // The error is read after Marshal.Copy. That copy is managed code and does not
                // change the stored P/Invoke error.
                int lastError = Marshal.GetLastWin32Error();
                // ERROR_INVALID_DATA means the device lacks this property. The caller treats that
                // as no match rather than as a failure.
                if (lastError == ERROR_INVALID_DATA)
                {
                    // found nothing
                    return null;
                }

                CheckError("SetupDiGetDeviceProperty", lastError);

                // Encoding.Unicode matches the W variant of the API. Embedded nulls stay in the
                // string, which does not affect the Contains checks.
                return Encoding.Unicode.GetString(arr);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        #endregion

        #region Win32API functions
        // https://learn.microsoft.com/zh-cn/windows/win32/api/_setupapi/
        // https://learn.microsoft.com/zh-cn/windows/win32/api/setupapi/
        /// <summary>
        /// Set class or device installation parameters, which are the aces to the default setting for the specified device setup class or each specific device.
        /// </summary>
        /// <param name="deviceInfoSet"></param>
        /// <param name="deviceInfoData"></param>
        /// <param name="classInstallParams"></param>
        /// <param name="ClassInstallParamsSize"></param>
        /// <returns></returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiSetClassInstallParams(
            IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData,
            [In] ref SP_PROPCHANGE_PARAMS classInstallParams,
            uint ClassInstallParamsSize
            );

        /// <summary>
        /// The SetupDiEnumDeviceInfo function returns a SP_DEVINFO_DATA structure that specifies a device information element in a device information set.
        /// </summary>
        /// <param name="deviceInfoSet"></param>
        /// <param name="memberIndex"></param>
        /// <param name="deviceInfoData"></param>
        /// <returns></returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet,
            uint memberIndex,
            out SP_DEVINFO_DATA deviceInfoData
            );

        /// <summary>
        /// The SetupDiDestroyDeviceInfoList function deletes a device information set and frees all associated memory. 
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);
        /// <summary>
        /// SetupDiGetClassDevsW function returns a handle to a device information set that contains requested device information elements for a local computer. 
        /// </summary>
        /// <param name="ClassGuid"></param>
        /// <param name="Enumerator"></param>
        /// <param name="parent"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevsW(
            [In] ref Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPWStr)] string Enumerator,
            IntPtr parent,
            uint flags
            );

        /// <summary>
        /// SetupDiChangeState function attempts to disable or enable an enumerated device.
        /// </summary>
        /// <param name="deviceInfoSet"></param>
        /// <param name="deviceInfoData"></param>
        /// <returns></returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiChangeState(
            IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData
            );

        /// <summary>
        /// The SetupDiGetDeviceRegistryProperty function retrives the specified device property.
        /// </summary>
        /// <param name="DeviceInfoSet"></param>
        /// <param name="DeviceInfoData"></param>
        /// <param name="Property"></param>
        /// <param name="PropertyRegDataType"></param>
        /// <param name="PropertyBuffer"></param>
        /// <param name="PropertyBufferSize"></param>
        /// <param name="RequiredSize"></param>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryPropertyW(
            IntPtr DeviceInfoSet,
            [In] ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            IntPtr PropertyBuffer,
            uint PropertyBufferSize,
            [In, Out] ref uint RequiredSize
            );
        #endregion End Win32API functions

        #region Win32API type
        const uint DIGCF_DEFAULT = 0x00000001; // only valid with DIGCF_DEVICEINTERFACE
        const uint DIGCF_PRESENT = 0x00000002;
        const uint DIGCF_ALLCLASSES = 0x00000004;
        const uint DIGCF_PROFILE = 0x00000008;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;
        const uint ERROR_INVALID_DATA = 0x0d;
        const uint ERROR_INSUFFICIENT_BUFFER = 0x7a;
        const uint ERROR_NO_MORE_ITEMS = 0x103; // No more data is available.
        const uint ERROR_ELEMENT_NOT_FOUND = 0x490; // Element not found.
        const uint DIF_PROPERTYCHANGE = 0x12;

        /// <summary>
        /// 调用SetupDiSetClassInstallParams必须使用到的类型
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public uint InstallFunction;
        }

        /// <summary>
        /// 调用SetupDiSetClassInstallParams必须使用到的类型
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }

        /// <summary>
        /// These values go straight into StateChange, so they must keep their native numbering.
        /// </summary>
        internal enum StateChangeAction : int
        {
            Enable = 1,
            Disable = 2,
            PropChange = 3,
            Start = 4,
            Stop = 5
        }

        /// <summary>
        /// These values go straight into Scope, so they must keep their native numbering.
        /// </summary>
        internal enum Scopes : int
        {
            Global = 0x00000001,
            ConfigSpecific = 0x00000002,
            ConfigGeneral = 0x00000004,
        }

        /// <summary>
        /// 调用SetupDiGetClassDevs必须使用到的类型
        /// The SP_DEVINFO_DATA structure defines a device instance that is a member of a device information set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }
        #endregion End Win32API type
    }
}
