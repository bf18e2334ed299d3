// Stand-in for SQL Server, for running the agent on a machine without it: the TLS wrapping of TDS 7.x.
namespace SqlServerStub;

/// <summary>
/// The stream an SslStream runs over. TDS 7.x carries the TLS handshake inside PRELOGIN (0x12)
/// packets, so until <see cref="HandshakeDone"/> is set each packet's header is stripped on reading
/// and added on writing; after it the TLS records pass through bare.
/// </summary>
internal sealed class PreLoginTlsStream(Stream inner) : Stream
{
    private int _left;

    /// <summary>Set once the TLS handshake has completed.</summary>
    public bool HandshakeDone { get; set; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (HandshakeDone || count == 0) return inner.Read(buffer, offset, count);
        if (_left == 0)
        {
            var header = new byte[8];
            inner.ReadExactly(header);
            _left = ((header[2] << 8) | header[3]) - 8;
        }
        var read = inner.Read(buffer, offset, Math.Min(count, _left));
        _left -= read;
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!HandshakeDone)
        {
            var length = count + 8;
            inner.Write([0x12, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 0, 0]);
        }
        inner.Write(buffer, offset, count);
    }

    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
