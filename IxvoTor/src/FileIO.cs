using System;
using System.Runtime.InteropServices;

namespace IxvoTor
{
    /// <summary>
    /// Thin wrapper over the C runtime FILE functions in msvcrt.dll. It holds one handle at a time,
    /// and IntPtr.Zero means no file is open.
    /// </summary>
    public class FileIO
    {
        private IntPtr m_handle = IntPtr.Zero;
        
        /// <summary>
        /// Creates the file to save to.
        /// </summary>
        /// <param name="filepath">Full path of the file on the PC.</param>
        /// <returns></returns>
        public bool Create(string filepath)
        {
            // Binary mode writes bytes without newline translation, and an existing file is
            // truncated. A failed open leaves m_handle at IntPtr.Zero.
            m_handle = fopen(filepath, "wb");
            return (m_handle != IntPtr.Zero);
        }
        /// <summary>
        /// Opens the file for reading.
        /// </summary>
        /// <param name="filepath">Full path of the file on the PC.</param>
        /// <returns></returns>
        public bool Open(string filepath)
        {
            m_handle = fopen(filepath, "rb");
            return (m_handle != IntPtr.Zero);
        }
        /// <summary>
        /// Writes to the file (Create must have opened it first).
        /// </summary>
        /// <param name="buffer">Buffer holding the data to write.</param>
        /// <param name="len">Number of bytes to write.</param>
        public void Write(IntPtr buffer, int len)
        {
            // Writes one item of len bytes. The fwrite result is not passed back, and Create must
            // have succeeded first because m_handle is used unchecked.
            fwrite(buffer, len, 1, m_handle);
        }
        /// <summary>
        /// Writes to the file (Create must have opened it first).
        /// </summary>
        /// <param name="buffer">Buffer holding the data to write.</param>
        /// <param name="len">Number of bytes to write.</param>
		public void Write(byte[] buffer, int len)
        {
            fwrite(buffer, len, 1, m_handle);
        }
        /// <summary>
        /// Writes to the file (Create must have opened it first).
        /// </summary>
        /// <param name="data">The one byte to write.</param>
        public unsafe void Write(byte data)
        {
            // data is a by-value parameter, so its address stays put for the duration of the
            // synchronous fwrite call without pinning.
            byte* p = &data;
            IntPtr buf = (IntPtr)p;
            fwrite(buf, 1, 1, m_handle);
        }

        /// <summary>
        /// Writes the cached data out to the file with fflush.
        /// </summary>
        public void Flush()
        {
            fflush(m_handle);
        }
        /// <summary>
        /// Closes the file.
        /// </summary>
        public void Close()
        {
            if (m_handle != IntPtr.Zero) fclose(m_handle);
            // Resetting the handle makes a second Close do nothing.
            m_handle = IntPtr.Zero;
        }


        #region インポートメソッド
        [DllImport("msvcrt.dll", SetLastError = true)]
        private static extern IntPtr fopen(string filename, string mode);

        [DllImport("msvcrt.dll", SetLastError = true)]
        private static extern int fclose(IntPtr file);

        [DllImport("msvcrt.dll", SetLastError = true)]
        private static extern int fwrite(IntPtr buffer, int size, int count, IntPtr stream);

        [DllImport("msvcrt.dll", SetLastError = true)]
        private static extern int fwrite(byte[] buffer, int size, int count, IntPtr stream);

        [DllImport("msvcrt.dll", SetLastError = true)]
        private static extern int fflush(IntPtr stream);

        #endregion

    }

}
