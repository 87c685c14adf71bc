using BackgroundTasks;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation;
using Windows.Devices.Geolocation.Geofencing;
using Windows.Host;
using Windows.Storage;
using Windows.UI.Notifications;

namespace Tests
{
    public sealed class MapsTasksTests : OnNewDevice
    {
        private static readonly ApplicationDataContainerSettings Values = ApplicationData.Current.LocalSettings.Values;

        /// <summary>
        /// Sorted so that comparisons ignore the registry's order; AllTasks is a snapshot, so
        /// unregistrations already done are gone from it.
        /// </summary>
        private static string[] Registered() => BackgroundTaskRegistration.AllTasks.Values.Select(task => task.Name).OrderBy(name => name).ToArray();

        private static void Register(bool crowdsourcing, bool liveTile)
        {
            Values["IsLocationCrowdsourcingAvailable"] = true;
            Values["LocationCrowdsourceState"] = crowdsourcing ? "Enabled" : "Disabled";
            Values["AppLiveTileEnabled"] = liveTile;
            MapsBackgroundTaskRegistration.UpdateRegistration();
        }

        [Fact]
        public void RegistrationFollowsTheSettings()
        {
            Register(crowdsourcing: true, liveTile: true);
            Assert.Equal(AppCore.Common.Helper.AppVersionString, Values["BackgroundTasksRegisteredAppVersion"]);
            // Registering again with the same settings; a duplicate registration would add a name
            // to the list checked next.
            Register(crowdsourcing: true, liveTile: true);
            Assert.Equal(new[] { "Geofence", "GeofenceTimer", "LocationHistory" }, Registered());
            Assert.All(BackgroundTaskRegistration.AllTasks.Values, task => Assert.Equal("BackgroundTasks.MapsBackgroundTask", task.TaskEntryPoint));
            Assert.Equal(true, Values["IsLocationCrowdsourcingActivated"]);
            Assert.Equal(true, Values["IsAppLiveTileEnabledActivated"]);

            Register(crowdsourcing: false, liveTile: true);
            Assert.Equal(new[] { "Geofence", "GeofenceTimer" }, Registered());

            // Puts a notification on the tile so that the empty tile checked below shows that
            // turning the live tile off clears it.
            AppCore.LiveTile.SendTileUpdate(new BasicGeoposition { Latitude = 47.64, Longitude = -122.13 });
            Register(crowdsourcing: false, liveTile: false);
            Assert.Empty(Registered());
            Assert.Empty(TileUpdater.Notifications);
        }

        [Fact]
        public void DeniedAccessRegistersNothing()
        {
            BackgroundExecutionManager.AccessStatus = BackgroundAccessStatus.Denied;
            Register(crowdsourcing: true, liveTile: true);
            Assert.Empty(Registered());
            Assert.Contains("TraceBackgroundTaskRegistrationBlocked(Background access status: Denied)", Events.Written);
        }

        [Fact]
        public async Task GeofenceTimerThenGeofenceTracesTheHitAndShowsThePosition()
        {
            SystemHost.MoveDevice(47.64, -122.13);
            Register(crowdsourcing: true, liveTile: true);
            await SystemHost.FireAsync("GeofenceTimer", TimeLimit);
            var circle = (Geocircle)Assert.Single(GeofenceMonitor.Current.Geofences).Geoshape;
            Assert.Equal(47.64, circle.Center.Latitude);

            // A second 10 m circle on the same centre; the move of 0.06° north and 0.07° west,
            // about 8.5 km, leaves it, so ReadReports reports it as well as any other circle left.
            GeofenceMonitor.Current.Geofences.Add(new Geofence("Other", new Geocircle(circle.Center, 10)));
            SystemHost.MoveDevice(47.70, -122.20);
            var instance = await SystemHost.FireAsync("Geofence", TimeLimit);

            // Completed ends only when the task completes its deferral.
            Assert.True(instance.Completed.IsCompleted);
            Assert.Contains("TraceLocationCrowdsourceGeofenceHit()", Events.Written);
            Assert.Contains("TraceActiveLocation(47.7, -122.2)", Events.Written);
            // One notification although two geofences are reported; the position shows with five
            // decimals.
            Assert.Contains("47.70000, -122.20000", Assert.Single(TileUpdater.Notifications).Content.GetXml());
        }

        [Fact]
        public async Task GeofenceWithTheLiveTileOffClearsTheTileAndIgnoresOtherGeofences()
        {
            SystemHost.MoveDevice(47.64, -122.13);
            Register(crowdsourcing: false, liveTile: true);
            await SystemHost.FireAsync("GeofenceTimer", TimeLimit);
            // Switches the live tile off in the settings only, so the Geofence task stays
            // registered and still fires.
            Values["IsAppLiveTileEnabledActivated"] = false;
            AppCore.LiveTile.SendTileUpdate(new BasicGeoposition());

            SystemHost.MoveDevice(47.70, -122.20);
            await SystemHost.FireAsync("Geofence", TimeLimit);
            Assert.DoesNotContain("TraceLocationCrowdsourceGeofenceHit()", Events.Written);
            Assert.Empty(TileUpdater.Notifications);

            AppCore.LiveTile.SendTileUpdate(new BasicGeoposition());
            GeofenceMonitor.Current.Geofences.Clear();
            // Leaves only a 10 m circle at latitude and longitude 0, which the device has left;
            // its report alone must not clear the refilled tile.
            GeofenceMonitor.Current.Geofences.Add(new Geofence("Other", new Geocircle(new BasicGeoposition(), 10)));
            await SystemHost.FireAsync("Geofence", TimeLimit);
            Assert.Single(TileUpdater.Notifications);
        }

        [Fact]
        public async Task LocationHistoryTracesOnlyNewerPositions()
        {
            SystemHost.MoveDevice(10, 20);
            await SystemHost.RunAsync("BackgroundTasks.MapsBackgroundTask", "LocationHistory", null, TimeLimit);
            Assert.Contains(Events.Written, e => e.StartsWith("TraceLocationHistory(10, 20,"));

            SystemHost.MoveDevice(11, 21);
            int before = Events.Written.Count;
            await SystemHost.RunAsync("BackgroundTasks.MapsBackgroundTask", "LocationHistory", null, TimeLimit);
            var traced = Events.Written.Skip(before).Where(e => e.StartsWith("TraceLocationHistory")).ToList();
            // History holds both positions now; a single trace, of the newer one, shows the older
            // one is not traced again.
            Assert.StartsWith("TraceLocationHistory(11, 21,", Assert.Single(traced));
        }

        [Fact]
        public async Task TheFirstRunOfADayTracesTheLastDaysCountAndStartsAgain()
        {
            // A stored day other than today with five runs: only the first run traces that day and
            // count, and after both runs the count is 2.
            Values["PowerUsageMetricsDay"] = "2026-01-01";
            Values["PowerUsageMetricsBackgroundTaskRuns"] = 5;
            await SystemHost.RunAsync("BackgroundTasks.MapsBackgroundTask", "Unknown", null, TimeLimit);
            await SystemHost.RunAsync("BackgroundTasks.MapsBackgroundTask", "Unknown", null, TimeLimit);
            Assert.Equal(new[] { "TracePowerUsageMetrics(2026-01-01, 5)" }, Events.Written.Where(e => e.StartsWith("TracePowerUsageMetrics")));
            Assert.Equal(2, Values["PowerUsageMetricsBackgroundTaskRuns"]);
        }

        [Fact]
        public async Task CancelTracesTheCancelAndStopAndCompletesTheDeferral()
        {
            var instance = await SystemHost.RunAsync("BackgroundTasks.MapsBackgroundTask", "Unknown", null, TimeLimit);
            instance.Cancel(BackgroundTaskCancellationReason.Abort);
            // The filter keeps only this task's events; a cancel after the run has ended still
            // traces Cancelled and a second Stop.
            Assert.Equal(new[] { "TraceBackgroundTaskStart(Unknown)", "TraceBackgroundTaskStop(Unknown)", "TraceBackgroundTaskCancelled(Unknown, Abort)", "TraceBackgroundTaskStop(Unknown)" },
                Events.Written.Where(e => e.Contains("(Unknown")));
            Assert.True(instance.Completed.IsCompleted);
        }
    }
}
