// Stands in for CommunityToolkit.Maui.Camera (NuGet, not served here): the builder extension
// UseMauiCommunityToolkitCamera, CameraView and CameraInfo, with only the members SyneVan calls.
// The camera is a device: this one is a plain camera with no optical zoom that starts and stops
// its preview and shows nothing.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkitCamera(this MauiAppBuilder builder) =>
            builder.ConfigureMauiHandlers(h => h.AddHandler<Views.CameraView, Camera.CameraViewHandler>());
    }
}

namespace CommunityToolkit.Maui.Core
{
    /// <summary>The camera the view uses and its zoom range.</summary>
    public class CameraInfo
    {
        public float MinimumZoomFactor { get; init; } = 1;
        public float MaximumZoomFactor { get; init; } = 1;
    }
}

namespace CommunityToolkit.Maui.Camera
{
    /// <summary>The platform's side of the view: no platform view here.</summary>
    public class CameraViewHandler : ViewHandler<Views.CameraView, object>
    {
        public CameraViewHandler() : base(ViewMapper) { }
        protected override object CreatePlatformView() => new object();
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class CameraView : View, IDisposable
    {
        public CameraView()
        {
            // A platform realises the view when it joins a window; here the view does it itself.
            Loaded += (_, _) =>
            {
                if (Handler is null && Window?.Handler?.MauiContext is { } context)
                {
                    var handler = new Camera.CameraViewHandler();
                    handler.SetMauiContext(context);
                    Handler = handler;
                }
            };
        }

        /// <summary>True while the device has a camera the view can use.</summary>
        public bool IsAvailable => true;

        /// <summary>The camera in use; set once the preview has started.</summary>
        public CameraInfo? SelectedCamera { get; private set; }

        float zoomFactor = 1;
        /// <summary>The lens zoom, kept within the selected camera's range.</summary>
        public float ZoomFactor
        {
            get => zoomFactor;
            set => zoomFactor = SelectedCamera is { } c ? Math.Clamp(value, c.MinimumZoomFactor, c.MaximumZoomFactor) : value;
        }

        public Task StartCameraPreview(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            SelectedCamera ??= new CameraInfo();
            return Task.CompletedTask;
        }

        public void StopCameraPreview() { }

        public void Dispose() => Handler?.DisconnectHandler();
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    /// <summary>SyneVan names this namespace (`using CommunityToolkit.Maui.Alerts;`) but calls
    /// nothing in it.</summary>
    public class Toast { }
}
