using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;

namespace SyneVan
{
    // One side of an HTTP conversation, abstracted over the transport: a
    // request being (or already) parsed and a response being written. The
    // listener context and the hand-rolled socket both satisfy it.
    internal abstract class HttpExchange
    {
        public abstract ExchangeRequest Request { get; }
        public abstract ExchangeResponse Response { get; }

        // Read and validate the request head so a malformed request becomes a
        // 400 at the point of dispatch, as it did from the listener. The
        // listener parses eagerly; the socket defers to here.
        public abstract Task<bool> ReadRequestAsync();

        public static HttpExchange From(HttpListenerContext context)
            => new ListenerExchange(context);

        private sealed class ListenerExchange : HttpExchange
        {
            private readonly HttpListenerContext _context;
            private readonly ListenerResponse _response;
            /// <summary>
            /// Until ReadRequestAsync succeeds this holds defaults: a GET with a null Url and an
            /// empty body.
            /// </summary>
            private ExchangeRequest _request = new ExchangeRequest();

            internal ListenerExchange(HttpListenerContext context)
            {
                _context = context;
                _response = new ListenerResponse(context.Response);
            }

            public override ExchangeRequest Request => _request;
            public override ExchangeResponse Response => _response;

            public override Task<bool> ReadRequestAsync()
            {
                try
                {
                    var r = _context.Request;
                    // These values are copied into the shared request shape so dispatch code never
                    // touches HttpListenerRequest directly.
                    _request = new ExchangeRequest
                    {
                        HttpMethod = r.HttpMethod,
                        Url = r.Url,
                        QueryString = r.QueryString,
                        InputStream = r.InputStream,
                        ContentEncoding = r.ContentEncoding
                    };
                    return Task.FromResult(true);
                }
                catch
                {
                    // A request that cannot be read is aborted instead of answered. A false result
                    // means the caller must not write to Response.
                    try { _context.Response.Abort(); } catch { }
                    return Task.FromResult(false);
                }
            }
        }

        private sealed class ListenerResponse : ExchangeResponse
        {
            private readonly HttpListenerResponse _r;

            internal ListenerResponse(HttpListenerResponse r) => _r = r;

            public override int StatusCode { get => _r.StatusCode; set => _r.StatusCode = value; }
            public override string ContentType { get => _r.ContentType; set => _r.ContentType = value; }
            public override long ContentLength64 { get => _r.ContentLength64; set => _r.ContentLength64 = value; }
            public override string RedirectLocation { get => _r.RedirectLocation; set => _r.RedirectLocation = value; }
            public override Stream OutputStream => _r.OutputStream;

            public override void Close() => _r.Close();
        }
    }

    // The subset of HttpListenerRequest the dispatch code reads, detached so the
    // socket transport can supply one too.
    internal sealed class ExchangeRequest
    {
        public string HttpMethod { get; init; } = "GET";
        public Uri Url { get; init; }
        public NameValueCollection QueryString { get; init; } = new NameValueCollection();
        public Stream InputStream { get; init; } = Stream.Null;
        public Encoding ContentEncoding { get; init; } = Encoding.UTF8;
    }

    internal abstract class ExchangeResponse
    {
        public abstract int StatusCode { get; set; }
        public abstract string ContentType { get; set; }
        public abstract long ContentLength64 { get; set; }
        public abstract string RedirectLocation { get; set; }
        public abstract Stream OutputStream { get; }
        public abstract void Close();
    }

    // A minimal HTTP/1.1 server over a plain accept loop, serving one request
    // per connection.
    internal sealed class TinyHttpServer : IDisposable
    {
        /// <summary>
        /// Limits for a single connection: the whole request head, the body, and the time allowed
        /// to receive each.
        /// </summary>
        internal const int MaxHeadBytes = 16 * 1024;        // request line + headers, whole section
        internal const long MaxBodyBytes = 64L * 1024 * 1024;
        internal const int MaxOpenConnections = 64;
        internal static readonly TimeSpan HeadDeadline = TimeSpan.FromSeconds(15);
        internal static readonly TimeSpan BodyDeadline = TimeSpan.FromSeconds(60);

        private readonly Socket _listen;
        private int _stopped;
        private int _open;

        public int Port { get; }
        /// <summary>
        /// This reflects only whether Stop has run, not whether the socket still accepts.
        /// </summary>
        public bool IsListening => Volatile.Read(ref _stopped) == 0;
        // Test visibility only; nothing in the server branches on it.
        internal int OpenConnections => Volatile.Read(ref _open);

        private TinyHttpServer(Socket listen, int port)
        {
            _listen = listen;
            Port = port;
        }

        // Binds the port on every IPv4 address, alone: a port another program holds fails here
        // with its SocketException rather than being shared.
        public static TinyHttpServer Start(int port)
        {
            var listen = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (OperatingSystem.IsWindows())
                    listen.ExclusiveAddressUse = true;
                listen.Bind(new IPEndPoint(IPAddress.Any, port));
                listen.Listen(MaxOpenConnections);
                return new TinyHttpServer(listen, port);
            }
            catch
            {
                listen.Dispose();
                throw;
            }
        }

        // Mirrors HttpListener.GetContextAsync, and admits a connection the
        // moment it arrives: the request is not read here.
        public async Task<HttpExchange> GetContextAsync(CancellationToken ct)
        {
            var conn = await _listen.AcceptAsync(ct);
            // Every accepted connection is counted here. Released must run exactly once per
            // SocketExchange, or OpenConnections drifts.
            Interlocked.Increment(ref _open);
            return new SocketExchange(conn, this);
        }

        internal void Released() => Interlocked.Decrement(ref _open);

        public void Stop()
        {
            // Interlocked.Exchange lets only the first caller close the socket, so repeated Stop
            // or Dispose calls do nothing. Closing the socket ends any pending AcceptAsync with an
            // exception.
            if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
            try { _listen.Close(); } catch { }
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Any status not listed still gets the generic reason phrase "Status", so a status line is
        /// always well formed.
        /// </summary>
        internal static string Reason(int status) => status switch
        {
            100 => "Continue",
            200 => "OK",
            204 => "No Content",
            301 => "Moved Permanently",
            302 => "Found",
            304 => "Not Modified",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            408 => "Request Timeout",
            409 => "Conflict",
            411 => "Length Required",
            413 => "Content Too Large",
            426 => "Upgrade Required",
            431 => "Request Header Fields Too Large",
            500 => "Internal Server Error",
            503 => "Service Unavailable",
            _ => "Status"
        };
    }
}
namespace SyneVan
{
    public static class TideWindow
    {
        // How far into the past a tide list still reaches.
        public static readonly TimeSpan LookBack = TimeSpan.FromHours(14);

        // The fetch window always reaches at least this many days past today.
        public const int MinDaysAhead = 3;

        // From LookBack before now to at least MinDaysAhead days ahead,
        // widened to cover the race day plus its duration when a race date
        // is set.
        public static (DateTime from, DateTime to) FetchWindow(
            DateTime now, DateTime raceDate, double durationHours)
        {
            DateTime from = now - LookBack;
            DateTime to = now.Date.AddDays(MinDaysAhead);
            // A default (unset) race date leaves the window at the plain look-ahead.
            if (raceDate != default)
            {
                var spanEnd = raceDate.Date.AddDays(
                    Math.Max(1, durationHours / 24.0 + 1));
                // The window is widened only, never shortened; a race sooner than MinDaysAhead
                // keeps the 3-day reach.
                if (spanEnd > to)
                    to = spanEnd;
            }
            return (from, to);
        }

        // Everything from the last past high/low on: that entry, then each
        // future entry in order. A list with no past entries is future-only.
        public static List<TideEntry> FutureWithLastPast(
            IEnumerable<TideEntry> tides, DateTime now)
        {
            // The input is not reordered; a sorted copy is taken.
            var sorted = tides.OrderBy(t => t.Time).ToList();
            // The comparison is strict, so an entry exactly at now counts as past.
            int first = sorted.FindIndex(t => t.Time > now);
            if (first < 0)
                first = sorted.Count;
            // When every entry is past, only the last one is returned. When every entry is future,
            // start is 0 and all are kept. An empty input gives an empty list.
            int start = Math.Max(0, first - 1);
            return sorted.GetRange(start, sorted.Count - start);
        }
    }
}
