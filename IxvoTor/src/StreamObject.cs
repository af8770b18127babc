/*
 * Gives each stream object a GUID identity and an optional log that the object either owns or
 * shares with others.
 */
using System;
using SolsaFen;


namespace IxvoTor
{
    public class StreamObject
    {
        protected LogMsg m_log = null;
        protected bool m_bLogBindig = false;
        protected Guid m_ObjectID = Guid.NewGuid();
        public Guid ObjectID { get { return m_ObjectID; } }
        /// <summary>
        /// Throws if the string is not a valid GUID.
        /// </summary>
        public void SetID(string guidstr)
        {
            m_ObjectID = new Guid(guidstr);
        }

        /// <summary>
        /// Creates a log owned by this object at the given path, so Close will close it.
        /// </summary>
        public void SetLogPath(string path)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

            m_log = new LogMsg(true, false);
            m_log.AddLogFile(Guid.Empty, path);
            m_log.Open();

            m_bLogBindig = false;
        }

        public void WriteLog(object ob)
        {
            if (m_log != null)
                m_log.write(ob);
        }

        /// <summary>
        /// Shares a log owned elsewhere, so Close only drops the reference.
        /// </summary>
        public void BindingLog(LogMsg logmsg)
        {
            m_log = logmsg;
            m_bLogBindig = true;
        }

        /// <summary>
        /// Errors while closing an owned log are ignored. The reference is cleared either way, so
        /// later WriteLog calls do nothing.
        /// </summary>
        public virtual void Close()
        {   
            try
            {
                if (m_log != null && m_bLogBindig == false)
                {
                    m_log.Close();
                }
            }
            catch (Exception) { }
            m_log = null;
        }
    }
}
