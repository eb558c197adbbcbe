/*
 * Checks BitWriter and BitReader against known byte layouts: numbers in either byte order, strings
 * with and without a fixed field length, zero-terminated strings, and the BTF forms, which store
 * text reversed. Each test writes to or reads from a temporary file or a memory stream and
 * compares the result with bytes built by hand.
 */
using System;
using System.Extended;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    public class BitTests
    {
        [Fact]
        public void WriterPutsValuesIntoAFileInItsByteOrder()
        {
            string file = Path.GetTempFileName();
            using (BitWriter writer = new BitWriter(file, Endian.Big))
            {
                // In Big order 0x01020304 becomes 1, 2, 3, 4; "ab" is written bare, with no length
                // or terminator, and "xyz" in a 4-byte field gets one zero of padding.
                writer.Write(0x01020304);
                writer.Write("ab");
                writer.Write("xyz", 4);
            }
            Assert.Equal(new byte[] { 1, 2, 3, 4, (byte)'a', (byte)'b', (byte)'x', (byte)'y', (byte)'z', 0 }, File.ReadAllBytes(file));
            File.Delete(file);
        }

        [Fact]
        public void ReaderAtSystemDefaultReadsWhatBinaryWriterWrote()
        {
            string file = Path.GetTempFileName();
            // BinaryWriter always writes little-endian, so this test expects SystemDefault to mean
            // that order on the machine it runs on; the bytes of "name\0rest" follow with no
            // terminator.
            using (BinaryWriter writer = new BinaryWriter(File.OpenWrite(file)))
            {
                writer.Write(0xA1B2C3D4);
                writer.Write(Encoding.ASCII.GetBytes("name\0rest"));
            }
            using (BitReader reader = new BitReader(file, Endian.SystemDefault))
            {
                Assert.Equal(0xA1B2C3D4, reader.ReadUInt32());
                // ReadCString stops at the zero and consumes it, so ReadString then reads "rest"
                // up to the stream end.
                Assert.Equal("name", reader.ReadCString());
                Assert.Equal("rest", reader.ReadString());
            }
            File.Delete(file);
        }

        [Theory]
        [InlineData(Endian.Little)]
        [InlineData(Endian.Big)]
        public void EveryWidthIsWrittenInTheByteOrderAndReadBack(Endian endian)
        {
            MemoryStream stream = new MemoryStream();
            BitWriter writer = new BitWriter(stream, endian);
            writer.Write((short)-2);
            writer.Write(-3);
            writer.Write(-4L);
            writer.Write((ushort)0x0102);
            writer.Write(0x01020304u);
            writer.Write(0x0102030405060708ul);
            writer.Write(1.5f);
            writer.Write(-2.25);

            // BitConverter yields host order and only Big is reversed, so these expected bytes
            // assume a little-endian host.
            byte[][] expected = {
                BitConverter.GetBytes((short)-2), BitConverter.GetBytes(-3), BitConverter.GetBytes(-4L),
                BitConverter.GetBytes((ushort)0x0102), BitConverter.GetBytes(0x01020304u),
                BitConverter.GetBytes(0x0102030405060708ul), BitConverter.GetBytes(1.5f), BitConverter.GetBytes(-2.25)
            };
            MemoryStream bytes = new MemoryStream();
            foreach (byte[] value in expected)
            {
                if (endian == Endian.Big)
                    Array.Reverse(value);
                bytes.Write(value, 0, value.Length);
            }
            Assert.Equal(bytes.ToArray(), stream.ToArray());

            stream.Position = 0;
            BitReader reader = new BitReader(stream, endian);
            Assert.Equal(-2, reader.ReadInt16());
            Assert.Equal(-3, reader.ReadInt32());
            Assert.Equal(-4L, reader.ReadInt64());
            Assert.Equal(0x0102, reader.ReadUInt16());
            Assert.Equal(0x01020304u, reader.ReadUInt32());
            Assert.Equal(0x0102030405060708ul, reader.ReadUInt64());
            Assert.Equal(1.5f, reader.ReadSingle());
            Assert.Equal(-2.25, reader.ReadDouble());
        }

        [Fact]
        public void FixedLengthFieldsAreCutOrPaddedWithZeros()
        {
            MemoryStream stream = new MemoryStream();
            BitWriter writer = new BitWriter(stream, Endian.Little);
            // Traced: "abcdef" is cut to "abc", "ab" is padded to "ab\0", the bytes are cut to 1,
            // 2 and padded to 5, 0, 0. The BTF strings go in reversed: "abcd" in 2 bytes keeps
            // "dc", and "ab" in 3 becomes "ba\0".
            writer.Write("abcdef", 3);
            writer.Write("ab", 3);
            writer.Write(new byte[] { 1, 2, 3, 4 }, 2);
            writer.Write(new byte[] { 5 }, 3);
            writer.WriteBTFString("abc");
            writer.WriteBTFString("abcd", 2);
            writer.WriteBTFString("ab", 3);
            Assert.Equal(Encoding.ASCII.GetBytes("abcab\0\u0001\u0002\u0005\0\0cbadcba\0"), stream.ToArray());
        }

        [Fact]
        public void FixedLengthReadsStopAtTheFieldAndTheStreamEnd()
        {
            BitReader reader = Reader("ab\0cdefghXY");
            // A fixed read of 4 consumes "ab\0c" even though the text ends at the zero, which the
            // position check confirms.
            Assert.Equal("ab", reader.ReadCString(4));
            Assert.Equal(4, reader.BaseStream.Position);
            Assert.Equal("def", reader.ReadString(3));
            Assert.Equal(string.Empty, reader.ReadString(0));
            Assert.Equal('g', reader.ReadChar());
            // "hX" read backwards gives "Xh"; ReadChars then asks for 5 but only 'Y' is left, so
            // reads end at the stream end without failing.
            Assert.Equal("Xh", reader.ReadBTFString(2));
            Assert.Equal(new[] { 'Y' }, reader.ReadChars(5));

            reader = Reader("AB\0CDEF");
            Assert.Equal("BA", reader.ReadBTFCString(4));
            // Only "DEF" remains for a 9-byte field, so the read stops there and reverses it.
            Assert.Equal("FED", reader.ReadBTFCString(9));
            Assert.Equal("zyx", Reader("xyz").ReadBTFCString(3, Encoding.ASCII, ';'));
        }

        [Fact]
        public void CStringsEndAtTheirTerminator()
        {
            BitReader reader = Reader("one\0two;three");
            Assert.Equal("one", reader.ReadCString());
            Assert.Equal("two", reader.ReadCString(';'));
            // The last string has no terminator and ends with the stream.
            Assert.Equal("three", reader.ReadCString());

            reader = Reader("abc\0de");
            Assert.Equal("cba", reader.ReadBTFCString());
            Assert.Equal("ed", reader.ReadBTFCString());
        }

        [Fact]
        public void BtfReadsReverseTheText()
        {
            BitReader reader = Reader("abcdef");
            Assert.Equal(new[] { 'b', 'a' }, reader.ReadBTFChars(2));
            Assert.Equal("fedc", reader.ReadBTFString());
            // At the stream end a BTF read gives an empty array, not an error.
            Assert.Equal(new char[0], reader.ReadBTFChars(2));
        }

        private static BitReader Reader(string text)
        {
            return new BitReader(new MemoryStream(Encoding.ASCII.GetBytes(text)), Endian.Big);
        }
    }
}
