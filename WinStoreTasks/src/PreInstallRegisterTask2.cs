namespace WinStoreTasks
{
    using System;
    using System.Runtime.InteropServices.WindowsRuntime;

    using WinStore.Helpers;
    using WinStore.Instrumentation;
    using WinStore.OemDiscovery;

    using Windows.ApplicationModel.Background;

    public sealed class PreInstallRegisterTask2 : IBackgroundTask
    {
        /// <summary>
        /// Run is async void, so the deferral taken next is what keeps the task alive across both
        /// awaits.
        /// </summary>
        public async void Run(IBackgroundTaskInstance taskInstance)
        {
            var deferral = taskInstance.GetDeferral();

            taskInstance.Canceled += this.OnCanceled;

            Log.LogInformation("PreInstallRegisterTask fired, Suspend Count={0}", taskInstance.SuspendedCount);


            // Register the other background tasks first, so they are in place even if a later
            // discovery step does not return.
            TaskRegistrar.RegisterBackgroundTasksIfNeeded();

            // default to calling OEMDiscovery to pick up resources: could be that
            // OEMs don't (or can't) set the OEM store to go into pre-install mode and we don't want to get stuck
            await OemDiscoveryController.RunAsync();

            // Operator discovery runs only after device-maker discovery has finished, never in
            // parallel with it.
            await WinStore.MODiscovery.MODiscoveryController.EnsureFreshnessAsync();

            Log.LogInformation("PreInstallRegisterTask::Run end");
            // Complete last; completing earlier could let the process end before both discoveries
            // are done.
            deferral.Complete();
        }

        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
        }
    }
}
