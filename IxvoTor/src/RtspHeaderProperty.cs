/*
 * Holds the RTSP header names as static strings, so requests and responses use one spelling for
 * each header key.
 */
using System;

namespace IxvoTor
{
    public class RtspHeaderProperty
    {
        public static String CSeq = "CSeq";
        public static String Public = "Public";
        public static String Content_Length = "Content-Length";
        public static String Content_Type = "Content-Type";
        public static String Content_Base = "Content-Base";
        public static String Transport = "Transport";
        public static String Range = "Range";
        public static String Session = "Session";
        public static String RTP_Info = "RTP-Info";
        public static String Authorization = "Authorization";
    }
}
