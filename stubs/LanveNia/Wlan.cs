// Stand-in for the Windows Native WiFi API (wlanapi.dll) types: only what the project's files use.
namespace LanveNia
{
    public static class Wlan
    {
        public struct WlanAvailableNetwork
        {
        }
    }
}
