/*
 * Wraps a named Windows file mapping so separate processes can share one block of memory. Create
 * makes a mapping backed by the paging file and maps a view of it, while Open attaches to an
 * existing mapping by name. Both store the mapping handle and the view pointer in two fields. The
 * Write and Read overloads use that view pointer as a base address and add a byte offset to it.
 * Until a view is mapped, Write does nothing and Read returns null. Close releases the view and
 * then the handle, and resets both fields.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace IxvoTor {
    /// <summary>
    /// 共享内存类
    /// </summary>
    public class ShareMemory {
        [DllImport("Kernel32.dll", EntryPoint = "CreateFileMapping")]
        internal static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);
        
        [DllImport("Kernel32.dll", EntryPoint = "OpenFileMapping",CharSet=CharSet.Auto)]
        internal static extern IntPtr OpenFileMapping(int dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("Kernel32.dll", EntryPoint = "MapViewOfFile")]
        internal static extern IntPtr MapViewOfFile(IntPtr hFileMapping, int dwDesiredAccess, int dwFileOffsetHigh, int dwFileOffsetLow, int dwNumberOfBytesToMap);


        [DllImport("Kernel32.dll", EntryPoint = "UnmapViewOfFile")]
        internal static extern bool UnmapViewOfFile(IntPtr map);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        internal static extern bool CloseHandle(IntPtr hObject); 
        public const int PROCESS_ALL_ACCESS   =(0x000F0000 | 0x00100000 | 0xFFF);
        public const int FILE_MAP_READ          = 0x04;
        public const int PAGE_READWRITE        = 0x04;
        public const int SECTION_QUERY = 0x0001;
        public const int SECTION_MAP_WRITE = 0x0002;
        public const int SECTION_MAP_READ = 0x0004;
        public const int SECTION_MAP_EXECUTE = 0x0008;
        public const int SECTION_EXTEND_SIZE = 0x0010;
        public const int SECTION_MAP_EXECUTE_EXPLICIT = 0x0020;
        public const int STANDARD_RIGHTS_REQUIRED = (0x000F0000);
        /// <summary>
        /// Combines to 0xF0000 | 0x3F = 0xF003F.
        /// </summary>
        public const int FILE_MAP_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SECTION_QUERY | SECTION_MAP_WRITE | SECTION_MAP_READ | SECTION_MAP_EXECUTE | SECTION_EXTEND_SIZE | SECTION_MAP_EXECUTE_EXPLICIT);

        IntPtr m_handle=IntPtr.Zero;
        IntPtr m_pointer = IntPtr.Zero;
        /// <summary>
        /// 创建映射文件
        /// </summary>
        /// <param name="name">命名</param>
        /// <param name="size">大小</param>
        public void Create(string name,int size)
        {
           
            // Passing the invalid handle value (-1) as the file handle backs the mapping with the
            // paging file instead of a disk file; the high size word is 0, so size must fit in 32
            // bits.
            this.m_handle = ShareMemory.CreateFileMapping(new IntPtr(-1), IntPtr.Zero,ShareMemory.PAGE_READWRITE, 0, (uint)size, name);
            
            // A zero handle means creation failed, so the view pointer stays zero and later Write
            // and Read calls do nothing.
            if (this.m_handle != IntPtr.Zero)
            {

                // FILE_MAP_READ | SECTION_MAP_WRITE is 0x04 | 0x02 = 0x06, which gives read and
                // write access to size bytes starting at offset 0.
                this.m_pointer = ShareMemory.MapViewOfFile(this.m_handle, ShareMemory.FILE_MAP_READ | ShareMemory.SECTION_MAP_WRITE, 0, 0,size);
			
            }
        }
        /// <summary>
        /// 打开映射文件
        /// </summary>
        /// <param name="name">命名</param>
        /// <param name="size">大小</param>
        public void Open(string name, int size)
        {
            // The handle is opened without inheritance, so child processes do not receive it.
            this.m_handle = OpenFileMapping(FILE_MAP_READ | SECTION_MAP_WRITE, false, name);
            if (this.m_handle != IntPtr.Zero)
            {

                // A byte count of 0 maps the view from offset 0 to the end of the mapping, so the
                // size argument has no effect here.
                this.m_pointer = ShareMemory.MapViewOfFile(this.m_handle, ShareMemory.FILE_MAP_READ | ShareMemory.SECTION_MAP_WRITE, 0, 0, 0);

            }
        }
        /// <summary>
        /// 关闭
        /// </summary>
       
        public void Close()
        {
            // The view is unmapped before its handle is closed, and each field is set to zero so a
            // second Close does nothing.
            if (this.m_pointer != IntPtr.Zero)
            {
                UnmapViewOfFile(m_pointer);
                m_pointer = IntPtr.Zero;
            }
            if (this.m_handle != IntPtr.Zero)
            {
                CloseHandle(this.m_handle);
                m_handle = IntPtr.Zero;
            }
        }
        /// <summary>
        /// Binds the C runtime memcpy with cdecl so the IntPtr overload of Write can copy between
        /// two native addresses.
        /// </summary>
        [DllImport("MSVCRT.DLL", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);
        
        /// <summary>
        /// 从shareoffset写入数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="datalen">数据长度</param>
        /// <param name="shareoffset">camera定义偏移。</param>
        unsafe public void Write(byte[] data, int datalen, int shareoffset)
        {
            if (this.m_pointer == IntPtr.Zero) return;

            byte* start = (byte*)this.m_pointer.ToPointer();
            // Offsets count bytes from the start of the view, so an offset of 16 starts writing at
            // the 17th byte. Callers must keep offset plus length within the mapped size.
            byte* pStart = start + shareoffset;
            IntPtr destination = new IntPtr((void*)pStart);
          
            // Copies the first datalen bytes of data, so datalen must not exceed data.Length.
            System.Runtime.InteropServices.Marshal.Copy(data,0, destination, datalen);
        }
        unsafe public void Write(IntPtr datapointer, int datalen, int shareoffset)
        {
            if (this.m_pointer == IntPtr.Zero) return;

            byte* start = (byte*)this.m_pointer.ToPointer();
            byte* pStart = start + shareoffset;
            IntPtr destination = new IntPtr((void*)pStart);

            // Copies raw bytes, so datapointer must point to at least datalen readable bytes.
            ShareMemory.memcpy(destination, datapointer, datalen);
        }
        /// <summary>
        /// 从shareoffset写入数据
        /// </summary>
        /// <param name="value">数据</param>
        /// <param name="shareoffset">camera定义偏移。</param>
        public void Write(int value,int shareoffset)
        {
            // Produces 4 bytes in machine byte order, so 1 is written as 01 00 00 00 on
            // little-endian hardware.
            byte[] buffer = BitConverter.GetBytes(value);
            this.Write(buffer, buffer.Length,shareoffset);
        }
        /// <summary>
        /// 从映射文件中读取指定长度的数据
        /// </summary>
        /// <param name="shareoffset">偏移量</param>
        /// <param name="len">长度</param>
        /// <returns></returns>
        unsafe public byte[] Read(int shareoffset, int len)
        {
            // Returns null rather than an empty array when no view is mapped.
            if (this.m_pointer == IntPtr.Zero)
                return null;
            byte[] buffer = null;
             buffer = new byte[len];
            byte* start = (byte*)this.m_pointer.ToPointer();
            byte* pStart = start + shareoffset;
            IntPtr source = new IntPtr((void*)pStart);
            // Fills the whole new buffer, len bytes, starting at the offset address.
            System.Runtime.InteropServices.Marshal.Copy(source, buffer, 0, buffer.Length);

            return buffer;
        }
    }
}
