/*
 * Decodes TIFF LZW: Read copies from the pending buffer and calls decodeNext when it runs dry.
 * decodeNext takes one code from readCode, writes its string into pending with emit and extends
 * the string table with add. Each table entry is a prefix code plus a last byte, so a string is
 * rebuilt by walking prefixes back to a root byte. All decoder state sits in fields and carries
 * over between Read calls.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace CALTADEX.ImageKit.Internal
{
    /// <summary>
    /// TIFF LZW (compression 5) decoder: 9 to 12 bit codes, most significant bit first, Clear 256,
    /// EndOfInformation 257, the code width growing one code early as TIFF 6 lays down. Reads the
    /// compressed bytes from the current position of the inner stream, which stays open.
    /// Only CompressionMode.Decompress is supported.
    /// </summary>
    public class LzwCompressionStream : Stream
    {
        const int Clear = 256, EndOfInformation = 257, MaxCodes = 4096;

        readonly Stream inner;
        readonly short[] prefix = new short[MaxCodes];
        readonly byte[] suffix = new byte[MaxCodes];
        readonly byte[] first = new byte[MaxCodes];
        readonly byte[] pending = new byte[MaxCodes];
        int pendingStart, pendingEnd;
        /// <summary>
        /// next is the first free code; old is the previous code, -1 until one is decoded, so the
        /// first code adds no entry.
        /// </summary>
        int next = 258, width = 9, old = -1;
        int bitBuffer, bitCount;
        bool ended;

        public LzwCompressionStream(Stream stream, CompressionMode mode)
        {
            if (mode != CompressionMode.Decompress) throw new NotSupportedException("LZW compression is not supported");
            inner = stream;
            for (int i = 0; i < 256; i++) { prefix[i] = -1; suffix[i] = (byte)i; first[i] = (byte)i; }
        }

        int readCode()
        {
            while (bitCount < width)
            {
                int b = inner.ReadByte();
                // Running out of input counts as EndOfInformation, so truncated data just ends the
                // output.
                if (b < 0) return EndOfInformation;
                bitBuffer = (bitBuffer << 8) | b;
                bitCount += 8;
            }
            // Bits enter at the bottom and codes are taken from the top: at width 9, bytes 0x80
            // 0x00 give bitBuffer 0x8000 and bitCount 16 - 9 = 7, and 0x8000 >> 7 masked to 9 bits
            // is 256, a Clear.
            bitCount -= width;
            return (bitBuffer >> bitCount) & ((1 << width) - 1);
        }

        /// <summary>Puts the string of a code into pending, last byte at the end.</summary>
        void emit(int code)
        {
            int len = 0;
            // The chain yields bytes last to first, so the length is counted before pending is
            // filled backwards.
            for (int c = code; c >= 0; c = prefix[c]) len++;
            pendingStart = 0; pendingEnd = len;
            for (int c = code; c >= 0; c = prefix[c]) pending[--len] = suffix[c];
        }

        void add(int pre, byte last)
        {
            if (next >= MaxCodes) return;
            prefix[next] = (short)pre; suffix[next] = last; first[next] = first[pre];
            next++;
            // Adding code 510 makes next 511, and 512 >= 512 raises the width to 10, so code 511
            // is already read in 10 bits; once next reaches 4096 the table and width stay fixed.
            if (next + 1 >= (1 << width) && width < 12) width++;
        }

        bool decodeNext()
        {
            if (ended) return false;
            int code = readCode();
            if (code == Clear)
            {
                next = 258; width = 9;
                do code = readCode(); while (code == Clear);
                if (code == EndOfInformation) { ended = true; return false; }
                emit(code);
                old = code;
                return true;
            }
            if (code == EndOfInformation) { ended = true; return false; }
            if (code < next)
            {
                emit(code);
                if (old >= 0) add(old, first[code]);
            }
            else
            {
                if (old < 0) throw new InvalidDataException("Bad LZW code");
                // An unknown code can only be the entry being built, the previous string plus its
                // own first byte, so it is added before being emitted.
                add(old, first[old]);
                emit(next - 1);
            }
            old = code;
            return true;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int done = 0;
            while (done < count)
            {
                if (pendingStart == pendingEnd && !decodeNext()) break;
                int n = Math.Min(count - done, pendingEnd - pendingStart);
                Array.Copy(pending, pendingStart, buffer, offset + done, n);
                pendingStart += n;
                done += n;
            }
            return done;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
