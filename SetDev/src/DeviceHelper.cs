/*
 * Switches Windows devices through the SetupAPI class-installer path, and can ask Plug and Play to
 * reenumerate the device tree. A caller sets ID and then calls SetDevice. SetDevice lists devices
 * of all classes, picks those whose instance ID contains the stored ID, and sends each a
 * DIF_PROPERTYCHANGE request carrying the chosen state change. SetDeviceUSB works the same way but
 * selects devices by class GUID and two fixed substrings, ignoring ID. Both methods read a
 * device's devnode problem code before changing it, report failures as exceptions through
 * CheckError, and release the device list in a finally block. ReScan works on its own,
 * reenumerating from the root devnode.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;



namespace SetDev
{
    /// <summary>
    /// The only state is the ID substring, which SetDevice reads. No native handle outlives a
    /// single method call.
    /// </summary>
    class DeviceHelper
    {
        /// <summary>
        /// Relies on the default sequential layout, so field order must match the native struct.
        /// Because of the IntPtr, the marshaled size is 28 bytes in a 32-bit process and 32 bytes
        /// in a 64-bit one (4 + 16 + 4, padded to 24, plus 8).
        /// </summary>
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// Two UInt32 fields, so its marshaled cbSize is 8. This is the value the callers store
        /// before embedding it in SP_PROPCHANGE_PARAMS.
        /// </summary>
        private struct SP_CLASSINSTALL_HEADER
        {
            public UInt32 cbSize;
            public UInt32 InstallFunction;
        }

        /// <summary>
        /// Marshals to 20 bytes (8-byte header plus three UInt32). Callers pass that size as
        /// ClassInstallParamsSize.
        /// </summary>
        private struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public UInt32 StateChange;
            public UInt32 Scope;
            public UInt32 HwProfile;
        }

        /// <summary>
        /// The values match the SetupAPI DICS_ state-change codes, since the enum is cast straight
        /// into SP_PROPCHANGE_PARAMS.StateChange.
        /// </summary>
        internal enum StateChangeAction
        {
            Enable = 1,
            Disable = 2,
            PropChange = 3,
            Start = 4,
            Stop = 5
        }

        /// <summary>
        /// The values match the DICS_FLAG_ scope codes. Both switching methods use Global only.
        /// </summary>
        internal enum Scopes
        {
            Global = 1,
            ConfigSpecific = 2,
            ConfigGeneral = 4
        }

        /// <summary>
        /// CharSet.Auto binds to the Unicode entry point on Windows. The StringBuilder capacity is
        /// passed as the buffer size in characters.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, System.Text.StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, IntPtr RequiredSize);

        /// <summary>
        /// The ANSI entry point, matching the default ANSI marshaling of the string argument. A
        /// null device ID locates the root devnode.
        /// </summary>
        [DllImport("CfgMgr32.dll", SetLastError = true)]
        public static extern int CM_Locate_DevNodeA(ref Int32 pdnDevInst, string pDeviceID, int ulFlags);
        public const int CM_LOCATE_DEVNODE_NORMAL = 0x00000000;

        [DllImport("CfgMgr32.dll", SetLastError = true)]
        public static extern int CM_Reenumerate_DevNode(Int32 dnDevInst, int ulFlags);
        public const int CR_SUCCESS = (0x00000000);
        public const int CM_REENUMERATE_NORMAL = 0x00000000;

        /// <summary>
        /// Returns false past the last index and sets ERROR_NO_MORE_ITEMS. Callers ignore the bool
        /// and test that error instead.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, [In]ref SP_DEVINFO_DATA deviceInfoData,
                                                          [In]ref SP_PROPCHANGE_PARAMS classInstallParams, uint ClassInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW([In()] ref Guid ClassGuid,
                                                         [MarshalAs(UnmanagedType.LPWStr)] string Enumerator, IntPtr parent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiChangeState(IntPtr deviceInfoSet, [In]ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr DeviceInfoSet, [In] ref SP_DEVINFO_DATA DeviceInfoData, uint Property, out UInt32 PropertyRegDataType, IntPtr PropertyBuffer, uint PropertyBufferSize, [In, Out] ref uint RequiredSize);

        /// <summary>
        /// The callers use only the problem code output; the status flags are discarded.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int CM_Get_DevNode_Status(out UInt32 status, out UInt32 probNum, UInt32 devInst, int flags);

        /// <summary>
        /// Both switching methods pass only DIGCF_ALLCLASSES. That makes the class GUID argument
        /// ignored, and without DIGCF_PRESENT the list also covers devices that are not currently
        /// attached.
        /// </summary>
        private const uint DIGCF_DEFAULT = 0x00000001;
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint DIGCF_PROFILE = 0x00000008;
        private const uint DIGCF_DEVICEINTERFACE = 0x00000010;
        /// <summary>
        /// GetStringPropertyForDevice turns ERROR_INVALID_DATA into a null result and loops on
        /// ERROR_INSUFFICIENT_BUFFER. The switching loops stop on ERROR_NO_MORE_ITEMS.
        /// </summary>
        private const UInt32 ERROR_INVALID_DATA = 13;
        private const UInt32 ERROR_INSUFFICIENT_BUFFER = 122;
        private const UInt32 ERROR_NO_MORE_ITEMS = 259;
        private const UInt32 ERROR_ELEMENT_NOT_FOUND = 1168;
        /// <summary>
        /// Written into the class-install header so that SetupDiChangeState runs a property-change
        /// request.
        /// </summary>
        private const UInt32 DIF_PROPERTYCHANGE = 0x00000012;

        private Guid ImageGuid = new Guid("6bdd1fc6-810f-11d0-bec7-08002be2092f");
        private Guid HidGuid = new Guid("745a17a0-74d3-11d0-b6fe-00a0c90f57da");
        private Guid TestGuid = new Guid("c8ebdfb0-b510-11d0-80e5-00a0c92542e3");
        /// <summary>
        /// SetDeviceUSB compares this against each device's classGuid. Guid equality is by value,
        /// so the letter case of the hex text has no effect.
        /// </summary>
        private Guid USBGuid = new Guid("36FC9E60-C465-11CF-8056-444553540000");

        /// <summary>
        /// Starts empty, so SetDevice changes nothing until ID is assigned.
        /// </summary>
        private string _strId = "";

        public DeviceHelper()
        {
        }

        /// <summary>
        /// Write-only. Assigning null makes the Contains test in SetDevice throw
        /// ArgumentNullException on the first listed device, because null passes the non-empty
        /// check.
        /// </summary>
        public string ID
        {
            set
            {
                _strId = value;
            }
        }

        /// <summary>
        /// Locates the root devnode and asks Plug and Play to reenumerate it. The calls return
        /// CONFIGRET codes rather than Win32 errors, so failures are thrown directly instead of
        /// going through CheckError.
        /// </summary>
        public void ReScan()
        {
            int devInst = 0;
            int iRet;
            iRet = CM_Locate_DevNodeA(ref devInst, null, CM_LOCATE_DEVNODE_NORMAL);
            if (!(iRet == CR_SUCCESS))
                throw new Exception("something...");
            iRet = CM_Reenumerate_DevNode(devInst, CM_REENUMERATE_NORMAL);
            if (!(iRet == CR_SUCCESS))
                throw new Exception("something else...");
        }

        /// <summary>
        /// Applies eAction to every device matched by ID. The first failing SetupAPI call aborts
        /// the whole scan with an ApplicationException, leaving any devices already changed in
        /// their new state.
        /// </summary>
        public void SetDevice(StateChangeAction eAction)
        {
            UInt32 action = (UInt32)eAction;
            Guid ClassGuid = Guid.Empty;
            IntPtr PnPHandle = IntPtr.Zero;
            bool result = false;
            string DeviceId;
            StringBuilder Devname = new StringBuilder(256);

            try
            {
                // Guid.Empty and a null enumerator are placeholders; with DIGCF_ALLCLASSES the
                // list spans every setup class.
                PnPHandle = SetupDiGetClassDevsW(ref ClassGuid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                // Passing -1 makes CheckError read the last Win32 error left by this call.
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
                // cbSize must hold the marshaled struct size before SetupAPI accepts the struct.
                devInfo.cbSize = (uint)Marshal.SizeOf(devInfo);

                // The loop has no condition. It ends at the ERROR_NO_MORE_ITEMS break or when
                // CheckError throws.
                for (UInt32 nDevice = 0; ; nDevice++)
                {
                    // The end of the list is detected through the last Win32 error, not the
                    // returned bool.
                    SetupDiEnumDeviceInfo(PnPHandle, nDevice, out devInfo);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        break;

                    // Clearing keeps no text from the previous device, and up to 256 characters
                    // are offered for the instance ID.
                    Devname.Clear();
                    SetupDiGetDeviceInstanceId(PnPHandle, ref devInfo, Devname, Devname.Capacity, IntPtr.Zero);
                    DeviceId = Devname.ToString();

                    // This is a substring match, not an equality test. Every listed device whose
                    // instance ID contains the stored ID is changed, so one call can switch
                    // several devices. An empty ID matches none.
                    if (_strId != "" && DeviceId.Contains(_strId))
                    {
                        // The string "\n" plus WriteLine's own line break leaves a blank line
                        // after each matched ID.
                        Console.WriteLine(DeviceId);
                        Console.WriteLine("\n");

                        UInt32 status = 0, problema = 0;
                        // The problem code uses the numbering in ConvertProblem, where 0 means no
                        // problem and 22 is CM_PROB_DISABLED.
                        int rc = CM_Get_DevNode_Status(out status, out problema, devInfo.devInst, 0);
                        // A device whose status cannot be read is skipped silently, and the scan
                        // continues.
                        if (rc != CR_SUCCESS)
                            continue;
                        // Skips requests that would not change the state. Disable on problem 22 is
                        // skipped, while Disable on problem 0 proceeds. Enable on problem 0 is
                        // skipped, while Enable on 10 (CM_PROB_FAILED_START) proceeds.
                        if ((problema == 22) && (eAction == StateChangeAction.Disable))
                            continue;
                        if ((problema == 0) && (eAction == StateChangeAction.Enable))
                            continue;

                        SP_CLASSINSTALL_HEADER HeaderInstall = new SP_CLASSINSTALL_HEADER();
                        HeaderInstall.cbSize = (UInt32)Marshal.SizeOf(HeaderInstall);
                        HeaderInstall.InstallFunction = DIF_PROPERTYCHANGE;

                        SP_PROPCHANGE_PARAMS Params = new SP_PROPCHANGE_PARAMS();
                        Params.ClassInstallHeader = HeaderInstall;
                        Params.StateChange = action;
                        // Global scope applies the change across hardware profiles, so HwProfile
                        // stays 0.
                        Params.Scope = (UInt32)Scopes.Global;
                        Params.HwProfile = 0;

                        // The parameters must be attached to this device before
                        // SetupDiChangeState, which runs DIF_PROPERTYCHANGE using them.
                        result = SetupDiSetClassInstallParams(PnPHandle, ref devInfo, ref Params, (uint)Marshal.SizeOf(Params));
                        // A failed call's error is the last Win32 error, so CheckError must directly
                        // follow the call it checks, before any other P/Invoke can overwrite it.
                        CheckError("SetupDiSetClassInstallParams", result ? 0 : -1);

                        // Performs the actual state change with the parameters stored by the
                        // previous call.
                        result = SetupDiChangeState(PnPHandle, ref devInfo);
                        CheckError("SetupDiChangeState", result ? 0 : -1);
                    }

                }
            }
            finally
            {
                // Runs on success and on any exception, so the device list is freed once per call.
                if (PnPHandle != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(PnPHandle);
            }

            return;
        }


        /// <summary>
        /// Same flow as SetDevice, but ignores ID. A device is switched only if its class GUID
        /// equals USBGuid and its instance ID contains both fixed substrings.
        /// </summary>
        public void SetDeviceUSB(StateChangeAction eAction)
        {
            UInt32 action = (UInt32)eAction;
            Guid ClassGuid = Guid.Empty;
            IntPtr PnPHandle = IntPtr.Zero;
            bool result = false;
            string DeviceId;
            StringBuilder Devname = new StringBuilder(256);

            try
            {
                PnPHandle = SetupDiGetClassDevsW(ref ClassGuid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
                devInfo.cbSize = (uint)Marshal.SizeOf(devInfo);

                for (UInt32 nDevice = 0; ; nDevice++)
                {
                    SetupDiEnumDeviceInfo(PnPHandle, nDevice, out devInfo);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        break;

                    // Filtering by class first means the instance ID is only fetched for devices
                    // of that class.
                    if (devInfo.classGuid == USBGuid)
                    {
                        Devname.Clear();
                        SetupDiGetDeviceInstanceId(PnPHandle, ref devInfo, Devname, Devname.Capacity, IntPtr.Zero);
                        DeviceId = Devname.ToString();

                        // Both substrings may appear anywhere in the ID, and the match is ordinal
                        // and case-sensitive.
                        if ((DeviceId.Contains("03EB")) && (DeviceId.Contains("8C25")))
                        {
                            Console.WriteLine(DeviceId);
                            Console.WriteLine("\n");

                            UInt32 status = 0, problema = 0;
                            int rc = CM_Get_DevNode_Status(out status, out problema, devInfo.devInst, 0);
                            if (rc != CR_SUCCESS)
                                continue;
                            // Same skip rule as SetDevice: no request for an already-disabled
                            // device on Disable, or a problem-free device on Enable.
                            if ((problema == 22) && (eAction == StateChangeAction.Disable))
                                continue;
                            if ((problema == 0) && (eAction == StateChangeAction.Enable))
                                continue;

                            SP_CLASSINSTALL_HEADER HeaderInstall = new SP_CLASSINSTALL_HEADER();
                            HeaderInstall.cbSize = (UInt32)Marshal.SizeOf(HeaderInstall);
                            HeaderInstall.InstallFunction = DIF_PROPERTYCHANGE;

                            SP_PROPCHANGE_PARAMS Params = new SP_PROPCHANGE_PARAMS();
                            Params.ClassInstallHeader = HeaderInstall;
                            Params.StateChange = action;
                            Params.Scope = (UInt32)Scopes.Global;
                            Params.HwProfile = 0;

                            // As in SetDevice, the parameters must be set before the state change,
                            // and each CheckError must follow its own call directly.
                            result = SetupDiSetClassInstallParams(PnPHandle, ref devInfo, ref Params, (uint)Marshal.SizeOf(Params));
                            CheckError("SetupDiSetClassInstallParams", result ? 0 : -1);

                            result = SetupDiChangeState(PnPHandle, ref devInfo);
                            CheckError("SetupDiChangeState", result ? 0 : -1);
                        }
                    }

                }
            }
            finally
            {
                // Releases the list whether the loop ended normally or by exception.
                if (PnPHandle != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(PnPHandle);
            }

            return;
        }

        /// <summary>
        /// Maps devnode problem codes 0 to 52 to their CM_PROB names, with 0 reported as "Success".
        /// Any other value returns an empty string.
        /// </summary>
        private string ConvertProblem(UInt32 problem)
        {
            string problemString = "";

            switch (problem)
            {
                case 0:
                    problemString = "Success"; break;
                case 1:
                    problemString = "CM_PROB_NOT_CONFIGURED"; break;
                case 2:
                    problemString = "CM_PROB_DEVLOADER_FAILED"; break;
                case 3:
                    problemString = "CM_PROB_OUT_OF_MEMORY"; break;
                case 4:
                    problemString = "CM_PROB_ENTRY_IS_WRONG_TYPE"; break;
                case 5:
                    problemString = "CM_PROB_LACKED_ARBITRATOR"; break;
                case 6:
                    problemString = "CM_PROB_BOOT_CONFIG_CONFLICT"; break;
                case 7:
                    problemString = "CM_PROB_FAILED_FILTER"; break;
                case 8:
                    problemString = "CM_PROB_DEVLOADER_NOT_FOUND"; break;
                case 9:
                    problemString = "CM_PROB_INVALID_DATA"; break;
                case 10:
                    problemString = "CM_PROB_FAILED_START"; break;
                case 11:
                    problemString = "CM_PROB_LIAR"; break;
                case 12:
                    problemString = "CM_PROB_NORMAL_CONFLICT"; break;
                case 13:
                    problemString = "CM_PROB_NOT_VERIFIED"; break;
                case 14:
                    problemString = "CM_PROB_NEED_RESTART"; break;
                case 15:
                    problemString = "CM_PROB_REENUMERATION"; break;
                case 16:
                    problemString = "CM_PROB_PARTIAL_LOG_CONF"; break;
                case 17:
                    problemString = "CM_PROB_UNKNOWN_RESOURCE"; break;
                case 18:
                    problemString = "CM_PROB_REINSTALL"; break;
                case 19:
                    problemString = "CM_PROB_REGISTRY"; break;
                case 20:
                    problemString = "CM_PROB_VXDLDR"; break;
                case 21:
                    problemString = "CM_PROB_WILL_BE_REMOVED"; break;
                case 22:
                    problemString = "CM_PROB_DISABLED"; break;
                case 23:
                    problemString = "CM_PROB_DEVLOADER_NOT_READY"; break;
                case 24:
                    problemString = "CM_PROB_DEVICE_NOT_THERE"; break;
                case 25:
                    problemString = "CM_PROB_MOVED"; break;
                case 26:
                    problemString = "CM_PROB_TOO_EARLY"; break;
                case 27:
                    problemString = "CM_PROB_NO_VALID_LOG_CONF"; break;
                case 28:
                    problemString = "CM_PROB_FAILED_INSTALL"; break;
                case 29:
                    problemString = "CM_PROB_HARDWARE_DISABLED"; break;
                case 30:
                    problemString = "CM_PROB_CANT_SHARE_IRQ"; break;
                case 31:
                    problemString = "CM_PROB_FAILED_ADD"; break;
                case 32:
                    problemString = "CM_PROB_DISABLED_SERVICE"; break;
                case 33:
                    problemString = "CM_PROB_TRANSLATION_FAILED"; break;
                case 34:
                    problemString = "CM_PROB_NO_SOFTCONFIG"; break;
                case 35:
                    problemString = "CM_PROB_BIOS_TABLE"; break;
                case 36:
                    problemString = "CM_PROB_IRQ_TRANSLATION_FAILED"; break;
                case 37:
                    problemString = "CM_PROB_FAILED_DRIVER_ENTRY"; break;
                case 38:
                    problemString = "CM_PROB_DRIVER_FAILED_PRIOR_UNLOAD"; break;
                case 39:
                    problemString = "CM_PROB_DRIVER_FAILED_LOAD"; break;
                case 40:
                    problemString = "CM_PROB_DRIVER_SERVICE_KEY_INVALID"; break;
                case 41:
                    problemString = "CM_PROB_LEGACY_SERVICE_NO_DEVICES"; break;
                case 42:
                    problemString = "CM_PROB_DUPLICATE_DEVICE"; break;
                case 43:
                    problemString = "CM_PROB_FAILED_POST_START"; break;
                case 44:
                    problemString = "CM_PROB_HALTED"; break;
                case 45:
                    problemString = "CM_PROB_PHANTOM"; break;
                case 46:
                    problemString = "CM_PROB_SYSTEM_SHUTDOWN"; break;
                case 47:
                    problemString = "CM_PROB_HELD_FOR_EJECT"; break;
                case 48:
                    problemString = "CM_PROB_DRIVER_BLOCKED"; break;
                case 49:
                    problemString = "CM_PROB_REGISTRY_TOO_LARGE"; break;
                case 50:
                    problemString = "CM_PROB_SETPROPERTIES_FAILED"; break;
                case 51:
                    problemString = "CM_PROB_WAITING_ON_DEPENDENCY"; break;
                case 52:
                    problemString = "CM_PROB_UNSIGNED_DRIVER"; break;
            }

            return problemString;
        }


        /// <summary>
        /// With the default -1 it reads the last Win32 error; any other value is taken as the error
        /// code itself. Zero returns quietly. For example, SetupDiChangeState failing gives the
        /// message "Error disabling hardware device (Code n): SetupDiChangeState", with the same
        /// wording for enable and disable.
        /// </summary>
        private static void CheckError(string message, int lasterror = -1)
        {
            // Callers pass 0 after a successful call, so a stale nonzero last error cannot throw.
            int error = (lasterror == -1) ? Marshal.GetLastWin32Error() : lasterror;
            if (error != 0)
            {
                throw new System.ApplicationException(
                    string.Format("Error disabling hardware device (Code {0}): {1}", error, message));
            }
        }

        /// <summary>
        /// The property is read into a 512-byte unmanaged buffer, grown when the call asks for more,
        /// and only requiredSize bytes are copied back. The data is decoded as UTF-16, so a
        /// 40-character name takes 82 bytes including its terminator.
        /// </summary>
        private static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
        {
            UInt32 proptype;
            IntPtr szBuffer = IntPtr.Zero;
            try
            {
                // A first guess of 512 bytes; the loop below replaces it with the size the call
                // reports.
                uint nBytes = 512;
                szBuffer = Marshal.AllocHGlobal((int)nBytes);
                uint requiredSize = 0;
                // Repeats while the call fails only for lack of room. Any other failure, or
                // success, leaves the loop with requiredSize as reported by the last call.
                while (!SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out proptype, szBuffer, nBytes, ref requiredSize)
                    && Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                {
                    nBytes = requiredSize;
                    // ReAllocHGlobal may move the block, so szBuffer is reassigned to the returned
                    // pointer.
                    szBuffer = Marshal.ReAllocHGlobal(szBuffer, (IntPtr)nBytes);
                }

                byte[] buffer = new byte[requiredSize];
                Marshal.Copy(szBuffer, buffer, 0, (int)requiredSize);
                // Marshal.Copy sets no Win32 error, so this still holds the error from the final
                // property call.
                int error = Marshal.GetLastWin32Error();

                // A property that yields ERROR_INVALID_DATA returns null rather than throwing.
                if (error == ERROR_INVALID_DATA)
                    return null;

                // Any other nonzero error throws ApplicationException, and the finally block still
                // frees the buffer.
                CheckError("SetupDiGetDeviceProperty", error);

                // The terminator bytes are decoded too, so the returned string ends with a null
                // character.
                return Encoding.Unicode.GetString(buffer);
            }
            finally
            {
                // Frees the current block, including one grown by ReAllocHGlobal.
                if (szBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(szBuffer);
            }
        }
    }
}
