// Stand-in for the Windows Runtime background task API (Windows.ApplicationModel.Background):
// registrations are kept in memory; SystemHost does the system's part.
using System.Collections.Concurrent;

namespace Windows.ApplicationModel.Background
{
    public interface IBackgroundTask
    {
        void Run(IBackgroundTaskInstance taskInstance);
    }

    public delegate void BackgroundTaskCanceledEventHandler(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);

    public enum BackgroundTaskCancellationReason { Abort, ExecutionTimeExceeded }

    public interface IBackgroundTaskInstance
    {
        BackgroundTaskRegistration Task { get; }
        object TriggerDetails { get; }
        uint SuspendedCount { get; }
        uint Progress { get; set; }
        event BackgroundTaskCanceledEventHandler Canceled;
        BackgroundTaskDeferral GetDeferral();
    }

    public sealed class BackgroundTaskDeferral
    {
        private readonly TaskCompletionSource completed;

        internal BackgroundTaskDeferral(TaskCompletionSource completed)
        {
            this.completed = completed;
        }

        public void Complete()
        {
            this.completed.TrySetResult();
        }
    }

    public interface IBackgroundTrigger { }

    public sealed class TimeTrigger : IBackgroundTrigger
    {
        /// <summary>
        /// freshnessTime is stored unchecked; Windows throws when a task whose TimeTrigger period
        /// is under 15 minutes is registered.
        /// </summary>
        public TimeTrigger(uint freshnessTime, bool oneShot)
        {
            FreshnessTime = freshnessTime;
            OneShot = oneShot;
        }

        public uint FreshnessTime { get; }
        public bool OneShot { get; }
        public override string ToString() => $"TimeTrigger({FreshnessTime} min, {(OneShot ? "once" : "repeating")})";
    }

    /// <summary>Fires when the SIM's PIN lock state changes.</summary>
    public sealed class PinLockStateChangeTrigger : IBackgroundTrigger
    {
        public override string ToString() => "PinLockStateChangeTrigger";
    }

    public enum LocationTriggerType { Geofence }

    public sealed class LocationTrigger : IBackgroundTrigger
    {
        public LocationTrigger(LocationTriggerType triggerType)
        {
            TriggerType = triggerType;
        }

        public LocationTriggerType TriggerType { get; }
        public override string ToString() => $"LocationTrigger({TriggerType})";
    }

    public sealed class BackgroundTaskRegistration
    {
        private static readonly ConcurrentDictionary<Guid, BackgroundTaskRegistration> Registered = new ConcurrentDictionary<Guid, BackgroundTaskRegistration>();

        internal BackgroundTaskRegistration(string name, string taskEntryPoint, IBackgroundTrigger trigger)
        {
            Name = name;
            TaskEntryPoint = taskEntryPoint;
            Trigger = trigger;
        }

        /// <summary>A snapshot, so that a caller may unregister while it walks it.</summary>
        public static IReadOnlyDictionary<Guid, BackgroundTaskRegistration> AllTasks => new Dictionary<Guid, BackgroundTaskRegistration>(Registered);

        public Guid TaskId { get; } = Guid.NewGuid();
        public string Name { get; }
        public string TaskEntryPoint { get; }
        public IBackgroundTrigger Trigger { get; }

        /// <summary>
        /// cancelTask is ignored, so a running instance is never cancelled; in Windows, true
        /// cancels the task's running instances.
        /// </summary>
        public void Unregister(bool cancelTask)
        {
            Registered.TryRemove(TaskId, out _);
        }

        internal static void Add(BackgroundTaskRegistration registration) => Registered[registration.TaskId] = registration;

        internal static void Clear() => Registered.Clear();
    }

    public sealed class BackgroundTaskBuilder
    {
        private IBackgroundTrigger trigger;

        public string Name { get; set; }
        public string TaskEntryPoint { get; set; }

        public void SetTrigger(IBackgroundTrigger trigger)
        {
            this.trigger = trigger;
        }

        public BackgroundTaskRegistration Register()
        {
            var registration = new BackgroundTaskRegistration(Name, TaskEntryPoint, trigger);
            BackgroundTaskRegistration.Add(registration);
            return registration;
        }
    }

    /// <summary>
    /// Fewer values than Windows, which also has AllowedSubjectToSystemPolicy, DeniedBySystemPolicy
    /// and DeniedByUser.
    /// </summary>
    public enum BackgroundAccessStatus { Unspecified, AlwaysAllowed, Denied }

    public static class BackgroundExecutionManager
    {
        /// <summary>The system side's answer to the app; allowed unless set otherwise.</summary>
        public static BackgroundAccessStatus AccessStatus { get; set; } = BackgroundAccessStatus.AlwaysAllowed;

        public static BackgroundAccessStatus GetAccessStatus() => AccessStatus;

        public static Task<BackgroundAccessStatus> RequestAccessAsync() => Task.FromResult(AccessStatus);

        public static void RemoveAccess() => BackgroundTaskRegistration.Clear();
    }
}
