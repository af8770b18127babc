/*
 * Interop contract, fixed by its GUID, for announcing a live stream configured from an ini path
 * and feeding it video data.
 */
using System;
using System.Runtime.InteropServices;

namespace IxvoTor
{
    [Guid("9D3AC7BC-42C2-4e15-90C6-354BE236C7E6")]
    public interface IObderelStreamAnnounce
    {
        Int32 StartAnnounceOnLive(string inipath);
        Int32 AddVideoOnLive(uint pdata, Int32 length);
        void Close();
    }
}
