/* Stand-in for Windows' avicap32.dll: reports one capture driver, the stand-in camera of TG_VCAP. */
#include <stdio.h>

int capGetDriverDescriptionA(short wDriverIndex, char *lpszName, int cbName, char *lpszVer, int cbVer)
{
    if (wDriverIndex != 0) return 0;
    snprintf(lpszName, cbName, "Stand-in camera");
    snprintf(lpszVer, cbVer, "1.0");
    return 1;
}
