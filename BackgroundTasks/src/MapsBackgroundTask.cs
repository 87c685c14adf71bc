namespace BackgroundTasks
{
    using Windows.ApplicationModel.Background;
    using Instrumentation;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using Windows.Storage;
    using LocationCrowdsourcing;
    using Windows.Devices.Geolocation.Geofencing;

    /// <summary>
    /// Background task that handles the geofence timer, geofence and location history triggers.
    /// </summary>
    public sealed class MapsBackgroundTask : IBackgroundTask
    {
        public MapsBackgroundTask() { }

        BackgroundTaskDeferral deferral;

        // This is the main entry point, which is called whenever our trigger fires.
        async void IBackgroundTask.Run(IBackgroundTaskInstance taskInstance)
        {
            string taskName = taskInstance.Task.Name;

            MapsEventSource.Log.TraceBackgroundTaskStart(taskName);

            // Until Run() exits, the background task will still be under way.
            // Hold onto a deferral to ensure the task is not terminated while we are doing.
            taskInstance.Canceled += taskInstance_Canceled;
            // The deferral is taken before any await so the task is not ended while the awaited
            // work below is still running.
            deferral = taskInstance.GetDeferral();

            DevicePowerHelper.CheckForPowerUsageMetricsReset();

            // A missing key or a non-bool value reads as null and is treated as off.
            bool? isLocationCrowdsourcingActivated = ApplicationData.Current.LocalSettings.Values[MapsBackgroundTaskRegistration.IsLocationCrowdsourcingActivatedSettingName] as bool?;
            bool? appLiveTileEnabled = ApplicationData.Current.LocalSettings.Values[MapsBackgroundTaskRegistration.IsAppLiveTileEnabledSettingName] as bool?;

            // Any other name does no work and only logs start and stop.
            switch (taskName)
            {
                case MapsBackgroundTaskRegistration.GeofenceTimerTaskName:
                    await GeofenceManager.CreateLocationCrowdsourceGeofence();
                    break;

                case MapsBackgroundTaskRegistration.GeofenceTaskName:

                    // Only the report for the crowdsourcing geofence is acted on. Reports for
                    // other geofences are ignored, and so is a trigger that has no such report.
                    GeofenceStateChangeReport triggeredLocationCrowdsourceGeofenceReport = 
                        GeofenceMonitor.Current.ReadReports().FirstOrDefault(report => report.Geofence.Id == GeofenceManager.LocationCrowdsourceGeofenceId);

                    if (triggeredLocationCrowdsourceGeofenceReport != null)
                    {
                        if (isLocationCrowdsourcingActivated != null && isLocationCrowdsourcingActivated.Value)
                        {
                            MapsEventSource.Log.TraceLocationCrowdsourceGeofenceHit();

                            await new ActiveLocationTracing().Trace();
                        }

                        // The tile is cleared whenever the setting is false or missing, so a
                        // geofence hit never leaves a stale position on it.
                        if (appLiveTileEnabled != null && appLiveTileEnabled.Value)
                        {
                            var geoPosition = GeofenceMonitor.Current.LastKnownGeoposition;
                            // LastKnownGeoposition can be null, for example before any fix, and
                            // then the tile is left unchanged.
                            if (geoPosition != null)
                            {
                                AppCore.LiveTile.SendTileUpdate(geoPosition.Coordinate.Point.Position);
                            }
                        }
                        else
                        {
                            AppCore.LiveTile.ClearTile();
                        }
                    }

                    break;

                case MapsBackgroundTaskRegistration.LocationHistoryTaskName:
                    await LocationHistoryTracing.Trace();
                    break;
            }

            // This runs after every case, including unknown task names, so the deferral is always
            // released.
            Done(taskName);
        }

        void taskInstance_Canceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            string taskName = sender.Task.Name;
            MapsEventSource.Log.TraceBackgroundTaskCancelled(taskName, reason.ToString());

            Done(taskName);
        }

        void Done(string taskName)
        {
            MapsEventSource.Log.TraceBackgroundTaskStop(taskName);

            // Done! Closing the deferral notifies the platform that we can be terminated if necessary.
            deferral.Complete();
        }
    }
}
