/*
 * Tests the store configuration background tasks. Each task runs through SystemHost against JSON
 * documents written to the test's content folder. The tests then check StoreConfiguration, local
 * settings, background registrations and the trace log. ServeMO and ServeOem write the discovery
 * documents a task fetches. Run starts a task by class name with no trigger details. Request
 * drives the app service entry instead, sending one message over an AppServiceConnection while the
 * task runs. Settings start empty in every test, so the order of Serve and Run calls decides which
 * document a task sees.
 */
using Microsoft.Marketplace.Server.Contracts;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Collections;
using Windows.Host;
using WinStore.Core.Configuration;
using WinStore.Instrumentation;
using WinStore.Services;

namespace Tests
{
    public sealed class StoreTasksTests : WithStoreService
    {
        /// <summary>
        /// The moid fills both Moid and ServiceId, so ServeMO("mo") yields service id "service-mo",
        /// which the cache test reads back. The doubled braces are literal braces inside the
        /// interpolated string.
        /// </summary>
        private void ServeMO(string moid) => Serve("MODiscoveryEndpoint", $"{{\"Moid\":\"{moid}\",\"ServiceId\":\"service-{moid}\",\"UpdateDownloadLimit\":\"20\",\"AppDownloadLimit\":\"100\"}}");

        /// <summary>
        /// Hardware is always "phone", which the GetConfiguration answer is expected to echo.
        /// </summary>
        private void ServeOem(string oemid) => Serve("OemDiscoveryEndpoint", $"{{\"Oemid\":\"{oemid}\",\"Scmid\":\"scm\",\"Hardware\":\"phone\"}}");

        private static async Task<ValueSet> Request(string service, ValueSet message)
        {
            var connection = new AppServiceConnection();
            // The task starts first with trigger details wrapping the connection, so it is
            // listening before the message is sent. The task gets one second, while the send waits
            // up to TimeLimit.
            var running = SystemHost.RunAsync("WinStoreTasks.StoreConfigurationTask2", "StoreConfigurationTask2", new AppServiceTriggerDetails(service, connection), TimeSpan.FromSeconds(1));
            var response = await connection.SendMessageAsync(message, TimeLimit);
            // Awaiting the task after the reply ensures it has finished before the caller inspects
            // settings or the log.
            await running;
            return response;
        }

        /// <summary>
        /// Each task runs twice with a different document served. The second run must fetch again
        /// rather than keep "first".
        /// </summary>
        [Theory]
        [InlineData("MODiscoveryTask")]
        [InlineData("MoDiscoveryTask")]
        [InlineData("OEMDiscoveryTask")]
        [InlineData("UICCPinLockStateChangeTask")]
        [InlineData("PinLockStateChangeHandler")]
        public async Task DiscoveryTasksForceAFreshMODiscovery(string className)
        {
            ServeMO("first");
            await Run(className);
            ServeMO("second");
            var instance = await Run(className);

            Assert.True(instance.Completed.IsCompleted);
            Assert.Equal("second", StoreConfiguration.Moid);
            Assert.Equal("100", StoreConfiguration.AppDownloadLimit);
            // The IP address list is expected in the log only for names starting with "MOD" or
            // "OEM". For example, "OEMDiscoveryTask" must log it, while "MoDiscoveryTask" and
            // "PinLockStateChangeHandler" must not.
            Assert.Equal(className.StartsWith("MOD") || className.StartsWith("OEM"), log.Lines.Any(line => line.Contains(LogHelper.GetIpAddressList())));
        }

        [Theory]
        [InlineData("MODiscoveryTask")]
        [InlineData("UICCPinLockStateChangeTask")]
        public async Task AFailedDiscoveryLeavesTheDeferralOpen(string className)
        {
            // No document is served, so discovery fails. The instance must report Failed while
            // Completed stays unset.
            var instance = await Run(className);
            Assert.True(instance.Failed.IsCompleted);
            Assert.False(instance.Completed.IsCompleted);
        }

        [Fact]
        public async Task OemDiscoveryRefreshesOnlyWhenStale()
        {
            ServeOem("first");
            await Run("OemDiscoveryTask");
            ServeOem("second");
            // The second run falls within the freshness window, so the cached "first" must survive
            // even though "second" is now served.
            await Run("OemDiscoveryTask");
            Assert.Equal("first", StoreConfiguration.Oemid);

            // Backdating the stored discovery time by two days makes the cache stale, so the next
            // run fetches "second".
            Values["OemDiscovery.Time"] = DateTimeOffset.UtcNow.AddDays(-2);
            var instance = await Run("OemDiscoveryTask");
            Assert.Equal("second", StoreConfiguration.Oemid);
            Assert.True(instance.Completed.IsCompleted);
        }

        [Fact]
        public async Task PreInstallCleanUpRemovesTheLicenceState()
        {
            Values["License.Token"] = "token";
            // The task must remove the licence token setting, leaving the key reading as null.
            var instance = await Run("PreInstallRegisterTask");
            Assert.Null(Values["License.Token"]);
            Assert.True(instance.Completed.IsCompleted);
        }

        [Fact]
        public async Task PreInstallRegistrationRegistersTheTasksOnceAndRunsBothDiscoveries()
        {
            ServeOem("oem");
            ServeMO("mo");
            await Run("PreInstallRegisterTask2");
            // A second run must not register again. ToDictionary below throws on a duplicate task
            // name, so double registration would fail the test.
            var instance = await Run("PreInstallRegisterTask2");

            var tasks = BackgroundTaskRegistration.AllTasks.Values.ToDictionary(task => task.Name);
            // Exactly these five names, sorted, with each entry point below being "WinStoreTasks."
            // plus the name.
            Assert.Equal(new[] { "MODiscoveryTask", "OemDiscoveryTask", "StoreConfigurationTask", "TileUpdateTask", "UICCPinLockStateChangeTask" }, tasks.Keys.OrderBy(name => name));
            Assert.All(tasks.Values, task => Assert.Equal("WinStoreTasks." + task.Name, task.TaskEntryPoint));
            Assert.IsType<PinLockStateChangeTrigger>(tasks["UICCPinLockStateChangeTask"].Trigger);
            Assert.Equal("oem", StoreConfiguration.Oemid);
            Assert.Equal("mo", StoreConfiguration.Moid);
            Assert.True(instance.Completed.IsCompleted);
        }

        [Fact]
        public async Task StoreConfigurationReadsTheServiceIdFromTheCache()
        {
            ServeMO("mo");
            await Run("MODiscoveryTask");
            await Run("StoreConfigurationTask");
            Assert.Equal("service-mo", StoreServices.ServicesConfiguration.StoreServiceId);

            // Overwriting the cached setting directly must change StoreServiceId with no new run,
            // so the value is expected to come from the settings on each read.
            Values["MODiscovery." + StoreID.Service + "Id"] = "changed";
            Assert.Equal("changed", StoreServices.ServicesConfiguration.StoreServiceId);
        }

        [Fact]
        public async Task StoreConfigurationServiceAnswersItsCommands()
        {
            ServeOem("oem");
            ServeMO("mo");
            // The discovery commands answer with an empty ValueSet.
            Assert.Empty(await Request("microsoft-storeconfig", new ValueSet { ["Command"] = "OEMDiscovery" }));
            Assert.Empty(await Request("microsoft-storeconfig", new ValueSet { ["Command"] = "MODiscovery" }));

            var configuration = await Request("microsoft-storeconfig", new ValueSet { ["Command"] = "GetConfiguration" });
            // The configuration answer must hold exactly nine entries, including the ids and
            // hardware from the two served documents.
            Assert.Equal(9, configuration.Count);
            Assert.Equal("mo", configuration["MOID"]);
            Assert.Equal("oem", configuration["OEMID"]);
            Assert.Equal("phone", configuration["Hardware"]);

            // A Purchase without PIID must not log the operator billing endpoint. With a PIID, a
            // Warning naming that PIID and Forbidden must appear.
            await Request("microsoft-storeconfig", new ValueSet { ["Command"] = "Purchase" });
            Assert.DoesNotContain(log.Lines, line => line.Contains("OperatorBillingEndpoint"));
            await Request("microsoft-storeconfig", new ValueSet { ["Command"] = "Purchase", ["PIID"] = "piid-1" });
            Assert.Contains(log.Lines, line => line.Contains("Warning") && line.Contains("piid-1") && line.Contains("Forbidden"));

            // An unknown command is echoed back under UnknownCommand. A message with no Command is
            // expected to give null there, and another service name a null reply.
            Assert.Equal("Refund", (await Request("microsoft-storeconfig", new ValueSet { ["Command"] = "Refund" }))["UnknownCommand"]);
            Assert.Null((await Request("microsoft-storeconfig", new ValueSet()))["UnknownCommand"]);
            Assert.Null(await Request("other", new ValueSet { ["Command"] = "GetConfiguration" }));
        }
    }
}
