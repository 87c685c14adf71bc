using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation.Geofencing;
using Windows.Storage;
using Windows.UI.Notifications;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts each test on a new device: no settings, registrations, geofences or tile.</summary>
    public abstract class OnNewDevice : IDisposable
    {
        protected static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(5);
        protected readonly MapsEvents Events = new MapsEvents();

        protected OnNewDevice()
        {
            ApplicationData.Current.LocalSettings.Values.Clear();
            BackgroundExecutionManager.RemoveAccess();
            BackgroundExecutionManager.AccessStatus = BackgroundAccessStatus.AlwaysAllowed;
            GeofenceMonitor.Current.Geofences.Clear();
            TileUpdateManager.CreateTileUpdaterForApplication().Clear();
        }

        public virtual void Dispose() => Events.Dispose();
    }

    /// <summary>The log's lines, each with its level.</summary>
    public sealed class LogLines : TraceListener
    {
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        public IReadOnlyList<string> Lines => lines.ToList();

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            => lines.Enqueue(eventType + ": " + (args == null ? format : string.Format(format, args)));

        public override void Write(string message) { }

        public override void WriteLine(string message) => lines.Enqueue(message);
    }

    /// <summary>The maps events, each as Name(payload).</summary>
    public sealed class MapsEvents : EventListener
    {
        private readonly ConcurrentQueue<string> written = new ConcurrentQueue<string>();

        public IReadOnlyList<string> Written => written.ToList();

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name == "Maps-BackgroundTasks")
            {
                EnableEvents(eventSource, EventLevel.Verbose);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            written?.Enqueue(eventData.EventName + "(" + string.Join(", ", eventData.Payload) + ")");
        }
    }
}
