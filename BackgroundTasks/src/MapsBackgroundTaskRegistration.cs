namespace BackgroundTasks
{
    using System;
    using System.Linq;
    using Windows.ApplicationModel.Background;
    using AppCore;
    using AppCore.Common;
    using Windows.Storage;
    using Instrumentation;
    using DataTypes;

    /// <summary>
    /// Registers the three background tasks from the foreground app, based on the current settings
    /// and background access, and unregisters the ones no longer needed.
    /// </summary>
    public sealed class MapsBackgroundTaskRegistration
    {
        #region Constants
        private const string BackgroundTaskRegisteredAppVersionSettingName = "BackgroundTasksRegisteredAppVersion";
        private const string BackgroundTaskEntryPoint = "BackgroundTasks.MapsBackgroundTask";

        internal const string IsLocationCrowdsourcingActivatedSettingName = "IsLocationCrowdsourcingActivated";
        internal const string IsAppLiveTileEnabledSettingName = "IsAppLiveTileEnabledActivated";

        internal const string GeofenceTimerTaskName = "GeofenceTimer";
        internal const string GeofenceTaskName = "Geofence";

        internal const string LocationHistoryTaskName = "LocationHistory";

        static readonly object BackgroundTaskRegistrationLock = new object();
        static readonly string[] TaskNames = new[] { GeofenceTimerTaskName, GeofenceTaskName, LocationHistoryTaskName };
        static readonly Lazy<System.Random> Random = new Lazy<System.Random>(() => new System.Random());
        #endregion

        public MapsBackgroundTaskRegistration() { }
        /// <summary>
        /// Because this is async void, callers cannot await it. Exceptions raised outside the try
        /// blocks are not caught here.
        /// </summary>
        public static async void UpdateRegistration()
        {
            // If there is a new version of the app, it may add background tasks, so in this case we should ask for access again
            // Also, note that background tasks are always created from a foreground app and that Activity does not change
            // the task state, and thus does not affect the lifetime of the background task.
            // The registration may also lapse, in which case, calling this API again ensures that it is registered.

            string currentApplicationVersion = Helper.AppVersionString;

            string previousApplicationVersionRegisteredTasks = ApplicationData.Current.LocalSettings.Values[BackgroundTaskRegisteredAppVersionSettingName] as string;
            if (!string.IsNullOrWhiteSpace(previousApplicationVersionRegisteredTasks))
            {
                // Any difference in the version string, including a downgrade, counts as a new
                // version.
                if (currentApplicationVersion != previousApplicationVersionRegisteredTasks)
                {
                    // Store current app version.
                    ApplicationData.Current.LocalSettings.Values[BackgroundTaskRegisteredAppVersionSettingName] = currentApplicationVersion;

                    // Remove existing tasks on every new version of the app.

                    // Note: In the optimal case we might like to keep existing tasks (if any) and just add the missing ones.
                    // But there is no easy way of finding out if the background tasks being cancelled within the same app.
                    // We do so since we can not guarantee the code in the updated version of the app will know the same background task
                    // names.

                    // The solution is not the most tastiest one, as we might unnecessarily be unregistering and then re-registering the tasks
                    // in each update and continuing to do the same too.

                    // But, it won't kill the ecosystem performance as this will happen on every update of the app and
                    // we will most likely have newer version of the app that every user will want to update to on a frequent interval.
                    // Then also, its less obtrusive as we are doing this unregistration on the background.

                    try
                    {
                        // RemoveAccess drops every task of this app. The name snapshot taken later
                        // is then empty, so all needed tasks are registered again.
                        BackgroundExecutionManager.RemoveAccess();
                    }
                    catch (Exception exception)
                    {
                        MapsEventSource.Log.TraceBackgroundTaskRegistrationException(string.Format("Exception removing previous background tasks: {0}", exception.Message));
                    }

                }
            }
            else
            {
                // First run: store the version, so that the next version is told apart from it.
                ApplicationData.Current.LocalSettings.Values[BackgroundTaskRegisteredAppVersionSettingName] = currentApplicationVersion;
            }

            try
            {
                // If access has not been granted yet, request it; when it is still denied or unspecified, nothing is registered.

                var backgroundAccessStatus = BackgroundExecutionManager.GetAccessStatus();
                // Only Denied and Unspecified cause a request; every other status goes straight on
                // to registration.
                if (backgroundAccessStatus == BackgroundAccessStatus.Denied || backgroundAccessStatus == BackgroundAccessStatus.Unspecified)
                {
                    var requestBackgroundAccessStatus = await BackgroundExecutionManager.RequestAccessAsync();
                    if (requestBackgroundAccessStatus == BackgroundAccessStatus.Denied || requestBackgroundAccessStatus == BackgroundAccessStatus.Unspecified)
                    {
                        MapsEventSource.Log.TraceBackgroundTaskRegistrationBlocked(string.Format("Background access status: {0}", requestBackgroundAccessStatus));
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                MapsEventSource.Log.TraceBackgroundTaskRegistrationException(string.Format("Exception getting background task access: {0}", exception.Message));
                return;
            }

            // The builder does not reject duplicate names. Serializing the check-then-register
            // below keeps overlapping calls from registering the same task twice.
            lock (BackgroundTaskRegistrationLock)
            {
                bool isAppLiveTileEnabled;

                // If the Location Crowdsourcing is available and enabled, start the location crowdsourcing background tasks.
                string backgroundTaskName = string.Empty;
                // Store the state of the Location Crowdsourcing
                bool isLocationCrowdsourcingActivated = StandardApp.Current.Model.IsLocationCrowdsourcingAvailable && StandardApp.Current.Model.Settings.LocationCrowdsourceState == LocationCrowdsourceState.Enabled;
                // These values are written to local settings because the background task reads
                // them there instead of using the app model.
                ApplicationData.Current.LocalSettings.Values[IsLocationCrowdsourcingActivatedSettingName] = isLocationCrowdsourcingActivated;

                isAppLiveTileEnabled = StandardApp.Current.Model.Config.FeatureConfig.AppLiveTileEnabled;

                bool? previousAppLiveTileEnabledActivated = ApplicationData.Current.LocalSettings.Values[IsAppLiveTileEnabledSettingName] as bool?;
                ApplicationData.Current.LocalSettings.Values[IsAppLiveTileEnabledSettingName] = isAppLiveTileEnabled;

                // The tile is cleared only when the setting changes from true to false, not on
                // every call while it stays disabled.
                if (previousAppLiveTileEnabledActivated != null && previousAppLiveTileEnabledActivated.Value && !isAppLiveTileEnabled)
                {
                    AppCore.LiveTile.ClearTile();
                }
            
                try
                {
                    // This snapshot is taken once, before any registration, so a task that already
                    // exists is never registered again.
                    var existingBackgroundTaskNames = BackgroundTaskRegistration.AllTasks.Select(backgroundTask => backgroundTask.Value.Name).ToList();

                    // Both features depend on the geofence, so the timer and geofence tasks are
                    // registered if either one is on.
                    if (isAppLiveTileEnabled || isLocationCrowdsourcingActivated)
                    {
                        backgroundTaskName = GeofenceTimerTaskName;
                        if (!existingBackgroundTaskNames.Contains(GeofenceTimerTaskName))
                        {
                            // Next excludes its upper bound, so the interval is 240 to 479
                            // minutes; for example, 300 fires about every 5 hours. The value is
                            // fixed when the task is registered.
                            uint timerInterval = (uint)Random.Value.Next(240, 480);
                            BackgroundTaskBuilder timeTaskBuilder = new BackgroundTaskBuilder();

                            timeTaskBuilder.Name = GeofenceTimerTaskName;
                            timeTaskBuilder.TaskEntryPoint = BackgroundTaskEntryPoint;
                            // Passing false makes the trigger repeat instead of firing once.
                            timeTaskBuilder.SetTrigger(new TimeTrigger(timerInterval, false));

                            timeTaskBuilder.Register();
                        }

                        backgroundTaskName = GeofenceTaskName;
                        if (!existingBackgroundTaskNames.Contains(GeofenceTaskName))
                        {
                            BackgroundTaskBuilder geofenceTaskBuilder = new BackgroundTaskBuilder();

                            geofenceTaskBuilder.Name = GeofenceTaskName;
                            geofenceTaskBuilder.TaskEntryPoint = BackgroundTaskEntryPoint;
                            geofenceTaskBuilder.SetTrigger(new LocationTrigger(LocationTriggerType.Geofence));

                            geofenceTaskBuilder.Register();
                        }
                    }

                    // Location history tracing is tied to crowdsourcing alone, not to the live
                    // tile.
                    if (isLocationCrowdsourcingActivated)
                    {
                        backgroundTaskName = LocationHistoryTaskName;
                        if (!existingBackgroundTaskNames.Contains(LocationHistoryTaskName))
                        {
                            BackgroundTaskBuilder passiveLocationTaskBuilder = new BackgroundTaskBuilder();

                            passiveLocationTaskBuilder.Name = LocationHistoryTaskName;
                            passiveLocationTaskBuilder.TaskEntryPoint = BackgroundTaskEntryPoint;
                            passiveLocationTaskBuilder.SetTrigger(new TimeTrigger(60, false)); // minimum is 15 minutes

                            passiveLocationTaskBuilder.Register();
                        }
                    }
                }
                catch (Exception exception)
                {
                    MapsEventSource.Log.TraceBackgroundTaskRegistrationException(string.Format("Exception registering background task {0}: {1}", backgroundTaskName, exception.Message));
                }

                // This cleanup is in its own try block, so it still runs when registration above
                // has failed.
                try
                {
                    if (!isLocationCrowdsourcingActivated)
                    {
                        // make sure we do not have any passive location tasks; keep the geofence tasks while the live tile needs them
                        var tasksToUnregister = BackgroundTaskRegistration.AllTasks
                            .Where(task => !isAppLiveTileEnabled
                                ? task.Value.Name == LocationHistoryTaskName || task.Value.Name == GeofenceTaskName || task.Value.Name == GeofenceTimerTaskName
                                : task.Value.Name == LocationHistoryTaskName);

                        foreach (var task in tasksToUnregister)
                        {
                            // do not cancel existing task when unregistering
                            task.Value.Unregister(true);
                        }
                    }
                }
                catch (Exception exception)
                {
                    MapsEventSource.Log.TraceBackgroundTaskRegistrationException(string.Format("Exception un-registering background tasks: {0}", exception.Message));
                    return;
                }
            }
        }
    }
}
