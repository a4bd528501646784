// BACnetDatatype family: the primitive BACnet values (clause 20.2) and their tags.
// BACnetTag reads and writes application, context, opening and closing tags; each BACnetDatatype subclass
// (Null, Boolean, Unsigned, Signed, Real, Double, OctetString, CharacterString, BitString, Enumerated, Date, Time,
// ObjectIdentifier, Raw) encodes with Encode(bbuf) / EncodeContext(bbuf, tag) and decodes with BACnetDatatype.DecodeApplication(bbuf).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    /// <summary>
    /// One BACnet tag: its number, class, and length/value/type (clause 20.2.1)
    /// </summary>
    public class BACnetTag
    {
        /// <summary>
        /// The tag number, taken from the high nibble of the first octet or, when that nibble is
        /// 15, from the octet after it, so numbers above 14 are possible.
        /// </summary>
        public int tagNumber;
        /// <summary>
        /// Set from bit 0x08 of the first octet. Decode marks a tag as opening or closing only when
        /// this bit is set, so opening and closing tags are context-specific.
        /// </summary>
        public bool contextSpecific;
        public bool isOpening;
        public bool isClosing;
        /// <summary>
        /// Length of the contents, or for an application boolean the value itself
        /// </summary>
        public uint lengthValueType;

        /// <summary>
        /// True only for a primitive context tag. An opening or closing tag with the same number
        /// does not match, so a caller that expects a primitive [n] is not misled by a constructed
        /// [n].
        /// </summary>
        public bool IsContext(int tag)
        {
            return contextSpecific && !isOpening && !isClosing && tagNumber == tag;
        }

        public bool IsOpening(int tag)
        {
            return isOpening && tagNumber == tag;
        }

        public bool IsClosing(int tag)
        {
            return isClosing && tagNumber == tag;
        }

        /// <summary>
        /// No opening or closing check is needed here: Decode sets those flags only on
        /// context-specific tags, and this test already excludes them.
        /// </summary>
        public bool IsApplication(BACNET_APPLICATION_TAG tag)
        {
            return !contextSpecific && tagNumber == (int)tag;
        }

        /// <summary>
        /// Application tags print as their enum name, e.g. a two-octet unsigned prints as the
        /// UNSIGNED_INT name followed by "len 2". For an application boolean the "len" shown is its
        /// value.
        /// </summary>
        public override string ToString()
        {
            if (isOpening) return "Opening[" + tagNumber + "]";
            if (isClosing) return "Closing[" + tagNumber + "]";
            if (contextSpecific) return "Context[" + tagNumber + "] len " + lengthValueType;
            return (BACNET_APPLICATION_TAG)tagNumber + " len " + lengthValueType;
        }

        /// <summary>
        /// Decodes the tag at bbuf.ptr and advances past it (not past the contents)
        /// </summary>
        public static BACnetTag Decode(BuildBufferBase bbuf)
        {
            // The caller's pointer moves forward as octets are consumed. On a ProtocolException,
            // ptr stays wherever the failing read stopped, which is why Peek restores it in a
            // finally block.
            BACnetTag tag = new BACnetTag();
            byte b = GetByte(bbuf);
            // The first octet packs the tag number in bits 7..4, the class in bit 3 and the
            // length/value/type in bits 2..0.
            tag.tagNumber = b >> 4;
            // Nibble 15 flags an extended tag number carried in the next octet. For example, 0xF9
            // 0x14 is context tag 20 with length 1.
            if (tag.tagNumber == 15)
            {
                tag.tagNumber = GetByte(bbuf);
            }
            tag.contextSpecific = (b & 0x08) != 0;
            uint lvt = (uint)(b & 0x07);
            // Context LVT 6 and 7 mark opening and closing tags. These have no contents, so the
            // method returns before any length handling.
            if (tag.contextSpecific && lvt == 6)
            {
                tag.isOpening = true;
                return tag;
            }
            if (tag.contextSpecific && lvt == 7)
            {
                tag.isClosing = true;
                return tag;
            }
            // Application tags use LVT 0..4 as a length (for a boolean, as the value) and 5 for an
            // extended length. Values 6 and 7 have no meaning for them, so they are refused.
            if (!tag.contextSpecific && lvt > 5)
            {
                throw new ProtocolException("m2902 - Application tag with illegal length " + lvt, null, ProtocolException.ExceptionType.Invalid);
            }
            // LVT 5 means the real length follows: one octet for 5..253, the marker 254 plus two
            // octets up to 65535, or 255 plus four octets beyond that. For example, 0x65 0xFE 0x01
            // 0x2C is application tag 6 with length 300.
            if (lvt == 5)
            {
                lvt = GetByte(bbuf);
                if (lvt == 254)
                {
                    lvt = (uint)(GetByte(bbuf) << 8);
                    lvt |= GetByte(bbuf);
                }
                else if (lvt == 255)
                {
                    lvt = (uint)GetByte(bbuf) << 24;
                    lvt |= (uint)GetByte(bbuf) << 16;
                    lvt |= (uint)GetByte(bbuf) << 8;
                    lvt |= GetByte(bbuf);
                }
            }
            tag.lengthValueType = lvt;
            // An application boolean's LVT is its value, not a length, so it is exempt from the
            // bounds check. Every other tag must fit in what remains of the buffer, so later
            // GetBytes or Skip calls stay within bbuflen.
            bool isAppBoolean = !tag.contextSpecific && tag.tagNumber == (int)BACNET_APPLICATION_TAG.BOOLEAN;
            if (!isAppBoolean && lvt > bbuf.bbuflen - bbuf.ptr)
            {
                throw new ProtocolException("m2903 - Tag length " + lvt + " runs past the end of the packet", null, ProtocolException.ExceptionType.Invalid);
            }
            return tag;
        }

        /// <summary>
        /// Decodes the tag at bbuf.ptr without moving ptr. Returns null at the end of the buffer.
        /// </summary>
        public static BACnetTag Peek(BuildBufferBase bbuf)
        {
            // Returning null at the end lets the NextIs... helpers answer false instead of
            // throwing when nothing is left.
            if (bbuf.ptr >= bbuf.bbuflen) return null;
            // The saved position is restored in finally, so ptr is unchanged both on success and
            // when Decode throws; the exception still reaches the caller.
            int save = bbuf.ptr;
            try
            {
                return Decode(bbuf);
            }
            finally
            {
                bbuf.ptr = save;
            }
        }

        /// <summary>
        /// Writes only the tag octets; the caller appends the contents. For example, context tag 20
        /// with length 300 gives 0xFD, 0x14, 0xFE, 0x01, 0x2C.
        /// </summary>
        public static void Encode(BuildBufferBase bbuf, int tagNumber, bool contextSpecific, uint length)
        {
            byte b = (byte)(contextSpecific ? 0x08 : 0x00);
            // Tag numbers 0..14 fit in the high nibble. Larger ones put 15 there and follow the
            // first octet with the number itself.
            if (tagNumber <= 14)
            {
                b |= (byte)(tagNumber << 4);
            }
            else
            {
                b |= 0xF0;
            }
            // Lengths 0..4 fit in the LVT bits. Anything larger writes 5, and the extended length
            // comes after the tag-number octet, the same order in which Decode reads them.
            if (length <= 4)
            {
                b |= (byte)length;
            }
            else
            {
                b |= 5;
            }
            bbuf.AddByte(b);
            if (tagNumber > 14)
            {
                bbuf.AddByte(tagNumber);
            }
            if (length > 4)
            {
                // 253 is the largest one-octet length because 254 and 255 serve as the markers for
                // the two- and four-octet forms.
                if (length <= 253)
                {
                    bbuf.AddByte(length);
                }
                else if (length <= 65535)
                {
                    bbuf.AddByte(254);
                    bbuf.AddUInt16((int)length);
                }
                else
                {
                    bbuf.AddByte(255);
                    bbuf.AddUInt32(length);
                }
            }
        }

        public static void EncodeOpening(BuildBufferBase bbuf, int tagNumber)
        {
            EncodeOpenClose(bbuf, tagNumber, 6);
        }

        public static void EncodeClosing(BuildBufferBase bbuf, int tagNumber)
        {
            EncodeOpenClose(bbuf, tagNumber, 7);
        }

        /// <summary>
        /// lvt is 6 for opening and 7 for closing. Opening [3] is 0x3E and closing [3] is 0x3F,
        /// while tag 20 gives 0xFE 0x14 and 0xFF 0x14.
        /// </summary>
        static void EncodeOpenClose(BuildBufferBase bbuf, int tagNumber, int lvt)
        {
            if (tagNumber <= 14)
            {
                bbuf.AddByte((tagNumber << 4) | 0x08 | lvt);
            }
            else
            {
                bbuf.AddByte(0xF8 | lvt);
                bbuf.AddByte(tagNumber);
            }
        }

        /// <summary>
        /// Reads the opening tag [tagNumber] or throws ProtocolException
        /// </summary>
        public static void ExpectOpening(BuildBufferBase bbuf, int tagNumber)
        {
            // The tag is consumed even when it is the wrong one, so after the exception ptr has
            // already moved past it.
            BACnetTag tag = Decode(bbuf);
            if (!tag.IsOpening(tagNumber))
            {
                throw new ProtocolException("m2904 - Expected opening tag " + tagNumber + ", found " + tag, null, ProtocolException.ExceptionType.Invalid);
            }
        }

        public static void ExpectClosing(BuildBufferBase bbuf, int tagNumber)
        {
            BACnetTag tag = Decode(bbuf);
            if (!tag.IsClosing(tagNumber))
            {
                throw new ProtocolException("m2905 - Expected closing tag " + tagNumber + ", found " + tag, null, ProtocolException.ExceptionType.Invalid);
            }
        }

        /// <summary>
        /// True if the next tag is context tag [tagNumber] (primitive), without moving ptr
        /// </summary>
        public static bool NextIsContext(BuildBufferBase bbuf, int tagNumber)
        {
            // Unlike DecodeContextTag, this looks ahead without consuming anything, so optional
            // fields can be tested before they are read.
            BACnetTag tag = Peek(bbuf);
            return tag != null && tag.IsContext(tagNumber);
        }

        public static bool NextIsOpening(BuildBufferBase bbuf, int tagNumber)
        {
            BACnetTag tag = Peek(bbuf);
            return tag != null && tag.IsOpening(tagNumber);
        }

        public static bool NextIsClosing(BuildBufferBase bbuf, int tagNumber)
        {
            BACnetTag tag = Peek(bbuf);
            return tag != null && tag.IsClosing(tagNumber);
        }

        /// <summary>
        /// The other readers in this class build on this check, so a short packet surfaces as a
        /// ProtocolException rather than an index error.
        /// </summary>
        public static byte GetByte(BuildBufferBase bbuf)
        {
            if (bbuf.ptr >= bbuf.bbuflen)
            {
                throw new ProtocolException("m2906 - Packet ends too early", null, ProtocolException.ExceptionType.Invalid);
            }
            return bbuf.buildbuf[bbuf.ptr++];
        }

        /// <summary>
        /// A negative length is refused as well. The result is a copy, and ptr advances by len only
        /// when the whole range is present.
        /// </summary>
        public static byte[] GetBytes(BuildBufferBase bbuf, int len)
        {
            if (len < 0 || bbuf.ptr + len > bbuf.bbuflen)
            {
                throw new ProtocolException("m2907 - Packet ends too early", null, ProtocolException.ExceptionType.Invalid);
            }
            byte[] res = new byte[len];
            Buffer.BlockCopy(bbuf.buildbuf, bbuf.ptr, res, 0, len);
            bbuf.ptr += len;
            return res;
        }

        public static ushort GetUInt16(BuildBufferBase bbuf)
        {
            // The high octet comes first (network order): 0x01 then 0x2C gives 300.
            int hi = GetByte(bbuf);
            return (ushort)((hi << 8) | GetByte(bbuf));
        }

        /// <summary>
        /// Skips one whole element: a primitive (tag and contents) or a constructed one (opening tag to its matching closing tag)
        /// </summary>
        public static void Skip(BuildBufferBase bbuf)
        {
            // Decode has already checked that a primitive's length fits in the buffer, so
            // advancing by that length below stays within bbuflen.
            BACnetTag tag = Decode(bbuf);
            if (tag.isOpening)
            {
                // Nested elements are skipped recursively. An inner opening tag with the same
                // number is consumed together with its own closing tag, so this loop stops only at
                // the closing tag that matches this opening.
                while (!NextIsClosing(bbuf, tag.tagNumber))
                {
                    // At the end Peek returns null, which makes NextIsClosing false. This check
                    // turns a missing closing tag into its own error instead of another Skip at
                    // the end of the data.
                    if (bbuf.ptr >= bbuf.bbuflen)
                    {
                        throw new ProtocolException("m2908 - Missing closing tag " + tag.tagNumber, null, ProtocolException.ExceptionType.Invalid);
                    }
                    Skip(bbuf);
                }
                // Consumes the matching closing tag itself.
                Decode(bbuf);
            }
            else if (!tag.isClosing && !tag.IsApplication(BACNET_APPLICATION_TAG.BOOLEAN))
            {
                // Closing tags and application booleans carry no contents, so only the other
                // primitives advance by their length.
                bbuf.ptr += (int)tag.lengthValueType;
            }
        }

        /// <summary>
        /// Returns the encoded bytes between opening tag [tagNumber] (already read) and its closing tag, and reads the closing tag
        /// </summary>
        public static byte[] GetBytesUntilClosing(BuildBufferBase bbuf, int tagNumber)
        {
            // start is taken after the opening tag, which the caller has already read, so the
            // result holds only the inner encoding.
            int start = bbuf.ptr;
            while (!NextIsClosing(bbuf, tagNumber))
            {
                if (bbuf.ptr >= bbuf.bbuflen)
                {
                    throw new ProtocolException("m2909 - Missing closing tag " + tagNumber, null, ProtocolException.ExceptionType.Invalid);
                }
                Skip(bbuf);
            }
            // end is taken before the closing tag is consumed, so the returned octets exclude it.
            // For example, reading 0x3E 0x21 0x05 0x3F from just after 0x3E gives {0x21, 0x05}.
            int end = bbuf.ptr;
            Decode(bbuf);
            byte[] res = new byte[end - start];
            Buffer.BlockCopy(bbuf.buildbuf, start, res, 0, end - start);
            return res;
        }
    }

    /// <summary>
    /// Base of all BACnet primitive values
    /// </summary>
    public abstract partial class BACnetDatatype
    {
        /// <summary>
        /// Encode uses this to pick the application tag number it writes before ContentBytes.
        /// </summary>
        public abstract BACNET_APPLICATION_TAG applicationTag { get; }

        /// <summary>
        /// A number value plus an offset, as a Real (e.g. a high limit + 1.0)
        /// </summary>
        public static BACnetDatatype operator +(BACnetDatatype a, double b)
        {
            // Each numeric kind is widened to double, the offset is added, and the sum is narrowed
            // to a Real: an Unsigned 100 plus 1.0 gives a Real 101. Any other kind, or null,
            // throws.
            double v;
            if (a is BACnetDatatypeReal r) v = r.value;
            else if (a is BACnetDatatypeDouble d) v = d.value;
            else if (a is BACnetDatatypeSigned si) v = si.value;
            else if (a is BACnetDatatypeUnsigned u) v = u.value;
            else throw new ProgrammingException("m2996 - Cannot add a number to " + a?.GetType().Name);
            return new BACnetDatatypeReal((float)(v + b));
        }

        /// <summary>
        /// The contents octets, without a tag
        /// </summary>
        public abstract byte[] ContentBytes();

        /// <summary>
        /// Encodes with an application tag
        /// </summary>
        public virtual void Encode(BuildBufferBase bbuf)
        {
            // The length written is the number of content octets. For example, an Unsigned 300
            // gives the tag octet 0x22 followed by 0x01 0x2C.
            byte[] content = ContentBytes();
            BACnetTag.Encode(bbuf, (int)applicationTag, false, (uint)content.Length);
            bbuf.AddBytes(content);
        }

        /// <summary>
        /// Encodes with context tag [tagNumber]
        /// </summary>
        public virtual void EncodeContext(BuildBufferBase bbuf, int tagNumber)
        {
            // Same contents as Encode, but the tag number is the caller's and the class bit is
            // set, so the type is implied by the context.
            byte[] content = ContentBytes();
            BACnetTag.Encode(bbuf, tagNumber, true, (uint)content.Length);
            bbuf.AddBytes(content);
        }

        /// <summary>
        /// Only subclasses that override this give a number; for the rest this base version throws.
        /// </summary>
        public virtual int ToInt()
        {
            throw new ProgrammingException("m2910 - " + GetType().Name + " has no integer value", this);
        }

        /// <summary>
        /// Gives null rather than an exception for values that have no unsigned reading.
        /// </summary>
        public virtual uint? ToUInt()
        {
            return null;
        }

        /// <summary>
        /// Decodes one application-tagged value at bbuf.ptr. Constructed data (an opening tag) comes back as a BACnetDatatypeRaw.
        /// </summary>
        public static BACnetDatatype DecodeApplication(BuildBufferBase bbuf)
        {
            // Checks run in this order: constructed data, a stray closing tag, a context
            // primitive, the application boolean whose value is in the tag, and then the remaining
            // application types decoded by their contents.
            BACnetTag tag = BACnetTag.Decode(bbuf);
            if (tag.isOpening)
            {
                // The opening tag number is kept, and the inner octets are gathered up to the
                // matching closing tag, which is consumed.
                return new BACnetDatatypeRaw(tag.tagNumber, true, BACnetTag.GetBytesUntilClosing(bbuf, tag.tagNumber));
            }
            if (tag.isClosing)
            {
                throw new ProtocolException("m2911 - Unexpected closing tag " + tag.tagNumber, null, ProtocolException.ExceptionType.Invalid);
            }
            if (tag.contextSpecific)
            {
                // Without knowing the context the contents cannot be typed, so they are kept raw
                // under their tag number.
                return new BACnetDatatypeRaw(tag.tagNumber, false, BACnetTag.GetBytes(bbuf, (int)tag.lengthValueType));
            }
            if (tag.tagNumber == (int)BACNET_APPLICATION_TAG.BOOLEAN)
            {
                // The boolean has no contents octets to read; a nonzero LVT means true.
                return new BACnetDatatypeBoolean(tag.lengthValueType != 0);
            }
            return DecodeContents((BACNET_APPLICATION_TAG)tag.tagNumber, BACnetTag.GetBytes(bbuf, (int)tag.lengthValueType));
        }

        /// <summary>
        /// Decodes all values up to the closing tag [closingTag] (not read), or to the end of the buffer if closingTag is -1
        /// </summary>
        public static List<BACnetDatatype> DecodeApplicationList(BuildBufferBase bbuf, int closingTag)
        {
            List<BACnetDatatype> list = new List<BACnetDatatype>();
            // The loop also stops at the end of the buffer when closingTag is given, so a missing
            // closing tag yields the values read so far without an error.
            while (bbuf.ptr < bbuf.bbuflen)
            {
                // The closing tag is only peeked, which leaves it for the caller to consume, e.g.
                // with ExpectClosing.
                if (closingTag >= 0 && BACnetTag.NextIsClosing(bbuf, closingTag)) break;
                list.Add(DecodeApplication(bbuf));
            }
            return list;
        }

        /// <summary>
        /// Builds a value of the given application type from its contents octets
        /// </summary>
        public static BACnetDatatype DecodeContents(BACNET_APPLICATION_TAG type, byte[] content)
        {
            // Maps an application tag to its type and lets each constructor check the contents
            // length. Tags that have no case here are kept raw under their number.
            switch (type)
            {
                case BACNET_APPLICATION_TAG.NULL:
                    return new BACnetDatatypeNull();
                case BACNET_APPLICATION_TAG.BOOLEAN:
                    // A boolean decoded from contents (e.g. a context-tagged one) is true when its
                    // first octet is nonzero; empty contents give false.
                    return new BACnetDatatypeBoolean(content.Length > 0 && content[0] != 0);
                case BACNET_APPLICATION_TAG.UNSIGNED_INT:
                    return new BACnetDatatypeUnsigned(DecodeUnsigned(content));
                case BACNET_APPLICATION_TAG.SIGNED_INT:
                    return new BACnetDatatypeSigned(DecodeSigned(content));
                case BACNET_APPLICATION_TAG.REAL:
                    return new BACnetDatatypeReal(content);
                case BACNET_APPLICATION_TAG.DOUBLE:
                    return new BACnetDatatypeDouble(content);
                case BACNET_APPLICATION_TAG.OCTET_STRING:
                    return new BACnetDatatypeOctetString(content);
                case BACNET_APPLICATION_TAG.CHARACTER_STRING:
                    return new BACnetDatatypeCharacterString(content);
                case BACNET_APPLICATION_TAG.BIT_STRING:
                    return new BACnetDatatypeBitString(content);
                case BACNET_APPLICATION_TAG.ENUMERATED:
                    // The enumerated value is decoded as an unsigned of up to 8 octets and
                    // narrowed to 32 bits.
                    return new BACnetDatatypeEnumerated((uint)DecodeUnsigned(content));
                case BACNET_APPLICATION_TAG.DATE:
                    return new BACnetDatatypeDate(content);
                case BACNET_APPLICATION_TAG.TIME:
                    return new BACnetTime(content);
                case BACNET_APPLICATION_TAG.OBJECT_ID:
                    return new BACnetDatatypeObjectIdentifier(content);
                default:
                    return new BACnetDatatypeRaw((int)type, false, content);
            }
        }

        // Context-tagged primitive helpers: each reads context tag [tagNumber] and its contents, or throws ProtocolException

        public static BACnetTag DecodeContextTag(BuildBufferBase bbuf, int tagNumber)
        {
            // The tag is consumed even when it does not match.
            BACnetTag tag = BACnetTag.Decode(bbuf);
            if (!tag.IsContext(tagNumber))
            {
                throw new ProtocolException("m2912 - Expected context tag " + tagNumber + ", found " + tag, null, ProtocolException.ExceptionType.Invalid);
            }
            return tag;
        }

        public static uint DecodeContextUnsigned(BuildBufferBase bbuf, int tagNumber)
        {
            BACnetTag tag = DecodeContextTag(bbuf, tagNumber);
            // The contents are read as an unsigned of up to 8 octets and narrowed to 32 bits.
            return (uint)DecodeUnsigned(BACnetTag.GetBytes(bbuf, (int)tag.lengthValueType));
        }

        /// <summary>
        /// An enumerated has the same contents encoding as an unsigned, so the two differ only in
        /// name.
        /// </summary>
        public static uint DecodeContextEnumerated(BuildBufferBase bbuf, int tagNumber)
        {
            return DecodeContextUnsigned(bbuf, tagNumber);
        }

        public static BACnetDatatypeObjectIdentifier DecodeContextObjectIdentifier(BuildBufferBase bbuf, int tagNumber)
        {
            BACnetTag tag = DecodeContextTag(bbuf, tagNumber);
            return new BACnetDatatypeObjectIdentifier(BACnetTag.GetBytes(bbuf, (int)tag.lengthValueType));
        }

        public static BACnetDatatypeCharacterString DecodeContextCharacterString(BuildBufferBase bbuf, int tagNumber)
        {
            BACnetTag tag = DecodeContextTag(bbuf, tagNumber);
            return new BACnetDatatypeCharacterString(BACnetTag.GetBytes(bbuf, (int)tag.lengthValueType));
        }

        /// <summary>
        /// Reads one application-tagged value and checks its type
        /// </summary>
        public static T DecodeApplication<T>(BuildBufferBase bbuf) where T : BACnetDatatype
        {
            // The as test also accepts subclasses of T. On a mismatch the exception comes after
            // the value has been consumed.
            BACnetDatatype dt = DecodeApplication(bbuf);
            T res = dt as T;
            if (res == null)
            {
                throw new ProtocolException("m2913 - Expected " + typeof(T).Name + ", found " + dt.GetType().Name, null, ProtocolException.ExceptionType.Invalid);
            }
            return res;
        }

        /// <summary>
        /// Big-endian: each octet shifts the running total left by 8 bits, so {0x01, 0x2C} gives
        /// 300. Empty contents, or contents longer than 8 octets, cannot form a ulong and are
        /// refused.
        /// </summary>
        public static ulong DecodeUnsigned(byte[] content)
        {
            if (content.Length == 0 || content.Length > 8)
            {
                throw new ProtocolException("m2914 - Unsigned of length " + content.Length, null, ProtocolException.ExceptionType.Invalid);
            }
            ulong v = 0;
            foreach (byte b in content)
            {
                v = (v << 8) | b;
            }
            return v;
        }

        public static long DecodeSigned(byte[] content)
        {
            if (content.Length == 0 || content.Length > 8)
            {
                throw new ProtocolException("m2915 - Signed of length " + content.Length, null, ProtocolException.ExceptionType.Invalid);
            }
            // Sign extension: when the top bit of the first octet is set, the total starts as all
            // ones, so {0xFF, 0x38} gives -200 rather than 65336.
            long v = (content[0] & 0x80) != 0 ? -1 : 0;
            foreach (byte b in content)
            {
                v = (v << 8) | b;
            }
            return v;
        }

        /// <summary>
        /// Uses the fewest octets that hold the value, and at least one: 0 gives {0x00}, 255 gives
        /// {0xFF} and 300 gives {0x01, 0x2C}.
        /// </summary>
        public static byte[] EncodeUnsigned(ulong value)
        {
            int len = 1;
            // len grows while the value still has set bits above its lowest len octets. The len <
            // 8 bound stops at the size of a ulong.
            while (len < 8 && (value >> (8 * len)) != 0)
            {
                len++;
            }
            byte[] res = new byte[len];
            for (int i = 0; i < len; i++)
            {
                res[len - 1 - i] = (byte)(value >> (8 * i));
            }
            return res;
        }

        /// <summary>
        /// Picks the fewest octets whose two's-complement range holds the value. 127 fits in one
        /// octet, 128 needs {0x00, 0x80} so its sign bit stays clear, and -200 needs {0xFF, 0x38}.
        /// </summary>
        public static byte[] EncodeSigned(long value)
        {
            int len = 1;
            while (len < 8)
            {
                // For len 1 the range is -128..127, for len 2 it is -32768..32767, and so on. Len
                // 8 is never tested because every long fits in it.
                long min = -(1L << (8 * len - 1));
                long max = (1L << (8 * len - 1)) - 1;
                if (value >= min && value <= max) break;
                len++;
            }
            byte[] res = new byte[len];
            // Writes the low len octets, most significant first. Right shifts of a negative long
            // keep the sign, so the leading octets come out as 0xFF.
            for (int i = 0; i < len; i++)
            {
                res[len - 1 - i] = (byte)(value >> (8 * i));
            }
            return res;
        }

        public static void EncodeContextUnsigned(BuildBufferBase bbuf, int tagNumber, uint value)
        {
            new BACnetDatatypeUnsigned(value).EncodeContext(bbuf, tagNumber);
        }

        public static void EncodeContextEnumerated(BuildBufferBase bbuf, int tagNumber, uint value)
        {
            new BACnetDatatypeEnumerated(value).EncodeContext(bbuf, tagNumber);
        }

        public static void EncodeApplicationUnsigned(BuildBufferBase bbuf, uint value)
        {
            new BACnetDatatypeUnsigned(value).Encode(bbuf);
        }

        public static void EncodeApplicationEnumerated(BuildBufferBase bbuf, uint value)
        {
            new BACnetDatatypeEnumerated(value).Encode(bbuf);
        }

        /// <summary>
        /// A copy of big-endian (network order) octets in the host's order, for BitConverter
        /// </summary>
        protected static byte[] NetworkToHost(byte[] b)
        {
            // The input is cloned so the caller's octets stay in network order; the copy is
            // reversed only on a little-endian host.
            byte[] res = (byte[])b.Clone();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(res);
            }
            return res;
        }

        /// <summary>
        /// For example, {0x0A, 0x1B} gives "0A1B".
        /// </summary>
        protected static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }
    }

    public class BACnetDatatypeNull : BACnetDatatype
    {
        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.NULL; }
        }

        public override byte[] ContentBytes()
        {
            return new byte[0];
        }

        public override string ToString()
        {
            return "NULL";
        }

        /// <summary>
        /// Every Null equals every other Null, which matches the constant hash code below.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is BACnetDatatypeNull;
        }

        public override int GetHashCode()
        {
            return 0;
        }
    }

    public class BACnetDatatypeBoolean : BACnetDatatype
    {
        public bool value;

        public BACnetDatatypeBoolean(bool value)
        {
            this.value = value;
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.BOOLEAN; }
        }

        /// <summary>
        /// Used for a context-tagged boolean. Unlike the application form, the context form carries
        /// its value in one contents octet.
        /// </summary>
        public override byte[] ContentBytes()
        {
            return new byte[] { (byte)(value ? 1 : 0) };
        }

        /// <summary>
        /// The application boolean carries its value in the tag, with no contents (20.2.3)
        /// </summary>
        public override void Encode(BuildBufferBase bbuf)
        {
            // 0x10 is application tag 1 with the value in the LVT bits, so true is 0x11 and false
            // is 0x10, with no contents octets.
            bbuf.AddByte(0x10 | (value ? 1 : 0));
        }

        public override int ToInt()
        {
            return value ? 1 : 0;
        }

        public override uint? ToUInt()
        {
            return value ? 1u : 0u;
        }

        public override string ToString()
        {
            return value ? "TRUE" : "FALSE";
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeBoolean o = obj as BACnetDatatypeBoolean;
            return o != null && o.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    public class BACnetDatatypeUnsigned : BACnetDatatype
    {
        public ulong value;

        public BACnetDatatypeUnsigned(ulong value)
        {
            this.value = value;
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.UNSIGNED_INT; }
        }

        public override byte[] ContentBytes()
        {
            return EncodeUnsigned(value);
        }

        /// <summary>
        /// A narrowing cast from ulong: the result equals the value only while the value fits in an
        /// int.
        /// </summary>
        public override int ToInt()
        {
            return (int)value;
        }

        public override uint? ToUInt()
        {
            return (uint)value;
        }

        public override string ToString()
        {
            return value.ToString();
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeUnsigned o = obj as BACnetDatatypeUnsigned;
            return o != null && o.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    public class BACnetDatatypeSigned : BACnetDatatype
    {
        public long value;

        public BACnetDatatypeSigned(long value)
        {
            this.value = value;
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.SIGNED_INT; }
        }

        public override byte[] ContentBytes()
        {
            return EncodeSigned(value);
        }

        public override int ToInt()
        {
            return (int)value;
        }

        public override uint? ToUInt()
        {
            // Negative values have no unsigned reading, so they give null rather than a wrapped
            // number.
            if (value < 0) return null;
            return (uint)value;
        }

        public override string ToString()
        {
            return value.ToString();
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeSigned o = obj as BACnetDatatypeSigned;
            return o != null && o.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    public class BACnetDatatypeReal : BACnetDatatype
    {
        public float value;

        public BACnetDatatypeReal(float value)
        {
            this.value = value;
        }

        /// <summary>
        /// A REAL is single precision: the value is rounded to the nearest float
        /// </summary>
        public BACnetDatatypeReal(double value) : this((float)value)
        {
        }

        /// <summary>
        /// A REAL is four octets of IEEE 754 single precision in network order; any other length is
        /// refused.
        /// </summary>
        public BACnetDatatypeReal(byte[] content)
        {
            if (content.Length != 4)
            {
                throw new ProtocolException("m2916 - REAL of length " + content.Length, null, ProtocolException.ExceptionType.Invalid);
            }
            value = BitConverter.ToSingle(NetworkToHost(content), 0);
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.REAL; }
        }

        public override byte[] ContentBytes()
        {
            // BitConverter gives host order, so on a little-endian host the octets are reversed
            // into network order; 1.0f becomes {0x3F, 0x80, 0x00, 0x00}.
            byte[] b = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            return b;
        }

        /// <summary>
        /// The cast drops the fraction toward zero: 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        public override int ToInt()
        {
            return (int)value;
        }

        public override string ToString()
        {
            // The invariant culture keeps '.' as the decimal mark whatever the host's settings.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeReal o = obj as BACnetDatatypeReal;
            // float.Equals treats NaN as equal to NaN, so a NaN value equals itself here, unlike
            // with ==.
            return o != null && o.value.Equals(value);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    public class BACnetDatatypeDouble : BACnetDatatype
    {
        public double value;

        public BACnetDatatypeDouble(double value)
        {
            this.value = value;
        }

        /// <summary>
        /// A DOUBLE is eight octets of IEEE 754 double precision in network order.
        /// </summary>
        public BACnetDatatypeDouble(byte[] content)
        {
            if (content.Length != 8)
            {
                throw new ProtocolException("m2917 - DOUBLE of length " + content.Length, null, ProtocolException.ExceptionType.Invalid);
            }
            value = BitConverter.ToDouble(NetworkToHost(content), 0);
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.DOUBLE; }
        }

        /// <summary>
        /// The same byte-order handling as REAL, over eight octets.
        /// </summary>
        public override byte[] ContentBytes()
        {
            byte[] b = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            return b;
        }

        public override int ToInt()
        {
            return (int)value;
        }

        public override string ToString()
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeDouble o = obj as BACnetDatatypeDouble;
            return o != null && o.value.Equals(value);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    public class BACnetDatatypeOctetString : BACnetDatatype
    {
        public byte[] value;

        public BACnetDatatypeOctetString(byte[] value)
        {
            this.value = value;
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.OCTET_STRING; }
        }

        public override byte[] ContentBytes()
        {
            // The array itself is returned, not a copy, so changing the returned array changes
            // this value.
            return value;
        }

        public override string ToString()
        {
            return Hex(value);
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeOctetString o = obj as BACnetDatatypeOctetString;
            // Contents are compared octet by octet. The hash below is built from the hex text of
            // the same octets, so equal values hash alike.
            return o != null && o.value.SequenceEqual(value);
        }

        public override int GetHashCode()
        {
            return Hex(value).GetHashCode();
        }
    }

    /// <summary>
    /// CharacterString. Decodes UTF-8 (ANSI X3.4), UCS-2, UCS-4 and ISO 8859-1; encodes as UTF-8 unless another set is chosen.
    /// </summary>
    public class BACnetDatatypeCharacterString : BACnetDatatype
    {
        /// <summary>
        /// The character set octet (clause 20.2.9); ANSI X3.4 is the old name of UTF-8
        /// </summary>
        public enum BACnetEncoding
        {
            /// <summary>
            /// Several names share 0, so a switch case on UTF8 also matches ANSI_X34, ANSI,
            /// ANSIX34, CHARACTER_ANSI_X34 and ENCODING_ANSI.
            /// </summary>
            UTF8 = 0,           // formerly ANSI X3.4
            ANSI_X34 = 0,
            IBM_DBCS = 1,
            JIS_X0208 = 2,
            UCS4 = 3,
            UCS2 = 4,
            ISO8859_1 = 5,
            ANSI = 0,
            ANSIX34 = 0,
            CHARACTER_ANSI_X34 = 0,
            ENCODING_ANSI = 0,
        }

        public string value;
        /// <summary>
        /// ContentBytes writes this as the first contents octet; unless a set is chosen, the string
        /// constructors use UTF-8.
        /// </summary>
        public BACnetEncoding characterSet = BACnetEncoding.UTF8;

        public BACnetDatatypeCharacterString(BACnetEncoding characterSet, string value) : this(value, characterSet)
        {
        }

        /// <summary>
        /// Length in characters
        /// </summary>
        public int Length
        {
            // Gives 0 when value has been set to null.
            get { return value == null ? 0 : value.Length; }
        }

        public BACnetDatatypeCharacterString(string value)
        {
            this.value = value ?? "";
        }

        public BACnetDatatypeCharacterString(string value, BACnetEncoding characterSet)
        {
            this.value = value ?? "";
            this.characterSet = characterSet;
        }

        /// <summary>
        /// The first contents octet is the character set and the rest are the characters, so empty
        /// contents lack even the set and are refused.
        /// </summary>
        public BACnetDatatypeCharacterString(byte[] content)
        {
            if (content.Length == 0)
            {
                throw new ProtocolException("m2918 - CharacterString without a character set", null, ProtocolException.ExceptionType.Invalid);
            }
            // An octet that has no named member still casts to the enum and falls to the default
            // case.
            characterSet = (BACnetEncoding)content[0];
            int len = content.Length - 1;
            // The characters start at offset 1 and run for len octets; UCS-2 and UCS-4 are read
            // big-endian.
            switch (characterSet)
            {
                case BACnetEncoding.UTF8:
                    value = Encoding.UTF8.GetString(content, 1, len);
                    break;
                case BACnetEncoding.UCS2:
                    value = Encoding.BigEndianUnicode.GetString(content, 1, len);
                    break;
                case BACnetEncoding.UCS4:
                    // The UTF32Encoding arguments select big-endian order and no byte-order mark.
                    value = new UTF32Encoding(true, false).GetString(content, 1, len);
                    break;
                case BACnetEncoding.ISO8859_1:
                    value = Encoding.GetEncoding(28591).GetString(content, 1, len);
                    break;
                case BACnetEncoding.IBM_DBCS:
                    // DBCS carries a 2-octet code page before the characters; show the octets as Latin-1
                    value = Encoding.GetEncoding(28591).GetString(content, Math.Min(3, content.Length), Math.Max(0, content.Length - 3));
                    break;
                default:
                    // Sets with no decoder here, such as JIS X0208 or an unknown octet, are read
                    // one octet per character as Latin-1.
                    value = Encoding.GetEncoding(28591).GetString(content, 1, len);
                    break;
            }
            // Trailing NUL characters are dropped, so padding after the text does not become part
            // of the value.
            value = value.TrimEnd('\0');
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.CHARACTER_STRING; }
        }

        public override byte[] ContentBytes()
        {
            // The byte form is chosen from characterSet; sets not listed here are written as UTF-8
            // bytes.
            byte[] chars;
            switch (characterSet)
            {
                case BACnetEncoding.UCS2:
                    chars = Encoding.BigEndianUnicode.GetBytes(value);
                    break;
                case BACnetEncoding.UCS4:
                    chars = new UTF32Encoding(true, false).GetBytes(value);
                    break;
                case BACnetEncoding.ISO8859_1:
                    chars = Encoding.GetEncoding(28591).GetBytes(value);
                    break;
                default:
                    chars = Encoding.UTF8.GetBytes(value);
                    break;
            }
            // One extra octet at the front holds the character set; for example, "AB" in UTF-8
            // gives {0x00, 0x41, 0x42}.
            byte[] res = new byte[chars.Length + 1];
            res[0] = (byte)characterSet;
            Buffer.BlockCopy(chars, 0, res, 1, chars.Length);
            return res;
        }

        public override string ToString()
        {
            return value;
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeCharacterString o = obj as BACnetDatatypeCharacterString;
            // Only the text is compared, not the character set, so "AB" in UTF-8 equals "AB" in
            // UCS-2.
            return o != null && o.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    /// <summary>
    /// BitString. bits[0] is the first bit (the most significant bit of the first data octet).
    /// </summary>
    public class BACnetDatatypeBitString : BACnetDatatype
    {
        public bool[] bits;

        public BACnetDatatypeBitString(params bool[] bits)
        {
            this.bits = bits;
        }

        public BACnetDatatypeBitString(byte[] content)
        {
            // The first octet counts the unused bits in the last octet (0..7). A lone octet means
            // an empty bit string, so its unused count must be 0.
            if (content.Length == 0 || content[0] > 7 || (content.Length == 1 && content[0] != 0))
            {
                throw new ProtocolException("m2919 - Malformed BitString", null, ProtocolException.ExceptionType.Invalid);
            }
            // For example, {0x05, 0xA0} has one data octet holding 8 - 5 = 3 bits, read from the
            // most significant end as 1, 0, 1, which gives T, F, T.
            int count = (content.Length - 1) * 8 - content[0];
            bits = new bool[count];
            for (int i = 0; i < count; i++)
            {
                bits[i] = (content[1 + i / 8] & (0x80 >> (i % 8))) != 0;
            }
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.BIT_STRING; }
        }

        public override byte[] ContentBytes()
        {
            // Rounds up to whole octets and records the spare bits. Three bits need one octet with
            // 5 unused, so {T, F, T} encodes back to {0x05, 0xA0}; an empty array gives {0x00}.
            int octets = (bits.Length + 7) / 8;
            byte[] res = new byte[octets + 1];
            res[0] = (byte)(octets * 8 - bits.Length);
            for (int i = 0; i < bits.Length; i++)
            {
                // Bit i goes into octet i / 8 at position 7 - i % 8, matching the decoder.
                if (bits[i]) res[1 + i / 8] |= (byte)(0x80 >> (i % 8));
            }
            return res;
        }

        public bool this[int i]
        {
            // Reading past the stored bits gives false instead of throwing, so absent trailing
            // flags read as clear.
            get { return i < bits.Length && bits[i]; }
        }

        public override string ToString()
        {
            return "{" + string.Join(",", bits.Select(b => b ? "T" : "F")) + "}";
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeBitString o = obj as BACnetDatatypeBitString;
            return o != null && o.bits.SequenceEqual(bits);
        }

        public override int GetHashCode()
        {
            // The hash is built from the same T/F text as ToString, so bit strings that compare
            // equal hash alike.
            return ToString().GetHashCode();
        }
    }

    /// <summary>
    /// A BACnetBinaryPV: ENUMERATED inactive (0) or active (1)
    /// </summary>
    public partial class BACnetDatatypeBinaryPV : BACnetDatatypeEnumerated
    {
        /// <summary>
        /// Inactive is 0 and active is 1; the value encodes as an ordinary enumerated.
        /// </summary>
        public BACnetDatatypeBinaryPV(bool active) : base(active ? 1u : 0u)
        {
        }

        public override string ToString()
        {
            // Values other than 0 and 1 print as their number.
            return value == 0 ? "Inactive" : value == 1 ? "Active" : base.ToString();
        }
    }

    public class BACnetDatatypeEnumerated : BACnetDatatype
    {
        public uint value;

        public BACnetDatatypeEnumerated(uint value)
        {
            this.value = value;
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.ENUMERATED; }
        }

        public override byte[] ContentBytes()
        {
            // The same minimal big-endian octets as an unsigned; for example, 3 gives {0x03}.
            return EncodeUnsigned(value);
        }

        public override int ToInt()
        {
            return (int)value;
        }

        public override uint? ToUInt()
        {
            return value;
        }

        public override string ToString()
        {
            return value.ToString();
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeEnumerated o = obj as BACnetDatatypeEnumerated;
            return o != null && o.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    /// <summary>
    /// Date. 255 in any field means "unspecified". year is the full year (1900 + octet).
    /// </summary>
    public class BACnetDatatypeDate : BACnetDatatype
    {
        public int year;        // 1900..2154, or 255 for unspecified
        public byte month;      // 1..12, 13 odd, 14 even, 255
        public byte day;        // 1..31, 32 last, 33 odd, 34 even, 255
        public byte dayOfWeek;  // 1 = Monday .. 7, 255

        public BACnetDatatypeDate(DateTime dt)
        {
            // year is kept in full; ContentBytes subtracts 1900 when encoding.
            year = dt.Year;
            month = (byte)dt.Month;
            day = (byte)dt.Day;
            // .NET numbers Sunday 0 and Monday..Saturday 1..6, while this field numbers Monday 1
            // to Sunday 7, so only Sunday needs mapping.
            dayOfWeek = (byte)(dt.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dt.DayOfWeek);
        }

        public BACnetDatatypeDate(byte[] content)
        {
            if (content.Length != 4)
            {
                throw new ProtocolException("m2920 - Date of length " + content.Length, null, ProtocolException.ExceptionType.Invalid);
            }
            // The octet counts years since 1900, so octet n gives year 1900 + n. The exception is
            // 255, which stays 255 to mark the year as unspecified.
            year = content[0] == 255 ? 255 : 1900 + content[0];
            month = content[1];
            day = content[2];
            dayOfWeek = content[3];
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.DATE; }
        }

        public override byte[] ContentBytes()
        {
            // Reverses the year mapping; the 255 marker goes back out as octet 255.
            return new byte[] { (byte)(year == 255 ? 255 : year - 1900), month, day, dayOfWeek };
        }

        public override string ToString()
        {
            // Unspecified fields print as '*'; dayOfWeek is not shown.
            return string.Format("{0}-{1}-{2}", year == 255 ? "*" : year.ToString(), month == 255 ? "*" : month.ToString("00"), day == 255 ? "*" : day.ToString("00"));
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeDate o = obj as BACnetDatatypeDate;
            return o != null && o.year == year && o.month == month && o.day == day && o.dayOfWeek == dayOfWeek;
        }

        public override int GetHashCode()
        {
            // Each field is shifted into its own byte position before the fields are combined.
            return (year << 24) ^ (month << 16) ^ (day << 8) ^ dayOfWeek;
        }
    }

    /// <summary>
    /// Time. 255 in any field means "unspecified".
    /// </summary>
    public class BACnetDatatypeTime : BACnetDatatype
    {
        public byte hour;
        public byte minute;
        public byte second;
        public byte hundredths;

        public BACnetDatatypeTime(DateTime dt)
        {
            hour = (byte)dt.Hour;
            minute = (byte)dt.Minute;
            second = (byte)dt.Second;
            // Milliseconds are truncated to hundredths: 990 ms gives 99.
            hundredths = (byte)(dt.Millisecond / 10);
        }

        public BACnetDatatypeTime(byte[] content)
        {
            if (content.Length != 4)
            {
                throw new ProtocolException("m2921 - Time of length " + content.Length, null, ProtocolException.ExceptionType.Invalid);
            }
            hour = content[0];
            minute = content[1];
            second = content[2];
            hundredths = content[3];
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.TIME; }
        }

        public override byte[] ContentBytes()
        {
            return new byte[] { hour, minute, second, hundredths };
        }

        public override string ToString()
        {
            // Each field prints as two digits, or as '*' when 255 marks it unspecified.
            Func<byte, string> f = b => b == 255 ? "*" : b.ToString("00");
            return f(hour) + ":" + f(minute) + ":" + f(second) + "." + f(hundredths);
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeTime o = obj as BACnetDatatypeTime;
            return o != null && o.hour == hour && o.minute == minute && o.second == second && o.hundredths == hundredths;
        }

        public override int GetHashCode()
        {
            return (hour << 24) ^ (minute << 16) ^ (second << 8) ^ hundredths;
        }
    }

    /// <summary>
    /// BACnetObjectIdentifier: 10-bit object type and 22-bit instance
    /// </summary>
    public class BACnetDatatypeObjectIdentifier : BACnetDatatype, IComparable<BACnetDatatypeObjectIdentifier>, IComparable
    {
        /// <summary>
        /// The type occupies the top 10 bits of the encoded value and the instance the low 22.
        /// </summary>
        public OBJECT_TYPE objectType;
        public uint objectInstance;

        /// <summary>
        /// The identifier itself (callers reach it as x.objectID, as they do through a BACnetPropertyObjectIdentifier)
        /// </summary>
        public BACnetDatatypeObjectIdentifier objectID
        {
            // Returning this lets code written for a property wrapper also work on the bare
            // identifier.
            get { return this; }
        }

        /// <summary>
        /// useTestAppInstanceNumber (the diagnostics name this flag so, and give false): true also refuses the wildcard instance
        /// 4194303; false accepts it (e.g. for a wildcard ReadProperty). Out-of-range values are always refused.
        /// </summary>
        public BACnetDatatypeObjectIdentifier(OBJECT_TYPE objectType, uint objectInstance, bool useTestAppInstanceNumber)
        {
            // The type must fit in 10 bits and the instance in 22. The third flag also excludes
            // the largest instance, which is otherwise allowed.
            if ((uint)objectType > BACNET_MAX_OBJECT_TYPE || objectInstance > BACNET_MAX_INSTANCE || (useTestAppInstanceNumber && objectInstance == BACNET_MAX_INSTANCE))
            {
                throw new ProgrammingException("m2922 - Illegal object identifier " + objectType + ":" + objectInstance, null);
            }
            this.objectType = objectType;
            this.objectInstance = objectInstance;
        }

        public BACnetDatatypeObjectIdentifier(OBJECT_TYPE objectType, uint objectInstance) : this(objectType, objectInstance, false)
        {
        }

        public BACnetDatatypeObjectIdentifier(byte[] content)
        {
            if (content.Length != 4)
            {
                throw new ProtocolException("m2923 - ObjectIdentifier of length " + content.Length, null, ProtocolException.ExceptionType.Invalid);
            }
            // The octets are combined big-endian, with the type in the top 10 bits and the
            // instance in the low 22. For example, {0x02, 0x00, 0x04, 0xD2} gives type 8, instance
            // 1234.
            uint v = (uint)(content[0] << 24 | content[1] << 16 | content[2] << 8 | content[3]);
            objectType = (OBJECT_TYPE)(v >> 22);
            objectInstance = v & BACNET_MAX_INSTANCE;
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.OBJECT_ID; }
        }

        public uint encodedValue
        {
            // The inverse of decoding: type 8, instance 1234 gives 0x020004D2. The mask keeps an
            // out-of-range instance from spilling into the type bits.
            get { return ((uint)objectType << 22) | (objectInstance & BACNET_MAX_INSTANCE); }
        }

        public override byte[] ContentBytes()
        {
            uint v = encodedValue;
            return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        public override int ToInt()
        {
            return (int)objectInstance;
        }

        public override uint? ToUInt()
        {
            return objectInstance;
        }

        public override string ToString()
        {
            // Types below 128 use their enum description, with spaces turned into hyphens; higher
            // type numbers print as digits.
            string t = ((uint)objectType < 128) ? EnumToDescription(objectType).Replace(' ', '-') : ((uint)objectType).ToString();
            return t + ":" + objectInstance;
        }

        /// <summary>
        /// Equal to an identifier, or to an Object_Identifier property holding one, of the same type and instance
        /// </summary>
        public override bool Equals(object obj)
        {
            // A BACnetPropertyObjectIdentifier is unwrapped through its objectID, so an identifier
            // can equal such a property when type and instance match.
            BACnetDatatypeObjectIdentifier o = obj as BACnetDatatypeObjectIdentifier ?? (obj as BACnetPropertyObjectIdentifier)?.objectID;
            return o != null && o.objectType == objectType && o.objectInstance == objectInstance;
        }

        public override int GetHashCode()
        {
            // Each type and instance pair gives its own encoded value, so equal identifiers hash
            // alike.
            return (int)encodedValue;
        }

        public int CompareTo(BACnetDatatypeObjectIdentifier other)
        {
            if (other == null) return 1;
            // Because the type sits in the high bits, this orders by type first and by instance
            // within a type.
            return encodedValue.CompareTo(other.encodedValue);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as BACnetDatatypeObjectIdentifier);
        }
    }

    /// <summary>
    /// Data we keep as encoded octets: a context-tagged primitive (contents only), or constructed data between an
    /// opening and closing tag (the inner encoding, tags included)
    /// </summary>
    public class BACnetDatatypeRaw : BACnetDatatype
    {
        /// <summary>
        /// For constructed data, the opening tag number; for a context primitive, its context tag;
        /// for an application type with no case in DecodeContents, that type number.
        /// </summary>
        public int tagNumber;
        /// <summary>
        /// True when content holds the inner encoding between an opening and a closing tag; false
        /// when it holds a primitive's contents.
        /// </summary>
        public bool constructed;
        public byte[] content;

        public BACnetDatatypeRaw(int tagNumber, bool constructed, byte[] content)
        {
            this.tagNumber = tagNumber;
            this.constructed = constructed;
            this.content = content;
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            // The stored number is given back as an application tag even when it came from a
            // context tag.
            get { return (BACNET_APPLICATION_TAG)tagNumber; }
        }

        public override byte[] ContentBytes()
        {
            return content;
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // Raw data is written in context form under its own tag number: constructed data
            // between opening and closing tags, primitives with the class bit set.
            EncodeContext(bbuf, tagNumber);
        }

        public override void EncodeContext(BuildBufferBase bbuf, int tag)
        {
            // Constructed data is written between opening and closing tags with the stored octets
            // unchanged, so a Raw made by DecodeApplication re-encodes to the same octets.
            if (constructed)
            {
                BACnetTag.EncodeOpening(bbuf, tag);
                bbuf.AddBytes(content);
                BACnetTag.EncodeClosing(bbuf, tag);
            }
            else
            {
                base.EncodeContext(bbuf, tag);
            }
        }

        /// <summary>
        /// For constructed data: the application-tagged values inside (context-tagged ones stay raw)
        /// </summary>
        public List<BACnetDatatype> DecodeInner()
        {
            // A fresh buffer over the stored octets is read to its end (-1 means no closing tag to
            // stop at). Nested constructed data comes back as further Raw values.
            return DecodeApplicationList(new BuildBufferBase(content, 0, content.Length), -1);
        }

        public override string ToString()
        {
            if (constructed)
            {
                // If the inner octets do not decode, the ProtocolException is swallowed and the
                // hex form below is used instead.
                try
                {
                    return "{" + string.Join(", ", DecodeInner().Select(d => d.ToString())) + "}";
                }
                catch (ProtocolException)
                {
                }
            }
            // For example, a context [2] primitive holding {0x05} prints as "[2]05".
            return "[" + tagNumber + "]" + Hex(content);
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeRaw o = obj as BACnetDatatypeRaw;
            // Tag number, form and octets must all match. The hash is built from the hex text of
            // the octets and the tag number, so it agrees with this test.
            return o != null && o.tagNumber == tagNumber && o.constructed == constructed && o.content.SequenceEqual(content);
        }

        public override int GetHashCode()
        {
            return Hex(content).GetHashCode() ^ tagNumber;
        }
    }

    /// <summary>
    /// BACnetTimeStamp (clause 21): a CHOICE of [0] time, [1] sequence number, [2] date-time
    /// </summary>
    public partial class BACnetTimeStampChoice
    {
        /// <summary>
        /// These numbers match the context tags of the CHOICE.
        /// </summary>
        public enum TIMESTAMP_CHOICE
        {
            TIME = 0,
            SEQUENCE_NUMBER = 1,
            DATE_TIME = 2,
        }

        /// <summary>
        /// Chooses how the entries of values are to be read.
        /// </summary>
        public TIMESTAMP_CHOICE choice;
        /// <summary>
        /// The time, the sequence number (unsigned) or, for a date-time, the date followed by the time
        /// </summary>
        public List<BACnetDatatype> values = new List<BACnetDatatype>();

        public override string ToString()
        {
            return choice + " " + string.Join(" ", values);
        }
    }

    /// <summary>
    /// BACnetRecipient (clause 21): [0] device, or [1] address. Only the device form is built here.
    /// </summary>
    public partial class BACnetRecipient
    {
        public BACnetDatatypeObjectIdentifier device;

        public BACnetRecipient(BACnetDatatypeObjectIdentifier device)
        {
            this.device = device;
        }

        public void Encode(BuildBufferBase bbuf)
        {
            // The address form is used only when no device is set and an address is. Otherwise the
            // device is written as context tag [0].
            if (device == null && address != null)
            {
                EncodeAddress(bbuf);
                return;
            }
            device.EncodeContext(bbuf, 0);
        }

        public override string ToString()
        {
            return "" + device;
        }
    }

    /// <summary>
    /// BACnetDestination (clause 21), an entry of a Recipient_List: every day, all day, to the recipient, with its process
    /// identifier, confirmed or not, for all transitions. Encoded as its sequence of fields.
    /// </summary>
    public class BACnetDestination : BACnetDatatype
    {
        /// <summary>
        /// Seven day flags, all set by default, so every day is valid.
        /// </summary>
        public bool[] validDays = { true, true, true, true, true, true, true };
        /// <summary>
        /// Only the time of day is used; BACnetDatatypeTime keeps hour, minute, second and
        /// hundredths and drops the date part. The window starts at 00:00:00.00.
        /// </summary>
        public BACnetDatatypeTime fromTime = new BACnetDatatypeTime(new DateTime(2000, 1, 1, 0, 0, 0));
        /// <summary>
        /// 990 ms becomes 99 hundredths, so the window ends at 23:59:59.99, the last time of day
        /// these fields can hold.
        /// </summary>
        public BACnetDatatypeTime toTime = new BACnetDatatypeTime(new DateTime(2000, 1, 1, 23, 59, 59, 990));
        public BACnetRecipient recipient;
        public uint processIdentifier;
        public bool issueConfirmedNotifications;
        /// <summary>
        /// Three transition flags, all set by default.
        /// </summary>
        public bool[] transitions = { true, true, true };

        public BACnetDestination(BACnetRecipient recipient, uint processIdentifier, bool issueConfirmedNotifications)
        {
            this.recipient = recipient;
            this.processIdentifier = processIdentifier;
            this.issueConfirmedNotifications = issueConfirmedNotifications;
        }

        /// <summary>
        /// A constructed value has no application tag of its own
        /// </summary>
        public override BACNET_APPLICATION_TAG applicationTag
        {
            // Throwing here keeps the base Encode, which needs an application tag, from being
            // used; this class overrides Encode instead.
            get { throw new ProgrammingException("m2997 - BACnetDestination is constructed, it has no application tag"); }
        }

        public override byte[] ContentBytes()
        {
            // Encodes into a fresh buffer and returns its octets: the whole field sequence, tags
            // included.
            BuildBufferBase b = new BuildBufferBase();
            Encode(b);
            return b.ToArray();
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // Fields are written in order as a sequence: valid days, from-time, to-time,
            // recipient, process identifier, confirmed flag and transitions. The recipient carries
            // its own context tag, and the rest carry application tags.
            new BACnetDatatypeBitString(validDays).Encode(bbuf);
            fromTime.Encode(bbuf);
            toTime.Encode(bbuf);
            recipient.Encode(bbuf);
            new BACnetDatatypeUnsigned(processIdentifier).Encode(bbuf);
            new BACnetDatatypeBoolean(issueConfirmedNotifications).Encode(bbuf);
            new BACnetDatatypeBitString(transitions).Encode(bbuf);
        }

        public override string ToString()
        {
            return "{" + recipient + ", process " + processIdentifier + (issueConfirmedNotifications ? ", confirmed" : ", unconfirmed") + "}";
        }
    }
}
