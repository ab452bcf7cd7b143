// Stands in for the legacy TLS types that Mono 6.x removed from Mono.Security (mono/mono#18500), which Debian's
// xsp4 4.2 still references (see build.sh). Plain HTTP works; HTTPS is unsupported (the stub SslServerStream throws).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Mono.Security.Protocol.Tls
{
    /// <summary>
    /// Gives xsp4 the shapes of the Mono.Security TLS types. Unlike Mono.Security, no stream here
    /// negotiates TLS: the SslServerStream constructor always throws, and CipherStrength and
    /// KeyExchangeStrength throw instead of reporting strengths.
    /// </summary>
    [Flags]
    public enum SecurityProtocolType
    {
        Default = unchecked((int)0xC0000000),
        Ssl2 = 12,
        Ssl3 = 48,
        Tls = 192,
    }

    public delegate AsymmetricAlgorithm PrivateKeySelectionCallback(X509Certificate certificate, string targetHost);
    public delegate bool CertificateValidationCallback(X509Certificate certificate, int[] certificateErrors);

    public abstract class SslStreamBase : Stream
    {
        public int CipherStrength { get { throw new NotSupportedException(); } }
        public int KeyExchangeStrength { get { throw new NotSupportedException(); } }
    }

    public class SslServerStream : SslStreamBase
    {
        public SslServerStream(Stream stream, X509Certificate serverCertificate, bool clientCertificateRequired, bool ownsStream)
        { throw new NotSupportedException("HTTPS is not supported by this patched xsp4 (legacy Mono TLS removed in Mono 6)"); }
        public PrivateKeySelectionCallback PrivateKeyCertSelectionDelegate { get; set; }
        public CertificateValidationCallback ClientCertValidationDelegate { get; set; }
        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
        public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
    }
}
