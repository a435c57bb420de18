/*
 * Frames IPC messages over a stream: each message is a 4-byte little-endian length followed by
 * that many bytes (UTF-8 text, IpcConst.ByteEncoding, for JSON and text commands alike). The
 * reader yields messages until the other side closes the stream; the writer sends one frame per
 * call. Neither disposes the stream unless told it owns it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Unity.Licensing.Ipc
{
    public static class IpcConst
    {
        /// <summary>
        /// UTF-8 without a byte order mark.
        /// </summary>
        public static readonly Encoding ByteEncoding = new UTF8Encoding(false);

        /// <summary>
        /// A frame announcing more than this is refused as corrupt.
        /// </summary>
        public const int MaxMessageLength = 16 * 1024 * 1024;
    }

    public class IpcMessageReader : IDisposable
    {
        private readonly Stream m_Stream;
        private readonly bool m_OwnsStream;

        public IpcMessageReader(Stream stream, bool ownsStream)
        {
            m_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            m_OwnsStream = ownsStream;
        }

        /// <summary>
        /// Blocks for each message; ends when the stream ends between frames, and throws
        /// EndOfStreamException when it ends inside one.
        /// </summary>
        public IEnumerable<byte[]> GetMessages()
        {
            var header = new byte[4];
            while (m_Stream.ReadAtLeast(header, header.Length, false) == header.Length)
            {
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                if (length < 0 || length > IpcConst.MaxMessageLength)
                    throw new InvalidDataException($"Invalid IPC message length {length}");

                var message = new byte[length];
                m_Stream.ReadExactly(message);
                yield return message;
            }
        }

        public void Dispose()
        {
            if (m_OwnsStream) m_Stream.Dispose();
        }
    }

    public class IpcMessageWriter : IDisposable
    {
        private readonly Stream m_Stream;
        private readonly bool m_OwnsStream;

        public IpcMessageWriter(Stream stream, bool ownsStream)
        {
            m_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            m_OwnsStream = ownsStream;
        }

        /// <summary>
        /// Sends count bytes of buffer from offset as one frame, header and payload in one write.
        /// </summary>
        public void WriteMessage(byte[] buffer, int offset, int count)
        {
            var frame = new byte[4 + count];
            BinaryPrimitives.WriteInt32LittleEndian(frame, count);
            Buffer.BlockCopy(buffer, offset, frame, 4, count);
            m_Stream.Write(frame, 0, frame.Length);
            m_Stream.Flush();
        }

        public void Dispose()
        {
            if (m_OwnsStream) m_Stream.Dispose();
        }
    }
}
