/*
 * Writes binary data to a stream or to an existing file, picking the byte order for every integer
 * and floating-point write from the Endian property at the time of the call. Strings are written
 * as raw characters without BinaryWriter's length prefix. Fixed-length overloads truncate or
 * zero-pad so a field keeps a set size, and the WriteBTFString variants write a string's
 * characters in reverse order.
 */
using System;
using System.IO;

namespace System.Extended {

    public class BitWriter : BinaryWriter {

        private Endian _endian;
        public Endian Endian {
            get { return _endian; }
            set { _endian = value; }
        }

        public BitWriter(string fileName, Endian endian)
            : base(new FileStream(fileName, System.IO.FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) {
            this.Endian = endian;
        } // Constructor.

        public BitWriter(Stream stream, Endian endian) : base(stream) {
            this.Endian = endian;
        } // Constructor.

        public override void Write(string value) {
            // Only the characters are written, without the length prefix the base string overload
            // adds, so a reader must know the length some other way.
            base.Write(value.ToCharArray());
        }

        public void WriteBTFString(string value) {
            char[] chars = value.ToCharArray();
            // Reversal means "abc" is written as "cba".
            Array.Reverse(chars);
            base.Write(chars);
        }

        public void Write(string value, int length) {
            // With length 5, "abcdefg" writes "abcde", and "abc" writes "abc" followed by two zero
            // bytes. Padding counts characters, so the total is exactly length bytes only when
            // each character encodes to one byte.
            if (value.Length > length) base.Write(value.Substring(0, length).ToCharArray());
            else if (value.Length < length) {
                base.Write(value.ToCharArray());
                base.Write(new Byte[length - value.Length]);
            } else base.Write(value.ToCharArray());
        } // Write.

        public void WriteBTFString(string value, int length) {
            char[] chars = value.ToCharArray();
            Array.Reverse(chars);
            // The slice is taken from the reversed array, so truncation keeps the end of the
            // original: "abcd" with length 2 writes "dc".
            if (value.Length > length) base.Write(chars, 0, length);
            else if (value.Length < length) {
                base.Write(chars);
                base.Write(new Byte[length - value.Length]);
            } else base.Write(chars);
        } // WriteBTFString.

        public void Write(Byte[] buffer, int length) {
            // Raw bytes follow the same truncate-or-pad rule: 6 bytes with length 4 keeps the
            // first 4, and 2 bytes gains 2 zero bytes.
            if (buffer.Length > length) base.Write(buffer, 0, length);
            else if (buffer.Length < length) {
                base.Write(buffer);
                base.Write(new Byte[length - buffer.Length]);
            } else base.Write(buffer);
        } // Write.

        public override void Write(Int16 value) {
            // BinaryWriter already writes little-endian, so only other Endian values take the
            // reversing path.
            if (this.Endian == Endian.Little) base.Write(value);
            else {
                // BitConverter returns bytes in host order, so on a little-endian host reversing
                // them gives big-endian: 0x0102 is written as 01 02.
                Byte[] bytes = BitConverter.GetBytes(value);
                Array.Reverse(bytes);
                // This resolves to the inherited byte-array overload, which writes the array
                // unchanged.
                this.Write(bytes);
            }
        } // Write.

        public override void Write(Int32 value) {
            if (this.Endian == Endian.Little) base.Write(value);
            else {
                Byte[] bytes = BitConverter.GetBytes(value);
                // For example, 0x01020304 is written as 01 02 03 04.
                Array.Reverse(bytes);
                this.Write(bytes);
            }
        } // Write.

        public override void Write(Int64 value) {
            if (this.Endian == Endian.Little) base.Write(value);
            else {
                Byte[] bytes = BitConverter.GetBytes(value);
                Array.Reverse(bytes);
                this.Write(bytes);
            }
        } // Write.

        public override void Write(UInt16 value) {
            if (this.Endian == Endian.Little) base.Write(value);
            else {
                Byte[] bytes = BitConverter.GetBytes(value);
                Array.Reverse(bytes);
                this.Write(bytes);
            }
        } // Write.

        public override void Write(UInt32 value) {
            if (this.Endian == Endian.Little) base.Write(value);
            else {
                Byte[] bytes = BitConverter.GetBytes(value);
                Array.Reverse(bytes);
                this.Write(bytes);
            }
        } // Write.

        public override void Write(UInt64 value) {
            if (this.Endian == Endian.Little) base.Write(value);
            else {
                Byte[] bytes = BitConverter.GetBytes(value);
                Array.Reverse(bytes);
                this.Write(bytes);
            }
        } // Write.

        public override void Write(Single value) {
            if (this.Endian == Endian.Little) base.Write(value);
            else {
                Byte[] bytes = BitConverter.GetBytes(value);
                // IEEE 754 bytes are reversed the same way, so 1.0f is written as 3F 80 00 00.
                Array.Reverse(bytes);
                this.Write(bytes);
            }
        } // Write.

        public override void Write(Double value) {
            if (this.Endian == Endian.Little) base.Write(value);
            else {
                Byte[] bytes = BitConverter.GetBytes(value);
                // 1.0 is written as 3F F0 00 00 00 00 00 00.
                Array.Reverse(bytes);
                this.Write(bytes);
            }
        } // Write.
    }
}
