using System;
using Windows.ApplicationModel.Background;
using Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.Activation;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;

using WinStore.Instrumentation;
using WinStore.ViewModel;
using WinStore.Controller;
using System.Net.NetworkInformation;
using WinStore.Services;


namespace WinStoreTasks
{
    /// <summary>
    /// Runs on a SIM PIN lock state change; it logs the event and forces a refresh of the
    /// mobile-operator discovery data, the same work as UICCPinLockStateChangeTask.
    /// </summary>
    internal sealed class PinLockStateChangeHandler : IBackgroundTask
    {
        async public void Run(IBackgroundTaskInstance taskInstance)
        {
            // This code runs when the app isn't running in the foreground.  Get a deferral
	        // so it runs to completion, then release the deferral.  Note that this works
	        // for many things, but don't use an UICCPinLockStateChange task for viewing
	        // or refreshing UI - that should only be done when the app is in the foreground.
            var deferral = taskInstance.GetDeferral();

            // This cancel handler let's us log if the reason the task was canceled
            taskInstance.Canceled += OnCanceled;

            Log.LogInformation("UICCPinLockStateChangeTask fired, Suspend Count={0}", taskInstance.SuspendedCount);
            // The deferral is completed only after the refresh finishes, so the process is not
            // suspended mid-refresh; if it throws, Complete is never reached.
            await WinStore.MODiscovery.MODiscoveryController.EnsureFreshnessAsync(true);
            deferral.Complete();
        }


        /// <summary>
        /// Only logs; the running refresh is not stopped by cancellation.
        /// </summary>
        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
        }


    }
}
