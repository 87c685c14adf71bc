// Stand-in for the system's side of the Windows Runtime: it moves the device, activates a task's
// entry point by name, hands it a task instance and waits for its deferral, as the system does.
using System.Diagnostics;
using System.Reflection;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation;

namespace Windows.Host
{
    public sealed class SystemTaskInstance : IBackgroundTaskInstance
    {
        private readonly TaskCompletionSource completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<Exception> failed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal SystemTaskInstance(BackgroundTaskRegistration task, object triggerDetails)
        {
            Task = task;
            TriggerDetails = triggerDetails;
        }

        public BackgroundTaskRegistration Task { get; }
        public object TriggerDetails { get; }
        public uint SuspendedCount { get; }
        public uint Progress { get; set; }
        public event BackgroundTaskCanceledEventHandler Canceled;

        /// <summary>Ends when the task completes its deferral.</summary>
        public Task Completed => completed.Task;

        /// <summary>Ends when the task has let an exception escape.</summary>
        public Task<Exception> Failed => failed.Task;

        public BackgroundTaskDeferral GetDeferral() => new BackgroundTaskDeferral(completed);

        public void Cancel(BackgroundTaskCancellationReason reason) => Canceled?.Invoke(this, reason);

        internal void Fail(Exception exception)
        {
            Trace.TraceError("Background task {0} failed: {1}", Task.Name, exception);
            failed.TrySetResult(exception);
        }
    }

    public static class SystemHost
    {
        /// <summary>The device is at this position from now on.</summary>
        public static void MoveDevice(double latitude, double longitude)
        {
            Geolocator.MoveTo(new BasicGeoposition { Latitude = latitude, Longitude = longitude });
        }

        /// <summary>Creates the entry point's class: Namespace.Class in the assembly named like its namespace.</summary>
        public static IBackgroundTask Activate(string taskEntryPoint)
        {
            string assemblyName = taskEntryPoint.Substring(0, taskEntryPoint.LastIndexOf('.'));
            Type type = Assembly.Load(assemblyName).GetType(taskEntryPoint, true);
            return (IBackgroundTask)Activator.CreateInstance(type, true);
        }

        /// <summary>Fires the registered task of that name; null when there is none.</summary>
        public static Task<SystemTaskInstance> FireAsync(string name, TimeSpan timeLimit)
        {
            var registration = BackgroundTaskRegistration.AllTasks.Values.FirstOrDefault(task => task.Name == name);
            return registration == null ? Task.FromResult<SystemTaskInstance>(null) : RunAsync(registration, null, timeLimit);
        }

        /// <summary>Runs an entry point, as a task of that name that is not registered.</summary>
        public static Task<SystemTaskInstance> RunAsync(string taskEntryPoint, string name, object triggerDetails, TimeSpan timeLimit)
        {
            return RunAsync(new BackgroundTaskRegistration(name, taskEntryPoint, null), triggerDetails, timeLimit);
        }

        /// <summary>
        /// Runs the task and waits for its deferral; past the time limit it raises Canceled and
        /// waits once more. A task that fails is not cancelled.
        /// </summary>
        private static async Task<SystemTaskInstance> RunAsync(BackgroundTaskRegistration registration, object triggerDetails, TimeSpan timeLimit)
        {
            var instance = new SystemTaskInstance(registration, triggerDetails);
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new TaskContext(instance));
            try
            {
                Activate(registration.TaskEntryPoint).Run(instance);
            }
            catch (Exception exception)
            {
                instance.Fail(exception);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            if (await Task.WhenAny(instance.Completed, instance.Failed, Task.Delay(timeLimit)).ConfigureAwait(false) == instance.Completed
                || instance.Failed.IsCompleted)
            {
                return instance;
            }

            instance.Cancel(BackgroundTaskCancellationReason.ExecutionTimeExceeded);
            await Task.WhenAny(instance.Completed, instance.Failed, Task.Delay(timeLimit)).ConfigureAwait(false);
            return instance;
        }

        /// <summary>Runs a task's continuations on the thread pool and catches what escapes an async void method.</summary>
        private sealed class TaskContext : SynchronizationContext
        {
            private readonly SystemTaskInstance instance;

            public TaskContext(SystemTaskInstance instance)
            {
                this.instance = instance;
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(this);
                    try
                    {
                        callback(state);
                    }
                    catch (Exception exception)
                    {
                        instance.Fail(exception);
                    }
                    finally
                    {
                        SetSynchronizationContext(null);
                    }
                });
            }
        }
    }
}
