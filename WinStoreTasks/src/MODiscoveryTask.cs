namespace WinStoreTasks
{
    using System;
    using System.Runtime.InteropServices.WindowsRuntime;

    using WinStore.Instrumentation;
    using WinStore.MODiscovery;

    using Windows.ApplicationModel.Background;

    public sealed class MoDiscoveryTask : IBackgroundTask
    {
        public async void Run(IBackgroundTaskInstance taskInstance)
        {
            // Take the deferral before the first await so the system keeps the process alive until
            // the refresh finishes; Run is async void and returns at that await.
            var deferral = taskInstance.GetDeferral();

            taskInstance.Canceled += this.OnCanceled;

            Log.LogInformation("MODiscoveryTask fired, Suspend Count={0}", taskInstance.SuspendedCount);

            // The deferral is completed only after this await finishes.
            await MODiscoveryController.EnsureFreshnessAsync(true);
            deferral.Complete();
        }

        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
        }
    }
}
