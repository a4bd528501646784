using System;
using System.Text;
using Reporters;
using System.Net.Sockets;
using System.Linq;

namespace BaseLibrary
{
	/// <summary>
	/// A byte buffer with one moving index, ptr, used both to build packets (the Add methods) and
	/// to decode them (the Decode, Get and Extract methods). Every multi-byte integer is
	/// big-endian, most significant byte first.
	/// </summary>
	public class BuildBufferBase
	{
		public const int SizeofEthernetFrame = 1514;	// although we seldom allocate more than about 250 and rarely return more than about 40.

		public byte[] buildbuf;
		/// <summary>
		/// offset pointer.
		/// Increment by number of bytes you moved, or call
		/// AddByte, AddUInt16, AddInt32 which will adjust the pointer for you - check which the routine you use.
		/// <example>
		/// OurBarCode.Encode(bbuf), where Encode just does "AddByte(val52); AddByte(val3)" (2 byte adjustment)
		/// </example>
		/// There is no need to worry if the resultsant pointer is off the end of the buffer - the bbuflen remains fixed - it is the
		/// ptr being off the end that is useful.
		/// <para>
		/// There used to be decode" and encode routines for all the primative data types, but these are commonly accessed by their
		/// .net variant - just go directly to these, eg BitConverter.ToDouble(data, offset) Encode is not done for all this
		/// </para>
		/// </summary>
		public int ptr;
		/// <summary>
		/// As you decode, you can accumulate comments for the decode. These will be swritten to the Meta Comments
		/// listbox in MsgBox for review
		/// </summary>
		public MetaComment metaCommentsBuildBuffer;
		/// <summary>
		/// Returns the next byte without incrementing the ptr
		/// </summary>
		public byte CheckByte
		{
			get
			{
				// Reading at or past the end throws a ProtocolException that carries this buffer,
				// rather than an IndexOutOfRangeException.
				if (!(ptr < buildbuf.Length))
					throw new ProtocolException("m1461 - Access off the end of the buffer.", this, ProtocolException.ExceptionType.None);
				return buildbuf[ptr];
			}
		}
		/// <summary>
		/// Availiable space is the size less the current ptr position
		/// </summary>
		public int remainingSpace {
			get {
				// This goes negative once ptr has moved past the end.
				return bbuflen - ptr;
			}
		}
		/// <summary>
		/// The Length of the buffer we are currently building. The length is fixed at construct and it is the
		/// ptr that moves
		/// </summary>
		public int bbuflen
        {
			get
            {
				return buildbuf.Length;
			}
		}
		public string asString
        {
			get
            {
				return ToString();
            }
        }

		/// <summary>
		/// Constructor allocating a buffer the size of an Ethernet frame
		/// </summary>
		public BuildBufferBase()
		{
			buildbuf = new byte[SizeofEthernetFrame];
		}
        public BuildBufferBase(byte[] bfr, int offset, int length=-1)
        {
            // Any length of zero or less, including the default -1, copies the rest of bfr. For
            // example, bfr of 100 bytes at offset 10 gives 90 bytes.
            if (!(length > 0))
            {
                length = bfr.Length - offset;
            }

            buildbuf = new byte[length];
            // Starts at 0, so the copy is ready to decode from its first byte.
            ptr = 0;
            Buffer.BlockCopy(bfr, offset, buildbuf, 0, length);
        }
        public BuildBufferBase(BuildBufferBase oldBuf)
		{
			// Always frame-sized, whatever the old size: bytes past 1514 are dropped. ptr is not
			// copied and stays 0.
			buildbuf = new byte[SizeofEthernetFrame];
			Array.Copy(oldBuf.buildbuf, this.buildbuf, Math.Min(SizeofEthernetFrame, oldBuf.buildbuf.Length));
		}

		/// <summary>
		/// Copy constructor (copies part of the old buffer to the new one)
		/// </summary>
		/// <param name="oldbuf"></param>
		/// <param name="offset">Offset into the old buffer</param>
		public BuildBufferBase(BuildBufferBase oldbuf, int offset)
		{
			// Takes everything after offset. For example, an old length of 20 at offset 6 gives 14
			// bytes.
			int length = oldbuf.bbuflen - offset;
			buildbuf = new byte[length];
			// ptr is set to the end, so the copy counts as fully written: ToArray and Append then
			// take all of it.
			ptr = length;
			Buffer.BlockCopy(oldbuf.buildbuf, offset, buildbuf, 0, length);
		}

		/// <summary>
		/// Sets the offset pointer, primiatively for decode
		/// </summary>
		/// <param name="op">Offset Pointer</param>
		public void SetOptr(int op)
		{
			// Not range-checked; a bad value only shows up on the next read or write.
			this.ptr = op;
		}
        public string ToStringNoClip()
        {
            string res = "";
            // Dumps the whole allocated buffer, not just up to ptr, at three characters per byte,
            // e.g. "0A ".
            for (int i = 0; i < bbuflen; i++)
            {
                res += string.Format("{0,2:X2} ", buildbuf[i]);
            }
            return res;
        }
        public byte[] ToArray()
        {
            // Only the bytes written so far, those before ptr.
            byte[] res = new byte[ptr];
            Buffer.BlockCopy(buildbuf, 0, res, 0, ptr);
            return res;
        }

        /// <summary>
        /// Format the buffer, pointer and length into a hex string, in an intelligent way
        /// </summary>
        /// <returns>Buffer Formatted</returns>
		public override string ToString()
		{
			return ToStringHelper(bbuflen);
		}
        /// <summary>
        /// Shows at most 50 bytes. The byte at ptr is bracketed, and "..." marks a clipped side.
        /// lenLimit caps how far the dump reaches.
        /// </summary>
        protected string ToStringHelper(int lenLimit)
        {
            if (bbuflen == 0) return "Empty";
            const int width = 50;
            const int widthBytesBeforePtr = 7;
            int blenLimited = Math.Min(bbuflen, lenLimit);
            int displayLen = Math.Min(width, bbuflen); //reporters will truncate for us
            // displayLen never exceeds bbuflen, so this always starts at 0.
            int start = Math.Min(0, bbuflen - displayLen);
            // This slides the window so ptr sits 7 bytes from its right edge. For example, with
            // bbuflen 100 and ptr 60: 60 > 43, so start = 17 and bytes 17..66 are shown. With ptr
            // 98, start is capped at 50 to show bytes 50..99.
            if (ptr > start + displayLen - widthBytesBeforePtr)
            {
                start = Math.Max(0, ptr - (displayLen - widthBytesBeforePtr));
                start = Math.Min(start, bbuflen - displayLen);
            }
            string s = "";
            if (start != 0) s = "... ";

            for (int i = start; i < Math.Min(start + displayLen, blenLimited); i++)
            {
                if (i == ptr)
                {
                    s += string.Format("[{0,2:X2}] ", buildbuf[i]);
                }
                else
                {
                    s += string.Format("{0,2:X2} ", buildbuf[i]);
                }
            }
            // A ptr at or beyond the limit has no byte to bracket.
            if (ptr >= blenLimited)
                s += " [at end]";
            if (start + displayLen < blenLimited) s += "...";
            return s;
        }
        /// <summary>
        /// Big-endian: bytes 0x12 0x34 decode as 0x1234. Any failure, including a short buffer,
        /// becomes a ProtocolException.
        /// </summary>
        public static UInt16 DecodeUInt16(byte[] buffer, uint offset = 0)
        {
            UInt16 uiq = 0;
            try
            {
                uiq = (UInt16)(buffer[offset] << 8);
                uiq |= buffer[offset + 1];
            }
            catch
            {
                throw new ProtocolException("m2279 - end of buffer reached unexpectedly", ProtocolException.ExceptionType.None);
            }
            return uiq;
        }
        public static UInt32 DecodeUInt32(byte[] buffer, uint offset = 0)
        {
            UInt32 uiq = 0;
            try
            {
                // The shift is done in int. In the default unchecked context the cast keeps the
                // bit pattern when the top byte is 0x80 or above.
                uiq = (UInt32)(buffer[offset] << 24);
                uiq |= (UInt32)(buffer[offset + 1] << 16);
                uiq |= (UInt32)(buffer[offset + 2] << 8);
                uiq |= buffer[offset + 3];
            }
            catch
            {
                throw new ProtocolException("m2280 - end of buffer reached unexpectedly", ProtocolException.ExceptionType.None);
            }
            return uiq;
        }
		/// <summary>
		/// Primative constructor to set a new values. Not recommended to mix Set and Add calls
		/// </summary>
		[Obsolete("Use Addbyte()")]
		public byte PutByte
		{
			set
			{
				AddByte(value);
			}
		}
		/// <summary>
		/// Primative call to set a new value - not recommended to mix Add and Set calls. Do not use Add with UInt16 or UInt32.
		/// Parms are UInt16 because otherwise there is confusion with overloaded types
		/// </summary>
		/// <param name="val">UInt16 value to add to byte buffer</param>
		public void AddByte(int val)
		{
			// Keeps only the low 8 bits: 0x1FF is written as 0xFF.
			buildbuf[ptr++] = (byte)val;
		}
		public void AddByte(uint val)
		{
			buildbuf[ptr++] = (byte)val;
		}
		/// <summary>
		/// Primative call to append a buffer to another, eg when you have an APDU, but need to package in an NPDU
		/// </summary>
		/// <param name="buf"></param>
		public void AddBytes(byte[] buf)
		{
			AddBytes(buf, buf.Length);
		}
		/// <summary>
		/// Primative call to append a buffer to another, eg when you have an APDU, but need to package in an NPDU
		/// </summary>
		/// <param name="buf"></param>
		/// <param name="len"></param>
		public void AddBytes(byte[] buf, int len)
		{
			// len must not exceed buf.Length; copying starts at buf[0].
			for (int i = 0; i < len; i++)
			{
				buildbuf[ptr++] = buf[i];
			}
		}
		/// <summary>
		/// Primative call to append a buffer to another, eg when you have an APDU, but need to package in an NPDU
		/// </summary>
		/// <param name="buf"></param>
		/// <param name="len"></param>
		public void AddBytes(byte[] buf, int start, int len)
		{
			for (int i = 0; i < len; i++)
			{
				buildbuf[ptr++] = buf[start + i];
			}
		}
        public void Append(BuildBufferBase bbuf)
        {
            // Copies only the part of bbuf written so far, up to its ptr.
            AddBytes(bbuf.buildbuf, bbuf.ptr);
        }
        /// <summary>
        /// Primative call to encode an integer, 4 bytes.
        /// Advances ptr by 4.
        /// </summary>
        /// <param name="val"></param>
        public void AddInt32(int val)
        {
            // Big-endian: 0x01020304 is written as 01 02 03 04.
            buildbuf[ptr++] = (byte)((val >> 24)&0xff);
            buildbuf[ptr++] = (byte)((val >> 16)&0xff);
            buildbuf[ptr++] = (byte)((val >> 8)&0xff);
            buildbuf[ptr++] = (byte)((val)&0xff);
        }
        public void AddUInt32(uint val)
		{
            // The cast keeps the bits, so values above int.MaxValue encode as their unsigned
            // value.
            AddInt32((int)val);
		}
		public void AddUInt64(uint val)
		{
			// The argument is only 32 bits, so the first four of the eight bytes are always zero.
			AddInt32(0);
			AddInt32((int)val);
		}
		public void AddInt16(int val)
		{
			// Only the low 16 bits are kept: 0x12345 is written as 23 45.
			buildbuf[ptr++] = (byte)((val>>8)&0xff);
			buildbuf[ptr++] = (byte)((val)   &0xff);
		}
		public void AddUInt16(int val)
		{
            AddInt16(val);
		}
        public void EncodeGenericUInt16(uint val)
        {
            AddInt16((int)val);
        }
        public double DecodeDouble()
		{
			byte[] buf = new byte[8];
			// BitConverter reads in host byte order; reversing the bytes matches big-endian data
			// on a little-endian host.
			for (int i = 0; i < 8; i++) buf[7-i] = buildbuf[ptr++];
            return BitConverter.ToDouble(buf, 0);
			}
		/// <summary>
		/// Primative call to decode an integer, which is made up of 2 bytes.
		/// </summary>
		/// <returns>Next 2 bytes decoded</returns>
		public ushort DecodeUInt16()
		{
			UInt16 val = 0;
			try
			{
				// ptr may already have moved when the exception is thrown.
				val = (UInt16)(buildbuf[ptr++] << 8);
                val |= buildbuf[ptr++];
			}
			catch
			{
				throw new ProtocolException("m1606 - End of buffer reached: " + this.ToString(), ProtocolException.ExceptionType.None);
			}
			return val;
		}
        public uint DecodeUInt32()
        {
            UInt32 val = 0;
            try
            {
                val = (UInt32)(buildbuf[ptr++] << 24);
                val |= (UInt32)(buildbuf[ptr++] << 16);
                val |= (UInt32)(buildbuf[ptr++] << 8);
                val |= buildbuf[ptr++];
            }
            catch
            {
                throw new ProtocolException("m2281 - End of buffer reached" + this.ToString(), ProtocolException.ExceptionType.None);
            }
            return val;
        }
        public float DecodePayloadReal()
		{
			byte[] buf = new byte[4];
			for (int i = 0; i < 4; i++) buf[3-i] = buildbuf[ptr++];
            return BitConverter.ToSingle(buf, 0);
        }
        public double DecodePayloadDouble()
		{
			byte[] buf = new byte[8];
			for (int i = 0; i < 8; i++) buf[7-i] = buildbuf[ptr++];
            return BitConverter.ToDouble(buf, 0);
        }
		/// <summary>
		/// Encodes a string as UTF-8, prefixed by its length
		/// </summary>
		/// <param name="strval"></param>
        public void EncodeString(string strval)
        {
			EncodeString(strval, strval.Length);
		}
		/// <summary>
		/// Writes the UTF-8 byte count n. When n is 3 or less, one byte of n+1 is written;
		/// otherwise 5 and then n+1. A 0 byte and the text follow, and the +1 counts that 0. For
		/// example, "AB" gives 03 00 41 42, and "Hello" gives 05 06 00 48 65 6C 6C 6F.
		/// </summary>
		public void EncodeString(string strval, int maxLen)
        {
			int len = strval.Length;
			// maxLen counts characters, not bytes; the byte count is taken from the cut string.
			if (len > maxLen) { len = maxLen; }
			int charCount = len;
			len = Encoding.UTF8.GetByteCount(strval.Substring(0, charCount));
			if (len <= 3)
				buildbuf[ptr++] = (byte)(len+1);
			else
            {
				buildbuf[ptr++] = 5;
				buildbuf[ptr++] = (byte)(len + 1);
            }
			buildbuf[ptr++] = 0;
			UTF8Encoding utf8 = new UTF8Encoding();
			// charCount limits the encoding to the same characters that were counted, so exactly
			// len bytes are written.
			utf8.GetBytes(strval, 0, charCount, buildbuf, ptr);
			ptr += len;
		}
		/// <summary>
		/// Reads the form EncodeString writes. The length includes the byte after it, which is
		/// skipped, so len-1 bytes of text follow.
		/// </summary>
		public virtual string DecodeString()
		{

            // Ignore he first char,
            int len = ((int)buildbuf[ptr++]) & 0x07;
            // 5 flags the long form, where the length is in the next byte.
            if (len == 5) len = buildbuf[ptr++];
            string s = "";
			int firstChar = GetByte();
			bool embeddedNULL = false;
			// Embedded 0x00 bytes stay in the result but are recorded as errors.
			for (int i = ptr; i < ptr+len-1; i++)
            {
				if (buildbuf[i] == 0x00) { embeddedNULL = true; break; }
            }
			s = Encoding.UTF8.GetString(buildbuf, ptr, len-1);
			// ptr has moved by the time of the dump, so ptr-len+1 points back to the first text
			// byte.
			ptr += len-1;
			if (embeddedNULL)
            {
				Reports.MessageTodo("m1142 - There is no consumer for this comment yet. Resolve this.");
				MetaComment.AddError(ref metaCommentsBuildBuffer, string.Format("NULL characters embedded in string: {0}",s));
				MetaComment.AddError(ref metaCommentsBuildBuffer, "Hex Dump: " + BaseLib.HexDump(buildbuf,ptr-len+1,len-1));
			}
			return s;
		}

		/// <summary>
		/// Gets a single byte. The next unput or extract call will get the one after that
		/// </summary>
		/// <returns></returns>
		public byte GetByte()
		{

			try {
                return buildbuf[ptr++];
            } catch
            {
                throw new ProtocolException("m1462 - Off the end of the buffer", 
					this, ProtocolException.ExceptionType.None);
			}
		}
		/// <summary>
		/// Sets the value of a two-byte field at the specified address, in the buffer.
		/// No offset pointer or buffer length is affected
		/// </summary>
		/// <param name="address">Address to set the value</param>
		/// <param name="val">UInt16 value to set</param>
		public void InsertInt16(int address, int val)
		{

			// Fills in a field written earlier without moving ptr.
			buildbuf[address]	= (byte)((val>>8)	&0xff);
			buildbuf[address+1] = (byte) (val		&0xff);
		}
		/// <summary>
		/// See base class InsertInt16
		/// </summary>
		/// <param name="address"></param>
		/// <param name="val"></param>
		public void InsertUInt16(int address, uint val)
		{
			InsertInt16(address, (int)val);
		}
		/// <summary>
		/// Primariatively get multiple bytes from the buffer, in most cases do not use this call
		/// </summary>
		/// <returns></returns>
		public ushort ExtractUInt16()
		{
			// C# evaluates operands left to right, so the first GetByte supplies the high byte.
			return (ushort)(GetByte()<<8 | GetByte());
		}
		/// <summary>
		/// Primariatively get multiple bytes from the buffer, in most cases do not use this call
		/// </summary>
		/// <param name="address">Address to get from buffer</param>
		/// <returns>Two bytes</returns>
		public uint ExtractUInt16(int address)
		{
			// An address at or past the end returns 0 instead of throwing.
			if (!(address < buildbuf.Length)) return 0;		// This also protects agains BUFCHAR extensions
			return (uint)((buildbuf[address]<<8) | buildbuf[address+1]);
		}
		public UInt32 ExtractUInt32(int offset)
        {
            // ptr does not move. A short buffer gives ProtocolException m2280.
            return DecodeUInt32(buildbuf, (uint)offset);
        }
		public byte[] ExtractByteArr(int len)
		{
			byte[] res = new byte[len];
			Buffer.BlockCopy(buildbuf, ptr, res, 0, len);
			ptr += len;
			return res;
		}
		/// <summary>
		/// Do a binary OR of the value of val with the byte at the buffer starting at  ptr
		/// </summary>
		/// <param name="val"></param>
		public void OrByte(int val)
        {
			// ptr does not move. A following AddByte assigns to this byte and replaces the ORed
			// value.
			buildbuf[ptr] |= (byte)val;
        }
        /// <summary>
        /// Equal means the same ptr and the same bytes before it. The allocated length and the
        /// bytes after ptr are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
			BuildBufferBase bb2 = obj as BuildBufferBase;	// handling NULL audit fail
			if (bb2 == null) return false;
			if (!(bb2.ptr == ptr)) return false;
            for (int i = 0; i < ptr; i++)
            {
                if (!(bb2.buildbuf[i] == buildbuf[i])) return false;
            }
			return true;
        }

    }
}
