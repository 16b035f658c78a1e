// Stands in for Plugin.LocalNotification (NuGet, not served here): UseLocalNotification,
// LocalNotificationCenter and the request and option types, with only the members SyneVan calls.
// The device's notification centre: it keeps the scheduled requests (GetPendingNotificationList),
// and when one falls due it moves it to the delivered list and raises NotificationReceived, which
// the Host prints as the phone would show it.
using Microsoft.Maui.Hosting;
using Plugin.LocalNotification.Core.Models;
using Plugin.LocalNotification.Core.Models.AndroidOption;
using Plugin.LocalNotification.Core.Models.AppleOption;

namespace Plugin.LocalNotification
{
    public static class LocalNotificationExtensions
    {
        /// <summary>
        /// Returns the builder without registering anything, whereas the plugin's
        /// UseLocalNotification sets up its platform services here.
        /// </summary>
        public static MauiAppBuilder UseLocalNotification(this MauiAppBuilder builder) => builder;
    }

    public static class LocalNotificationCenter
    {
        public static NotificationService Current { get; } = new();
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationRequest Request { get; init; } = new();
    }

    public class NotificationService
    {
        readonly object gate = new();
        readonly Dictionary<int, (NotificationRequest Request, Timer? Timer)> pending = new();
        readonly List<NotificationRequest> delivered = new();

        /// <summary>Raised when a request is shown (at once, or when its time comes).</summary>
        public event EventHandler<NotificationEventArgs>? NotificationReceived;

        /// <summary>
        /// Always true in this stub, whereas the plugin asks the platform whether the user allows
        /// notifications.
        /// </summary>
        public Task<bool> AreNotificationsEnabled() => Task.FromResult(true);

        /// <summary>
        /// Always true without asking anyone, whereas the plugin can prompt the user for
        /// notification permission.
        /// </summary>
        public Task<bool> RequestNotificationPermission(NotificationPermission? permission = null) => Task.FromResult(true);

        public Task<bool> Show(NotificationRequest request)
        {
            Cancel(request.NotificationId);
            var due = request.Schedule?.NotifyTime is DateTime at ? at - DateTime.Now : TimeSpan.Zero;
            if (due <= TimeSpan.Zero) { Deliver(request, SynchronizationContext.Current); return Task.FromResult(true); }
            var context = SynchronizationContext.Current;
            lock (gate)
            {
                // A scheduled request is shown by an in-process Timer, so it fires only while this
                // process runs, unlike the plugin, which hands the schedule to the operating
                // system.
                var timer = new Timer(_ => Deliver(request, context), null,
                    due > TimeSpan.FromDays(49) ? TimeSpan.FromDays(49) : due, Timeout.InfiniteTimeSpan);
                pending[request.NotificationId] = (request, timer);
            }
            return Task.FromResult(true);
        }

        public bool Cancel(params int[] notificationIds)
        {
            lock (gate)
                foreach (var id in notificationIds)
                    if (pending.Remove(id, out var p)) p.Timer?.Dispose();
            return true;
        }

        public bool CancelAll()
        {
            lock (gate)
            {
                foreach (var p in pending.Values) p.Timer?.Dispose();
                pending.Clear();
            }
            return true;
        }

        public Task<IList<NotificationRequest>> GetPendingNotificationList()
        {
            lock (gate)
                return Task.FromResult<IList<NotificationRequest>>(pending.Values.Select(p => p.Request)
                    .OrderBy(r => r.Schedule?.NotifyTime).ToList());
        }

        public Task<IList<NotificationRequest>> GetDeliveredNotificationList()
        {
            lock (gate) return Task.FromResult<IList<NotificationRequest>>(delivered.ToList());
        }

        void Deliver(NotificationRequest request, SynchronizationContext? context)
        {
            lock (gate)
            {
                if (pending.TryGetValue(request.NotificationId, out var p))
                {
                    if (!ReferenceEquals(p.Request, request)) return;   // replaced since
                    p.Timer?.Dispose();
                    pending.Remove(request.NotificationId);
                }
                delivered.Add(request);
            }
            void Raise() => NotificationReceived?.Invoke(this, new NotificationEventArgs { Request = request });
            if (context is null || context == SynchronizationContext.Current) Raise();
            else context.Post(_ => Raise(), null);
        }
    }
}

namespace Plugin.LocalNotification.Core.Models
{
    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public NotificationRequestSchedule? Schedule { get; set; }
        public AndroidOptions Android { get; set; } = new();
        public AppleOptions Apple { get; set; } = new();
    }

    public class NotificationRequestSchedule
    {
        public DateTime? NotifyTime { get; set; }
    }

    public class NotificationPermission
    {
        public AppleNotificationPermission Apple { get; set; } = new();
    }
}

namespace Plugin.LocalNotification.Core.Models.AndroidOption
{
    public class AndroidOptions
    {
        public string ChannelId { get; set; } = "";
        public AndroidLaunch? LaunchApp { get; set; }
        public AndroidVisibilityType VisibilityType { get; set; } = AndroidVisibilityType.Private;
    }

    public class AndroidLaunch { }

    public enum AndroidVisibilityType { Private, Public, Secret }
}

namespace Plugin.LocalNotification.Core.Models.AppleOption
{
    public class AppleOptions
    {
        public ApplePriority Priority { get; set; } = ApplePriority.Active;
    }

    public enum ApplePriority { Passive, Active, TimeSensitive, Critical }

    public class AppleNotificationPermission
    {
        public AppleAuthorizationOptions NotificationAuthorization { get; set; }
    }

    [Flags]
    public enum AppleAuthorizationOptions { None = 0, Badge = 1, Sound = 2, Alert = 4, TimeSensitive = 128 }
}
