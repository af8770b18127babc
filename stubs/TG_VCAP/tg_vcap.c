/* Stand-in for TG_VCAP.dll (the device maker's camera capture library, not to be had): there is no
   camera here. Device 0 opens and gives a handle, as one camera would; it delivers no pictures
   (the camera's frames come from the TgCap stand-in). */
typedef void (*capture_callback)(unsigned pObject, int mode, void *pdata, int m_time);

static unsigned opened;

unsigned OpenVidoCaptureDevice(short dev_no, short channel_no, unsigned hMessageWnd, unsigned message,
                               capture_callback pCallbackProc, unsigned hPreviewWnd, unsigned pRect,
                               unsigned char PixelFormat)
{
    if (dev_no != 0 || opened) return 0;
    opened = 1;
    return 1;
}

void CloseVideoCaptureDevice(unsigned obj)
{
    if (obj == 1) opened = 0;
}
