/*
 * Runs one device command taken from the first argument by making a single DeviceHelper call.
 * disable and enable set the helper's ID from the second argument before calling SetDevice, the
 * usb commands call SetDeviceUSB, and rescan calls ReScan.
 */
using System;

namespace SetDev
{
    class Program
    {
        static void Main(string[] args)
        {
            // disable <ID>, enable <ID>, usb-disable, usb-enable, rescan
            if (args.Length == 0)
            {
                return;
            }
            // The helper is built before the command is checked, so its constructor runs even for
            // an unknown command.
            DeviceHelper helper = new DeviceHelper();
            // enable and disable need an ID.
            if ((args[0] == "disable" || args[0] == "enable") && args.Length < 2)
            {
                return;
            }
            if (args[0] == "disable")
            {
                // The ID is set first because SetDevice receives only the action.
                helper.ID = args[1];
                helper.SetDevice(DeviceHelper.StateChangeAction.Disable);
            }
            else if (args[0] == "enable")
            {
                helper.ID = args[1];
                helper.SetDevice(DeviceHelper.StateChangeAction.Enable);
            }
            else if (args[0] == "usb-disable")
            {
                helper.SetDeviceUSB(DeviceHelper.StateChangeAction.Disable);
            }
            else if (args[0] == "usb-enable")
            {
                helper.SetDeviceUSB(DeviceHelper.StateChangeAction.Enable);
            }
            else if (args[0] == "rescan")
            {
                // Any other command falls through and exits without a message.
                helper.ReScan();
            }
        }
    }
}
