/*
 * Queues log messages from any thread and writes them on one background thread to UTF-16 text
 * files, each registered under a Guid with AddLogFile. Callers register files, call Open to start
 * the writer, then call write, which stamps the time and enqueues. The writer dequeues each
 * message, looks its file up in the shared table under the table's lock, opens the stream on first
 * use and appends the timestamped line. When five seconds pass with no new message, the writer
 * closes and drops files that are flagged for removal or have been idle for over 30 minutes. Close
 * asks the writer to finish the queue and waits for it to stop, and a static instance set up by
 * LogInit backs the static WriteLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections;
using System.Threading;

namespace SolsaFen
{
    public class LogMsg
    {
        /// <summary>
        /// One queued message: the target file id, the time it was queued, the payload and whether
        /// a line break follows. The payload is turned into text with ToString only when the writer
        /// reaches it, so a mutable object is logged as it is at that moment.
        /// </summary>
        private class LogInfo
        {
            public Guid fileid;
            public DateTime m_regtime;
            public object m_msg;
            public bool m_newline;
        }

        /// <summary>
        /// Per-file state shared by callers and the writer thread. The path may change under the
        /// ChangeDay policy. The writer is null until the first message and after any close.
        /// LastWriteTime drives both day rollover and idle cleanup.
        /// </summary>
        private class LogFileInfo
        {
            public Guid fileid;
            public string path;
            public FileStream writer;
            public DateTime LastWriteTime;
            public LogFileCreatePolicy createPolicy = LogFileCreatePolicy.Always;
            /// <summary>
            /// Set by Remove; the writer thread acts on it only during its idle cleanup.
            /// </summary>
            public bool Remove = false;
        }
        
        /// <summary>
        /// Always keeps a single path; ChangeDay starts a new time-named file in the same folder
        /// when the day of month of a write differs from that of the previous one.
        /// </summary>
        public enum LogFileCreatePolicy
        {
            Always,
            ChangeDay
        };

        /// <summary>
        /// Non-generic queue of LogInfo items; producers and the writer both lock its SyncRoot.
        /// </summary>
        Queue m_queueForMsg = new Queue();
        Thread m_threadWrite;

        /// <summary>
        /// Stays null until Close; its creation is the stop signal the writer loop checks, and the
        /// writer sets it once it is done.
        /// </summary>
        AutoResetEvent m_eventForThreadExit = null;
        /// <summary>
        /// Signalled by each write to wake the writer; it is created signalled in Open, so the
        /// writer's first wait returns at once.
        /// </summary>
        AutoResetEvent m_eventForQueuemsg = null;

        /// <summary>
        /// File that the id-less write overload targets: the most recently added new entry.
        /// </summary>
        LogFileInfo m_lastAppendFile = null;

        /// <summary>
        /// When false, write calls drop their messages, writeToFile writes nothing and AddLogFile
        /// creates no folder.
        /// </summary>
        public bool blog = true;
        /// <summary>
        /// Chooses '&lt;br&gt;' line breaks and an HTML head on newly created files.
        /// </summary>
        public bool bHtmlHead = false;

        byte[] m_newlinebytes = null;

        /// <summary>
        /// Maps Guid to LogFileInfo; guarded by its SyncRoot wherever the writer thread touches it.
        /// </summary>
        Hashtable m_hashForFile = new Hashtable();

        public LogMsg( bool use, bool bhtmlhead )
        {
            blog = use;
            this.bHtmlHead = bhtmlhead;
        }

        /// <summary>
        /// Call once after constructing and before any write: it builds the line-break bytes and
        /// the wake event that writeToFile and write depend on, then starts the writer thread.
        /// </summary>
        public void Open()
        {
            m_newlinebytes = UnicodeEncoding.Unicode.GetBytes(bHtmlHead ? "<br>\r\n" : "\r\n");
            m_eventForQueuemsg = new AutoResetEvent(true);

            m_threadWrite = new Thread(ThreadWrite);
            // A background thread, so a logger nobody closes does not keep the process alive.
            m_threadWrite.IsBackground = true;
            m_threadWrite.Start();
        }

        /// <summary>
        /// Replaces the static logger with one writing to the given path under the Guid.Empty id,
        /// which idle cleanup never removes.
        /// </summary>
        public static void LogInit(string logfile) 
        {
            stclog = new LogMsg(true, false);
            stclog.AddLogFile(Guid.Empty, logfile);
            stclog.Open();
        }

        public void AddLogFile(Guid id, string strfullpath)
        {
            this.AddLogFile(id,  strfullpath, LogFileCreatePolicy.Always);
        }

        /// <summary>
        /// A new id deletes any existing file at the path so the log starts empty, registers the
        /// entry and makes it the target of write(object). A known id keeps its entry and ignores
        /// the new path and policy. Deletion failures are ignored, and the file is opened only when
        /// the first message arrives.
        /// </summary>
        public void AddLogFile(Guid id, string strfullpath, LogFileCreatePolicy filepolicy )
        {
            LogFileInfo logfile = null;

            if (m_hashForFile.ContainsKey(id))
            {
                logfile = (LogFileInfo)m_hashForFile[id];
            }
            else
            {
                try
                {
                    if (File.Exists(strfullpath))
                    {
                        File.Delete(strfullpath);
                    }
                }
                catch (Exception e)
                {
                }

                logfile = new LogFileInfo();

                logfile.fileid = id;
                logfile.path = strfullpath;
                // Starting the idle clock now means an entry that is never written is cleaned up
                // 30 minutes later, like an idle one.
                logfile.LastWriteTime = DateTime.Now;
                logfile.createPolicy = filepolicy;

                lock (m_hashForFile.SyncRoot)
                {
                    m_hashForFile.Add(id, logfile);
                }
                m_lastAppendFile = logfile;
            }

            // A bare file name has no folder to create.
            if (blog && Path.GetDirectoryName(logfile.path).Length > 0)
                Directory.CreateDirectory(Path.GetDirectoryName(logfile.path));
        }
        static LogMsg stclog = null;
        
        /// <summary>
        /// Does nothing until LogInit has run.
        /// </summary>
        public static  void WriteLog(object msg)
        {
            if (stclog != null)
                stclog.write(Guid.Empty, msg);
        }


        /// <summary>
        /// Returns the file's bytes from after the two-byte byte order mark. It returns null when
        /// the id is unknown, the file has not been opened yet or any step throws. The final seek
        /// puts the stream back at the end for appending.
        /// </summary>
        public byte[] ToByteArray(Guid id)
        {
            try
            {
                LogFileInfo logfile = null;

                if (m_hashForFile.ContainsKey(id))
                {
                    logfile = (LogFileInfo)m_hashForFile[id];
                }

                if (logfile != null)
                {
                    // The writer thread writes under the same lock, so it never writes while the
                    // position is moved here.
                    lock (m_hashForFile.SyncRoot)
                    {
                        // Flushing first makes bytes still buffered in the stream count toward the
                        // length and be read.
                        logfile.writer.Flush();

                        byte[] result = new byte[logfile.writer.Length];
                        logfile.writer.Seek(2, SeekOrigin.Begin);
                        logfile.writer.Read(result, 0, result.Length);
                        logfile.writer.Seek(0, SeekOrigin.End);
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
            }

            return null;
        }

        /// <summary>
        /// Only flags the entry. The writer closes the stream and drops the entry at its next idle
        /// cleanup, and messages queued for the id until then are still written.
        /// </summary>
        public void Remove(Guid id)
        {
            LogFileInfo logfile = null;

            if (m_hashForFile.ContainsKey(id))
            {
                logfile = (LogFileInfo)m_hashForFile[id];
                logfile.Remove = true;
            }

        }
        
        /// <summary>
        /// The exit event is created before the wake signal, so the woken writer sees the stop
        /// request once it has drained the queue. Open must have run first.
        /// </summary>
        public void Close()
        {
            m_eventForThreadExit = new AutoResetEvent(false);
            m_eventForQueuemsg.Set();
            // Also ends when the writer thread has already ended with nobody to set the event.
            while (!m_eventForThreadExit.WaitOne(100, false) && m_threadWrite.IsAlive) ;
        }

        /// <summary>
        /// Closes the stream, deletes the file and drops the entry at once, unlike Remove. Errors
        /// are ignored.
        /// </summary>
        public void DeleteLogFile(Guid id)   
        {
            try
            {
                if (m_hashForFile.ContainsKey(id))
                {
                    LogFileInfo logfile = (LogFileInfo)m_hashForFile[id];

                    if (File.Exists(logfile.path))
                    {

                        if (logfile.writer != null)
                        {
                            logfile.writer.Close();
                            logfile.writer = null;
                        }
                        
                        File.Delete(logfile.path);
                    }

                    lock (m_hashForFile.SyncRoot)
                    {
                        m_hashForFile.Remove(id);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The writer thread's loop. A signalled wait drains the queue, while a 5-second timeout
        /// runs cleanup, so cleanup happens only after five seconds without a new message.
        /// </summary>
        private void ThreadWrite()
        {
            try
            {

            
            LogInfo msg = null;
            // A non-null exit event is the stop request from Close; messages still queued are
            // written first.
            while (m_eventForThreadExit == null || m_queueForMsg.Count > 0)
            {
                if (m_eventForQueuemsg.WaitOne(5000, false))
                {
                    while (m_queueForMsg.Count > 0)
                    {
                        lock (m_queueForMsg.SyncRoot)
                        {
                            // Count is read outside the lock; this thread is the only consumer, so
                            // a non-zero count means Dequeue has an item.
                            msg = (LogInfo)m_queueForMsg.Dequeue();
                        }

                        if (msg != null)
                        {
                            lock (m_hashForFile.SyncRoot)
                            {
                                // Writing under the table lock keeps ToByteArray from moving the
                                // stream position and the table from changing during a write.
                                this.writeToFile(msg);
                            }
                        }
                    }
                }
                else
                {
                    ArrayList delarraylist = new ArrayList();

                    lock (m_hashForFile.SyncRoot)
                    {

                        foreach (LogFileInfo logfile in m_hashForFile.Values)
                        {
                            TimeSpan t = DateTime.Now - logfile.LastWriteTime;
                            // Example: an entry last written 31 minutes ago has TotalMinutes 31,
                            // above 30, so it is closed and dropped, and later messages for its id
                            // find no entry and are discarded. The Guid.Empty entry stays unless
                            // it is flagged.
                            if ((t.TotalMinutes > 30 && logfile.fileid != Guid.Empty) || logfile.Remove )
                            {
                                delarraylist.Add(logfile.fileid);
                            }
                        }


                        // Removal needs a second pass because a Hashtable cannot be changed while
                        // its values are being enumerated.
                        foreach(Guid del in delarraylist )
                        {
                            LogFileInfo logfile =  (LogFileInfo)m_hashForFile[del];
                            if (logfile.writer != null)
                            {
                                logfile.writer.Close();
                                logfile.writer = null;
                            }

                            m_hashForFile.Remove(del);
                        }

                        delarraylist.Clear();

                    }
                }
            }

            // After the stop, the table is emptied one entry at a time by taking the first value
            // and removing it by its id.
            lock (m_hashForFile.SyncRoot)
            {
                while (m_hashForFile.Count > 0)
                {
                    LogFileInfo logfile = null;

                    foreach (LogFileInfo remainingFile in m_hashForFile.Values)
                    {
                        logfile = remainingFile;
                        break;
                    }


                    m_hashForFile.Remove(logfile.fileid);
                }
            }

            }
            catch (Exception ex)
            { 
            }

            // Runs even after an exception, so Close never waits forever; the event is there only
            // when Close asked for the stop.
            if (m_eventForThreadExit != null)
                m_eventForThreadExit.Set();
            
        }

        /// <summary>
        /// Queues six lines to the given file: start time, OS, command line, system folder, runtime
        /// version and user.
        /// </summary>
        public void writeEnvironment(Guid id)
        {
            this.write(id, "Start Time            : " + DateTime.Now, true );
            this.write(id, "OS                    : " + Environment.OSVersion.VersionString, true);
            this.write(id, "Command Line          : " + Environment.CommandLine, true);
            this.write(id, "System Directory      : " + Environment.SystemDirectory, true);
            this.write(id, "Rungimte Language ver : " + Environment.Version.ToString(), true);
            this.write(id, "User name             : " + Environment.UserName, true);
        }

        /// <summary>
        /// Targets the latest file added by AddLogFile; nothing is logged if none was added.
        /// </summary>
        public void write( object msg )
        {
            if (m_lastAppendFile != null)
            {
                this.write(m_lastAppendFile.fileid, msg);
            }
        }

        public void write(Guid id, object msg )
        {
            if (blog == false) return;
            this.write(id, msg, true);
        }

        /// <summary>
        /// The timestamp is taken here, at queue time, so the written time is when the caller
        /// logged, not when the writer reached the message.
        /// </summary>
        public void write(Guid id, object msg, bool bnewline )
        {
            if (blog == false) return;

            LogInfo info = new LogInfo();
            info.m_msg = msg;
            info.m_newline = bnewline;
            info.m_regtime = DateTime.Now;
            info.fileid = id;

            lock (m_queueForMsg.SyncRoot)
            {
                m_queueForMsg.Enqueue(info);
            }

           
            // Set after the enqueue so the woken writer finds the item; this throws if Open has
            // not yet created the event.
            m_eventForQueuemsg.Set();
        }

        /// <summary>
        /// Appends one message to its file; a message for an unknown id is dropped. Any exception
        /// closes and clears the stream so the next message reopens the file in append mode, and
        /// the failing message is lost.
        /// </summary>
        private void writeToFile( LogInfo msg )
        {  
            LogFileInfo log = null;
            try
            {
                if (blog == false) return;

                if (m_hashForFile.ContainsKey(msg.fileid))
                {
                    log = (LogFileInfo)m_hashForFile[msg.fileid];
                }

                if (log != null)
                {
                    if (log.createPolicy == LogFileCreatePolicy.ChangeDay)
                    {
                        // Only the day of month is compared: a write on the 6th after one on the
                        // 5th rolls over, and the new file is named from the current time.
                        if (log.LastWriteTime.Day != DateTime.Now.Day)
                        {
                            log.LastWriteTime = DateTime.Now;

                            // The new name keeps the folder and replaces the file name, so the
                            // file passed to AddLogFile is not written again after a rollover.
                            log.path = Path.Combine(Path.GetDirectoryName(log.path), log.LastWriteTime.ToString("yyyy_MM_dd_HH_mm_ss") + ".txt");

                            if (log.writer != null)
                            {
                                log.writer.Close();
                                log.writer = null;
                            }
                        }
                        
                    }

                    String dirpath = Path.GetDirectoryName(log.path);
                    if (dirpath.Length > 0 && Directory.Exists(dirpath) == false)
                    {
                        Directory.CreateDirectory(dirpath);
                    }

                    // The file is opened on first use. An existing file is appended to without a
                    // new mark or head. A new file gets the UTF-16 little-endian byte order mark
                    // and, in HTML mode, the page head. FileShare.Read lets others read while the
                    // writer holds the file.
                    if (log.writer == null)
                    {
                        if (File.Exists(log.path))
                        {
                            log.writer = File.Open(log.path, FileMode.Append, FileAccess.ReadWrite, FileShare.Read);
                        }
                        else
                        {
                            log.writer = File.Open(log.path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);

                            log.writer.WriteByte(0xFF);
                            log.writer.WriteByte(0xFE);

                            if (bHtmlHead)
                            {
                                String webtext = "<html xmlns=\"http://www.w3.org/1999/xhtml\" >\r\n<head>\r\n<meta content=\"text/html; charset=unicode\" http-equiv=\"content-type\" />\r\n</head>\r\n<body>\r\n";
                                byte[] tempbytes = UnicodeEncoding.Unicode.GetBytes(webtext);
                                log.writer.Write(tempbytes, 0, tempbytes.Length);
                            }
                        }
                    }

                    // Each entry begins with a bracketed millisecond timestamp followed by two
                    // spaces.
                    byte[] timebyte = UnicodeEncoding.Unicode.GetBytes(msg.m_regtime.ToString("[yyyy-MM-dd HH:mm:ss:fff]  "));

                    log.writer.Write(timebyte, 0, timebyte.Length);

                    // Only the exact Exception type takes this branch, and it always ends with a
                    // line break. Derived exceptions go through ToString in the other branch and
                    // follow m_newline. A null message throws here and is handled by the catch.
                    if (msg.m_msg.GetType() == typeof(Exception))
                    {
                        Exception e = (Exception)msg.m_msg;

                        byte[] tempmsg = UnicodeEncoding.Unicode.GetBytes(e.ToString());

                        log.writer.Write(tempmsg, 0, tempmsg.Length);
                        log.writer.Write(m_newlinebytes, 0, m_newlinebytes.Length);
                    }
                    else
                    {
                        byte[] tempmsg = UnicodeEncoding.Unicode.GetBytes(msg.m_msg.ToString());

                        log.writer.Write(tempmsg, 0, tempmsg.Length);

                        if (msg.m_newline)
                        {
                            log.writer.Write(m_newlinebytes, 0, m_newlinebytes.Length);
                        }
                    }

                    // Flushing after each message keeps the file current for other readers and for
                    // ToByteArray.
                    log.writer.Flush();
                    // The idle cleanup closes only files not written for 30 minutes.
                    log.LastWriteTime = DateTime.Now;
                }
            }
            catch (Exception)
            {
                if (log != null)
                {
                    if (log.writer != null) log.writer.Close();
                    log.writer = null;
                }
                
            }
        }
    }
}
