using Windows.ApplicationModel.Background;
using Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.Activation;
using WinStore.Instrumentation;
using WinStore.ViewModel.Service;
using WinStore.Services;
using WinStore.Controller;

using Microsoft.Marketplace.Server.Contracts;

namespace WinStoreTasks
{
    /// <summary>
    /// Rebuilds the store service configuration from cached discovery data, with no network
    /// refresh.
    /// </summary>
    public sealed class StoreConfigurationTask : IBackgroundTask
    {
        /// <summary>
        /// No await here, so the deferral is completed synchronously right after configuration.
        /// </summary>
        public void Run(IBackgroundTaskInstance taskInstance)
        {
            // This code runs when the app isn't running in the foreground.  Get a deferral
	        // so it runs to completion, then release the deferral.  Note that this works
	        // for many things, but don't use a StoreConfiguration task for viewing
	        // or refreshing UI - that should only be done when the app is in the foreground.
            var deferral = taskInstance.GetDeferral();

            // This cancel handler let's us log if the reason the task was canceled
            taskInstance.Canceled += OnCanceled;

            // The message says StoreConfigureTimer, which is the text to search for in logs for
            // this task.
            Log.LogInformation("StoreConfigureTimer fired, Suspend Count={0}", taskInstance.SuspendedCount);

            // programmatic io, configure store services
            StoreServices.ServicesConfiguration = new WinStore.ViewModel.MODiscovery.ServicesConfiguration(
                MODiscoveryCacheProxy.GetStoreServiceIdDelegateByCache(StoreID.Service));

            // If building the configuration throws, this line is skipped and the deferral stays
            // open.
            deferral.Complete();
        }


        /// <summary>
        /// Only logs; the configuration work is synchronous and is not interrupted.
        /// </summary>
        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
        }


    }
}
