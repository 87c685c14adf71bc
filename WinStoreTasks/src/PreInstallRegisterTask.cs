/*
 * Holds a deferral while it calls ForceCleanupOnPreEnabling on the LicenseControllerManger
 * instance and awaits a log flush, then completes the deferral.
 */
using System;
using Windows.ApplicationModel.Background;
using Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.Activation;
using Microsoft.Marketplace.Storefront.LicensingIntegration;

using WinStore.ViewModel;
using WinStore.Controller;
using WinStore.Instrumentation;


namespace WinStoreTasks
{
    public sealed class PreInstallRegisterTask : IBackgroundTask
    {
        public async void Run(IBackgroundTaskInstance taskInstance)
        {
            // Run is async void, so without the deferral the task could end at the await before
            // the flush finishes.
            var deferral = taskInstance.GetDeferral();

            LicenseControllerManger.Instance.ForceCleanupOnPreEnabling();

            await StoreHelper.FlushLogAsync();

            deferral.Complete();
        }
    }
}
