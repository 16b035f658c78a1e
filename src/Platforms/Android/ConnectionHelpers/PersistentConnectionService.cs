using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using System;
using SyneVan.Platforms.Android.ConnectionHelpers;

namespace SyneVan.Platforms.Android.ConnectionHelpers
{
    /// <summary>
    /// Background service that holds the serial connection manager.
    /// </summary>
    [Service(Exported = false, Enabled = true)]
    public class PersistentConnectionService : Service
    {
        /// <summary>
        /// Null until Android creates the service; callers reach it through Instance?. so they
        /// tolerate that.
        /// </summary>
        private static PersistentConnectionService _instance;
        public static PersistentConnectionService Instance => _instance;

        // Connection manager reference
        private SerialConnectionManager _manager;
        private bool _manualDisconnect = false;

        public event Action<bool, string> ConnectionStateChanged;
        public event Action<string> LogMessage;

        /// <summary>
        /// Started service only; binding clients get no interface.
        /// </summary>
        public override IBinder OnBind(Intent intent) => null;

        public override void OnCreate()
        {
            base.OnCreate();
            // Set after base.OnCreate, so Instance refers to the most recently created service.
            _instance = this;
            Log.Info("SyneVan", "PersistentConnectionService: Created");
        }

        /// <summary>Set the connection manager reference.</summary>
        public void SetConnectionManager(SerialConnectionManager manager)
        {
            _manager = manager;
        }

        /// <summary>Mark that user requested a clean disconnect (don't restart).</summary>
        public void SetManualDisconnect(bool manual)
        {
            // Stored per service instance, so it is lost if Android recreates the service.
            _manualDisconnect = manual;
        }
    }
}
