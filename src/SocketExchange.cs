/*
 * Reads one request head into a fixed buffer until the blank line, checks the start line and a few
 * headers, and builds an ExchangeRequest whose body stream first serves any body bytes that
 * arrived with the head and then reads the socket. Request stays a blank ExchangeRequest until
 * ReadRequestAsync returns true. The response head is built from the properties set on
 * SocketResponse and goes out lazily: on the first body write, when FailAsync sends a bare status,
 * or on Close when nothing was written. The _released flag is shared by the failure paths, Release
 * and SocketResponse.Close, so whichever ends the connection first does the work.
 */
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace SyneVan;

// One connection taken by TinyHttpServer: the request head read and checked within the
// server's limits and deadline, the body read on demand up to its Content-Length, and the
// response written as HTTP/1.1 with "Connection: close". The server is told exactly once
// when the connection is finished with.
internal sealed class SocketExchange : HttpExchange
{
    private readonly Socket _socket;
    private readonly TinyHttpServer _server;
    private readonly SocketResponse _response;
    /// <summary>
    /// Replaced only on success; a caller reading Request after a false return still sees this
    /// empty one.
    /// </summary>
    private ExchangeRequest _request = new ExchangeRequest();
    /// <summary>
    /// 0 while open, 1 after Release; flipped with Interlocked.Exchange so a failure path and Close
    /// racing each other release only once.
    /// </summary>
    private int _released;

    internal SocketExchange(Socket socket, TinyHttpServer server)
    {
        _socket = socket;
        _server = server;
        _response = new SocketResponse(this);
        // This timeout bounds the synchronous Send used by Write and Close, which carry no token;
        // if the socket rejects the option, its default stays.
        try { _socket.SendTimeout = (int)TinyHttpServer.BodyDeadline.TotalMilliseconds; } catch { }
    }

    public override ExchangeRequest Request => _request;
    public override ExchangeResponse Response => _response;

    public override async Task<bool> ReadRequestAsync()
    {
        try
        {
            // Strictly greater than, so a count equal to MaxOpenConnections is still served.
            if (_server.OpenConnections > TinyHttpServer.MaxOpenConnections)
                return await FailAsync(503);

            // The same buffer is later handed to BodyStream, so body bytes received together with
            // the head are not lost.
            var buffer = new byte[TinyHttpServer.MaxHeadBytes];
            int filled = 0;
            int headEnd = -1;
            // One deadline covers the whole head rather than each receive, so a client that
            // trickles bytes still gets 408.
            using (var deadline = new CancellationTokenSource(TinyHttpServer.HeadDeadline))
            {
                while (headEnd < 0)
                {
                    // Buffer full with no blank line found yet means the head is too large.
                    if (filled == buffer.Length)
                        return await FailAsync(431);
                    int n;
                    try { n = await _socket.ReceiveAsync(buffer.AsMemory(filled), SocketFlags.None, deadline.Token); }
                    catch (OperationCanceledException) { return await FailAsync(408); }
                    // Closed before a whole request came: nothing to answer.
                    if (n == 0) { Release(); return false; }
                    // Scanning restarts three bytes back so a CRLFCRLF split across two receives
                    // is found: with filled 10 and n 5, the scan starts at 7 and checks i from 7
                    // to 11, covering bytes 7 to 14.
                    int from = Math.Max(0, filled - 3);
                    filled += n;
                    headEnd = IndexOfHeadEnd(buffer, from, filled);
                }
            }

            // headEnd is the first CR of the blank line, so the blank line is excluded; Latin1
            // maps every byte to one char, so no byte sequence fails to decode.
            var lines = Encoding.Latin1.GetString(buffer, 0, headEnd).Split("\r\n");
            var start = lines[0].Split(' ');
            // "GET /a HTTP/1.1" passes; "get /a HTTP/1.1", a target containing a space, or
            // "HTTP/2" gives 400.
            if (start.Length != 3 || start[0].Length == 0 || !start[0].All(char.IsAsciiLetterUpper)
                || !start[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
                return await FailAsync(400);

            // Without a non-empty Host header, origin-form targets are built against localhost.
            string host = "localhost";
            long contentLength = 0;
            bool chunked = false, expectContinue = false;
            // Each header line needs a name before its colon; a repeated Host or Content-Length
            // keeps the last value, and any Transfer-Encoding value counts as chunked.
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0) return await FailAsync(400);
                var name = lines[i][..colon].Trim();
                var value = lines[i][(colon + 1)..].Trim();
                if (name.Equals("Host", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                    host = value;
                else if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    // NumberStyles.None takes digits only, so a sign, inner spaces or a value past
                    // long.MaxValue all give 400.
                    if (!long.TryParse(value, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out contentLength))
                        return await FailAsync(400);
                }
                else if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    chunked = true;
                else if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase))
                    expectContinue = value.Equals("100-continue", StringComparison.OrdinalIgnoreCase);
            }
            // Bodies come with their length only.
            if (chunked) return await FailAsync(411);
            // Refused from the declared length alone, before any body byte is read.
            if (contentLength > TinyHttpServer.MaxBodyBytes) return await FailAsync(413);

            var target = start[1];
            Uri? url = null;
            // Origin-form targets join the Host; if that makes no valid URI, localhost is tried
            // instead. Absolute-form targets are kept only for http or https.
            if (target.StartsWith('/'))
            {
                if (!Uri.TryCreate("http://" + host + target, UriKind.Absolute, out url))
                    Uri.TryCreate("http://localhost" + target, UriKind.Absolute, out url);
            }
            else if (Uri.TryCreate(target, UriKind.Absolute, out var absolute)
                     && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
                url = absolute;
            if (url == null) return await FailAsync(400);

            // Sent only when a body is declared and before the request is handed over, so a client
            // holding its body back starts sending.
            if (expectContinue && contentLength > 0)
                await SendAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));

            // The body starts four bytes past headEnd, after CRLFCRLF; bytes up to filled are its
            // first part.
            _request = new ExchangeRequest
            {
                HttpMethod = start[0],
                Url = url,
                QueryString = HttpUtility.ParseQueryString(url.Query),
                InputStream = new BodyStream(_socket, buffer, headEnd + 4, filled, contentLength),
                ContentEncoding = Encoding.UTF8,
            };
            return true;
        }
        catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
        {
            // Only socket, I/O and disposal faults end the read silently here; any other exception
            // reaches the caller.
            Release();
            return false;
        }
    }

    // A request that can't be taken is answered with its status alone and the connection closed.
    private async Task<bool> FailAsync(int status)
    {
        try
        {
            // A zero length makes the head declare an empty body; a failed send is ignored because
            // the connection is released either way.
            _response.StatusCode = status;
            _response.ContentLength64 = 0;
            await _response.SendHeadAsync();
        }
        catch { }
        Release();
        return false;
    }

    /// <summary>
    /// Returns the index of the CR that begins CRLFCRLF within [from, to), or -1; the i + 3 &lt; to
    /// bound keeps all four bytes inside the filled part.
    /// </summary>
    private static int IndexOfHeadEnd(byte[] buffer, int from, int to)
    {
        for (int i = from; i + 3 < to; i++)
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                return i;
        return -1;
    }

    private async Task SendAsync(ReadOnlyMemory<byte> bytes)
    {
        // One deadline covers all partial sends; a timeout becomes IOException so callers handle
        // it like other I/O faults.
        using var deadline = new CancellationTokenSource(TinyHttpServer.BodyDeadline);
        try
        {
            while (bytes.Length > 0)
            {
                int n = await _socket.SendAsync(bytes, SocketFlags.None, deadline.Token);
                // A send may take fewer bytes than offered, so the rest is sent again until none
                // remain.
                bytes = bytes[n..];
            }
        }
        catch (OperationCanceledException) { throw new IOException("The phone stopped taking the answer."); }
    }

    /// <summary>
    /// The synchronous path is bounded only by the SendTimeout set in the constructor.
    /// </summary>
    private void Send(ReadOnlySpan<byte> bytes)
    {
        while (bytes.Length > 0)
        {
            int n = _socket.Send(bytes, SocketFlags.None);
            bytes = bytes[n..];
        }
    }

    // Closes the connection and tells the server, once.
    private void Release()
    {
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        // Each step swallows its own errors so the server is still told even when the socket is
        // already broken.
        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
        try { _socket.Close(); } catch { }
        _server.Released();
    }

    private sealed class SocketResponse : ExchangeResponse
    {
        private readonly SocketExchange _owner;
        private readonly ResponseStream _body;
        /// <summary>
        /// Set before the send starts, so a head that fails partway is never sent again.
        /// </summary>
        private bool _headSent;

        internal SocketResponse(SocketExchange owner)
        {
            _owner = owner;
            _body = new ResponseStream(this);
        }

        public override int StatusCode { get; set; } = 200;
        public override string ContentType { get; set; } = "";
        /// <summary>
        /// -1 leaves out Content-Length; with Connection: close the body then ends when the socket
        /// closes.
        /// </summary>
        public override long ContentLength64 { get; set; } = -1;
        public override string RedirectLocation { get; set; } = "";
        public override Stream OutputStream => _body;

        public override void Close()
        {
            try
            {
                // The head goes only if nothing has been sent and the connection is still open;
                // Release runs in finally whatever happens.
                if (!_headSent && Volatile.Read(ref _owner._released) == 0)
                {
                    // Nothing was written, so the body is empty.
                    if (ContentLength64 < 0) ContentLength64 = 0;
                    _owner.Send(Head());
                    _headSent = true;
                }
            }
            catch { }
            finally { _owner.Release(); }
        }

        internal async Task SendHeadAsync()
        {
            if (_headSent) return;
            // The flag is set before awaiting so a concurrent write cannot start a second head.
            _headSent = true;
            await _owner.SendAsync(Head());
        }

        internal void SendHead()
        {
            if (_headSent) return;
            _headSent = true;
            _owner.Send(Head());
        }

        internal Task WriteAsync(ReadOnlyMemory<byte> bytes) => _owner.SendAsync(bytes);

        internal void Write(ReadOnlySpan<byte> bytes) => _owner.Send(bytes);

        private byte[] Head()
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(StatusCode).Append(' ').Append(TinyHttpServer.Reason(StatusCode)).Append("\r\n");
            if (!string.IsNullOrEmpty(ContentType)) sb.Append("Content-Type: ").Append(OneLine(ContentType)).Append("\r\n");
            if (ContentLength64 >= 0) sb.Append("Content-Length: ").Append(ContentLength64).Append("\r\n");
            if (!string.IsNullOrEmpty(RedirectLocation)) sb.Append("Location: ").Append(OneLine(RedirectLocation)).Append("\r\n");
            sb.Append("Connection: close\r\n\r\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        // A header value never carries a line break into the head.
        private static string OneLine(string value) => value.Replace("\r", "").Replace("\n", "");
    }

    // The body being written: the head goes first, on the first write or on closing.
    private sealed class ResponseStream : Stream
    {
        private readonly SocketResponse _response;
        private bool _closed;

        internal ResponseStream(SocketResponse response) => _response = response;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => !_closed;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (_closed) throw new ObjectDisposedException(nameof(ResponseStream));
            // Called on every write, but it returns at once after the first.
            _response.SendHead();
            _response.Write(buffer);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (_closed) throw new ObjectDisposedException(nameof(ResponseStream));
            await _response.SendHeadAsync();
            await _response.WriteAsync(buffer);
        }

        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // The _closed flag makes this run once and makes any later write throw.
            if (disposing && !_closed)
            {
                _closed = true;
                // Closing the body ends the answer; the head goes now if nothing was written.
                _response.Close();
            }
            base.Dispose(disposing);
        }
    }

    // The request body: what came in with the head, then the rest from the socket, never past
    // Content-Length, and within the body deadline from the first read.
    private sealed class BodyStream : Stream
    {
        private readonly Socket _socket;
        private readonly byte[] _head;
        private int _headAt;
        private readonly int _headEnd;
        private long _remaining;
        private CancellationTokenSource? _deadline;

        internal BodyStream(Socket socket, byte[] head, int headAt, int headEnd, long length)
        {
            _socket = socket;
            _head = head;
            _headAt = headAt;
            _headEnd = headEnd;
            _remaining = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Synchronous reads block on the async path, so the same deadline and length limits apply.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Returns 0 once the declared length is used up: with Content-Length 50 and 50 bytes
            // read, the socket is not read again.
            if (_remaining <= 0 || buffer.Length == 0) return 0;
            int want = (int)Math.Min(buffer.Length, _remaining);
            // With filled 120 and the body starting at 100 for Content-Length 50, the first read
            // can return up to 20 buffered bytes and the other 30 come from the socket.
            if (_headAt < _headEnd)
            {
                int n = Math.Min(want, _headEnd - _headAt);
                _head.AsMemory(_headAt, n).CopyTo(buffer);
                _headAt += n;
                _remaining -= n;
                return n;
            }
            // The timer starts at the first socket read, not when buffered bytes are served, and
            // all later reads share it.
            _deadline ??= new CancellationTokenSource(TinyHttpServer.BodyDeadline);
            // Linked so that either the body deadline or the caller's token stops the receive.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_deadline.Token, cancellationToken);
            int got;
            try { got = await _socket.ReceiveAsync(buffer[..want], SocketFlags.None, linked.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            { throw new IOException("The rest of the request didn't arrive in time."); }
            // Zero bytes while part of the body is still owed means the client closed early.
            if (got == 0) throw new IOException("The connection closed before the whole request arrived.");
            _remaining -= got;
            return got;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // The deadline is disposed with the stream, since it is created only on a socket read
            // and may not exist.
            if (disposing) _deadline?.Dispose();
            base.Dispose(disposing);
        }
    }
}
