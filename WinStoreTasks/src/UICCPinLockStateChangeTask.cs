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
    /// Fires on a SIM PIN lock state change and forces a mobile-operator discovery refresh.
    /// </summary>
    public sealed class UICCPinLockStateChangeTask : IBackgroundTask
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
            // Awaited so the deferral is held until the refresh finishes; async void means a
            // failure here skips deferral.Complete and is not seen by the caller.
            await WinStore.MODiscovery.MODiscoveryController.EnsureFreshnessAsync(true);
            deferral.Complete();
        }


        /// <summary>
        /// Cancellation is only logged; the refresh is not stopped.
        /// </summary>
        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
        }


    }
}
