/*
 * Base class that gives an object a Guid identity, random by default, and an optional logger that
 * it either owns or borrows. SetLogPath creates and opens an owned logger, while BindingLog
 * borrows one. Close closes the logger only when it is owned, so a shared one keeps running.
 */
using System;
using System.IO;

namespace SolsaFen
{
    public class ObderelParentObj
    {


        protected LogMsg m_log = null;
        protected bool m_bLogBindig = false;
        protected Guid m_ObjectID = Guid.NewGuid();

        public Guid ObjectID
        {
            get { return m_ObjectID; }
        }

        /// <summary>
        /// Throws a FormatException from the Guid constructor when the string is not a valid Guid.
        /// </summary>
        public void SetID(string guidstr)
        {
            m_ObjectID = new Guid(guidstr);
        }

        public void SetLogPath(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            m_log = new LogMsg(true, false);
            m_log.AddLogFile(Guid.Empty, path);
            m_log.Open();

            m_bLogBindig = false;
        }

        /// <summary>
        /// Goes to the logger's most recently added file; does nothing until a logger is set.
        /// </summary>
        public void WriteLog(object ob)
        {
            if (this.m_log != null)
                this.m_log.write(ob);
        }

        public void BindingLog( LogMsg logmsg )
        {
            m_log = logmsg;
            m_bLogBindig = true;
        }

        public virtual void Close()
        {
            try
            {
            if (m_log != null && m_bLogBindig == false)
            {
                m_log.Close();
            }
            }
            catch (Exception e)
            {
            }
        }
    }
}
