// Stand-in for NETCONLib, the Windows Internet Connection Sharing COM library (hnetcfg.dll):
// only what the project's files use.
namespace NETCONLib
{
    public enum tagNETCON_STATUS
    {
        NCS_DISCONNECTED = 0
    }
}
