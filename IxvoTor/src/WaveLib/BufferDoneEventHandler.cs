/*
 * Callback signature that passes a native buffer pointer and its size once a buffer is done.
 */
using System;

namespace WaveLib
{
    public delegate void BufferDoneEventHandler(IntPtr data, int size);
}
