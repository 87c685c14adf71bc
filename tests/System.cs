/*
 * Provides base classes that give each test a fresh simulated device and a running store service,
 * plus listeners that capture trace lines and event output. OnNewDevice clears local settings,
 * background access, geofences and the tile, then grants background access. WithStoreService then
 * starts the service on a temporary folder, points StoreServiceBaseAddress at it and attaches the
 * log listener. Dispose undoes these steps in reverse order. Settings, registrations and
 * Trace.Listeners are process-wide, which is why the assembly attribute disables parallel test
 * runs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using StoreService;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation.Geofencing;
using Windows.Host;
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
            // Access is removed and then set to AlwaysAllowed, so any earlier registrations are
            // dropped and tasks under test can register again.
            BackgroundExecutionManager.RemoveAccess();
            BackgroundExecutionManager.AccessStatus = BackgroundAccessStatus.AlwaysAllowed;
            GeofenceMonitor.Current.Geofences.Clear();
            TileUpdateManager.CreateTileUpdaterForApplication().Clear();
        }

        public virtual void Dispose() => Events.Dispose();
    }

    /// <summary>Starts each test with the store service stand-in on a folder of its own, and keeps the log.</summary>
    public abstract class WithStoreService : OnNewDevice
    {
        /// <summary>
        /// This is the same process-wide container the base constructor clears, so it is empty at
        /// the start of every test.
        /// </summary>
        protected static readonly ApplicationDataContainerSettings Values = ApplicationData.Current.LocalSettings.Values;
        protected readonly StoreServiceStandIn service;
        protected readonly LogLines log = new LogLines();
        private readonly string content = Directory.CreateTempSubdirectory().FullName;

        protected WithStoreService()
        {
            // The base constructor has already cleared the settings, so the base address written
            // next survives into the test.
            service = StoreServiceStandIn.Start(content);
            Values["StoreServiceBaseAddress"] = service.BaseAddress;
            Trace.Listeners.Add(log);
        }

        public override void Dispose()
        {
            // The listener is detached before teardown so later tests do not collect this test's
            // lines.
            Trace.Listeners.Remove(log);
            service.Dispose();
            Directory.Delete(content, true);
            base.Dispose();
        }

        /// <summary>
        /// The endpoint name becomes the file name, and rewriting it replaces what the service
        /// returns. An empty string produces an empty file.
        /// </summary>
        protected void Serve(string endpoint, string document) => File.WriteAllText(Path.Combine(content, endpoint + ".json"), document);

        /// <summary>
        /// The class name serves as both the entry point suffix and the task name.
        /// </summary>
        protected static Task<SystemTaskInstance> Run(string className) => SystemHost.RunAsync("WinStoreTasks." + className, className, null, TimeLimit);
    }

    /// <summary>The log's lines, each with its level.</summary>
    public sealed class LogLines : TraceListener
    {
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        /// <summary>
        /// Returns a snapshot copy, so later trace writes do not change a list already read.
        /// </summary>
        public IReadOnlyList<string> Lines => lines.ToList();

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            => lines.Enqueue(eventType + ": " + (args == null ? format : string.Format(format, args)));

        /// <summary>
        /// Partial writes are dropped; only whole lines from WriteLine are kept.
        /// </summary>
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
                // Only this source is enabled, at Verbose, so every event it writes is recorded.
                EnableEvents(eventSource, EventLevel.Verbose);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // Each event is stored as its name followed by its payload values joined with ", " in
            // parentheses.
            written?.Enqueue(eventData.EventName + "(" + string.Join(", ", eventData.Payload) + ")");
        }
    }
}
