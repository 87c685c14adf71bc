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

    using WinStore.OemDiscovery;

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

    /// <summary>
    /// Despite the name, this refreshes the same mobile-operator discovery data as MODiscoveryTask,
    /// with an identical body.
    /// </summary>
    public sealed class OEMDiscoveryTask : IBackgroundTask
    {
        async public void Run(IBackgroundTaskInstance taskInstance)
        {
            // This code runs when the app isn't running in the foreground.  Get a deferral
	        // so it runs to completion, then release the deferral.  Note that this works
	        // for many things, but don't use an OEMDiscovery task for viewing
	        // or refreshing UI - that should only be done when the app is in the foreground.
            var deferral = taskInstance.GetDeferral();

            // This cancel handler let's us log if the reason the task was canceled
            taskInstance.Canceled += OnCanceled;

            Log.LogInformation("OEMDiscoveryTask fired, Suspend Count={0}", taskInstance.SuspendedCount);
            Log.LogInformation("IP address list {0}", LogHelper.GetIpAddressList());
            // Blocking Wait keeps the deferral open until the refresh ends; a failure escapes
            // before deferral.Complete.
            WinStore.MODiscovery.MODiscoveryController.EnsureFreshnessAsync(true).Wait();
            deferral.Complete();
        }


        /// <summary>
        /// Cancellation is logged but does not interrupt the refresh.
        /// </summary>
        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
        }
    }
}
