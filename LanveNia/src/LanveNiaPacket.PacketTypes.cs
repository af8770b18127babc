/*
 * Defines the messages LanveNia peers exchange and the reflection-driven byte format they travel
 * in. packet_parent turns the public fields of whatever subclass it is into one length-prefixed
 * block (GetBytesForNetstream) and rebuilds an instance of any packet_parent type from such a
 * block (CreateFromBytes); socket_request, Request and send_packet put a network round trip
 * between the two. A block holds its total length, the class's full name, then every public field
 * in the order Type.GetFields returns them, so both ends must have the same class definitions.
 * Subclasses carry data only in public fields and tune behaviour through init, which runs before
 * each serialization.
 */
using System;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Net.Sockets;
using System.IO;
using System.Data;
using System.Security.Cryptography;
using System.Diagnostics;

namespace LanveNia
{
	public partial class LanveNiaPacket
	{
		/// <summary>
		/// Every public instance field, including the inherited m_need_response and m_debugmsg, is
		/// part of the wire format; private and static members are not.
		/// </summary>
		public class packet_parent
		{
			/*
			 * Override 해서 Response 나 처리를 가능하게 함
			 */
			public virtual void process()
			{
            }
			/// <summary>
			/// Runs at the start of every GetBytesForNetstream, so whatever an override sets here
			/// replaces earlier changes to the same fields before they are written.
			/// </summary>
			public virtual void init()
			{
			}
			/// <summary>
			/// Keys are the type's FullName, and Hashtable.Add throws on a second registration of
			/// the same name; CreateFromBytes looks here only when Type.GetType cannot resolve a
			/// DataRow's table type name.
			/// </summary>
			public static void RegNewType( Type t)
			{
				stcRegType.Add(t.FullName, t);
			}
            public LanveNiaPacket.packet_response Request(String ip, int port, delegate_response callback)
            {
				LanveNiaPacket.packet_response resultpacket = null;
				if (callback != null)
				{
				}
				else
				{
					// The reply must be a packet_response or a subclass for this cast to succeed;
					// a null reply stays null.
					resultpacket = (LanveNiaPacket.packet_response)socket_request(ip, port);
				}
				return resultpacket;
            }
			/// <summary>
			/// Synchronous round trip: serializes this packet, sends it to ip and port, and parses
			/// whatever bytes come back.
			/// </summary>
			public LanveNiaPacket.packet_parent socket_request(String ip, int port)
			{
				Exception ex;
				// Put Value Archive And Send
				byte[] buffer = GetBytesForNetstream();
				byte[] responsedata = LanveNiaPacket.socket_request(ip, port, buffer, out ex);
				// Error text is appended to this packet's m_debugmsg, which is itself a serialized
				// field and so travels with any later send of this object.
				if (ex != null)
				{
					m_debugmsg += ex.Message;
					if (ex.Source != null) m_debugmsg += ex.Source;
					if (ex.StackTrace != null) m_debugmsg += ex.StackTrace;
				}
				// CreateFromBytes returns null for null or unparseable data, so callers get null
				// rather than an exception.
				return LanveNiaPacket.packet_parent.CreateFromBytes(responsedata);
			}
            /// <summary>
            /// Uses a stream the caller already holds open, writing the request and reading one
            /// reply on it without closing it.
            /// </summary>
            protected LanveNiaPacket.packet_parent send_packet(NetworkStream ns)
            {
                // Put Value Archive And Send
                byte[] buffer = GetBytesForNetstream();
                ns.Write(buffer, 0, buffer.Length);
                byte[] responsedata = LanveNiaPacket._SocketRead(ns);
                return LanveNiaPacket.packet_parent.CreateFromBytes(responsedata);
            }
            /// <summary>
            /// Reads the block GetBytesForNetstream writes: Int32 total length, Int32 name byte
            /// count, UTF-8 type name, then the fields. Any failure, including a truncated or
            /// inconsistent block, yields null instead of a partial object.
            /// </summary>
            public static LanveNiaPacket.packet_parent CreateFromBytes(byte[] bytes)
            {
                int offset;
                int len;
                int ilen;
                String stypename = "";
                Type type = null;
                LanveNiaPacket.packet_parent obj = null;
                try
                {
                    if (bytes == null) { return null; }
                    offset = 0;
                    len = BitConverter.ToInt32(bytes, offset);
                    offset += 4;
                    // Byte count of the type name that follows; the offset then advances past
                    // both.
                    ilen = BitConverter.ToInt32(bytes, offset);
                    offset += 4;
                    try
                    {
                        stypename = System.Text.Encoding.UTF8.GetString(bytes, offset, ilen);
                        offset += ilen;
                    }
                    catch (Exception exx) { }
                    // A name that is not assembly-qualified is looked up only in the calling
                    // assembly and mscorlib, so packet classes resolve when they are defined in
                    // this assembly.
                    type = Type.GetType(stypename);
                    // Only packet_parent types are ever instantiated from incoming data; any other
                    // name ends the parse with null.
                    if (type == null || !typeof(LanveNiaPacket.packet_parent).IsAssignableFrom(type))
                    {
                        return null;
                    }

                    // The field order must match the order the sender wrote, since the block has
                    // no field names or tags.
                    FieldInfo[] flds = type.GetFields();
                    // The parameterless constructor runs field initializers, so any field not
                    // filled below keeps its declared default.
                    obj = (LanveNiaPacket.packet_parent)type.InvokeMember("", BindingFlags.CreateInstance, null, null, null);
                    foreach (FieldInfo fld in flds)
                    {
                        type = fld.FieldType;
                        // A block that ends early is accepted: remaining fields keep their
                        // initializer values instead of causing a failure.
                        if (offset >= bytes.Length) break;
                        if (type.IsArray)
                        {
                            // The prefix counts bytes, not elements; a null array was written as 0
                            // and comes back as an empty array, not null.
                            ilen = BitConverter.ToInt32(bytes, offset);
                            offset += 4;
                            if (type == typeof(Byte[]))
                            {
                                Byte[] bytearrayvalue = new Byte[ilen];
                                System.Buffer.BlockCopy(bytes, offset, bytearrayvalue, 0, ilen);
                                fld.SetValue(obj, bytearrayvalue);
                                offset += ilen;
                            }
                            else if (type == typeof(Int64[]))
                            {
                                // Three longs arrive as a prefix of 24 and become 24 / 8 = 3
                                // elements.
                                Int64[] int64arrayvalue = new Int64[ilen / 8];
                                System.Buffer.BlockCopy(bytes, offset, int64arrayvalue, 0, ilen);
                                fld.SetValue(obj, int64arrayvalue);
                                offset += ilen;
                            }
                            else
                            {
                                // Unknown Array Type
                            }
                        }
                        else if (type == typeof(String))
                        {
                            ilen = BitConverter.ToInt32(bytes, offset);
                            offset += 4;
                            String stringvalue = System.Text.Encoding.UTF8.GetString(bytes, offset, ilen);
                            fld.SetValue(obj, stringvalue);
                            offset += ilen;
                        }
                        else if (type == typeof(Int32))
                        {
                            // The Int32 value is read through ilen, and the offset moves by its 4
                            // bytes.
                            ilen = BitConverter.ToInt32(bytes, offset);
                            offset += 4;
                            fld.SetValue(obj, ilen);
                        }
                        else if (type == typeof(UInt32))
                        {
                            UInt32 uint32value = BitConverter.ToUInt32(bytes, offset);
                            offset += 4;
                            fld.SetValue(obj, uint32value);
                        }
                        else if (type == typeof(Int64))
                        {
                            Int64 int64value = BitConverter.ToInt64(bytes, offset);
                            offset += 8;
                            fld.SetValue(obj, int64value);
                        }
                        else if (type == typeof(UInt64))
                        {
                            UInt64 uint64value = BitConverter.ToUInt64(bytes, offset);
                            offset += 8;
                            fld.SetValue(obj, uint64value);
                        }
                        else if (type == typeof(Guid))
                        {
                            try
                            {
                                // A Guid always takes 16 bytes; if fewer remain the copy throws
                                // and the whole packet is rejected.
                                byte[] guidbytes = new byte[Guid.Empty.ToByteArray().Length];
                                System.Buffer.BlockCopy(bytes, offset, guidbytes, 0, guidbytes.Length);
                                offset += guidbytes.Length;
                                System.Guid guid = new Guid(guidbytes);
                                fld.SetValue(obj, guid);
                            }
                            catch (Exception exx)
                            {
                                return null;
                            }
                        }
                        else if (type == typeof(Boolean))
                        {
                            // Booleans occupy a single byte, matching BitConverter.GetBytes(bool)
                            // on the writing side.
                            bool boolvalue = BitConverter.ToBoolean(bytes, offset);
                            offset++;
                            fld.SetValue(obj, boolvalue);
                        }
                        else if (type == typeof(double))
                        {
                            double doublevalue = BitConverter.ToDouble(bytes, offset);
                            offset += 8;
                            fld.SetValue(obj, doublevalue);
                        }
                        else if (type.IsSubclassOf(typeof(DataRow)) || type == typeof(DataRow ))
                        {
                            // DataRow layout: Int32 name length, table type name, Int32 XML
                            // length, XML bytes.
                            ilen = BitConverter.ToInt32(bytes, offset);
                            offset += 4;
                            String tabletypename = System.Text.Encoding.UTF8.GetString(bytes, offset, ilen);
                            offset += ilen;
                            ilen = BitConverter.ToInt32(bytes, offset);
                            offset += 4;
                            byte[] dataXmlbyte = new byte[ilen];
                            System.Buffer.BlockCopy(bytes, offset, dataXmlbyte, 0, dataXmlbyte.Length);
                            offset += dataXmlbyte.Length;
                            // The registry from RegNewType is the fallback for table types
                            // Type.GetType cannot find by name alone.
                            Type needType = Type.GetType(tabletypename);
                            if (needType == null)
                            {
                                // ReflectionOnly
                                if (stcRegType.ContainsKey(tabletypename) )
                                {
                                    needType = (Type)stcRegType[tabletypename];
                                }
                            }
                            // A resolved type that is not a DataTable rejects the whole packet
                            // rather than just this field.
                            if (needType != null && !typeof(DataTable).IsAssignableFrom(needType))
                            {
                                return null;
                            }
                            // When no type resolves, the XML bytes are skipped and the field stays
                            // at its initializer value.
                            if (needType != null)
                            {
                                DataTable dt = (DataTable)needType.InvokeMember("", BindingFlags.CreateInstance, null, null, null);
                                System.IO.MemoryStream ms = new System.IO.MemoryStream(dataXmlbyte);
                                System.Xml.XmlReaderSettings xmlsettings = new System.Xml.XmlReaderSettings();
                                // DTDs are refused and no resolver is set, so ReadXml works only
                                // from the bytes carried in the packet.
                                xmlsettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                                xmlsettings.XmlResolver = null;
                                using (System.Xml.XmlReader xmlreader = System.Xml.XmlReader.Create(ms, xmlsettings))
                                {
                                    dt.ReadXml(xmlreader);
                                }
                                ms.Close();
                                // The result is a new row holding a copy of the first row's values
                                // and is not added to dt's Rows; XML with no rows makes Rows[0]
                                // throw, and the packet becomes null.
                                DataRow row = dt.NewRow();
                                row.ItemArray = dt.Rows[0].ItemArray;
                                fld.SetValue(obj, row);
                            }
                            
                        }
                        else
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are swallowed here; null is the only failure signal
                    // CreateFromBytes gives.
                    return null;
                }
                return obj;
            }
            /// <summary>
            /// Grows by extsize from the current length, which is enough because ioffset never
            /// passes the buffer's end: length 500, offset 496, 8 more bytes gives 508 for the 504
            /// needed.
            /// </summary>
            private void ReSizeEnough(ref byte[] bufferarray, int ioffset, int extsize)
            {
                if (bufferarray.Length < ioffset + extsize)
                {
                    byte[] btmp;
                    btmp = new byte[bufferarray.Length + extsize];
                    System.Buffer.BlockCopy(bufferarray, 0, btmp, 0, bufferarray.Length);
                    bufferarray = btmp;
                }
            }
            /// <summary>
            /// Appends one non-array value in the same layout CreateFromBytes reads. The caller
            /// replaces null strings and handles null rows; any other null makes value.GetType()
            /// throw, and the caller's catch turns that into a null result.
            /// </summary>
            private void GetByteFromObject(Object value, ref byte[] tmpbuffer, ref int ioffset)
            {
                byte[] temparraybytes;
                byte[] temparraybytes2;
                var t = value.GetType();
                if(t == typeof(string))
                {
					// A string is an Int32 byte count followed by its UTF-8 bytes: "abc" becomes 3
					// then three bytes, 7 bytes in all.
					string svalue = value == null ? "" : (string)value;
					temparraybytes2 = System.Text.Encoding.UTF8.GetBytes(svalue);
					temparraybytes = BitConverter.GetBytes(temparraybytes2.Length);
					ReSizeEnough(ref tmpbuffer, ioffset, (temparraybytes.Length + temparraybytes2.Length));
					System.Buffer.BlockCopy(temparraybytes, 0, tmpbuffer, ioffset, temparraybytes.Length);
					ioffset += temparraybytes.Length;
					System.Buffer.BlockCopy(temparraybytes2, 0, tmpbuffer, ioffset, temparraybytes2.Length);
					ioffset += temparraybytes2.Length;
				}
                else if (t == typeof(Int32))
                {
                    // Numbers use BitConverter's byte order, which is the machine's own, so both
                    // ends must share it.
                    int nvalue = (value == null ? 0 : (Int32)value);
                    temparraybytes2 = BitConverter.GetBytes(nvalue);
                    ReSizeEnough(ref tmpbuffer, ioffset, temparraybytes2.Length);
                    System.Buffer.BlockCopy(temparraybytes2, 0, tmpbuffer, ioffset, temparraybytes2.Length);
                    ioffset += temparraybytes2.Length;
                } 
                else if (t == typeof(UInt32))
                {
                    UInt32 unvalue = (value == null ? 0 : (UInt32)value);
                    temparraybytes2 = BitConverter.GetBytes(unvalue);
                    ReSizeEnough(ref tmpbuffer, ioffset, temparraybytes2.Length);
                    System.Buffer.BlockCopy(temparraybytes2, 0, tmpbuffer, ioffset, temparraybytes2.Length);
                    ioffset += temparraybytes2.Length;
                }
                else if (t == typeof(Guid))
                {
                    // Guid.ToByteArray gives 16 bytes, the same width CreateFromBytes reads.
                    temparraybytes2 = (value == null ? Guid.Empty : (Guid)value).ToByteArray();
                    ReSizeEnough(ref tmpbuffer, ioffset, temparraybytes2.Length);
                    System.Buffer.BlockCopy(temparraybytes2, 0, tmpbuffer, ioffset, temparraybytes2.Length);
                    ioffset += temparraybytes2.Length;
                }
                else if (t == typeof(Int64))
                {
                    Int64 nvalue = (value == null ? 0 : (Int64)value);
                    temparraybytes = BitConverter.GetBytes(nvalue);
                    ReSizeEnough(ref tmpbuffer, ioffset, temparraybytes.Length);
                    System.Buffer.BlockCopy(temparraybytes, 0, tmpbuffer, ioffset, temparraybytes.Length);
                    ioffset += temparraybytes.Length;
                }
                else if (t == typeof(UInt64))
                {
                    UInt64 nvalue = (value == null ? 0 : (UInt64)value);
                    temparraybytes = BitConverter.GetBytes(nvalue);
                    ReSizeEnough(ref tmpbuffer, ioffset, temparraybytes.Length);
                    System.Buffer.BlockCopy(temparraybytes, 0, tmpbuffer, ioffset, temparraybytes.Length);
                    ioffset += temparraybytes.Length;
                }
                else if (t == typeof(Boolean))
                {
                    bool boolvalue = (value == null ? false : (Boolean)value);
                    // BitConverter writes a bool as one byte.
                    temparraybytes = BitConverter.GetBytes(boolvalue);
                    ReSizeEnough(ref tmpbuffer, ioffset, temparraybytes.Length);
                    System.Buffer.BlockCopy(temparraybytes, 0, tmpbuffer, ioffset, temparraybytes.Length);
                    ioffset += temparraybytes.Length;
                }
                else if (t == typeof(double))
                {
                    double dvalue = (value == null ? 0.0 : (double)value);
                    temparraybytes = BitConverter.GetBytes(dvalue);
                    ReSizeEnough(ref tmpbuffer, ioffset, temparraybytes.Length);
                    System.Buffer.BlockCopy(temparraybytes, 0, tmpbuffer, ioffset, temparraybytes.Length);
                    ioffset += temparraybytes.Length;
                }
                else if (t.IsSubclassOf(typeof(System.Data.DataRow)) || t == typeof(System.Data.DataRow))
                {
                    // Types with no branch here, DateTime and enums for instance, write nothing,
                    // and CreateFromBytes skips the same types, so the fields after them stay
                    // aligned.
                    System.Data.DataRow row = (System.Data.DataRow)value;
                    System.Type rt = row.Table.GetType();
                    byte[] rowtypebytes = System.Text.Encoding.UTF8.GetBytes(rt.FullName);
                    // Clone copies only the schema, so the written XML contains just this one row,
                    // not the whole source table.
                    System.Data.DataTable dt = row.Table.Clone();
                    System.Data.DataRow drow = dt.NewRow();
                    drow.ItemArray = row.ItemArray;
                    dt.Rows.Add(drow);
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    // A plain DataTable has no schema of its own on the reading side, so it travels with the data.
                    dt.WriteXml(ms, rt == typeof(System.Data.DataTable) ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
					ms.Flush();
                    // The type name recorded is the row's table type, which the reader uses to
                    // create a table that can read the XML back.
                    byte[] rbuffer = ms.ToArray();
                    ms.Close();
                    // Space for both length prefixes, the name and the XML is reserved in one step
                    // before any of them is copied.
                    ReSizeEnough(ref tmpbuffer, ioffset, 4 + rowtypebytes.Length + 4 + rbuffer.Length);

                    temparraybytes = BitConverter.GetBytes(rowtypebytes.Length);
                    System.Buffer.BlockCopy(temparraybytes, 0, tmpbuffer, ioffset, temparraybytes.Length);
                    ioffset += temparraybytes.Length;
                    System.Buffer.BlockCopy(rowtypebytes, 0, tmpbuffer, ioffset, rowtypebytes.Length);
                    ioffset += rowtypebytes.Length;

                    temparraybytes = BitConverter.GetBytes(rbuffer.Length);
                    System.Buffer.BlockCopy(temparraybytes, 0, tmpbuffer, ioffset, temparraybytes.Length);
                    ioffset += temparraybytes.Length;
                    System.Buffer.BlockCopy(rbuffer, 0, tmpbuffer, ioffset, rbuffer.Length);
                    ioffset += rbuffer.Length;
                }
                else
                {
                }
            }
            /// <summary>
            /// Builds the whole packet: 4 bytes reserved for the total, the type name block, then
            /// each field in GetFields order. The total is filled in last, and the buffer is cut to
            /// the exact size. Returns null on any failure, with details added to m_debugmsg.
            /// </summary>
            public virtual byte[] GetBytesForNetstream()
            {
                byte[] allbufferarray = null;
                int len = 0;
                try
                {
                    // init runs first so the flag values it sets are the ones written into the
                    // block.
                    init();
                    // Fixed starting capacity; later writes grow the buffer through ReSizeEnough
                    // as needed.
                    allbufferarray = new byte[500];
                    byte[] retbytes;
                    int offset = 4; // Need space for total size
                    byte[] temparraybytes;
                    System.Type t = this.GetType();
                    FieldInfo[] flds = t.GetFields();
                    // The full name, with '+' for nested classes, is what CreateFromBytes passes
                    // to Type.GetType.
                    retbytes = System.Text.Encoding.UTF8.GetBytes(t.FullName);
                    temparraybytes = BitConverter.GetBytes(retbytes.Length);
                    System.Buffer.BlockCopy(temparraybytes, 0, allbufferarray, offset, temparraybytes.Length);
                    offset += temparraybytes.Length;
                    System.Buffer.BlockCopy(retbytes, 0, allbufferarray, offset, retbytes.Length);
                    offset += retbytes.Length;
                    foreach (FieldInfo fld in flds)
                    {
                        Object value = fld.GetValue(this);
                        System.Type vt = fld.FieldType;
                        if (vt.IsArray)
                        {
                            try
                            {
                                // A null array is written as a zero length so the reader's offset
                                // still lines up.
                                if (value == null)
                                {
                                    ReSizeEnough(ref allbufferarray, offset, 4);
                                    allbufferarray[offset++] = 0;
                                    allbufferarray[offset++] = 0;
                                    allbufferarray[offset++] = 0;
                                    allbufferarray[offset++] = 0;
                                }
                                else if (vt == typeof(Byte[]))
                                {
                                    retbytes = (System.Byte[])value;
                                    temparraybytes = BitConverter.GetBytes(retbytes.Length);
                                    ReSizeEnough(ref allbufferarray, offset, temparraybytes.Length + retbytes.Length);
                                    System.Buffer.BlockCopy(temparraybytes, 0, allbufferarray, offset, temparraybytes.Length);
                                    offset += temparraybytes.Length;
                                    System.Buffer.BlockCopy(retbytes, 0, allbufferarray, offset, retbytes.Length);
                                    offset += retbytes.Length;
                                }
                                else if (vt == typeof(Int64[]))
                                {
                                    // The prefix is the byte count: 3 longs give 24, and 28 bytes
                                    // are written in all.
                                    len = ((System.Int64[])value).Length * 8;
                                    temparraybytes = BitConverter.GetBytes(len);
                                    ReSizeEnough(ref allbufferarray, offset, temparraybytes.Length + len);
                                    System.Buffer.BlockCopy(temparraybytes, 0, allbufferarray, offset, temparraybytes.Length);
                                    offset += temparraybytes.Length;
                                    System.Buffer.BlockCopy((System.Int64[])value, 0, allbufferarray, offset, len);
                                    offset += len;
                                }
                                else
                                {
                                    // Unknown Array Type
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on any array field discards the whole packet.
                                return null;
                            }
                        }
                        else if (value == null && typeof(DataRow).IsAssignableFrom(vt))
                        {
                            // No row: an empty type name and empty data, which CreateFromBytes leaves as null.
                            ReSizeEnough(ref allbufferarray, offset, 8);
                            for (int z = 0; z < 8; z++) allbufferarray[offset++] = 0;
                        }
                        else
                        {
                            // A null string goes out as an empty one, so the reader always gets ""
                            // rather than null.
                            if (value == null && vt == typeof(String)) value = "";
                            GetByteFromObject(value, ref allbufferarray, ref offset);
                        }
                    }
                    // The total counts its own 4 bytes: packet_chgport with an empty m_debugmsg
                    // gives 4 + 4 + 38 (name) + 4 (port) + 1 (bool) + 4 (empty string) = 55.
                    temparraybytes = BitConverter.GetBytes(offset); // final size
                    System.Buffer.BlockCopy(temparraybytes, 0, allbufferarray, 0, temparraybytes.Length);
                    len = offset;
                    // Trims the spare capacity so the array length equals the total written at
                    // offset 0.
                    if (allbufferarray.Length != len)
                    {
                        byte[] tmparray = new byte[len];
                        System.Buffer.BlockCopy(allbufferarray, 0, tmparray, 0, tmparray.Length);
                        allbufferarray = tmparray;
                    }

                }
                catch (Exception ex)
                {
                    // The message, source and stack trace are appended to m_debugmsg, and null
                    // tells the caller nothing was built.
                    m_debugmsg += ex.Message;
                    if (ex.Source != null) m_debugmsg += ex.Source;
                    if (ex.StackTrace != null) m_debugmsg += ex.StackTrace;
                    return null;
                }
                return allbufferarray;
            }
            /// <summary>
            /// Public, so it is serialized with every packet, letting the receiver read the value
            /// init set.
            /// </summary>
            public bool m_need_response = true;
            /// <summary>
            /// Also a serialized field: text gathered here goes out with the next send of this
            /// object.
            /// </summary>
            public string m_debugmsg = "";
            /// <summary>
            /// One registry shared by every packet type; being private and static it is never
            /// serialized.
            /// </summary>
            static Hashtable stcRegType = new Hashtable();
        }
		/// <summary>
		/// Base for replies; response is carried in addition to the two inherited fields.
		/// </summary>
		public class packet_response : packet_parent
		{
			public String response = "";
		}
		public class packet_responsenull : packet_response
		{
			/* for request response == null */
		}
		public class packet_start : packet_parent
		{
		}
		public class packet_end : packet_parent
		{
		}
		public class packet_request_client_info : packet_parent
		{
			/// <summary>
			/// Re-sets the flag before each serialization, so a value assigned after construction
			/// does not reach the wire.
			/// </summary>
			public override void init()
			{
				m_need_response = true;
			}
			public String server_url = "";
		}
		/// <summary>
		/// Derives from packet_response, so it also carries response, and its init sends the flag
		/// as false.
		/// </summary>
		public class packet_reg_client_info : packet_response
		{
			public override void init()
			{
				m_need_response = false;
			}
			public String client_id = "";
			public String client_url = "";
			public String client_url2 = "";
			public String client_ip = "";
			public String client_countrycode = "";
			public Guid cliset_guid = new Guid(0,0,0,new byte[]{0,0,0,0,0,0,0,0});
			public String client_cpuuserate = "";
			public int ClientHaveJobCount = 0;
			public int ClientJobCount = 0;
			public int ClientSuccessJobCount = 0;
			public int ClientFaileJobCount = 0;
			public double ClientMemoryUseRate = 0;
			public UInt64 ClientDiskFreeBytes = 0;
			public UInt64 ClientKeyLockStatus = 0;
			public int iresult = 0;
		}
		/// <summary>
		/// Inherits every field and the init of packet_reg_client_info, so both classes have the
		/// same field layout.
		/// </summary>
		public class packet_response_client_info : packet_reg_client_info
		{
		}

        public class packet_requestScheduleInfo : packet_parent
        {
        }
        /// <summary>
        /// The byte arrays start null and go out as zero lengths, arriving as empty arrays.
        /// </summary>
        public class pacekt_responseScheduleInfo : packet_response
        {
            public byte[] m_jobdata;
            public byte[] m_sitedata;
            public bool m_bServer = false;
            public bool m_bClient = false;
            public bool m_bConnectionWithServer = false;
        }
        public class packet_requestOption : packet_parent
        {
        }
        public class packet_responseOption : packet_response
        {
            /// <summary>
            /// Null unless assigned; sent as a zero-length array in that case.
            /// </summary>
            public byte[] m_option_data;
        }
        public class packet_modifyOption : packet_parent
        {
            public byte[] m_option_data;
        }
        public class packet_request_domain_for_upload : packet_parent
        {
            public override void init()
            {
                m_need_response = true;
            }
            public string scheduler_group = "";
        }
        public class packet_response_domain_for_upload : packet_response
        {
            public string upload_domain = "";
            public int iJobCount = 0;
        }
        /// <summary>
        /// Derives from packet_response, so it carries response next to m_jobsetid, a 16-byte Guid
        /// on the wire.
        /// </summary>
        public class packet_remove_job : packet_response
        {
            public Guid m_jobsetid;
        }
		public class packet_setoption : packet_parent
		{
			public String svrurl = "";
			public String clienturl = "";
			public String ini = "";
		}
		public class packet_request_getjobserver : packet_parent
		{
			public override void init()
			{
				m_need_response = true;
			} 
			public String customkey = "";
		}

		public class packet_response_getjobserver : packet_response
		{
			public String jobserver = "";
		}

        public class packet_request_jobsetstate : packet_parent
        {
            public override void init()
            {
                m_need_response = true;
            }
            public String customukey = "";
        }

        public class packet_response_jobsetstate : packet_response
        {
            public String statexml = "";
        }
        public class packet_request_report : packet_parent
		{
			public override void init()
			{
				m_need_response = true;
			}
			public String cmd = "";
		}
		public class packet_response_report : packet_response
		{
			public String report = "";
		}
		public class packet_request_jobremove : packet_parent
		{
			public String skey = "";
			public String ukey = "";
        }
		public class packet_request_movinfo : packet_parent
		{
			public String ukey = "";
		}
		public class packet_response_movinfo : packet_response
		{
			public String movurl = "";
			public String thumbtitleurl = "";
			public String thumburl = "";
			public String thumbtime = "";
		}
		public class packet_request_report_client : packet_parent
		{
			public override void init()
			{
				m_need_response = true;
			}
		}
		public class packet_response_report_client : packet_response
		{
			public String report = "";
		}
		public class packet_server_connectioncheck : packet_parent
		{
		}
        public class packet_request_jobhistory : packet_parent
        {
        }
        public class packet_response_jobhistory : packet_response
        {
            public byte[] m_xmldata;
        }

		public class query_updateproject : packet_parent
		{
			public override void init()
			{
				m_need_response = false;
			}
			public String skey = "";
			public String prjcontents = "";
		}

		public class packet_request_jobthumbstart : packet_parent
		{
			public override void init()
			{
				m_need_response = true;
			}
			public String customkey = "";
			public String webparam = "";
		}

		public class packet_response_jobthumbstart : packet_response
		{
			public String statexml = "";
		}

		public class packet_request_jobconvertstart : packet_parent
		{
			public String customkey = "";
			public String thumbtitleindex = "";
			public String webparam = "";
		}

		public class packet_response_jobconvertstart : packet_response
		{
			public String statexml = "";
		}


		public class packet_request_jobuploadstart : packet_parent
		{
			public String customkey = "";
		}

		public class packet_response_jobuploadstart : packet_response
		{
			public String statexml = "";
		}

		/// <summary>
		/// One Int32 and two UInt32 values, 4 bytes each.
		/// </summary>
		public class packet_job_progress : packet_parent
		{
			public int m_msgid = 0;
			public UInt32 m_wparam = 0;
			public UInt32 m_lparam = 0;
		}

		public class packet_job_log_path : packet_parent
		{
			public int m_msgid = 0;
			public String logpath = "";
		}
        public class packet_job_log : packet_parent
        {
            public Guid m_jobsetid;
            /// <summary>
            /// Null by default, which goes out as length 0 and arrives as an empty array.
            /// </summary>
            public byte[] m_logdata = null;
        }
		public class packet_request_setcustomthumbtitle : packet_parent
		{
			public override void init()
			{
				m_need_response = true;
			}
			public String sitename = "";
			public String customkey = "";
			public String savedpath = "";
        }

		public class packet_response_setcustomthumbtitle : packet_response
		{
			public String thumburl = "";
		}

		public class packet_request_srcfileuploaded : packet_parent
		{
			public override void init()
			{
				m_need_response = true;
			}
            public String sitename = "";
            public String srcpath = "";
			public String srcurl = "";
			public String Params = "";
			public String JobSetGuid = "";
        }
		public class packet_response_srcfileuploaded : packet_response
		{
			public int iresult = 0;
			public String transcoderStateURL = "";
		}

		public class packet_request_insertimg : packet_parent
		{
			public String ukey = "";
			public String insertkind = "";
			public String imgpath = "";
			public String interval = "";
		}
		public class packet_response_insertimg : packet_response
		{
		}
        /// <summary>
        /// badd is sent as one byte and clientguid as 16.
        /// </summary>
        public class packet_request_job_add_remove : packet_parent
        {
            public override void init()
            {
                m_need_response = false;
            }
            public Boolean badd = true;
            public System.Guid clientguid = System.Guid.Empty;
            public String customkey = "";
        }
        public class packet_response_job_add_remove : packet_response
        {

        }

        public class packet_request_removeSiteInfo : packet_parent
        {
            public Guid m_siteinfoid;
        }
        public class query_sitenamechange : packet_parent
		{
			public String OldName = "";
			public String NewName = "";
		}
		public class query_siteinfo_modify : packet_parent
		{
 
			/// <summary>
			/// Sends the flag as false for every instance.
			/// </summary>
			public override void init() { m_need_response = false; }

			public String sitename = "";
			public String SiteThumbnail = "";
			public String SiteProject = "";
			public String SiteProjectExplain = "";
			public String SiteThumnailExtractStartMethod = "";
			public String SiteConvertStartMethod = "";
			public String SiteParam = "";
			public String SiteNamingRule = "";
			public String SiteStatus = "";
			public String				SiteUploadStartMethod = "";
        }
		public class packet_request_forecast_outbytes : packet_parent
		{
			public String sitename = "";
			public int prjindex = 0;
		}
		public class packet_response_forecast_outbytes : packet_response
		{
			public String sitename = "";
			public int prjindex = 0;

			public int forecastbytepersec = 0;
		}
		public class packet_request_monitor : packet_parent
		{
			public String parameter = "";
			public String formdata = "";
        }
		public class packet_request_siteinfo : packet_parent
		{
			public override void init()
			{
				m_need_response = true;
			}
			public String sitename = "";
		}

		public class packet_response_siteinfo : packet_response
		{
			public Guid SiteGuid = Guid.Empty;
			public String SiteName = "";
			public String SiteThumbnail = "";
			public String SiteProject = "";
			public String SiteProjectExplain = "";
			public String SiteThumnailExtractStartMethod = "";
			public String SiteConvertStartMethod = "";
			public String SiteParam = "";
			public String SiteNamingRule = "";
			public String SiteMemo = "";
			public String				SiteUploadStartMethod = "";
        }
		public class packet_chgport : packet_parent
		{
			public int port = 0;
		}
        public enum state
        {
            success = 1,
        };
        public class packet_removejob : packet_parent
        {
            /// <summary>
            /// Has no initializer; when null it goes out as an empty string.
            /// </summary>
            public String logcontents;

            public override void init()
            {
                m_need_response = false;
            }
            public Guid JobSetGuid = Guid.Empty;
            public Guid SiteGuid = Guid.Empty;
            public String JobCustomUkey = "";
            public long JobDur = 0;
            public int JobSrcWidth = 0;
            public int JobSrcHeight = 0;
            public double JobMaxHarmfulness = 0.0;
            public double JobAvgHarmfulness = 0.0;
            public String JobUrl = "";
            public int JobTitleThumbIndex = 0;
            public String JobSubmitResult = "";
            public String JobLastUploadResult = "";
            public String JobParams = "";
            public int JobSetStatus = 0;
            /// <summary>
            /// DateTime has no serializer branch, so this value is never sent; the receiver keeps
            /// the time its own constructor set.
            /// </summary>
            public DateTime JobRegTime = System.DateTime.Now;
            public String JogSetLogUrl = "";
            public int JobSetMainJobKind = 0;
        }

        public class query_jobstate : packet_parent
        {
            public Guid m_jobguid = Guid.Empty;
            public String m_jobname = "";
            /// <summary>
            /// An enum field is skipped by both sides, so the receiver always sees state.success.
            /// </summary>
            public state m_sate = state.success;
        }
		public class request_dbset : LanveNia.LanveNiaPacket.packet_parent
		{
			/* For Request DataBase XML Setting */
		}
		public class response_dbset : LanveNia.LanveNiaPacket.packet_response
		{
			public String m_dbset = "";
        }
		public class request_add_announce : LanveNia.LanveNiaPacket.packet_parent
		{
		}
		public class response_add_announce : LanveNia.LanveNiaPacket.packet_response
		{
			/// <summary>
			/// When null it goes out as eight zero bytes: an empty type name and empty XML.
			/// </summary>
			public DataRow m_add_row = null;
		}

		public class request_del_announce : LanveNia.LanveNiaPacket.packet_parent
		{
			public long rowid = 0;
		}

		public class response_del_announce : LanveNia.LanveNiaPacket.packet_response
		{
			public long rowid = 0;
		}

		public class request_modify_announce : LanveNia.LanveNiaPacket.packet_parent
		{
			/// <summary>
			/// Serialized like m_add_row, so it needs a table type the receiver can resolve by name
			/// or through RegNewType.
			/// </summary>
			public DataRow m_row = null;
		}

		public class response_modify__announce : LanveNia.LanveNiaPacket.packet_response
		{
		}

		public class request_control_announce : LanveNia.LanveNiaPacket.packet_parent
		{
			public long rowid = 0;
			public int how = 0;
		}

		public class response_control_announce : LanveNia.LanveNiaPacket.packet_response
		{
			public long rowid = 0;
			public int how = 0;
		}
		/// <summary>
		/// Derives from packet_response, so response is sent along with these options.
		/// </summary>
		public class request_webserver_option : LanveNia.LanveNiaPacket.packet_response
		{
			public bool bGet = true;
			public int Port = 80;
			public bool bAutoDomain = false;
			public string IPorDomain = "";
			public int ServerStatus = 0;
			public String MimeTypeInfo = "";
		}

		public class request_webserver_control : LanveNia.LanveNiaPacket.packet_parent
		{
			public int control = 0;
		}

		public class response_webserver_control : LanveNia.LanveNiaPacket.packet_response
		{
			public int status = 0;
		}

		public class request_stream_option : LanveNia.LanveNiaPacket.packet_response
		{
			public bool bGet = true;
			public int Port = 0;
			public string Path = "";
		}
		/// <summary>
		/// Same signature as delegate_SocketHandle: takes a received packet and returns the reply.
		/// </summary>
		public delegate packet_response handle_socketmsg(packet_parent packet);
	}
}
