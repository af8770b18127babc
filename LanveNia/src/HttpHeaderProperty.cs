/*
 * Defines header-name strings for HTTP- and RTSP-style messages (CSeq, Transport, Session,
 * RTP-Info and others) and one content type as public static fields. Other code reads them by name
 * when building or parsing headers.
 */
using System;

namespace LanveNia
{
    public class HttpHeaderProperty
    {
        public HttpHeaderProperty()
        {

        }               

        /// <summary>
        /// These are static but not readonly, so assigning one changes that header name for every
        /// user in the process.
        /// </summary>
        public static string CSeq = "CSeq";
        public static string Public = "Public";
        public static string Content_Length = "Content-Length";
        public static string Content_Type = "Content-Type";
        public static string Content_Base = "Content-Base";
        public static string Transport = "Transport";
        public static string Range = "Range";
        public static string Session = "Session";
        public static string RTP_Info = "RTP-Info";
        public static string Authorization = "Authorization";
        public static string Server = "Server";
        public static string Accept_Ranges = "Accept-Ranges";
        public static string User_Agent = "User-Agent";
        public static string Last_Modified = "Last-Modified";
        public static string Date = "Date";
        public static string Host = "Host";
    }
    public class HttpContentType
    {
        public HttpContentType()
        {

        }
        /// <summary>
        /// The only content type defined here is HTML.
        /// </summary>
        public static string html = "text/html";
    }
}
