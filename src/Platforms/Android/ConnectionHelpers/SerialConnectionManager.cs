/*
 * Runs a repeating ten-second keepalive timer for the life of an instance: the constructor starts
 * it at once, and Dispose stops and releases it.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Util;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SyneVan.Platforms.Android.ConnectionHelpers
{
    /// <summary>
    /// Serial connection manager that runs a periodic keepalive timer.
    /// </summary>
    public class SerialConnectionManager
    {
        private Timer _keepAliveTimer;

        public SerialConnectionManager()
        {
            StartKeepAlive();
        }

        private void StartKeepAlive()
        {
            // The interval is in milliseconds, and because AutoReset defaults to true, Elapsed
            // fires every 10 s on a thread-pool thread until the timer is stopped.
            _keepAliveTimer = new Timer(10000); // 10 second interval
            _keepAliveTimer.Elapsed += OnKeepAliveElapsed;
            _keepAliveTimer.Start();
        }

        private void OnKeepAliveElapsed(object sender, ElapsedEventArgs e)
        {
        }

        public void Dispose()
        {
            // The null-conditional calls and the cleared field let Dispose run more than once
            // without throwing.
            _keepAliveTimer?.Stop();
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;
        }
    }
}
