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
    using System;
    using System.Runtime.InteropServices.WindowsRuntime;

    using WinStore.MODiscovery;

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

    public sealed class MODiscoveryTask : IBackgroundTask
    {
        /// <summary>
        /// Unlike the PIN lock tasks, this blocks the thread on the refresh with Wait rather than
        /// awaiting it.
        /// </summary>
        async public void Run(IBackgroundTaskInstance taskInstance)
        {
            // This code runs when the app isn't running in the foreground.  Get a deferral
	        // so it runs to completion, then release the deferral.  Note that this works
	        // for many things, but don't use an MODiscovery task for viewing
	        // or refreshing UI - that should only be done when the app is in the foreground.
            var deferral = taskInstance.GetDeferral();

            // This cancel handler let's us log if the reason the task was canceled
            taskInstance.Canceled += OnCanceled;

            Log.LogInformation("MODiscoveryTask fired, Suspend Count={0}", taskInstance.SuspendedCount);
            Log.LogInformation("IP address list {0}", LogHelper.GetIpAddressList());
            // Wait blocks until the refresh ends and wraps any failure in an AggregateException,
            // so deferral.Complete is skipped on failure.
            WinStore.MODiscovery.MODiscoveryController.EnsureFreshnessAsync(true).Wait();
            deferral.Complete();
        }


        /// <summary>
        /// Logs the cancel reason only; the refresh keeps running until it returns.
        /// </summary>
        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
        }


    }
}
