using System;
using System.Net.Http;
using System.Net.Sockets;

namespace SyneVan;

/// <summary>Classifies exceptions into "the device couldn't reach the server" versus anything else.
///
/// • Unreachable (DNS fail, connect failure, timeout, TLS error): returns true.
/// • Anything else: returns false.</summary>
internal static class NetFailure
{
    /// <summary>True when <paramref name="ex"/> is (or wraps) a class meaning the remote host was
    /// unreachable: no DNS, connection refused, timeout, TLS handshake failure, etc.</summary>
    internal static bool Unreachable(Exception ex)
    {
        // Walks the whole InnerException chain, so a network fault wrapped in any outer exception
        // still counts.
        for (Exception? c = ex; c is not null; c = c.InnerException)
        {
            // OperationCanceledException also covers TaskCanceledException, so a caller-requested
            // cancellation is classified as unreachable too.
            if (c is HttpRequestException or SocketException or System.Net.WebException
                  or TimeoutException or OperationCanceledException)
                return true;

            // Android: Java.Net.* exceptions.
            if (c.GetType().Name == "HttpIOException") return true;
            // Platform types are matched by name string because shared code does not reference
            // them directly.
            if (c.GetType().FullName?.StartsWith("Java.Net.", StringComparison.Ordinal) == true)
                return true;

            // iOS: NSURLSession errors surface as NSErrorException with domain NSURLErrorDomain.
            if (c.GetType().FullName == "Foundation.NSErrorException"
                && (c.Message.Contains("NSURLErrorDomain", StringComparison.Ordinal)
                    || c.Message.Contains("CFNetwork", StringComparison.Ordinal)
                    || c.Message.Contains("NSPOSIXErrorDomain", StringComparison.Ordinal)))
                return true;
        }
        return false;
    }
}
