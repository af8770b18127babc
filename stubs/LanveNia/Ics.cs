// Stand-in for the Windows WLAN profile authentication kinds: only what the project's files use.
namespace LanveNia
{
    public static class Ics
    {
        public enum ProfileAuthentication
        {
            none, WEP, WPAPSK, WPA2PSK
        }
    }
}
