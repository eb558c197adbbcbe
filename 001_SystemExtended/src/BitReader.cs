/*
 * Reads strings and numbers from a binary stream on top of BinaryReader, and pairs each string
 * reader with a BTF variant that returns the same characters in reversed order. The string reads
 * that take a length clamp it to the bytes left in the stream, so near the end they return shorter
 * results instead of throwing, and a length of zero or less reads nothing. Each numeric read
 * checks the Endian property on every call. SystemDefault defers to BinaryReader, and any other
 * value reverses the bytes before converting them, so the property can be switched between reads
 * of data that mixes byte orders.
 */
using System;
using System.IO;
using System.Text;

namespace System.Extended
{
    public class BitReader : BinaryReader
    {
        /// <summary>
        /// Starts as SystemDefault, but both constructors overwrite it with the caller's value.
        /// </summary>
        private Endian _endian = Endian.SystemDefault;
        public Endian Endian { get { return this._endian; } set { this._endian = value; } }

        /// <summary>
        /// Opens an existing file with read-write access and sharing; FileMode.Open throws if the
        /// file is missing. The reader owns the FileStream, and BinaryReader closes it when the
        /// reader is disposed.
        /// </summary>
        public BitReader(string fileName, Endian endian) : base(new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) {
            this.Endian = endian;
        }

        public BitReader(Stream stream, Endian endian) : base(stream) {
            this.Endian = endian;
        }

        /// <summary>
        /// Treats one byte as one character with the same code, 0 to 255, instead of decoding
        /// through the reader's encoding as BinaryReader does.
        /// </summary>
        public override char ReadChar()
        {
            return Convert.ToChar(this.ReadByte());
        }
        public override char[] ReadChars(int count)
        {
            // Clamps count to the bytes left, so near the end of the stream fewer characters come
            // back instead of an exception. ASCII decoding turns each byte above 0x7F into '?'.
            int stLen = (int)(this.BaseStream.Length - this.BaseStream.Position);
            if (stLen < count) {
                return Encoding.ASCII.GetChars(this.ReadBytes(stLen));
            } else {
                return Encoding.ASCII.GetChars(this.ReadBytes(count));
            }
        }
        /// <summary>
        /// Does the same clamped ASCII read as ReadChars, then reverses the array, so bytes
        /// 'a','b','c' give 'c','b','a'.
        /// </summary>
        public char[] ReadBTFChars(int count)
        {
            int stLen = (int)(this.BaseStream.Length - this.BaseStream.Position);
            char[] val;
            if (stLen < count) {
                val = Encoding.ASCII.GetChars(this.ReadBytes(stLen));
            } else {
                val = Encoding.ASCII.GetChars(this.ReadBytes(count));
            }
            Array.Reverse(val);
            return val;
        }
        public override string ReadString()
        {
            StringBuilder tmpStr = new StringBuilder();
            char buf;
            for (long pos = this.BaseStream.Position, stLen = this.BaseStream.Length; pos != stLen && (buf = Convert.ToChar(this.ReadByte())) >= '\0' && buf <= '\udddd'; pos++)
            {
                tmpStr.Append(buf);
            }
            return tmpStr.ToString();
        }
        public string ReadBTFString()
        {
            char buf;
            long pos = this.BaseStream.Position, mpos = pos, stLen = this.BaseStream.Length;
            int ct = 0;
            // The first pass only counts bytes up to the end of the stream, using the same range
            // test as ReadString. The position is then restored to pos so the counted bytes can be
            // read again as one block and reversed.
            while (mpos != stLen && (buf = Convert.ToChar(this.ReadByte())) >= '\0' && buf <= '\udddd') {
                ct++;
                mpos++;
            }
            if (ct == 0 && mpos == stLen) {
                ct = (int)(stLen - mpos);
            }
            this.BaseStream.Position = pos;
            char[] val = Encoding.ASCII.GetChars(this.ReadBytes(ct));
            Array.Reverse(val);
            return new string(val);
        }
        public string ReadString(int length)
        {
            return this.ReadString(length, Encoding.ASCII);
        }
        public string ReadBTFString(int length)
        {
            return this.ReadBTFString(length, Encoding.ASCII);
        }
        /// <summary>
        /// Decodes with the given encoding, so the number of characters can differ from the number
        /// of bytes. The stream always advances by the smaller of length and the bytes left.
        /// </summary>
        public string ReadString(int length, Encoding encoding)
        {
            if (length <= 0) {
                return string.Empty;
            }
            int stLen = (int)(this.BaseStream.Length - this.BaseStream.Position);
            if (stLen < length) {
                return encoding.GetString(this.ReadBytes(stLen));
            } else {
                return encoding.GetString(this.ReadBytes(length));
            }
        }
        /// <summary>
        /// Reverses the decoded characters, not the bytes, so bytes "abc" with length 3 give "cba".
        /// </summary>
        public string ReadBTFString(int length, Encoding encoding)
        {
            if (length <= 0) {
                return string.Empty;
            }
            int stLen = (int)(this.BaseStream.Length - this.BaseStream.Position);
            char[] val;
            if (stLen < length) {
                val = encoding.GetChars(this.ReadBytes(stLen));
            } else {
                val = encoding.GetChars(this.ReadBytes(length));
            }
            Array.Reverse(val);
            return new string(val);
        }
        public string ReadCString()
        {
            return this.ReadCString('\0');
        }
        public string ReadBTFCString()
        {
            return this.ReadBTFCString('\0');
        }
        /// <summary>
        /// Reads byte by byte until it meets the terminator or the end of the stream. The
        /// terminator is consumed but not returned, so bytes 'a','b',0,'c' give "ab" and leave the
        /// stream on 'c'.
        /// </summary>
        public string ReadCString(char terminator)
        {
            StringBuilder tmpStr = new StringBuilder();
            char buf;
            for (long pos = this.BaseStream.Position, stLen = this.BaseStream.Length; pos != stLen && (buf = Convert.ToChar(this.ReadByte())) != terminator; pos++)
            {
                tmpStr.Append(buf);
            }
            return tmpStr.ToString();
        }
        public string ReadBTFCString(char terminator)
        {
            // The first pass consumes bytes up to and including the terminator while ct counts the
            // bytes before it. pos reaches stLen only when no terminator was found, and the skip
            // past the terminator below relies on that.
            long pos = this.BaseStream.Position, mpos = pos, stLen = this.BaseStream.Length;
            int ct = 0;
            for (; pos != stLen && Convert.ToChar(this.ReadByte()) != terminator; pos++)
            {
                ct++;
            }
            // An empty result comes back when the first byte is the terminator, which has already
            // been consumed here, or when the stream is already at its end.
            if (ct == 0) {
                return string.Empty;
            }
            // Rewinds to the start and reads the counted bytes again as one block, so
            // 'a','b','c',0 gives "cba" and leaves the stream after the 0.
            this.BaseStream.Position = mpos;
            char[] val = Encoding.ASCII.GetChars(this.ReadBytes(ct));
            // Steps past the terminator, if one was found, so that the next read starts after it.
            if (pos != stLen) this.BaseStream.Position += 1;
            Array.Reverse(val);
            return new string(val);
        }
        public string ReadCString(int length)
        {
            return this.ReadCString(length, Encoding.ASCII, '\0');
        }
        public string ReadBTFCString(int length)
        {
            return this.ReadBTFCString(length, Encoding.ASCII, '\0');
        }
        public string ReadCString(int length, Encoding encoding)
        {
            return this.ReadCString(length, encoding, '\0');
        }
        public string ReadBTFCString(int length, Encoding encoding)
        {
            return this.ReadBTFCString(length, encoding, '\0');
        }
        /// <summary>
        /// Always consumes the whole block of length bytes, clamped to what is left, and cuts the
        /// text at the first terminator inside it. For example, length 8 over "abc\0xyz\0" gives
        /// "abc" and advances 8 bytes.
        /// </summary>
        public string ReadCString(int length, Encoding encoding, char terminator)
        {
            if (length <= 0) {
                return string.Empty;
            }
            int stLen = (int)(this.BaseStream.Length - this.BaseStream.Position);
            if (stLen < length) {
                length = stLen;
            }
            byte[] tmpBuf = this.ReadBytes(length);
            for (int ct = 0; ct < length; ct++)
            {
                if (tmpBuf[ct] == terminator) {
                    return encoding.GetString(tmpBuf, 0, ct);
                }
            }
            return encoding.GetString(tmpBuf);
        }
        public string ReadBTFCString(int length, Encoding encoding, char terminator)
        {
            if (length <= 0) {
                return string.Empty;
            }
            int stLen = (int)(this.BaseStream.Length - this.BaseStream.Position);
            if (stLen < length) {
                length = stLen;
            }
            byte[] tmpBuf = this.ReadBytes(length);
            // Reverses the bytes before decoding, then scans from the highest index down, which is
            // the block's original first byte, so the match found is the terminator nearest the
            // block's start. Over "abc\0xyz" with length 7, the reversed bytes are "zyx\0cba", the
            // match is at index 3, and the bytes after it decode to "cba".
            Array.Reverse(tmpBuf);
            for (int ct = length - 1; ct >= 0; ct--)
            {
                if (tmpBuf[ct] == terminator) {
                    return encoding.GetString(tmpBuf, ct + 1, length - ct - 1);
                }
            }
            return encoding.GetString(tmpBuf);
        }
        /// <summary>
        /// Any Endian value other than SystemDefault reverses the bytes, because BitConverter reads
        /// them in the host's order. On a little-endian host, bytes 01 02 give 513 by default and
        /// 258 when reversed. Every numeric reader below follows the same pattern.
        /// </summary>
        public override short ReadInt16()
        {
            if (this.Endian == Endian.SystemDefault) {
                return base.ReadInt16();
            } else {
                // If fewer than two bytes remain, ReadBytes returns a shorter array and
                // BitConverter throws an ArgumentException, where the base reader throws
                // EndOfStreamException. The wider readers below behave the same way.
                byte[] buffer = this.ReadBytes(2);
                Array.Reverse(buffer);
                return BitConverter.ToInt16(buffer, 0);
            }
        }

        public override int ReadInt32()
        {
            if (this.Endian == Endian.SystemDefault) {
                return base.ReadInt32();
            } else {
                byte[] buffer = this.ReadBytes(4);
                Array.Reverse(buffer);
                return BitConverter.ToInt32(buffer, 0);
            }
        }
        public override long ReadInt64()
        {
            if (this.Endian == Endian.SystemDefault) {
                return base.ReadInt64();
            } else {
                byte[] buffer = this.ReadBytes(8);
                Array.Reverse(buffer);
                return BitConverter.ToInt64(buffer, 0);
            }
        }

        public override ushort ReadUInt16()
        {
            if (this.Endian == Endian.SystemDefault) {
                return base.ReadUInt16();
            } else {
                byte[] buffer = this.ReadBytes(2);
                Array.Reverse(buffer);
                return BitConverter.ToUInt16(buffer, 0);
            }
        }

        public override uint ReadUInt32()
        {
            if (this.Endian == Endian.SystemDefault) {
                return base.ReadUInt32();
            } else {
                byte[] buffer = this.ReadBytes(4);
                Array.Reverse(buffer);
                return BitConverter.ToUInt32(buffer, 0);
            }
        }

        public override ulong ReadUInt64()
        {
            if (this.Endian == Endian.SystemDefault) {
                return base.ReadUInt64();
            } else {
                byte[] buffer = this.ReadBytes(8);
                Array.Reverse(buffer);
                return BitConverter.ToUInt64(buffer, 0);
            }
        }

        public override float ReadSingle()
        {
            if (this.Endian == Endian.SystemDefault) {
                return base.ReadSingle();
            } else {
                byte[] buffer = this.ReadBytes(4);
                Array.Reverse(buffer);
                return BitConverter.ToSingle(buffer, 0);
            }
        }

        public override double ReadDouble()
        {
            if (this.Endian == Endian.SystemDefault) {
                return base.ReadDouble();
            } else {
                byte[] buffer = this.ReadBytes(8);
                Array.Reverse(buffer);
                return BitConverter.ToDouble(buffer, 0);
            }
        }
    }
}
