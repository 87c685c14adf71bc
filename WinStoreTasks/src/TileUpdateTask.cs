using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.Activation;
using Microsoft.Marketplace.Storefront.StoreCommon.Utilities;

using WinStore.Core;
using WinStore.ViewModel;
using WinStore.Instrumentation;

namespace WinStoreTasks
{
    /// <summary>
    /// Runs the tile refresh alongside product key sync, IAP detection and a demo-mode flag update,
    /// then flushes logs.
    /// </summary>
    public sealed class TileUpdateTask : IBackgroundTask
    {
        /// <summary>
        /// Explicit interface implementation, so Run is only reachable through IBackgroundTask.
        /// </summary>
        void IBackgroundTask.Run(IBackgroundTaskInstance taskInstance)
        {
            // Make sure that we never throw exception out of this method.
            // We don't want app to crash and come back to background
            // The reason why we use try/finally here is that someone could call
            // TileUpdateTask directly, in those circumstance we don't get task cancel notification
            BackgroundTaskDeferral deferral = null;
            try
            {
                // This code runs when the app isn't running in the foreground.  Get a deferral
                // so it runs to completion, then release the deferral.  Note that this works
                // for many things, but don't use a tile update task for viewing
                // or refreshing UI - that should only be done when the app is in the foreground.
                deferral = taskInstance.GetDeferral();

                // This cancel handler let's us log if the reason the task was canceled
                taskInstance.Canceled += OnCanceled;
                // Progress starts at zero; the helpers get the same task instance and may report
                // progress through it.
                taskInstance.Progress = 0;

                #region Tile template is already selected , we will need to update that Tiles?

                // Log for Tile update frequency
                Log.LogInformation("TileUpdateTask Start working ... ");

                // All four operations start before any wait, so they run concurrently and share
                // the "BgTask1" tag and task instance.
                Task loadTileDataTask = DealLiveTile.LoadTileData("BgTask1", taskInstance); // Load Tile data is to calculate 10 new deals on background , and check if there is upgrade for campaign clean-up
                Task<int> updateTransientFlagForReturningUserTask = DemoModeHelper.UpdateTransientFlagForReturningUserWhenTileUpdate("BgTask1", taskInstance);
                Task syncProductKeyTask = ProductKeyHelper.SyncProductKeyAppAsync("BgTask1", taskInstance); // Sync Product Key in background
                Task storeIAPDetectionTask = StoreAppManager.Instance.DetectStoreAppIAPFeatureAsync("BgTask1", taskInstance); // Detect Store App IAP Feature 

                // Waits one at a time; if an earlier task throws, later ones are not waited on, and
                // the finally flushes the log and completes the deferral.
                loadTileDataTask.Wait();
                updateTransientFlagForReturningUserTask.Wait();
                syncProductKeyTask.Wait();
                storeIAPDetectionTask.Wait();
                #endregion
            }
            finally
            {
                // Runs on success or failure so the end marker, log flush and deferral completion
                // always happen; the exception still propagates.
                Log.LogInformation("TileUpdateTask End working");
                StoreHelper.DoLogFlush();
                deferral?.Complete();
            }
        }


        /// <summary>
        /// Logs only; the running operations continue.
        /// </summary>
        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
        }


    }
}
