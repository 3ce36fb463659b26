using System;
using System.IO;
using System.Security.Cryptography;

namespace Norvinix.Util
{
    /// <summary>
    /// A stream around a FileStream that hashes, with MD5 and SHA256, the bytes read or written
    /// through it in order.
    /// </summary>
    internal class HashStreamWrapper : Stream
    {
        private readonly FileStream m_stream;
        private MD5 m_md5 = MD5.Create();
        private SHA256 m_sha256 = SHA256.Create();
        private string[] m_hashes;
        /// <summary>
        /// Cleared by a seek that moves the position, after which the hashes no longer match the content.
        /// </summary>
        private bool m_bHashValid = true;

        public HashStreamWrapper(FileStream stream)
        {
            m_stream = stream;
        }

        private void Hash(byte[] buffer, int offset, int count)
        {
            if (m_hashes == null && count > 0)
            {
                m_md5.TransformBlock(buffer, offset, count, null, 0);
                m_sha256.TransformBlock(buffer, offset, count, null, 0);
            }
        }

        /// <summary>
        /// { md5, sha256 } of the bytes passed through so far as lower-case hex, or null when a
        /// seek made them meaningless. The first call ends the hashing.
        /// </summary>
        public string[] GetHashes()
        {
            if (!m_bHashValid)
            {
                return null;
            }

            if (m_hashes == null)
            {
                m_md5.TransformFinalBlock(new byte[0], 0, 0);
                m_sha256.TransformFinalBlock(new byte[0], 0, 0);
                m_hashes = new string[] { NameUtils.ByteArrayToString(m_md5.Hash), NameUtils.ByteArrayToString(m_sha256.Hash) };
            }

            return m_hashes;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = m_stream.Read(buffer, offset, count);
            Hash(buffer, offset, read);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_stream.Write(buffer, offset, count);
            Hash(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long previous = m_stream.Position;
            long position = m_stream.Seek(offset, origin);
            m_bHashValid &= position == previous;
            return position;
        }

        public override bool CanRead => m_stream.CanRead;
        public override bool CanSeek => m_stream.CanSeek;
        public override bool CanWrite => m_stream.CanWrite;
        public override long Length => m_stream.Length;

        public override long Position
        {
            get { return m_stream.Position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override void Flush()
        {
            m_stream.Flush();
        }

        public override void SetLength(long value)
        {
            m_stream.SetLength(value);
        }

        public override void Close()
        {
            m_stream.Close();
            base.Close();
        }

        /// <summary>
        /// Frees the hash algorithms and the wrapped stream.
        /// </summary>
        public void DisposeObject()
        {
            m_md5.Dispose();
            m_sha256.Dispose();
            m_stream.Dispose();
            Dispose();
        }
    }
}
