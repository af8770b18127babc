using System;

namespace LanveNia
{
    public class ObnoTroan
    {
        public enum OnOS
        {
            unknown, xp, vista, win7
        }

        // Checks the device against the OEM's MAC table in oem.dll. The table's form is the
        // maker's and is not in this tree, so it can't be read here and no device passes.
        public static bool AuthDeviceOnMacTable(NetAdapterInfo dev, string oemDllPath)
        {
            return false;
        }
    }
}
