/*
 * Interop contract, fixed by its GUID, for an RTSP player: start and stop playback of a URL, read
 * decoded image data and its size, and poll the update, playing and exit state.
 */
using System;
using System.Runtime.InteropServices;
using SolsaFen;

namespace IxvoTor
{
    [Guid("7E01F1CC-3F16-4c87-8CFD-D88439D231A9")]
    public interface IObderelRtspClient
    {
        bool Play(string rtspurl, Int32 port, string sharememname, Int32 iDecodeDataKind,bool blog,bool bcreatemoviefile);
        void Stop();

        IntPtr DecodedImgData(ref Int32 datalen);

        int Width();
        int Height();

        bool IsDecodeImageUpdate();

        bool IsPlaying();

        int GetExitCode();

        void SetStreamImgUpdateEvent(string eventname);
    }
}
