namespace WinStoreTasks
{
    using System;
    using System.Runtime.InteropServices.WindowsRuntime;

    using WinStore.Instrumentation;
    using WinStore.OemDiscovery;

    using Windows.ApplicationModel.Background;

    public sealed class OemDiscoveryTask : IBackgroundTask
    {
        public async void Run(IBackgroundTaskInstance taskInstance)
        {
            // Take the deferral before any await; without it the task may be torn down once async
            // void Run returns at the first await.
            var deferral = taskInstance.GetDeferral();

            taskInstance.Canceled += this.OnCanceled;

            Log.LogInformation("OEMDiscoveryTask fired, Suspend Count={0}", taskInstance.SuspendedCount);

            // Completing the deferral only after this await keeps the process alive for the whole
            // refresh.
            await OemDiscoveryController.EnsureFreshnessAsync();
            
            deferral.Complete();
        }

        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
        }
    }
}
