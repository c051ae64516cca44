using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BaseAnalysisWorkflow
{
    /// <summary>
    /// A file whose contents are encrypted with a key that the caller supplies: a 16-byte IV, then
    /// the AES-256-CBC (PKCS7 padding) encryption of what is written; the AES key is the SHA-256 of
    /// the UTF-8 key. It is opened for writing only, and creates the file.
    /// </summary>
    public class EncryptedFileStream : Stream
    {
        private readonly FileStream _file;
        private readonly Aes _aes;
        private readonly CryptoStream _crypto;

        public EncryptedFileStream(string path, string key, FileAccess access)
        {
            _aes = Aes.Create();
            _aes.Mode = CipherMode.CBC;
            _aes.Padding = PaddingMode.PKCS7;
            using (var sha = SHA256.Create())
            {
                _aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }

            if (access == FileAccess.Write)
            {
                _file = new FileStream(path, FileMode.Create, FileAccess.Write);
                _aes.GenerateIV();
                _file.Write(_aes.IV, 0, _aes.IV.Length);
                _crypto = new CryptoStream(_file, _aes.CreateEncryptor(), CryptoStreamMode.Write);
            }
            else
            {
                throw new ArgumentException("An encrypted file is opened for writing only.", nameof(access));
            }
        }

        public override bool CanRead => false;
        public override bool CanWrite => _crypto.CanWrite;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => _crypto.Write(buffer, offset, count);
        public override void Flush() => _crypto.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the crypto stream writes the final block and closes the file.
                _crypto.Dispose();
                _aes.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
